/*
 * Three IProtocol implementations run K-line diagnostic sessions through a shared MicroCAN2
 * adapter: KW1281 and KW71 exchange counted blocks, and KWP2000 exchanges addressed telegrams.
 * Initialize switches the adapter to command mode and sends a K2CP setup message, after which Send
 * writes requests and a block or telegram reader collects the replies, which SendRead combines. In
 * KW1281 and KW71 the counter of each received block is kept in a field, and the next outgoing
 * block or acknowledgement carries that value plus one, so sends and reads must alternate in step.
 * KWP2000 instead remembers the last request so that Read can match the positive reply, resend
 * after some negative replies and extend its deadline while a response is pending.
 */
using DiagnoseFramework;
using DiagnoseFramework.K2CP;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static DiagnoseFramework.K2CP.ProtocolUtil;

namespace DiagnoseFramework.K2CP
{
    /// <summary>
    /// Block protocol in which each block sent or received carries a counter that continues from
    /// the last one the ECU sent.
    /// </summary>
    public class KW1281 : IProtocol
    {
        private readonly ProtocolConfig _protocolConfig;
        private readonly MicroCAN2 _microCAN2;
        /// <summary>
        /// Counter of the most recently received block, overwritten by every block the reader takes
        /// in; Send and the acknowledgement both use its successor.
        /// </summary>
        private byte _receivedCounterByte;

        public KW1281(ProtocolConfig protocolConfig, MicroCAN2 microCAN2)
        {
            _protocolConfig = protocolConfig;
            _microCAN2 = microCAN2;
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The setup message goes out with a 2500 read timeout, and then one more K2CP message is
        /// read; a reply longer than one byte counts as success. On success the ECU's opening
        /// blocks are read and acknowledged up to an end block and returned as initResults. On
        /// failure initResults is an empty list, and initialCommands is never used.
        /// </summary>
        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults)
        {
            _microCAN2.EnableDtr();
            _microCAN2.CommandMode();
            var command = new byte[8];
            _microCAN2.SetTimeouts(2500, 500);
            command[0] = 0x10;
            command[1] = _protocolConfig.MessageAddress;
            command[2] = 0x0a;
            command[3] = 0x02;
            command[4] = 0x08;
            command[5] = 0x01;
            command[6] = 0xF4;
            command[7] = 0x01;
            var responseKWP1281IDreq = _microCAN2.SendReadK2CP(command);
            // Read protocol id
            Logger.Info("K-Line initialize: " + command.ConvertBytesToHexString());
            Logger.Info("K-Line initialize response: " + responseKWP1281IDreq.ConvertBytesToHexString());
            var msg = _microCAN2.ReadMessageK2CP();
            Logger.Info("K-Line initialize response have to be 0x39: " + msg.ConvertBytesToHexString());
            // The shorter 500 timeouts stay in force for the block exchanges that follow.
            _microCAN2.SetTimeouts(500, 500);

            if (msg.Length > 1) 
            {
                initResults = Read_KW1281_Datablocks();
                return true;
            }
            initResults = new List<byte[]>();
            return false;
        }

        /// <summary>
        /// Same handshake as the list overload, but the opening blocks are read only so that they
        /// are acknowledged, and are then dropped; initialCommand is not used.
        /// </summary>
        public bool Initialize(CommandContainer[] initialCommand)
        {
            _microCAN2.EnableDtr();
            _microCAN2.CommandMode();
            var command = new byte[8];
            _microCAN2.SetTimeouts(2500, 500);
            command[0] = 0x10;
            command[1] = _protocolConfig.MessageAddress;
            command[2] = 0x0a;
            command[3] = 0x02;
            command[4] = 0x08;
            command[5] = 0x01;
            command[6] = 0xF4;
            command[7] = 0x01;
            var responseKWP1281IDreq = _microCAN2.SendReadK2CP(command);
            // Read protocol id
            Logger.Info("K-Line initialize response: " + responseKWP1281IDreq.ConvertBytesToHexString());
            var msg = _microCAN2.ReadMessageK2CP();
            Logger.Info("K-Line initialize response have to be 0x39: " + msg.ConvertBytesToHexString());
            _microCAN2.SetTimeouts(500, 500);

            if (msg.Length > 1)
            {
                Read_KW1281_Datablocks();
                return true;
            }
            return false;
        }

        public void ConfigureInterfaceForSimulation()
        {
            
        }

