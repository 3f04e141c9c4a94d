using System.Collections.Generic;
using NLog;

namespace DiagnoseFramework.K2CP
{
    public class DS2 : IProtocol
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly ProtocolConfig _protocolConfig;

        private readonly MicroCAN2 _microCAN2;

        public DS2(ProtocolConfig protocolConfig, MicroCAN2 microCAN2)
        {
            _protocolConfig = protocolConfig;
            _microCAN2 = microCAN2;
        }

        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults)
        {
            initResults = new List<byte[]>();
            var result = false;
            if (initialCommands.Count == 0)
            {
                _logger.Info("No command to initialize protocol!");
                return false;
            }

            if (_protocolConfig.KLine == 3)
            {
                ConfigureInterface(1);

                var initResult = SendRead(initialCommands[0]);
                if (initResult.Length > 0)
                {
                    initResults.Add(initResult);
                    result = true;
                }
                ConfigureInterface(2);

                var initResult2 = SendRead(initialCommands[0]);
                if (initResult2.Length > 0)
                {
                    initResults.Add(initResult2);
                    result = true;
                }
            }
            else
            {
                // Configure interface
                ConfigureInterface(_protocolConfig.KLine);

                var initResult = SendRead(initialCommands[0]);
                if (initResult.Length > 0)
                {
                    initResults.Add(initResult);
                    result = true;
                }
            }

            // Remaining commands are appended as given, after the one or two replies. For example,
            // KLine 3 with both lines answering and commands [c0, c1] gives [reply1, reply2, c1].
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
            if (_protocolConfig.KLine == 3)
            {
                ConfigureInterface(1);
                if (SendRead(initialCommand[0].command).Length != 0)
                {
                    return true;
                }

                ConfigureInterface(2);

                var initResult2 = SendRead(initialCommand[0].command).Length;
                return initResult2 != 0;
            }

            // Any other KLine value is passed straight into the configuration message. An empty
            // array throws IndexOutOfRangeException at the index below.
            ConfigureInterface(_protocolConfig.KLine);
            int initResult = SendRead(initialCommand[0].command).Length;

            return initResult != 0;
        }

        public void ConfigureInterfaceForSimulation()
        {
            ConfigureInterface(_protocolConfig.KLine);
        }

        private void ConfigureInterface(byte kLine)
        {
            _microCAN2.SetTimeouts(500, 500);
            _microCAN2.CommandMode();

            byte ubbr, ubrr_fine, ibtHigh, ibtLow;
            _microCAN2.InterByteCalc(_protocolConfig.InterByteTime, out ibtHigh, out ibtLow);
            _microCAN2.KWPBaudToUBRR((uint) _protocolConfig.BaudRate, out ubbr, out ubrr_fine);

            var interfaceConfigBytes = new byte[11];

            interfaceConfigBytes[0] = 15;
            interfaceConfigBytes[1] = 2;
            // Both line bytes take the same number, while positions 7 to 10 carry ibtLow, ibtHigh,
            // ubrr_fine and ubbr as computed above.
            interfaceConfigBytes[2] = kLine;
            interfaceConfigBytes[3] = kLine;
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
            // The first byte is discarded, and the second is the frame length including three
            // non-payload bytes. A length of 5 gives 2 data bytes, followed by a checksum byte
            // that is read and dropped.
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
            // every Initialize path reads that as no answer.
            return new byte[0];
        }

        public void Send(byte[] dataToSend)
        {
            _microCAN2.LogEvent("Send: " + StringFunctions.ConvertBytesToHexString(dataToSend));
            var messageToSend = ProtocolUtil.BMWDS2FormatMessage(dataToSend, _protocolConfig.MessageAddress);
            _microCAN2.Write(messageToSend);
        }
    }
}
