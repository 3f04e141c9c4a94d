/*
 * Runs a TP2.0 session over the same CAN adapter. TP20Init configures the adapter, asks for a
 * channel on CAN id 0x200 and stores the transmit id from the answer in _txId, which later frames
 * use. Requests flow SendRead → Send, which prefixes a 2-byte length, segments the data with 4-bit
 * send sequence numbers and reads one acknowledgement. Read then polls ReadMessage for the
 * positive reply and finishes with a keep-alive. ReadMessage reassembles incoming frames and acks
 * them with 0xB0 plus the next receive sequence. Both counters are zeroed and _txId is set by
 * TP20Init, so it must run first.
 */
namespace DiagnoseFramework.K2CP
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using NLog;

    public class Tp20Protocol : IProtocol
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        private readonly ProtocolConfig _protocolConfig;

        private readonly MicroCAN2 _microCAN2;

        /// <summary>
        /// Raw payload last given to Send, without the length prefix. Read compares the reply's
        /// first byte against its first byte and resends it.
        /// </summary>
        private byte[] _sendMessage;

        /// <summary>
        /// Low nibble of the peer's sequence, advanced by one (wrapping 0x0F to 0) before each ack.
        /// </summary>
        private byte _receiveSeq;

        /// <summary>
        /// Next send sequence 0..15, advanced by NextSendSequence for every frame Send emits.
        /// </summary>
        private byte _sendSeq;

        /// <summary>
        /// CAN id for all frames after channel setup. 0 means no channel was granted.
        /// </summary>
        private ushort _txId;

        public Tp20Protocol(ProtocolConfig protocolConfig, MicroCAN2 microCAN2)
        {
            _protocolConfig = protocolConfig;
            _microCAN2 = microCAN2;
        }

        /// <summary>
        /// Only the first command is sent, via TP20Init. On success the list holds the connect
        /// reply followed by the remaining commands unchanged, e.g. [reply, cmd1, cmd2] for three
        /// commands. On failure it stays empty.
        /// </summary>
        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults)
        {
            initResults = new List<byte[]>();
            byte[] initResult = new byte[0];

            var initOk = TP20Init(initialCommands[0], out initResult);
            if (initOk)
            {
                initResults.Add(initResult);
                // skip first init command, this is K2CP, not TP16 communication
                for (var i = 0; i < initialCommands.Count - 1; i++)
                {
                    initResults.Add(initialCommands[i + 1]);
                }
            }

            return initOk;
        }

        /// <summary>
        /// Same start-up as above, but the connect reply is discarded and only success is returned.
        /// </summary>
        public bool Initialize(CommandContainer[] initialCommand)
        {
            byte[] a = new byte[0];
            bool result = TP20Init(initialCommand[0].command, out a);
            return result;
        }

        /// <summary>
        /// Order matters: the sequences are cleared, the adapter is configured, a channel is
        /// requested, and only then is the connect command sent on the granted id. Success needs
        /// only a reply longer than one byte, and its service byte is not checked.
        /// </summary>
        private bool TP20Init(byte[] commandConnect, out byte[] result)
        {
            _receiveSeq = 0;
            _sendSeq = 0;
            _microCAN2.CommandMode();
            var initData = new byte[42];
            initData[0] = 13;    // 0D
            initData[1] = 1;     // 01
            initData[2] = 3;     // 03
            initData[3] = 2;     // 02
            initData[4] = 1;     // 01
            initData[41] = 0x10; // 10

            // After the setup block is sent its answer is read, and the 20 ms pause and purge
            // clear the receive buffer before the channel request.
            _microCAN2.SendMessageK2CP(initData);
            _microCAN2.ReadMessageK2CP();
            Thread.Sleep(20);
            _microCAN2.PurgeRX();

            s_logger.Info("ConnectionClass: address to connect to:" + Convert.ToString(_protocolConfig.InitAddress, 16));

            var TP20_servicePacket = new byte[] { 0x00, 0xc0, 0x00, 0x10, 0x01, 0x03, 0x01 };

            // Byte 0 of the channel request carries the module address from InitAddress; the rest
            // is fixed.
            TP20_servicePacket[0] = _protocolConfig.InitAddress;
            StringFunctions.ConvertBytesToHexString(TP20_servicePacket);

            _txId = 0;
            // Up to 10 tries, each waiting 100 ms, so a silent module costs about a second before
            // failure.
            for (var i = 0; i < 10; i++)
            {
                _microCAN2.CANSend(0x200, TP20_servicePacket, false);
                var pid9PinMessage = _microCAN2.ReadCANMessage(100);

                // check response
                if (pid9PinMessage.Length > 12 && pid9PinMessage[6] == 0xd0)
                {
                    _txId = BitConverter.ToUInt16(pid9PinMessage, 9);
                    s_logger.Info("New transmit id = " + Convert.ToString(_txId, 16) + " is set!");

                    StringFunctions.ConvertBytesToHexString(pid9PinMessage);
                    break;
                }
            }

            if (_txId == 0)
            {
                s_logger.Info("No response from connected module!");
                result = new byte[0];
                return false;
            }

            s_logger.Info("Start data communication!");

            var TP20_BreakParams = new byte[] { 0xA0, 0x0F, 0x8a, 0xff, 0x32, 0xff };
            // This frame is sent on the new id, and its answer is read and discarded before the
            // first request.
            _microCAN2.CANSend(_txId, TP20_BreakParams, false);
            _microCAN2.ReadCANMessage(250);

            result = SendRead(commandConnect);

            if (result.Length > 1)
                return true;

            return false;
        }

        public void ConfigureInterfaceForSimulation()
        {
            // nothing to configure
        }

        public void Disconnect()
        {
            // Closes the channel with a single 0xA8 on the granted id and waits up to 100 ms for
            // an answer, which is discarded. _txId is left unchanged.
            _microCAN2.CANSend(_txId, new byte[] { 0xA8 }, false);

            _microCAN2.ReadCANMessage(100);
            s_logger.Info("Communication closed!");
        }

        public void KeepAlive(CommandContainer[] keepAliveCommand)
        {
            // Ignores its argument, so Read can pass null. It sends one 0xA3 frame on _txId and
            // discards any answer within 100 ms, without touching the sequence counters.
            var TP20_KeepAlive = new byte[] { 0xA3 };

            _microCAN2.CANSend(_txId, TP20_KeepAlive, false);

            _microCAN2.ReadCANMessage(100);

            s_logger.Info("TP20: only keepalive sent!");
        }

        public List<byte[]> SendRead(List<byte[]> dataToSend)
        {
            // Requests run one after another, and each reply, possibly empty, sits at the same
            // index in the result.
            var values = new List<byte[]>();
            foreach (var send in dataToSend)
            {
                values.Add(SendRead(send));
            }

            return values;
        }

        public byte[] SendRead(byte[] dataToSend)
        {
            // The payload goes out as given, without KWP2000 formatting, so Read expects the reply
            // to start with the payload's first byte plus 64.
            this.Send(dataToSend);
            return this.Read();
        }

        public byte[] Read()
        {
            // Polls for 400 ms at first, extended by busy or pending replies, and returns the last
            // frame read. Unknown negative codes stop the loop without logging. Other unexpected
            // frames are dropped silently, and a keep-alive frame follows the loop on every exit.
            var stopBecauseError = false;
            var endTime = ProtocolUtil.timeGetTime() + 400;
            var firstResponsePending = false;

            byte[] data;
            do
            {
                data = this.ReadMessage(_protocolConfig.ToolAddress);
                if (data.Length != 0)
                {
                    if (data[0] == _sendMessage[0] + 64)       // ECU address + 64
                    {
                        break;
                    }

                    // Byte 2 of a negative reply picks the action. 0x21 waits 500 ms and resends
                    // with 700 ms more. 0x23 waits 900 ms, resends, adds 15 s and from then on
                    // resends on every empty poll. 0x22 and unknown codes stop the loop.
                    if (data[0] == 0x7F)
                    {
                        if (data[2] == 0x78)       // still working, wait
                        {
                            endTime += 15000;
                            _microCAN2.SetTimeouts(12000, 500);
                        }
                        else if (data[2] == 0x21)
                        {
                            endTime += 700;
                            Thread.Sleep(500);      // wait some time before sending again
                            Send(_sendMessage);
                        }
                        else if (data[2] == 0x22)
                        {
                            stopBecauseError = true;
                        }
                        else if (data[2] == 0x23)
                        {
                            firstResponsePending = true;
                            endTime += 15000;
                            Thread.Sleep(900);      // wait some time before sending again
                            Send(_sendMessage);
                        }
                        else
                        {
                            stopBecauseError = true;
                        }
                    }
                }
                else
                {
                    if (firstResponsePending)
                    {
                        Send(_sendMessage);
                    }

                    Thread.Sleep(20);
                }

                if (endTime < ProtocolUtil.timeGetTime())
                {
                    stopBecauseError = true;
                }
            }
            while (!stopBecauseError);

            // setting back default timeout
            _microCAN2.SetTimeouts(500, 500);

            // Null is accepted because KeepAlive never reads its argument. This call also adds up
            // to 100 ms to every request.
            KeepAlive(null);

            return data;
        }

        /// <summary>
        /// Read message in TP2.0 protocol
        /// </summary>
        public byte[] ReadMessage(uint canAddress)
        {
            // Returns one reassembled payload, or an empty array when nothing usable arrived
            // within the 100 ms read and two 75 ms retries.
            bool gotFirstMessage;
            var responseMessage = new byte[] { 0xB0 };

            var canInMessage = _microCAN2.ReadCANMessage(100, out gotFirstMessage);
            var message = _microCAN2.RemoveCANWrapper(canInMessage);

            s_logger.Info("TP20: received raw message " + StringFunctions.ConvertBytesToHexString(message));

            // second try
            for (var i = 0; i < 2; i++)
            {
                if (message.Length != 0)
                    break;

                message = _microCAN2.RemoveCANWrapper(_microCAN2.ReadCANMessage(75, out gotFirstMessage));
            }

            if (message.Length > 2)
            {
                // Bit 0x10 is tested first, so a header with both 0x10 and 0x20 set is read as a
                // single frame. Only byte 2 sets the length, and the payload starts at index 3.
                // For example, [0x13, 0x00, 0x02, 0x50, 0x01] returns [0x50, 0x01] and is acked
                // with 0xB4.
                if ((message[0] & 16) == 0x10) // single message
                {
                    // set data length 
                    var retMessage = new byte[(byte)message[2]];
                    for (var j = 0; j < retMessage.Length; j++)
                    {
                        try
                        {
                            retMessage[j] = message[j + 3];
                        }
                        catch
                        {
                            s_logger.Info("TP20: Message copy error!");
                        }
                    }

                    s_logger.Info("NormalRead:" + StringFunctions.ConvertBytesToHexString(retMessage));

                    // The ack carries the received sequence plus one, wrapping 0x0F to 0x00.
                    _receiveSeq = (byte)(message[0] & 0xf);
                    s_logger.Info("Rx:" + Convert.ToString(_receiveSeq, 16));
                    if (_receiveSeq == 0x0f)
                    {
                        _receiveSeq = 0;
                    }
                    else
                    {
                        _receiveSeq++;
                    }

                    responseMessage[0] = (byte)(0xb0 | _receiveSeq);
                    
                    _microCAN2.CANSend(_txId, responseMessage, false);

                    Thread.Sleep(10);

                    return retMessage;
                }
                else if ((message[0] & 32) == 0x20)    // multi segment message
                {
                    var confirmMessageSend = new byte[] { 0xB0 };

                    // set data length: high byte, then low byte
                    var data = new byte[message[1] << 8 | message[2]];

                    // The first segment contributes at most 5 bytes, from indices 3..7.
                    var cnt = 0;
                    for (var i = 3; i < 8 && i < message.Length && cnt < data.Length; i++)
                    {
                        data[cnt++] = message[i];
                    }

                    var stop = false;
                    do
                    {
                        // Each following frame waits up to 200 ms and adds its bytes from index 1
                        // on. A read that reports no frame ends reassembly early, leaving the tail
                        // zero.
                        var message1 = _microCAN2.RemoveCANWrapper(_microCAN2.ReadCANMessage(200, out gotFirstMessage));

                        if (!gotFirstMessage)
                        {
                            s_logger.Info("TP20: NechceNormalnyRead");
                            stop = true;
                        }
                        else
                        {
                            // Only the last frame's sequence is kept, so a single ack at the end
                            // covers the whole reply. Example: length 0x000C with segments 0x21 (5
                            // bytes) and 0x12 (7 bytes) fills 12 bytes and sends 0xB3.
                            _receiveSeq = (byte)(message1[0] & 15);

                            for (var j = 1; j < message1.Length; j++)
                            {
                                if (cnt == data.Length)
                                {
                                    break;
                                }


                                data[cnt++] = message1[j];
                            }

                            if (cnt >= data.Length)
                            {
                                stop = true;
                            }
                        }
                    }
                    while (!stop);

                    s_logger.Info("Rx:" + Convert.ToString(_receiveSeq, 16));

                    if (_receiveSeq == 0x0f)
                    {
                        _receiveSeq = 0;
                    }
                    else
                    {
                        _receiveSeq++;
                    }

                    confirmMessageSend[0] = (byte)(0xB0 | _receiveSeq);
                    _microCAN2.CANSend(_txId, confirmMessageSend, false);

                    s_logger.Info("NormalRead:" + StringFunctions.ConvertBytesToHexString(data));

                    return data;
                }
                else
                {
                    return new byte[0];
                }
            }
            else
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// Send message in TP2.0 protocol
        /// </summary>
        public void Send(byte[] dataToSend)
        {
            // The raw payload is stored for Read before the length prefix is added.
            _sendMessage = dataToSend;
            // Two bytes go in front of the payload: the length's high byte, then its low byte.
            var dataToSend1 = new byte[dataToSend.Length + 2];
            dataToSend1[0] = (byte)(dataToSend.Length >> 8);
            dataToSend1[1] = (byte)dataToSend.Length;

            dataToSend.CopyTo(dataToSend1, 2);

            s_logger.Info("TP20:" + StringFunctions.ConvertBytesToHexString(dataToSend));

            // After prefixing, up to 7 bytes (payloads up to 5 bytes) go in one frame with header
            // 0x1s. For example, [0x22, 0xF1, 0x90] becomes [0x1s, 0x00, 0x03, 0x22, 0xF1, 0x90].
            // Longer data takes ceil(length / 7) segments with 0x2s headers and 0x1s only on the
            // last. Here s is the running send sequence.
            if (dataToSend1.Length > 7)
            {
                var numberOfSegmentsToBeSend = dataToSend1.Length / 7;

                if ((dataToSend1.Length - numberOfSegmentsToBeSend * 7) > 0)
                    numberOfSegmentsToBeSend++;

                var segmentIndex = 0;
                var dataIndex = 0;
                var messagesToBeSend = new byte[numberOfSegmentsToBeSend][];

                for (var i = 0; i < numberOfSegmentsToBeSend; i++)
                {
                    if (segmentIndex == 0)
                    {
                        var outMessage = new byte[8];

                        outMessage[0] = this.NextSendSequence(0x20);


                        for (var n = 1; n < outMessage.Length; n++)
                        {
                            outMessage[n] = dataToSend1[dataIndex];
                            dataIndex++;
                        }

                        messagesToBeSend[0] = outMessage;
                        segmentIndex++;
                    }
                    else
                    {
                        // Remaining bytes plus the header, capped at 8. For example, a 10-byte
                        // payload gives 12 bytes, split into two segments of 8 and 6 bytes.
                        var datalen = dataToSend1.Length - dataIndex + 1;

                        if (datalen > 8)
                        {
                            datalen = 8;
                        }

                        var outMessage = new byte[datalen];

                        if (segmentIndex == numberOfSegmentsToBeSend - 1)
                        {
                            outMessage[0] = this.NextSendSequence(0x10);
                        }
                        else
                        {
                            outMessage[0] = this.NextSendSequence(0x20);
                        }

                        for (var n = 1; n < outMessage.Length; n++)
                        {
                            if (dataIndex < dataToSend1.Length)
                            {
                                outMessage[n] = dataToSend1[dataIndex];
                            }

                            dataIndex++;
                        }

                        messagesToBeSend[segmentIndex] = outMessage;
                        segmentIndex++;
                    }
                }

                for (var i = 0; i < segmentIndex; i++)
                {
                    _microCAN2.CANSend(_txId, messagesToBeSend[i], false);
                    Thread.Sleep(5);
                }
            }
            else
            {
                var aCanBuffer = new byte[dataToSend1.Length + 1];
                aCanBuffer[0] = this.NextSendSequence(0x10);
                dataToSend1.CopyTo(aCanBuffer, 1);
                _microCAN2.CANSend(_txId, aCanBuffer, false);
            }

            // One frame is read back for up to 100 ms. If byte 5 has bits 0xB0 set, those bits are
            // cleared and the rest becomes the receive sequence, e.g. 0xB5 gives 5.
            var message = _microCAN2.ReadCANMessage(100);
            if (message.Length > 5 && (message[5] & 0xB0) == 0xB0)
            {
                _receiveSeq = (byte)(message[5] ^ 0xB0);
            }
        }

        /// <summary>
        /// Returns the header base plus the current counter, then advances the counter, wrapping
        /// from 15 to 0. With the counter at 15 and base 0x20 it returns 0x2F and the counter
        /// becomes 0.
        /// </summary>
        private byte NextSendSequence(byte newByte)
        {
            var send = (byte)(newByte + _sendSeq);

            _sendSeq++;

            if (_sendSeq == 0x10)
            {
                _sendSeq = 0;
            }

            return send;
        }
    }
}