        /// <summary>
        /// Sends a block holding the single byte 0x09 and waits for the reply blocks, which are
        /// discarded; keepAliveCommand is ignored.
        /// </summary>
        public void KeepAlive(CommandContainer[] keepAliveCommand)
        {
            byte[] result;
            var command = new byte[] { 0x09 };//KeepAlive_KW1281
            result = (SendRead(command));
        }

        /// <summary>
        /// Sends a 0x03 block and reads the reply blocks like any other request.
        /// </summary>
        public void Disconnect()
        {
            var command = new byte[] { 0x03 };
            SendRead(command);
        }

        /// <summary>
        /// Requests go out in order, and every non-empty reply block is appended to one flat list,
        /// so the result can have more or fewer entries than dataToSend and the boundaries between
        /// requests are lost.
        /// </summary>
        public List<byte[]> SendRead(List<byte[]> dataToSend)
        {
            byte[] result = null;
            var message = new List<byte[]>();
            foreach (var mes in dataToSend)
            {
                result = mes;
                foreach (var res in SendReadTele(result))
                {
                    if(res.Length > 0) 
                        message.Add(res);
                }
            }
            return message;
        }

        /// <summary>
        /// One reply block is returned as is, no block gives an empty array, and several blocks are
        /// joined in arrival order; blocks of 2, 0 and 3 bytes give a 5-byte result made of the
        /// first and third.
        /// </summary>
        public byte[] SendRead(byte[] dataToSend)
        {
            Send(dataToSend);
            var read = Read_KW1281_Datablocks();
            if(read.Count == 1)
            {
                return read[0];
            }
            if(read.Count == 0)
            {
                return new byte[0];
            }
            var length = 0;
            var message = new byte[read.Sum(a => a.Length)];
            foreach (var telegram in read)
            {
                if(telegram.Length > 0)
                {
                    telegram.CopyTo(message, length);
                    length += telegram.Length;
                }
            }
            return message;
        }

        /// <summary>
        /// Unlike SendRead(byte[]), each reply block stays a separate entry, and empty ones are
        /// kept.
        /// </summary>
        public List<byte[]> SendReadTele(byte[] dataToSend)
        {
            Send(dataToSend);
            return Read_KW1281_Datablocks();
        }

        /// <summary>
        /// Reads without sending and keeps only the first block; the others are still acknowledged
        /// inside the reader.
        /// </summary>
        public byte[] Read()
        {
            var message = Read_KW1281_Datablocks();
            if(message.Count > 0)
            {
                return message[0];
            }
            return new byte[0];
        }

        /// <summary>
        /// The frame is length, counter, data, 0x03, where the length counts every byte after
        /// itself; {0x09} becomes {0x03, counter, 0x09, 0x03}, the same layout as the reader's
        /// acknowledgement. Send does not advance the counter field, so two sends with no read
        /// between them carry the same counter.
        /// </summary>
        public void Send(byte[] dataToSend)
        {
            var command = new byte[dataToSend.Length + 3];
            command[0] = (byte)(dataToSend.Length + 2);
            command[1] = GetCounterByte(_receivedCounterByte);
            command[command.GetUpperBound(0)] = 0x03;
            for (var i = 0; i < dataToSend.Length; i++)
            {
                command[i + 2] = dataToSend[i];
            }
            _microCAN2.Write(command);

        }

