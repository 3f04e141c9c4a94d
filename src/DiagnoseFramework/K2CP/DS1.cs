/*
 * Runs a request/response exchange through a MicroCAN2 interface. ConfigureInterface programs the
 * adapter with timeouts, inter-byte time and baud bytes taken from ProtocolConfig. Send then
 * frames each request with the configured message address, and Read parses the reply's length byte
 * and returns only its payload. Both Initialize overloads call ConfigureInterface before their
 * first SendRead.
 */
using System.Collections.Generic;
using NLog;

namespace DiagnoseFramework.K2CP
{
    public class DS1 : IProtocol
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly ProtocolConfig _protocolConfig;

        private readonly MicroCAN2 _microCAN2;

        public DS1(ProtocolConfig protocolConfig, MicroCAN2 microCAN2)
        {
            _protocolConfig = protocolConfig;
            _microCAN2 = microCAN2;
        }

        /// <summary>
        /// Succeeds only when the first command gets a non-empty reply. initResults then holds that
        /// reply followed by the remaining commands themselves, not replies to them, so three
        /// commands give [reply0, cmd1, cmd2]. An empty list returns false without touching the
        /// interface.
        /// </summary>
        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults)
        {
            initResults = new List<byte[]>();
            var result = false;
            if (initialCommands.Count == 0)
            {
                _logger.Info("No command to initialize protocol!");
                return false;
            }

            // Configure interface
            ConfigureInterface();

            var initResult = SendRead(initialCommands[0]);
            if (initResult.Length > 0)
            {
                initResults.Add(initResult);
                result = true;
            }

            if (result)
            {
                for (var i = 0; i < initialCommands.Count - 1; i++)
                {
                    initResults.Add(initialCommands[i + 1]);
                }
            }

            return result;
        }


        public bool Initialize(CommandContainer[] initialCommand)
        {
            ConfigureInterface();
            // Only the first container's command is sent, and an empty array makes the index throw
            // IndexOutOfRangeException.
            if (SendRead(initialCommand[0].command).Length != 0)
            {
                return true;
            }

            return false;
        }

        public void ConfigureInterfaceForSimulation()
        {
            ConfigureInterface();
        }

        private void ConfigureInterface()
        {
            _microCAN2.SetTimeouts(500, 500);
            _microCAN2.CommandMode();

            byte ubbr, ubrr_fine, ibtHigh, ibtLow;
            // MicroCAN2 turns the configured inter-byte time and baud rate into bytes that fill
            // positions 7 to 10 of the configuration message below.
            _microCAN2.InterByteCalc(_protocolConfig.InterByteTime, out ibtHigh, out ibtLow);
            _microCAN2.KWPBaudToUBRR((uint) _protocolConfig.BaudRate, out ubbr, out ubrr_fine);

            var interfaceConfigBytes = new byte[11];

            interfaceConfigBytes[0] = 15;
            interfaceConfigBytes[1] = 2;
            interfaceConfigBytes[2] = 1;
            interfaceConfigBytes[3] = 2;
            interfaceConfigBytes[4] = 0;
            interfaceConfigBytes[5] = 8;
            interfaceConfigBytes[6] = 1;
            interfaceConfigBytes[7] = ibtLow;
            interfaceConfigBytes[8] = ibtHigh;
            interfaceConfigBytes[9] = ubrr_fine;
            interfaceConfigBytes[10] = ubbr;
            _microCAN2.SendMessageK2CP(interfaceConfigBytes);
            _microCAN2.ReadK2CPDataMessage(3);
        }

        public void KeepAlive(CommandContainer[] keepAliveCommand)
        {
        }

        public void Disconnect()
        {
        }

        public List<byte[]> SendRead(List<byte[]> dataToSend)
        {
            var toReturn = new List<byte[]>();
            byte[] bytesToRead = null;
            foreach (var bytesToSend in dataToSend)
            {
                bytesToRead = bytesToSend;
                // Makes one round trip per element, in order, so the result has one entry per
                // request; an empty list gives an empty list.
                toReturn.Add(SendRead(bytesToRead));
            }

            return toReturn;
        }

        public byte[] SendRead(byte[] dataToSend)
        {
            Send(dataToSend);
            return Read();
        }

        public byte[] Read()
        {
            // The first header byte is discarded. The second is the frame length, three bytes of
            // which are not payload: a length of 6 yields 3 data bytes, after which one checksum
            // byte is read and dropped.
            _microCAN2.ReadByte();
            var lenght = _microCAN2.ReadByte();
            if (lenght > 3)
            {
                var data = new byte[lenght - 3];
                for (var i = 0; i < data.Length; i++)
                {
                    data[i] = _microCAN2.ReadByte();
                }

                _microCAN2.ReadByte(); // Checksum
                _microCAN2.LogEvent("Rec : " + StringFunctions.ConvertBytesToHexString(data));
                return data;
            }

            // A length of 3 or less returns an empty array without reading further bytes, and
            // Initialize treats that as no answer.
            return new byte[0];
        }
        public void Send(byte[] dataToSend)
        {
            _microCAN2.LogEvent("Send: " + StringFunctions.ConvertBytesToHexString(dataToSend));
            // The request is logged unframed, then wrapped with the configured message address by
            // ProtocolUtil before writing.
            var messageToSend = ProtocolUtil.BMWDS2FormatMessage(dataToSend, _protocolConfig.MessageAddress);
            _microCAN2.Write(messageToSend);
        }
    }
}
