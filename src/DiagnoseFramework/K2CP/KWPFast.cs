using System;
using System.Collections.Generic;
using System.Threading;

namespace DiagnoseFramework.K2CP {
    public class KWPFast : IProtocol {
        /// <summary>
        /// instance of MicroCAN2
        /// When/if impelmenting pure CAN-Bus KWPFast will need to create provider in the same fashion as the DS2 and TP2.0
        /// </summary>
        private readonly ProtocolConfig _configuration;
        private readonly MicroCAN2 _controller;


        /// <summary>
        /// Stores the last sent request so the response can be matched against it
        /// </summary>
        private byte[] _lastSentDataKWP;

        /// <summary>
        /// Constructor for the protocol
        /// </summary>
        /// <param name="protocolConfig">Configuration for the Protocol</param>
        /// <param name="microCAN2">The micro CAN2 instance</param>
        public KWPFast(ProtocolConfig protocolConfig, MicroCAN2 microCAN2) {
            _configuration = protocolConfig;
            _controller = microCAN2;
        }

        /// <summary>
        /// Method of Initialisation. Try CAN first, then K-line 7O1 and then 8N1
        /// </summary>
        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults) {
            initResults = new List<byte[]>();
            // Wraps initialCommands[0] in a one-element array so the CommandContainer-based
            // helpers can be reused; initResults is always returned empty.
            CommandContainer[] cc = new CommandContainer[1];
            cc[0].command = initialCommands[0];
            // Probing only happens from NotInitialized; a status left by an earlier Initialize or
            // by ConfigureInterfaceForSimulation is kept and reported as success.
            if (_configuration.CurrentKWPFastStatus == KWPFastStatus.NotInitialized) {
                if (PerformKWPFastInitializationCAN(cc)) {
                    _configuration.CurrentKWPFastStatus = KWPFastStatus.InitializedCAN;
                } else if (PerformKWPFastInitialization7O1(cc)) {
                    _configuration.CurrentKWPFastStatus = KWPFastStatus.Initialized7O1;
                } else if (PerformKWPFastInitialization8N1(cc)) {
                    _configuration.CurrentKWPFastStatus = KWPFastStatus.Initialized8N1;
                }
            }
            if (_configuration.CurrentKWPFastStatus == KWPFastStatus.NotInitialized) {
                return false;
            }
            return true;
        }