        /// <summary>
        /// Reads blocks until one whose command byte is 0xF7 or 0xFE arrives. Each block is length,
        /// counter, command, length minus 3 data bytes and a trailing byte, so a length of 0x05
        /// gives 2 data bytes. Only the data is kept, not the command byte, and the ending block's
        /// data is added too. Every other block is answered with the 4-byte acknowledgement, whose
        /// counter is the received counter plus one. The trailing byte is logged but never
        /// compared.
        /// </summary>
        private List<byte[]> Read_KW1281_Datablocks()
        {
            var dataBlocks = new List<byte[]>();
            var endOfBlocks = false;
            var ack = new byte[] { 0x03, 0x00, 0x09, 0x03 };
            do
            {
                var length = _microCAN2.ReadByte();
                Logger.Info("KW1281 receive length: " + length.ConvertByteToHexString());
                _receivedCounterByte = _microCAN2.ReadByte();
                Logger.Info("KW1281 receive counter: " + _receivedCounterByte.ConvertByteToHexString());
                var command = _microCAN2.ReadByte();
                Logger.Info("KW1281 receive command 0xF6 or 0x09: " + command.ConvertByteToHexString());
                // A zero length byte returns the blocks collected so far, but only after the
                // counter and command bytes have already been consumed and the counter field
                // overwritten.
                if (length == 0)
                {
                    return dataBlocks;
                }

                var data = new byte[length - 3];

                for (var i = 0; i < length - 3; i++)
                {
                    data[i] = _microCAN2.ReadByte();
                    Logger.Info($"KW1281 receive data {i}: " + data[i].ConvertByteToHexString());
                }
                dataBlocks.Add(data);
                var checksum = _microCAN2.ReadByte();
                Logger.Info("KW1281 receive checksum: " + checksum.ConvertByteToHexString());

                //counter will automatically calculated
                ack[1] = GetCounterByte(_receivedCounterByte);
                Logger.Info("KW1281 send ack: " + data.ConvertBytesToHexString());
                Thread.Sleep(2);
                // Only 0xF7 and 0xFE stop the loop without an acknowledgement; the 0xF6, 0x0A and
                // 0xFC cases behave exactly like the default.
                switch (command)
                {
                    case 0xf7:
                        endOfBlocks = true;
                        break;
                    case 0xFE:
                        endOfBlocks = true;
                        break;
                    case 0xf6:
                        _microCAN2.Write(ack);
                        break;
                    case 0x0a:
                        _microCAN2.Write(ack);
                        break;
                    case 0xfc:
                        _microCAN2.Write(ack);
                        break;
                    default:
                        _microCAN2.Write(ack);
                        break;
                }
            } while (endOfBlocks == false);
            return dataBlocks;
        }

        /// <summary>
        /// Increments the counter and wraps 0xFF to 0x01, so 0x00 is never produced: 0x05 gives
        /// 0x06, and 0xFF gives 0x01 rather than the 0x00 a plain byte addition would give.
        /// </summary>
        private byte GetCounterByte(byte curCounter)
        {
            switch (curCounter)
            {
                case 0xFF:
                    return 0x01;
                default:
                    return (byte)(curCounter + 1);
            }
        }
    }

    /// <summary>
    /// Uses the same block framing, counter rule and block reader as KW1281, and differs in how
    /// Initialize, KeepAlive, Disconnect and SendRead use them.
    /// </summary>
    public class KW71 : IProtocol
    {
        private readonly ProtocolConfig _protocolConfig;
        private readonly MicroCAN2 _microCAN2;
        /// <summary>
        /// Last received block counter; Send and acknowledgements use its successor, as in KW1281.
        /// </summary>
        private byte _receivedCounterByte;

        public KW71(ProtocolConfig protocolConfig, MicroCAN2 microCAN2)
        {
            _protocolConfig = protocolConfig;
            _microCAN2 = microCAN2;
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Same handshake as KW1281's list overload, with MessageAddress and the same bytes,
        /// returning the opening blocks on success.
        /// </summary>
        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults)
        {
            _microCAN2.EnableDtr();
            _microCAN2.CommandMode();
            var command = new byte[8];
            _microCAN2.SetTimeouts(2500, 500);
            command[0] = 0x10;
            command[1] = _protocolConfig.MessageAddress;
            command[2] = 0x0a;
            command[3] = 0x02;
            command[4] = 0x08;
            command[5] = 0x01;
            command[6] = 0xF4;
            command[7] = 0x01;
            var responseKWP1281IDreq = _microCAN2.SendReadK2CP(command);
            // Read protocol id
            Logger.Info("K-Line initialize response: " + responseKWP1281IDreq.ConvertBytesToHexString());
            var msg = _microCAN2.ReadMessageK2CP();
            Logger.Info("K-Line initialize response have to be 0x39: " + msg.ConvertBytesToHexString());
            _microCAN2.SetTimeouts(500, 500);

            if (msg.Length > 1)
            {
                initResults = Read_KW71_Datablocks();
                return true;
            }
            initResults = new List<byte[]>();
            return false;
        }

        /// <summary>
        /// This overload uses InitAddress and 0x19 in the third byte, and waits 20 ms after the
        /// send before reading the reply message. It reads no blocks afterwards, and success is a
        /// reply longer than one byte.
        /// </summary>
        public bool Initialize(CommandContainer[] initialCommand)
        {
            _microCAN2.EnableDtr();
            _microCAN2.CommandMode();
            var command = new byte[8];
            _microCAN2.SetTimeouts(2500, 500);
            command[0] = 0x10;
            command[1] = _protocolConfig.InitAddress;
            command[2] = 0x19;
            command[3] = 0x02;
            command[4] = 0x08;
            command[5] = 0x01;
            command[6] = 0xF4;
            command[7] = 0x01;
            _microCAN2.SendReadK2CP(command);
            Thread.Sleep(20);
            var msg = _microCAN2.ReadMessageK2CP();
            _microCAN2.SetTimeouts(500, 500);

            if(msg.Length > 1)
            {
                return true;
            }
            return false;
        }

