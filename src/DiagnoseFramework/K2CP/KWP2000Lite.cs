/*
 * Drives a K-line KWP2000 session through the MicroCAN2 interface. Initialize picks one of three
 * wake-up sequences from ProtocolConfig.InitType. After that, every request goes through SendRead,
 * which frames it with Send, waits InterPacketTime and then calls Read. Send records each request
 * in _lastSentDataKWP, and Read uses that record both to recognise the positive reply and to
 * resend when the ECU asks for a repeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NLog;

namespace DiagnoseFramework.K2CP
{
    public class KWP2000Lite : IProtocol
    {
        /// <summary>
        /// instance of MicroCAN2
        /// When/if impelmenting pure CAN-Bus KWP2000 will need to create provider in the same fashion as The DS2 and TP2.0
        /// </summary>
        private readonly ProtocolConfig _configuration;
        /// <summary>
        /// Every K2CP command packet, timeout change, write and byte read in this class goes
        /// through this one controller.
        /// </summary>
        private readonly MicroCAN2 _controller;

        /// <summary>
        /// Stores the last sent request so the response can be matched against it
        /// </summary>
        private byte[] _lastSentDataKWP;

        public KWP2000Lite(ProtocolConfig protocolConfig, MicroCAN2 microCAN2)
        {
            _configuration = protocolConfig;
            _controller = microCAN2;
        }

        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns the result of the wake-up chosen by InitType, and initResults always comes back
        /// empty. FiveBaudK sends no ECU command, while FiveBaudD and Fast send initialCommands[0],
        /// so for those two the list needs at least one entry. Any other InitType returns false
        /// without touching the controller.
        /// </summary>
        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults)
        {
            initResults = new List<byte[]>();
            switch (_configuration.InitType)
            {
                case "FiveBaudK":
                    return PerformKWPFiveBaudInitialization();
                case "FiveBaudD":
                    return PerformD0D2FiveBaudInitialization(initialCommands[0]);
                case "Fast":
                    return PerformKWPFastInitialization(initialCommands[0]);
                default:
                    return false;
            }
        }

        //Perform KWP Initialization
        public bool Initialize(CommandContainer[] initialCommand)
        {
            if (_configuration.InitType == "FiveBaudK")
            {
                return PerformKWPFiveBaudInitialization();

            }
            else if (_configuration.InitType == "FiveBaudD")
            {
                return PerformD0D2FiveBaudInitialization(initialCommand[0].command);
            }
            else if (_configuration.InitType == "Fast")
            {
                return PerformKWPFastInitialization(initialCommand[0].command);
            }
            return false;
        }

        // Send the 5-baud initialization wake-up
        private bool PerformKWPFiveBaudInitialization()
        {
            if (_configuration.KLine == 3)
            {
                if (MessageKWP_5Baud(1))
                {
                    return true;
                }
                if (MessageKWP_5Baud(2))
                {
                    return true;
                }
                return false;
            }
            if (MessageKWP_5Baud(_configuration.KLine))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the 5-byte 0x12 command packet (ECU address, line, inter-byte time split by
        /// InterByteCalc) and counts the wake-up as done when ReadMessageKWP returns at least one
        /// byte.
        /// </summary>
        private bool MessageKWP_5Baud(byte line)
        {
            _controller.CommandMode();
            byte iBT1, iBT2;
            //5 baud init
            _controller.InterByteCalc(_configuration.InterByteTime, out iBT1, out iBT2);
            _controller.SetTimeouts(500, 500);

            byte[] sBuffer = new byte[5];
            sBuffer[0] = 0x12; // Init 5 baud
            sBuffer[1] = _configuration.MessageAddress; //ECU ModAdd
            sBuffer[2] = line; //Line
            sBuffer[3] = iBT2; //Inter Byte Time
            sBuffer[4] = iBT1; //Inter Byte Time

            _controller.SetTimeouts(500, 500);

            _controller.SendMessageK2CP(sBuffer);
            // The reply to the command packet is read here and discarded; only the ReadMessageKWP
            // result below decides success.
            _controller.ReadMessageK2CP();

            logger.Info("Send bytes: " + StringFunctions.ConvertBytesToHexString(sBuffer));

            byte[] bytesReturned = ReadMessageKWP();
            if (bytesReturned.Length == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the 0x13 command with InitAddress and then sends bootloaderCommand. Both the
        /// interface's answer and the ECU's answer must be longer than one byte. The first answer
        /// gets a 2500 ms timeout, the follow-up request only 250.
        /// </summary>
        private bool PerformD0D2FiveBaudInitialization(byte[] bootloaderCommand)
        {
            _controller.CommandMode();
            _controller.SetTimeouts(2500, 500);

            byte iBT1, iBT2;
            _controller.InterByteCalc(_configuration.InterByteTime, out iBT1, out iBT2);

            byte[] sBuffer = new byte[5];
            sBuffer[0] = 0x13;
            sBuffer[1] = _configuration.InitAddress;
            sBuffer[2] = 0x0A;//10
            sBuffer[3] = 0;
            sBuffer[4] = 0;

            _controller.SendReadK2CP(sBuffer);

            byte[] bytesReturned = _controller.ReadMessageK2CP();
            logger.Info("Sent bytes: " + StringFunctions.ConvertBytesToHexString(bytesReturned));

            // The 250/250 timeouts set here stay in force after this method returns.
            Thread.Sleep(50);
            _controller.SetTimeouts(250, 250);
            if (bytesReturned.Length > 1)
            {
                byte[] responseByte1 = SendRead(bootloaderCommand);
                logger.Info("Received bytes: " + StringFunctions.ConvertBytesToHexString(responseByte1));
                if (responseByte1.Length > 1)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        private bool PerformKWPFastInitialization(byte[] bootloaderCommand)
        {
            if (_configuration.KLine == 3)
            {
                // as we don't know the setting we need to try both 1 and 2
                if (MessageKWP_5Baud(1, bootloaderCommand))
                {
                    return true;
                }
                if (MessageKWP_5Baud(2, bootloaderCommand))
                {
                    return true;
                }
            }
            else
            {
                // Init works for only one line type at a time
                return MessageKWP_5Baud(_configuration.KLine, bootloaderCommand);
            }
            return false;
        }

        /// <summary>
        /// Sends the 6-byte 0x11 packet with the line, the inter-byte time and BaudRate converted
        /// by KWPBaudToUBRR, and drops the interface's reply. It then sends bootloaderCommand
        /// through SendRead, and success needs more than one byte back.
        /// </summary>
        private bool MessageKWP_5Baud(byte line, byte[] bootloaderCommand)
        {
            _controller.CommandMode();
            _controller.SetTimeouts(500, 500);
            byte iBT1, iBT2;
            _controller.InterByteCalc(_configuration.InterByteTime, out iBT1, out iBT2);
            byte iBR1, iBR2;
            uint baud = (uint)_configuration.BaudRate;
            _controller.KWPBaudToUBRR(baud, out iBR1, out iBR2);
            byte[] sBuffer = new byte[6];
            sBuffer[0] = 0x11;
            sBuffer[1] = line;
            sBuffer[2] = iBT2;
            sBuffer[3] = iBT1;
            sBuffer[4] = iBR2;
            sBuffer[5] = iBR1;
            _controller.SendMessageK2CP(sBuffer);
            _controller.ReadMessageK2CP();
            byte[] response = SendRead(bootloaderCommand);
            logger.Info("Received bytes: " + StringFunctions.ConvertBytesToHexString(response));
            if (response.Length > 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only keepAliveCommand[0] is sent; the reply is discarded, but the call still blocks
        /// until Read returns.
        /// </summary>
        public void KeepAlive(CommandContainer[] keepAliveCommand)
        {
            SendRead(keepAliveCommand[0].command);
        }

        public void ConfigureInterfaceForSimulation()
        {
            _controller.CommandMode();
            _controller.SetTimeouts(500, 500);

            byte iBT1, iBT2;
            _controller.InterByteCalc(_configuration.InterByteTime, out iBT1, out iBT2);
            byte iBR1, iBR2;
            uint baud = (uint)_configuration.BaudRate;
            _controller.KWPBaudToUBRR(baud, out iBR1, out iBR2);

            byte[] sBuffer = new byte[6];
            sBuffer[0] = 0x11;
            sBuffer[1] = 1; // Line
            sBuffer[2] = iBT2; // Inter byte time
            sBuffer[3] = iBT1; // Inter byte time
            sBuffer[4] = iBR2; // baud
            sBuffer[5] = iBR1; // baud
            _controller.SendMessageK2CP(sBuffer);
            _controller.ReadMessageK2CP();
        }

        /// <summary>
        /// The one-byte request goes through the normal SendRead path, so it is framed like any
        /// request and its reply is read and dropped.
        /// </summary>
        public void Disconnect()
        {
            byte[] sBuffer = new byte[1];
            sBuffer[0] = 0x82;
            SendRead(sBuffer);
            logger.Info("Disconnects VCI From Car.");
        }

        /// <summary>
        /// Requests run one after another in list order, each finishing its Send, pause and Read
        /// before the next; the result holds one array per request in the same order.
        /// </summary>
        public List<byte[]> SendRead(List<byte[]> dataToSend)
        {
            return dataToSend.Select(data3 => SendRead(data3)).ToList();
        }

        public byte[] SendRead(byte[] dataToSend)
        {
            Send(dataToSend);
            Thread.Sleep(_configuration.InterPacketTime);
            return Read();
        }

        /// <summary>
        /// Read the CAN/KWP result from the KWP2000CAN or KWPFast
        /// </summary>
        public byte[] Read()
        {
            bool error = false;
            byte[] data;
            // The deadline starts 400 ms out and is only checked between messages, since each
            // ReadMessageKWP call blocks on the port. Example: a 0x21 reply moves a deadline of
            // T+400 to T+1100.
            int startTime = ProtocolUtil.timeGetTime() + 400;
            bool responsePending = false;
            do
            {
                data = ReadMessageKWP();
                // A positive reply starts with the request's first byte plus 0x40, so request 0x1A
                // expects 0x5A. Send must have run before Read so that _lastSentDataKWP is set.
                // Messages matching neither this nor 0x7F are skipped until the deadline.
                if (data.Length != 0)
                {
                    // Check Correct Message
                    if (data[0] == _lastSentDataKWP[0] + 0x40)
                    {
                        break;
                    }
                    else if (data[0] == 0x7F)
                    {
                        // Code 0x78 adds 15 s to the deadline and raises the port read timeout to
                        // 12 s until Read returns, because the ECU may take much longer to answer.
                        if (data[2] == 0x78)
                        {
                            // extend the timeout then try to read again
                            startTime += 15000;
                            responsePending = true;
                            _controller.SetTimeouts(12000, 500);
                        }
                        else if (data[2] == 0x21) //busy repeat request
                        {
                            // Waits 500 ms, adds 700 ms to the deadline and resends the same
                            // request, so the next pass reads the reply to the repeat.
                            startTime += 700;
                            Thread.Sleep(500);
                            Send(_lastSentDataKWP);
                        }
                        else if (data[2] == 0x22)
                        {
                            // Ends the loop with this negative reply as the returned data;
                            // unlisted codes below do the same.
                            error = true;
                        }
                        else if (data[2] == 0x23)
                        {
                            // Like the busy case, but with a 900 ms wait and 15 s added.
                            startTime += 15000;
                            Thread.Sleep(900);
                            Send(_lastSentDataKWP);
                        }
                        else
                        {
                            error = true;
                        }
                    }
                }
                // On expiry, the last data read is returned, which may be empty or a message that
                // did not match.
                if (startTime < ProtocolUtil.timeGetTime())
                {
                    error = true;
                }
            } while (!error);
            // setting back default timeout
            if (responsePending)
            {
                // Only the 0x78 path raised the read timeout, so only then is 500/500 restored.
                _controller.SetTimeouts(500, 500);
            }
            return data;
        }

        /// <summary>
        /// Actual read operation on KWP-2000
        /// </summary>
        private byte[] ReadMessageKWP()
        {
            // Reads a length byte, then that many payload bytes, then one more byte that is
            // dropped; bytes 03 61 90 01 xx give {61 90 01}. A zero length byte returns empty at
            // once, and passing the 1500 ms deadline mid-payload discards the partial message.
            int startTime = ProtocolUtil.timeGetTime() + 1500;
            byte len = _controller.ReadByte();
            if (len == 0)
            {
                logger.Info("No Data To Read");
                return new byte[0];
            }
            int realLen = len;
            byte[] stringToReturn = new byte[realLen];

            for (int a = 0; a < realLen; a++)
            {
                stringToReturn[a] = _controller.ReadByte();
                if (ProtocolUtil.timeGetTime() > startTime)
                {
                    return new byte[0];
                }
            }

            _controller.ReadByte();
            logger.Info("Received bytes: " + StringFunctions.ConvertBytesToHexString(stringToReturn));

            return stringToReturn;
        }

        /// <summary>
        /// Records the request before writing so that Read can match or resend it. A positive
        /// InterByteTime is passed to Write as the byte spacing.
        /// </summary>
        public void Send(byte[] dataToSend)
        {
            _lastSentDataKWP = dataToSend;
            if (_configuration.InterByteTime > 0)
            {
                _controller.Write(ProtocolUtil.KWP2000FormatMessageLite(dataToSend), _configuration.InterByteTime);
            }
            else
            {
                _controller.Write(ProtocolUtil.KWP2000FormatMessageLite(dataToSend));
            }
        }
    }
}