        //Perform KWP Initialization
        public bool Initialize(CommandContainer[] initialCommand) {
            // Each helper resets the status to NotInitialized when it fails. That lets the next
            // helper run and lets the final check report false when all three fail.
            if (_configuration.CurrentKWPFastStatus == KWPFastStatus.NotInitialized) {
                if (PerformKWPFastInitializationCAN(initialCommand)) {
                    _configuration.CurrentKWPFastStatus = KWPFastStatus.InitializedCAN;
                } else if (PerformKWPFastInitialization7O1(initialCommand)) {
                    _configuration.CurrentKWPFastStatus = KWPFastStatus.Initialized7O1;
                } else if (PerformKWPFastInitialization8N1(initialCommand)) {
                    _configuration.CurrentKWPFastStatus = KWPFastStatus.Initialized8N1;
                }
            }
            if (_configuration.CurrentKWPFastStatus == KWPFastStatus.NotInitialized) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The status is set to InitializedCAN before SendRead because Send and ReadMessage do
        /// nothing while NotInitialized. Any non-empty reply counts as success.
        /// </summary>
        private bool PerformKWPFastInitializationCAN(CommandContainer[] initialCommand) {
            _controller.DCANInit(_configuration.MessageAddress, _configuration.FilterCAN);
            _configuration.CurrentKWPFastStatus = KWPFastStatus.InitializedCAN;
            byte[] result = SendRead(initialCommand[0].command);
            if (result.Length == 0) {
                _configuration.CurrentKWPFastStatus = KWPFastStatus.NotInitialized;
                return false;
            }
            return true;
        }

        private bool PerformKWPFastInitialization7O1(CommandContainer[] initialCommand) {
            // After KWP2000InitConfigure and a 100 ms pause, success needs more than one byte
            // back, unlike the CAN and 8N1 probes, which accept one.
            _controller.KWP2000InitConfigure(1, 0, 115200);
            _configuration.CurrentKWPFastStatus = KWPFastStatus.Initialized7O1;
            System.Threading.Thread.Sleep(100);
            byte[] result = SendRead(initialCommand[0].command);
            if (result.Length > 1) {
                return true;
            }
            _configuration.CurrentKWPFastStatus = KWPFastStatus.NotInitialized;
            return false;
        }

        private bool PerformKWPFastInitialization8N1(CommandContainer[] initialCommand) {
            _configuration.CurrentKWPFastStatus = KWPFastStatus.Initialized8N1;
            if (_configuration.KLine == 3 || _configuration.KLine == 0) {
                SendInit8N1(1);
                if (SendRead(initialCommand[0].command).Length > 0) {
                    return true;
                }
                SendInit8N1(2);
                if (SendRead(initialCommand[0].command).Length > 0) {
                    return true;
                }
            }
            // K, L or KL line supported
            SendInit8N1(_configuration.KLine);
            if (SendRead(initialCommand[0].command).Length > 0) {
                return true;
            }
            _configuration.CurrentKWPFastStatus = KWPFastStatus.NotInitialized;
            return false;
        }

        /// <summary>
        /// Actual 8N1 initialisation command to be sent.
        /// </summary>
        /// <param name="line">K,L or KL line</param>
        private void SendInit8N1(byte line) {
            // Sends the 11-byte 0x0F configure packet at 9600 baud with parity byte 0, 8-bit words
            // and 1 stop bit, on the same line for transmit and receive, then reads and drops a
            // 3-byte interface reply.
            _controller.CommandMode();
            byte iBT1, iBT2, iBR1, iBR2;
            _controller.InterByteCalc(_configuration.InterByteTime, out iBT1, out iBT2);
            _controller.KWPBaudToUBRR(9600, out iBR1, out iBR2);

            byte[] sBuffer = new byte[11];
            sBuffer[0] = 0x0F;
            sBuffer[1] = 3; // Configure packet
            sBuffer[2] = line; // Tx Line
            sBuffer[3] = line; // Rx Line
            sBuffer[4] = 0; // Parity
            sBuffer[5] = 8; // Word Length
            sBuffer[6] = 1; // Stop Bits
            sBuffer[7] = iBT2; // Inter byte time
            sBuffer[8] = iBT1; // Inter byte time
            sBuffer[9] = iBR2; // baud
            sBuffer[10] = iBR1; // baud
            _controller.SendMessageK2CP(sBuffer);
            _controller.ReadK2CPDataMessage(3);
        }

        public void KeepAlive(CommandContainer[] keepAliveCommand) {
            SendRead(keepAliveCommand[0].command);
        }

        public void ConfigureInterfaceForSimulation() {
            // Sets the 7O1 status directly without any ECU exchange, so a later Initialize skips
            // probing and returns true.
            _controller.KWP2000InitConfigure(1, 0, 115200);
            _configuration.CurrentKWPFastStatus = KWPFastStatus.Initialized7O1;
        }

        public void Disconnect() {
        }

        /// <summary>
        /// Requests are sent and read one at a time in list order, giving one result per request.
        /// </summary>
        public List<byte[]> SendRead(List<byte[]> dataToSend) {
            List<byte[]> retVal = new List<byte[]>();
            foreach (byte[] data2 in dataToSend) {
                retVal.Add(SendRead(data2));
            }
            return retVal;
        }

        public byte[] SendRead(byte[] dataToSend) {
            Send(dataToSend);
            return Read();
        }

        /// <summary>
        /// Read the CAN/KWP result from the KWP2000CAN or KWPFast
        /// </summary>
        public byte[] Read() {
            bool error = false;
            byte[] data;
            // The loop starts with a 400 ms deadline. 0x78 adds 15 s and raises the port read
            // timeout to 12 s. 0x21 and 0x23 resend _lastSentDataKWP after 500 ms or 900 ms,
            // adding 700 ms or 15 s. 0x22 or any other code ends the loop, returning the negative
            // reply.
            int startTime = ProtocolUtil.timeGetTime() + 400;
            bool responsePending = false;
            do {
                data = ReadMessage();
                if (data.Length != 0) {
                    // Check Correct Message
                    if (data[0] == _lastSentDataKWP[0] + 0x40) {
                        break;
                    } else if (data[0] == 0x7F) {
                        // In a 0x7F reply, data[2] is the response code that picks the branch.
                        if (data[2] == 0x78)
                        {
                            // extend the timeout then try to read again
                            startTime += 15000;
                            responsePending = true;
                            _controller.SetTimeouts(12000, 500);
                        } else if (data[2] == 0x21) //busy repeat request
                          {
                            startTime += 700;
                            System.Threading.Thread.Sleep(500);
                            Send(_lastSentDataKWP);
                        } else if (data[2] == 0x22)
                          {
                            error = true;
                        } else if (data[2] == 0x23)
                          {
                            startTime += 15000;
                            System.Threading.Thread.Sleep(900);
                            Send(_lastSentDataKWP);
                        } else {
                            error = true;
                        }
                    }
                }
                if (startTime < ProtocolUtil.timeGetTime()) {
                    error = true;
                }
            } while (!error);
            // setting back default timeout
            if (responsePending) {
                _controller.SetTimeouts(500, 500);
            }
            return data;
        }

        /// <summary>
        /// Read wrapper to split between CAN and K-Line KWP-2000
        /// </summary>
        public byte[] ReadMessage() {
            // Any status without a case, including NotInitialized, yields an empty array, which
            // Read treats as no message.
            switch (_configuration.CurrentKWPFastStatus) {
                default:
                    return new byte[0];
                case KWPFastStatus.InitializedCAN:
                    return ReadMessageCAN();
                case KWPFastStatus.Initialized7O1:
                    // ReadMessageKWP rebuilds the 7O1 frame with a fixed 0x80 header before
                    // RemoveResponseHeaderKwp2000 gets it.
                    return StringFunctions.RemoveResponseHeaderKwp2000(ReadMessageKWP());
                case KWPFastStatus.Initialized8N1:
                    return ReadMessageKWP8N1();
            }
        }

        /// <summary>
        /// KWP-2000 CAN read
        /// </summary>
        private byte[] ReadMessageCAN() {
            bool errorSent = false;
            // This ID is used only for the flow-control frame sent after a first frame.
            uint canID = 0x600;
            canID += _configuration.ToolAddress;
            // Up to three reads in all, each ReadCANMessage call given 100, before an empty result
            // falls through to the empty return.
            byte[] result = _controller.RemoveCANWrapper(_controller.ReadCANMessage(100, out errorSent));
            int retryCounter = 0;
            while (retryCounter < 2) {
                if (result.Length != 0) {
                    break;
                }
                result = _controller.RemoveCANWrapper(_controller.ReadCANMessage(100, out errorSent));
                retryCounter++;
            }
            // Standard CAN message:
            if (result.Length >= 2) {
                // After RemoveCANWrapper, result[0] is the sender and result[1] the frame byte.
                // Values 0 to 6 are a single frame with that many data bytes from index 2: {addr,
                // 03, 61, 90, 01} returns {61, 90, 01}.
                if (result[1] <= 6) {
                    byte[] data = new byte[result[1]];
                    for (int a = 0; a < data.Length; a++) {
                        data[a] = result[a + 2];
                    }
                    return data;
                } // CAN FF (First Frame)
                // 0x10 is a first frame, and its total length sits in one byte at result[2], so at
                // most 255. Its first five data bytes are result[3] to result[7]. Any other frame
                // byte returns empty.
                if (result[1] == 16) {
                    byte[] data = new byte[result[2]];
                    int pos = 0;
                    // Byte [0] in CAN packet is sender = ECU, byte [1] = wrapper String 10, byte [2] is length of returned packet
                    // Byte [3-8] are the packet data up to the length specified by ModuleInformationLength
                    for (int a = 3; a < 8; a++) {
                        data[pos] = result[a];
                        pos++;
                    }
                    // The ISO-TP flow-control frame (0x30, block size 0, separation time 2) asks
                    // the ECU for the remaining consecutive frames.
                    byte[] sBuffer = new byte[] { 0, 0x30, 0, 0x02 };
                    sBuffer[0] = _configuration.MessageAddress;
                    _controller.CANSend(canID, sBuffer, true);
                    // Counts consecutive frames as (length − 5) / 6, adding one when length minus
                    // whole sixes is positive. Length 20 gives 15/6 = 2, and 20 − 12 = 8 > 0 makes
                    // 3, which carries the 15 bytes left.
                    int totalRecs = (data.Length - 5) / 6;
                    if (data.Length - (totalRecs * 6) > 0) {
                        totalRecs++;
                    }
                    for (int a = 0; a < totalRecs; a++) {
                        byte[] multiRead = _controller.RemoveCANWrapper(_controller.ReadCANMessage(200, out errorSent));
                        // Consecutive-frame data starts at index 2, and copying stops once data is
                        // full, so padding in the last frame is dropped.
                        for (int b = 2; b < multiRead.Length; b++) {
                            if (pos == data.Length) {
                                break;
                            }
                            data[pos] = multiRead[b];
                            pos++;
                        }
                    }
                    return data;
                }
                return new byte[0];
            }
            return new byte[0];
        }

        /// <summary>
        /// The K-Line KWP-2000 destinguishes between two fast mode lengths,
        /// less than 63 bytes, or greater than 64 bytes
        /// This function reads BOTH. Response messages URE less than 63 bytes
        /// </summary>
        private byte[] ReadMessageKWP() {
            // The deadline is 1500 ms from now. The first byte is waited for with a 250 read
            // timeout, and a zero there means no message.
            int startTime = ProtocolUtil.timeGetTime() + 1500;
            _controller.SetTimeouts(250, 500);
            byte len = _controller.ReadByte();
            if (len == 0) {
                return new byte[0];
            }

            byte bFmt = len;
            byte target = _controller.ReadByte();
            byte source = _controller.ReadByte();

            int realLen;

            // A format byte of 0x80 means a separate length byte follows the addresses. Otherwise
            // the length is the format byte without its top bit, so 0x83 gives 3.
            if (bFmt == 0x80) {
                realLen = _controller.ReadByte();
            } else {
                realLen = bFmt ^ 0x80;
            }

            // The reply is rebuilt in the 0x80 layout with an explicit length byte, whatever form
            // arrived, with source stored before target. Length 3 gives 4 header bytes, 3 data
            // bytes and 1 trailing slot, 8 in all.
            byte[] buffer = new byte[realLen + 5];
            buffer[0] = 0x80;
            buffer[1] = source;
            buffer[2] = target;
            buffer[3] = (byte)realLen;
            _controller.SetTimeouts(500, 500);
            for (int a = 0; a < realLen; a++) {
                buffer[a + 4] = _controller.ReadByte();
                if (ProtocolUtil.timeGetTime() > startTime) {
                    return new byte[0];
                }
            }
            // The final slot takes the byte after the payload, which is where this class's
            // outgoing frames carry their checksum.
            buffer[buffer.GetUpperBound(0)] = _controller.ReadByte();
            return buffer;
        }

        /// <summary>
        /// The K-Line KWP-2000 destinguishes between two fast mode lengths,
        /// less than 63 bytes, or greater than 64 bytes
        /// This function reads BOTH. Response messages are >64 bytes
        /// </summary>
        private byte[] ReadMessageKWP8N1() {
            _controller.SetTimeouts(1000, 500);
            _controller.ReadByte();
            _controller.ReadByte(); //don't know why double read
            _controller.ReadByte();
            // Three leading bytes are skipped and the fourth is the payload length. Bytes xx xx xx
            // 03 61 90 01 yy return {61 90 01}, and a zero length returns empty without purging.
            byte wServiceId = _controller.ReadByte();
            if (wServiceId > 0) {
                byte[] returnBuffer = new byte[wServiceId];
                for (int a = 0; a < returnBuffer.Length; a++) {
                    returnBuffer[a] = _controller.ReadByte();
                }
                // The trailing byte is read and the receive buffer purged before returning, so
                // leftovers do not reach the next read.
                _controller.ReadByte(); //don't know why double read
                _controller.PurgeRX();
                return returnBuffer;
            }
            return new byte[0];
        }

        /// <summary>
        /// Send wrapper to split between CAN and K-Line KWP-2000
        /// </summary>
        public void Send(byte[] dataToSend) {
            // The request is recorded even when the status matches no case, and in that case
            // nothing is written.
            _lastSentDataKWP = dataToSend;
            switch (_configuration.CurrentKWPFastStatus) {
                default:
                    return;
                case KWPFastStatus.InitializedCAN:
                    CANSend(dataToSend);
                    return;
                case KWPFastStatus.Initialized7O1:
                    // Up to 60 data bytes use the short header, whose format byte carries the
                    // length; longer requests use the 0x80 form with a separate length byte.
                    if (dataToSend.Length <= 60) {
                        SendKWP2000FormatMessage(dataToSend);
                    } else {
                        SendKWP2000FormatMessageGreaterThan60(dataToSend);
                    }
                    return;
                case KWPFastStatus.Initialized8N1:
                    SendKWP8N1(dataToSend);
                    return;
            }
        }

        /// <summary>
        /// KWP-2000 CAN
        /// </summary>
        private void CANSend(byte[] dataToSend) {
            _lastSentDataKWP = dataToSend;
            uint canID = 0x600;
            canID += _configuration.ToolAddress;
            byte[] sBuffer;
            int a;
            // Up to six bytes fit one frame laid out as {MessageAddress, length, data}, so 3 bytes
            // give a 5-byte buffer.
            if (dataToSend.Length <= 6) {
                // Standard packet
                sBuffer = new byte[dataToSend.Length + 2];
                sBuffer[0] = _configuration.MessageAddress;
                sBuffer[1] = (byte)(dataToSend.Length);
                for (a = 0; a < dataToSend.Length; a++) {
                    sBuffer[a + 2] = dataToSend[a];
                }
                _controller.CANSend(canID, sBuffer, true);
                return;
            }
            // CAN Multi Frame:
            int totalPackets = (dataToSend.Length + 1) / 6;
            if ((dataToSend.Length + 1 - (totalPackets * 6)) > 0) {
                totalPackets++;
            }
            int dataCounter = 0;
            int sent = 0;
            for (int z = 0; z < totalPackets; z++) {
                if (dataCounter == 0) {
                    sBuffer = new byte[8];
                    sBuffer[0] = _configuration.MessageAddress;
                    sBuffer[1] = 0x10;
                    // The (byte) cast keeps only the low eight bits of the request length.
                    sBuffer[2] = (byte)dataToSend.Length;
                    for (int b = 3; b < sBuffer.Length; b++) {
                        sBuffer[b] = dataToSend[sent];
                        sent++;
                    }
                    _controller.CANSend(canID, sBuffer, true);
                    dataCounter++;
                    // The ECU's answer to the first frame is read and discarded before any
                    // consecutive frame is sent.
                    ReadMessageCAN();
                } else {
                    sBuffer = new byte[8];
                    // ISO TP uses 0xFF as blank padding
                    for (int i1 = 0; i1 < 8; i1++) {
                        sBuffer[i1] = 0xFF;
                    }
                    sBuffer[0] = _configuration.MessageAddress;
                    // Consecutive frames are numbered 0x21 to 0x2F, then wrap to 0x20 once the
                    // counter reaches 16.
                    if (dataCounter == 16) {
                        dataCounter = 0;
                    }
                    sBuffer[1] = (byte)(0x20 + dataCounter);
                    for (int b = 2; b < sBuffer.Length; b++) {
                        if (sent < dataToSend.Length) {
                            sBuffer[b] = dataToSend[sent];
                        }
                        sent++;
                    }
                    dataCounter++;
                    _controller.CANSend(canID, sBuffer, true);
                }

            }
        }

        /// <summary>
        /// KWP-2000 sent on 8N1 (DS2) type connection
        /// </summary>
        private void SendKWP8N1(byte[] dataToSend) {
            _lastSentDataKWP = dataToSend;
            // Frames the request with ToolAddress and MessageAddress via BMWDS3FormatMessage
            // before the write.
            byte[] buffer = ProtocolUtil.BMWDS3FormatMessage(dataToSend, _configuration.ToolAddress, _configuration.MessageAddress);
            _controller.Write(buffer);
        }

        /// <summary>
        /// KWP-2000 KWP-Fast and KWP-5 send (greater than 60 byte message)
        /// </summary>
        private void SendKWP2000FormatMessageGreaterThan60(byte[] dataToSend) {
            byte[] sBuffer;
            sBuffer = new byte[dataToSend.GetLength(0) + 5];
            sBuffer[0] = 0x80;
            sBuffer[1] = _configuration.MessageAddress;
            sBuffer[2] = _configuration.ToolAddress;
            // The layout is {0x80, MessageAddress, ToolAddress, length, data, checksum}.
            // Convert.ToByte throws OverflowException for requests longer than 255 bytes.
            sBuffer[3] = Convert.ToByte(dataToSend.Length);
            for (int c = 0; c <= dataToSend.GetUpperBound(0); c++) {
                sBuffer[c + 4] = dataToSend[c];
            }
            // The checksum is computed over the whole buffer while its last slot is still 0.
            sBuffer[sBuffer.GetUpperBound(0)] = ProtocolUtil.CalcChecksumKWP2000(sBuffer);
            _controller.Write(sBuffer);
        }

        /// <summary>
        /// KWP-2000 KWP-Fast and KWP-5 send (less than 60 byte message)
        /// </summary>
        private void SendKWP2000FormatMessage(byte[] dataToSend) {
            byte[] sBuffer;
            int length = dataToSend.GetLength(0) + 4;
            sBuffer = new byte[length];
            // The format byte is length + 0x7C, which is 0x80 plus the data count. Two data bytes
            // give length 6 and 0x82, and Send's 60-byte limit keeps it at most 0xBC.
            sBuffer[0] = Convert.ToByte(length + 0x7C);
            sBuffer[1] = _configuration.MessageAddress;
            sBuffer[2] = _configuration.ToolAddress;
            for (int b = 0; b <= dataToSend.GetUpperBound(0); b++) {
                sBuffer[b + 3] = dataToSend[b];
            }
            sBuffer[sBuffer.GetUpperBound(0)] = ProtocolUtil.CalcChecksumKWP2000(sBuffer);
            _controller.Write(sBuffer);
        }
    }
}