        public void ConfigureInterfaceForSimulation()
        {

        }

        /// <summary>
        /// keepAliveCommand needs at least one entry; only the first command is sent, and its reply
        /// is discarded.
        /// </summary>
        public void KeepAlive(CommandContainer[] keepAliveCommand)
        {

            var message = SendRead((keepAliveCommand[0]).command);// current data //KeepAlive_KW71
        }

        /// <summary>
        /// Sends a 0x09 block and reads the reply through the normal block path.
        /// </summary>
        public void Disconnect()
        {
            var command = new byte[] { 0x09 };
            SendRead(command);
        }

        /// <summary>
        /// Adds one entry per request, empty arrays included, so the result lines up with
        /// dataToSend index by index.
        /// </summary>
        public List<byte[]> SendRead(List<byte[]> dataToSend)
        {
            byte[] result = null;
            var message = new List<byte[]>();
            foreach (var mes in dataToSend)
            {
                result = mes;
                message.Add(SendRead(result));
            }
            return message;
        }

        /// <summary>
        /// Only the first reply block is returned; later blocks are still acknowledged by the
        /// reader and then dropped.
        /// </summary>
        public byte[] SendRead(byte[] dataToSend)
        {
            Send(dataToSend);
            var message = Read_KW71_Datablocks();
            if (message.Count > 0)
            {
                return message[0];
            }
            return new byte[0];
        }

        public byte[] Read()
        {
            var message = Read_KW71_Datablocks();
            if (message.Count > 0)
            {
                return message[0];
            }
            return new byte[0];
        }

        /// <summary>
        /// Same framing as KW1281: length of counter plus data plus trailing 0x03, then counter,
        /// data and 0x03.
        /// </summary>
        public void Send(byte[] dataToSend)
        {
            var command = new byte[dataToSend.Length + 3];
            command[0] = (byte)(dataToSend.Length + 2);
            command[1] = GetCounterByte(_receivedCounterByte);
            command[command.GetUpperBound(0)] = 0x03;
            for (var i = 0; i < dataToSend.Length; i++)
            {
                command[i + 2] = dataToSend[i];
            }
            _microCAN2.Write(command);
        }

        /// <summary>
        /// Same loop as the KW1281 reader: it stops on 0xF7 or 0xFE, acknowledges every other block
        /// and returns a zero length early.
        /// </summary>
        private List<byte[]> Read_KW71_Datablocks()
        {
            var dataBlocks = new List<byte[]>();
            var endOfBlocks = false;
            var ack = new byte[] { 0x03, 0x00, 0x09, 0x03 };
            do
            {
                var length = _microCAN2.ReadByte();
                Logger.Info("KW71 receive length: " + length.ConvertByteToHexString());
                _receivedCounterByte = _microCAN2.ReadByte();
                Logger.Info("KW71 receive counter: " + _receivedCounterByte.ConvertByteToHexString());
                var command = _microCAN2.ReadByte();
                Logger.Info("KW71 receive command 0xF6 or 0x09: " + command.ConvertByteToHexString());
                if (length == 0)
                {
                    return dataBlocks;
                }

                var data = new byte[length - 3];

                for (var i = 0; i < length - 3; i++)
                {
                    data[i] = _microCAN2.ReadByte();
                    Logger.Info($"KW71 receive data {i}: " + data[i].ConvertByteToHexString());
                }
                dataBlocks.Add(data);
                var checksum = _microCAN2.ReadByte();
                Logger.Info("KW71 receive checksum: " + checksum.ConvertByteToHexString());

                //counter will automatically calculated
                ack[1] = GetCounterByte(_receivedCounterByte);
                Logger.Info("KW71 send ack: " + data.ConvertBytesToHexString());
                Thread.Sleep(2);
                switch (command)
                {
                    case 0xf7:
                        endOfBlocks = true;
                        break;
                    case 0xFE:
                        endOfBlocks = true;
                        break;
                    case 0xf6:
                        _microCAN2.Write(ack);
                        break;
                    case 0x0a:
                        _microCAN2.Write(ack);
                        break;
                    case 0xfc:
                        _microCAN2.Write(ack);
                        break;
                    default:
                        _microCAN2.Write(ack);
                        break;
                }
            } while (endOfBlocks == false);
            return dataBlocks;
        }

        /// <summary>
        /// Wraps 0xFF to 0x01 so the counter never becomes 0x00.
        /// </summary>
        private byte GetCounterByte(byte curCounter)
        {
            switch (curCounter)
            {
                case 0xFF:
                    return 0x01;
                default:
                    return (byte)(curCounter + 1);
            }
        }
    }

    /// <summary>
    /// Telegram protocol whose Initialize picks one of four K2CP setup sequences and whose Read
    /// loop follows the ECU's negative replies.
    /// </summary>
    public class KWP2000 : IProtocol
    {
        private readonly ProtocolConfig _protocolConfig;
        private readonly MicroCAN2 _microCAN2;
        /// <summary>
        /// Last payload given to Send; Read compares the reply's first byte with it and resends it
        /// on some negative replies, so Send must run before Read.
        /// </summary>
        private byte[] _lastSend;

        public KWP2000(ProtocolConfig protocolConfig, MicroCAN2 microCAN2)
        {
            _protocolConfig = protocolConfig;
            _microCAN2 = microCAN2;
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A null InitType becomes FAST and is written back into the config. The case-insensitive
        /// switch handles FAST, SLOW and SLOW_KWP2000, while FAST_AND_SLOW matches only when
        /// InitType is exactly that upper-case text. Only initialCommands[0] is used, initResults
        /// always comes back empty, and unknown types return false.
        /// </summary>
        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults)
        {
            initResults = new List<byte[]>();

            if (_protocolConfig.InitType == null)
            {
                _protocolConfig.InitType = "FAST";
            }

            switch (_protocolConfig.InitType.ToUpper())
            {
                case "FAST":
                    return Init_Fast(initialCommands[0]);
                case "SLOW":
                    return Init_slow(initialCommands[0]);
                case "SLOW_KWP2000":
                    return Init_KWP2000_Slow(initialCommands[0]);
                default:
                    {
                        if (_protocolConfig.InitType == "FAST_AND_SLOW")
                        {
                            return Init_Fast_and_SLOW(initialCommands[0]);
                        }
                        break;
                    }
            }
            return false;
        }

        /// <summary>
        /// Every type is compared in upper case here, and a null default is stored as Fast. A null
        /// initialCommand is accepted only for FAST, where an empty command is passed on; the other
        /// types index the array directly.
        /// </summary>
        public bool Initialize(CommandContainer[] initialCommand)
        {
            if(_protocolConfig.InitType == null)
            {
                _protocolConfig.InitType = "Fast";
            }

            if (_protocolConfig.InitType.ToUpper() == "FAST")
            {
                if(initialCommand == null)
                {
                    return Init_Fast(new byte[0]);
                }
                return Init_Fast(initialCommand[0].command);
            }
            else if (_protocolConfig.InitType.ToUpper() == "SLOW")
            {
                return Init_slow(initialCommand[0].command);
            }
            else if (_protocolConfig.InitType.ToUpper() == "SLOW_KWP2000")
            {
                return Init_KWP2000_Slow(initialCommand[0].command);
            }
            else if (_protocolConfig.InitType.ToUpper() == "FAST_AND_SLOW")
            {
                return Init_Fast_and_SLOW(initialCommand[0].command);
            }
            return false;
        }

        private bool Init_Fast(byte[] cmd)
        {
            if (_protocolConfig.KLine == 3)
            {
                if (Try_slowInitFast(1, cmd))
                {
                    return true;
                }
                else
                {
                    return Try_slowInitFast(2, cmd);
                 }
            }
            else
            {
                return Try_slowInitFast(_protocolConfig.KLine, cmd);
            }
        }

        /// <summary>
        /// Sends a 5-byte K2CP message made of 0x12, MessageAddress, the line, and the inter-packet
        /// and inter-byte values that InterByteCalc derives from InterByteTime. The K2CP reply is
        /// read but not checked. Success rests only on ReadKeyBytes returning a non-empty telegram,
        /// after which cmd is sent once InterPacketTime has passed; the reply to cmd does not
        /// affect the result.
        /// </summary>
        private bool Try_slowInitFast(byte Kline, byte[] cmd)
        {
            _microCAN2.CommandMode();
            byte interByteCalc;
            byte interPacketCalc;
            _microCAN2.InterByteCalc(_protocolConfig.InterByteTime, out interByteCalc, out interPacketCalc);
            _microCAN2.SetTimeouts(500, 500);
            var slowInitFast = new byte[5];
            slowInitFast[0] = 0x12;
            slowInitFast[1] = _protocolConfig.MessageAddress;
            slowInitFast[2] = Kline;
            slowInitFast[3] = interPacketCalc;
            slowInitFast[4] = interByteCalc;
            _microCAN2.SetTimeouts(500, 500);

            _microCAN2.SendMessageK2CP(slowInitFast);
            var result = _microCAN2.ReadMessageK2CP();
            Logger.Info("K-Line SlowInitFast:" + slowInitFast.ConvertBytesToHexString(), 1);

            if (ReadKeyBytes().Length != 0)
            {
                Thread.Sleep(_protocolConfig.InterPacketTime);
                SendRead(cmd);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Differs from Init_slow only in the third byte, 0x1E instead of 0x0A. After the K2CP
        /// exchange it waits 50 ms and leaves the timeouts at 250, 250. Success needs a K2CP reply
        /// longer than one byte and then a reply to cmd longer than one byte.
        /// </summary>
        private bool Init_KWP2000_Slow(byte[] cmd)
        {
            _microCAN2.CommandMode();
            _microCAN2.SetTimeouts(2500, 500);
            byte interByteCalc;
            byte interPacketCalc;
            _microCAN2.InterByteCalc(_protocolConfig.InterByteTime, out interByteCalc, out interPacketCalc);
            var command = new byte[5];
            command[0] = 0x13;
            command[1] = _protocolConfig.InitAddress;
            command[2] = 0x1E;
            command[3] = interPacketCalc;
            command[4] = interByteCalc;
            _microCAN2.SendReadK2CP(command);
            // '*** Start read back and discard of echos
            var initResult = _microCAN2.ReadMessageK2CP();
            Logger.Info("K-Line SlowInit:" + initResult.ConvertBytesToHexString(), 1);
            // '*** End read back and discard of echos

            Thread.Sleep(50);
            _microCAN2.SetTimeouts(250, 250);
            if (initResult.Length > 1)
            {
                var result1 = SendRead(cmd);
                Logger.Info("K-Line SlowInit response:" + result1.ConvertBytesToHexString(), 1);
                if (result1.Length > 1)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Addresses the message with InitAddress, whereas the fast init uses MessageAddress, and
        /// succeeds only if both the K2CP reply and the reply to cmd are longer than one byte.
        /// </summary>
        private bool Init_slow(byte[] cmd)
        {
            _microCAN2.CommandMode();
            _microCAN2.SetTimeouts(2500, 500);
            byte interByteCalc;
            byte interPacketCalc;
            _microCAN2.InterByteCalc(_protocolConfig.InterByteTime, out interByteCalc, out interPacketCalc);
            var command = new byte[5];
            command[0] = 0x13;
            command[1] = _protocolConfig.InitAddress;
            command[2] = 0x0A;
            command[3] = interPacketCalc;
            command[4] = interByteCalc;
            _microCAN2.SendReadK2CP(command);
            // '*** Start read back and discard of echos
            var initResult = _microCAN2.ReadMessageK2CP();
            Logger.Info("K-Line SlowInit:" + initResult.ConvertBytesToHexString(), 1);
            // '*** End read back and discard of echos

            Thread.Sleep(50);
            _microCAN2.SetTimeouts(250, 250);
            
            if (initResult.Length > 1)
            {
                var result1 = SendRead(cmd);
                Logger.Info("K-Line SlowInit response:" + result1.ConvertBytesToHexString(), 1);
                if (result1.Length > 1)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        private bool Init_Fast_and_SLOW(byte[] cmd)
        {
            if (_protocolConfig.KLine == 3)
            {
                if (Try_fast_and_SlowInit(1, cmd))
                {
                    return true;
                }
                else
                {
                    return Try_fast_and_SlowInit(2, cmd);
                }
            }
            return Try_fast_and_SlowInit(_protocolConfig.KLine, cmd);
        }

        /// <summary>
        /// Sends a 6-byte message of 0x11, the line, the inter-packet and inter-byte values, and
        /// the baud divisor from KWPBaudToUBRR with its high byte first. The K2CP reply is read and
        /// ignored, and success depends only on cmd getting a reply longer than one byte.
        /// </summary>
        private bool Try_fast_and_SlowInit(byte Kline, byte[] cmd)
        {
            _microCAN2.CommandMode();
            _microCAN2.SetTimeouts(500, 500);

            byte interByteCalc;
            byte interPacketCalc;
            _microCAN2.InterByteCalc(_protocolConfig.InterByteTime, out interByteCalc, out interPacketCalc);

            var fireData1 = new byte[5];
            fireData1[0] = 0x11;
            fireData1[1] = Kline; //Datenform
            fireData1[2] = interPacketCalc;
            fireData1[3] = interByteCalc;

            byte value1;
            byte value2;
            _microCAN2.KWPBaudToUBRR((uint)_protocolConfig.BaudRate, out value1, out value2);
            var slowInitFast = new byte[6];
            slowInitFast[0] = fireData1[0];
            slowInitFast[1] = fireData1[1];
            slowInitFast[2] = fireData1[2];
            slowInitFast[3] = fireData1[3];
            slowInitFast[4] = value2; //Hibyte
            slowInitFast[5] = value1; //LowByte
            _microCAN2.SendMessageK2CP(slowInitFast);
            _microCAN2.ReadMessageK2CP();
            var result = SendRead(cmd);
            Logger.Info("K-Line FastAndSlowInit response:" + result.ConvertBytesToHexString(), 1);

            if (result.Length > 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// keepAliveCommand needs at least one entry; the first command goes through the full
        /// SendRead path, retries included, and the reply is discarded.
        /// </summary>
        public void KeepAlive(CommandContainer[] keepAliveCommand)
        {

            var message = SendRead((keepAliveCommand[0]).command);// current data

        }

        /// <summary>
        /// Builds the same 6-byte setup as Try_fast_and_SlowInit, with 1 in the line position, but
        /// sends no request afterwards, so only the adapter is configured.
        /// </summary>
        public void ConfigureInterfaceForSimulation()
        {
            _microCAN2.CommandMode();
            _microCAN2.SetTimeouts(500, 500);
            byte interByteCalc;
            byte interPacketCalc;
            _microCAN2.InterByteCalc(_protocolConfig.InterByteTime, out interByteCalc, out interPacketCalc);

            var fireData1 = new byte[5];
            fireData1[0] = 0x11;
            fireData1[1] = 1; //Datenbyte

            fireData1[2] = interPacketCalc;
            fireData1[3] = interByteCalc;

            byte low;
            byte high;
            _microCAN2.KWPBaudToUBRR((uint)_protocolConfig.BaudRate, out low, out high);
            var slowInitFast = new byte[6];
            slowInitFast[0] = fireData1[0];
            slowInitFast[1] = fireData1[1];
            slowInitFast[2] = fireData1[2];
            slowInitFast[3] = fireData1[3];
            slowInitFast[4] = high; //Hibyte
            slowInitFast[5] = low;
            _microCAN2.SendMessageK2CP(slowInitFast);
            _microCAN2.ReadMessageK2CP();
        }

        /// <summary>
        /// Sends 0x82 and waits for a reply through the normal Read loop before logging.
        /// </summary>
        public void Disconnect()
        {
            var command = new byte[] { 0x82 };
            SendRead(command);
            Logger.Info("Disconnect sent");
        }

        /// <summary>
        /// Sends each request in order and keeps one reply per request, including empty ones.
        /// </summary>
        public List<byte[]> SendRead(List<byte[]> dataToSend)
        {
            return dataToSend.Select(t => SendRead(t)).ToList();
        }

        /// <summary>
        /// Waits InterPacketTime between writing the request and starting the read loop.
        /// </summary>
        public byte[] SendRead(byte[] dataToSend)
        {
            Send(dataToSend);
            Thread.Sleep(_protocolConfig.InterPacketTime);
            return Read();
        }

        /// <summary>
        /// Loops over telegrams until it finds a positive reply, a negative reply that ends the
        /// wait, or a passed deadline, and returns the last telegram read.
        /// </summary>
        public byte[] Read()
        {
            var exit = false;
            // The deadline starts 800 past the current timeGetTime value and is extended by some
            // negative replies.
            var time = timeGetTime() + 800;
            var responsePending = false;
            byte[] message;
            do
            {
                message = ReadKeyBytes();
                if (message.Length != 0)
                {
                    // A positive reply starts with the request's first byte plus 0x40, so request
                    // 0x21 expects 0x61; since the sum is an int, a request byte of 0xC0 or above
                    // can never pass this test.
                    if (message[0] == _lastSend[0] + 64)
                    {
                        break;
                    }

                    // For 0x7F the code in the third byte decides whether to stop, resend
                    // _lastSend or keep waiting with a later deadline.
                    if (message[0] == 0x7f)
                    {
                        switch (message[2])
                        {
                            // Adds 15000 to the deadline and raises the read timeout to 12000 so
                            // that a slow final reply can still arrive; responsePending makes the
                            // loop restore 500, 500 afterwards.
                            case 0x78:
                                time += 15000;
                                // The longer read timeout set here lasts until Read returns.
                                responsePending = true;
                                _microCAN2.SetTimeouts(12000, 500);
                                break;
                            // Waits 50 ms, resends the same request and allows 700 more before the
                            // deadline.
                            case 0x21:
                                time += 700;
                                Thread.Sleep(50);
                                Send(_lastSend);
                                break;
                            case 0x22:
                                exit = true;
                                break;
                            // Waits 900 ms before resending and allows 15000 more.
                            case 0x23:
                                time += 15000;
                                Thread.Sleep(900);
                                Send(_lastSend);
                                break;
                            default:
                                exit = true;
                                break;
                        }
                    }
                }
                // Checked on every pass, whatever was read, so telegrams that are neither the
                // expected positive reply nor 0x7F are skipped until time runs out; the value
                // returned may then be empty or unrelated.
                if (time < timeGetTime())
                {
                    exit = true;
                }
            } while (!exit);
            // setting back default timeout
            if (responsePending)
            {
                _microCAN2.SetTimeouts(500, 500);
            }
            return message;
        }

        /// <summary>
        /// Reads one telegram byte by byte and returns it with its header removed by
        /// RemoveResponseHeaderKwp2000; Read then inspects index 0 of that result.
        /// </summary>
        private byte[] ReadKeyBytes()
        {
            // The static flag is cleared first so that it reflects only this telegram.
            MicroCAN2.ChecksumError = false;

            // The 2500 abort deadline is checked only after each data byte, so waits on the header
            // or checksum bytes are not cut short by it.
            var timeForAbort = timeGetTime() + 2500;
            //'*** Start Read KW2000 Telegram
            var format = _microCAN2.ReadByte();
            // A zero format byte is taken as no response, and nothing else is read.
            if (format == 0)
            {
                Logger.Info("No response received");
                return new byte[0];
            }
            var formatByte = format;
            var receiver = _microCAN2.ReadByte();
            var transmitter = _microCAN2.ReadByte();

            int length;
            // A format of exactly 0x80 means a separate length byte follows; otherwise the length
            // is the format with bit 7 flipped, so 0x83 gives 3 and 0x03 gives 131.
            if (formatByte == 0x80)
            {
                length = _microCAN2.ReadByte();
            }
            else
            {
                length = formatByte ^ 0x80;
            }

            // The telegram is rebuilt in the long-header form 0x80, receiver, transmitter, length,
            // data, checksum whatever header arrived, so 3 data bytes give 8 bytes.
            var handled = new byte[length + 5];
            handled[0] = 0x80; //Format byte
            handled[1] = receiver;
            handled[2] = transmitter;
            handled[3] = (byte)length;
            for (var count = 0; count < length; count++)
            {
                handled[count + 4] = _microCAN2.ReadByte();
                if (timeGetTime() > timeForAbort)
                {
                    return new byte[0];
                }
            }
            // The checksum is computed while the last slot is still zero, before the received
            // checksum byte is stored there.
            var checksum = ProtocolUtil.CalcChecksumKWP2000(handled);
            var read = _microCAN2.ReadByte();
            // A mismatch only sets the flag and logs; the telegram is still stored and returned.
            if (read != checksum)
            {
                MicroCAN2.ChecksumError = true;// set Global 
                Logger.Error("Checksum incorrect");
            }
            //'*** End Read KW2000 Telegram
            handled[handled.GetUpperBound(0)] = read;
            Logger.Info("Telegram: " + handled.ConvertBytesToHexString());
            return handled.RemoveResponseHeaderKwp2000();
        }

        /// <summary>
        /// _lastSend is stored before the write so that Read can match the reply and resend. A
        /// positive InterByteTime selects the Write overload that takes it; otherwise the formatted
        /// frame with MessageAddress and ToolAddress is written in one call.
        /// </summary>
        public void Send(byte[] dataToSend)
        {
            _lastSend = dataToSend;
            if (_protocolConfig.InterByteTime > 0)
            {
                _microCAN2.Write(ProtocolUtil.KWP2000FormatMessage(_protocolConfig.MessageAddress, _protocolConfig.ToolAddress, dataToSend), _protocolConfig.InterByteTime);
                return;
            }
               
             _microCAN2.Write(ProtocolUtil.KWP2000FormatMessage(_protocolConfig.MessageAddress, _protocolConfig.ToolAddress, dataToSend));
            
        }
    }
}
