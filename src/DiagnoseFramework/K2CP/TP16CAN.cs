/*
 * Runs a diagnostic session over a CAN adapter. TP16Init puts the adapter in command mode, pushes
 * a 42-byte setup block, then sends a fixed frame sequence to the route and source CAN ids before
 * sending the connect command. Each request goes SendRead → Send, which splits a KWP2000-formatted
 * frame into CAN parts of up to 8 bytes. Read then polls TP16ReadMessage until it gets the
 * matching positive reply, a final negative reply or a timeout. Send stores the frame in
 * _sendMessage, and Read uses it both to recognise the reply and to resend, so Send must run
 * before Read.
 */
namespace DiagnoseFramework.K2CP
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public class TP16CAN : IProtocol
    {
        private readonly ProtocolConfig _protocolConfig;
        private readonly MicroCAN2 _microCAN2;
        /// <summary>
        /// Last frame handed to Send, already KWP2000-formatted by SendRead. Read takes the
        /// expected service byte from it and resends it on busy replies. It is null until the first
        /// Send.
        /// </summary>
        private byte[] _sendMessage;

        public TP16CAN(ProtocolConfig protocolConfig, MicroCAN2 microCAN2)
        {
            _protocolConfig = protocolConfig;
            _microCAN2 = microCAN2;
        }

        /// <summary>
        /// Only the first command goes to the bus, through TP16Init. On success the result list
        /// holds an empty array followed by the remaining commands unchanged, not their replies:
        /// for three commands it is [empty, cmd1, cmd2]. On failure the list stays empty, and an
        /// empty command list throws from the indexer.
        /// </summary>
        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults)
        {
            initResults = new List<byte[]>();
            byte[] initResult = new byte[0];
            var initOk = TP16Init(initialCommands[0]);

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
        /// Brings the link up in a fixed order and returns true only when the connect command's
        /// positive reply arrives. The early exits are an empty route config and no reply to the
        /// route frame within 200 ms. Replies to the setup, channel and ack frames are read and
        /// discarded, so their content does not affect the result.
        /// </summary>
        public bool TP16Init(byte[] commandConnect)
        {
            uint TEL_SOURCE_ID = _protocolConfig.SourceCanId;
            // The adapter goes into command mode, receives the 42-byte block and its answer is
            // read. The 20 ms pause and purge then drop anything left in the receive buffer before
            // the CAN frames start.
            _microCAN2.CommandMode();
            var aData = new byte[42];
            aData[0] = 13;
            aData[1] = 1;
            aData[2] = 3;
            aData[3] = 2;
            aData[4] = 0;
            aData[5] = 2;
            aData[6] = 2;
            aData[15] = 0;
            aData[19] = 0;
            aData[23] = 0;
            aData[27] = 0;
            aData[31] = 0;
            aData[41] = 0x10;

            _microCAN2.SendMessageK2CP(aData);
            _microCAN2.ReadMessageK2CP();

            Thread.Sleep(20);
            _microCAN2.PurgeRX();

            // CAN Bus check
            var CAN_CHECK1 = new byte[] { 0xAA };

            // setup message
            var CAN_SETUP = new byte[] { 0xA0, 0x0F, 0xca, 0x72, 0x32, 0xCA };

            // setup Acknowledge message
            var CAN_SETUP_ACK = new byte[] { 0x30, 0x70 };

            // Chnage setup channel
            var CAN_SETUP_CHANNEL = new byte[] { 0x30, 0x00 };
            var CAN_OK = new byte[] { 0xB1 };


            // begin CAN bus initialization

            // send CAN check message
            _microCAN2.CANSend(0x7ff, CAN_CHECK1, false);
            Thread.Sleep(20);

            // verify whether requested route config is available
            if (_protocolConfig.RouteConfig.Length == 0)
            {
                _microCAN2.LogEvent("Unknown route config");
                return false;
            }

            // send first part of routing config
            _microCAN2.CANSend(_protocolConfig.RouteCanId, _protocolConfig.RouteConfig, false);
            // An empty reply here aborts initialisation. This is the only setup step whose answer
            // is checked.
            if (_microCAN2.ReadCANMessage(200).Length < 1)
                return false;

            Thread.Sleep(2);

            // send setup message
            _microCAN2.CANSend(TEL_SOURCE_ID, CAN_SETUP, false);
            _microCAN2.ReadCANMessage(200);

            Thread.Sleep(2);

            // CAN communication
            CAN_SETUP_CHANNEL[1] = _protocolConfig.InitAddress;
            // A zero address is only logged. The channel frame is still sent with 0 and
            // initialisation continues.
            if (CAN_SETUP_CHANNEL[1] == 0)
            {
                _microCAN2.LogEvent("Digimobil not working with this port");
            }

            // send Digimobil address
            _microCAN2.CANSend(TEL_SOURCE_ID, CAN_SETUP_CHANNEL, false);
            _microCAN2.ReadCANMessage(200);

            _microCAN2.CANSend(TEL_SOURCE_ID, CAN_OK, false);
            Thread.Sleep(12);

            // send another ack
            _microCAN2.CANSend(TEL_SOURCE_ID, CAN_SETUP_ACK, false);
            _microCAN2.ReadCANMessage(200);

            Thread.Sleep(20);
            _microCAN2.CANSend(TEL_SOURCE_ID, CAN_OK, false);
            Thread.Sleep(2);

            // purge all left data
            _microCAN2.PurgeRX();

            // WAIT 40ms (response time for connection message)
            Thread.Sleep(40);

            // The connect command goes through the normal SendRead path, so it gets KWP2000
            // formatting, segmentation and Read's retry rules.
            var result = SendRead(commandConnect);

            // Positive reply rule: the first byte equals the command's first byte plus 64, e.g.
            // 0x10 sent, 0x50 expected. A one-byte reply is rejected even if it matches.
            if (result.Length > 1 && result[0] == commandConnect[0] + 64)
                return true;

            return false;
        }

        /// <summary>
        /// Uses only the first container's command and returns TP16Init's result directly, with no
        /// result list.
        /// </summary>
        public bool Initialize(CommandContainer[] initialCommand)
        {
            return TP16Init(initialCommand[0].command);
        }

        public void KeepAlive(CommandContainer[] keepAliveCommand)
        {
            // Keeps the session alive with a full request round trip using the first command. The
            // reply is discarded, and Read's normal timeouts and resends apply.
            SendRead(keepAliveCommand[0].command);
        }

        public void ConfigureInterfaceForSimulation()
        {
            throw new NotSupportedException();
        }

        public void Disconnect()
        {
            // Sends a single 0xA8 frame to DeviceCanId, while requests go to SourceCanId, and
            // reads no answer.
            _microCAN2.CANSend(_protocolConfig.DeviceCanId, new byte[] { 0xA8 }, false);
        }

        /// <summary>
        /// Sends the requests one at a time in list order. Each reply, possibly empty or negative,
        /// sits at the same index in the result.
        /// </summary>
        public List<byte[]> SendRead(List<byte[]> dataToSend)
        {
            var values = new List<byte[]>();
            foreach (var send in dataToSend)
            {
                values.Add(SendRead(send));
            }

            return values;
        }

        public byte[] SendRead(byte[] dataToSend)
        {
            // Wraps the payload as a KWP2000 message with MessageAddress as target and 0xF1 as
            // source before segmenting. Read later depends on this formatted layout to find the
            // service byte.
            var data1 = ProtocolUtil.KWP2000FormatMessage(_protocolConfig.MessageAddress, 0xf1, dataToSend);
            Send(data1);
            return Read();
        }

        /// <summary>
        /// Polls for up to 400 ms, extended by each pending or busy reply, and returns the last
        /// frame read. That is the positive reply on success. After a timeout or stop it can be a
        /// negative reply, an unrelated frame or an empty array, so callers must check the content.
        /// </summary>
        public byte[] Read()
        {
            var stopBecauseError = false;
            var endTime = ProtocolUtil.timeGetTime() + 400;
            var firstResponsePending = false;

            byte[] data;
            do
            {
                data = TP16ReadMessage();
                if (data.Length != 0)
                {
                    // The service byte follows the header of the wrapped frame: index 3 in the short
                    // form, index 4 in the 0x80 form. Its value plus 64 marks the positive reply.
                    if (data[0] == _sendMessage[_sendMessage[0] == 0x80 ? 4 : 3] + 64)       // ECU address + 64
                    {
                        break;
                    }

                    // For a negative reply, byte 2 picks the action. 0x78 also adds 15 s and
                    // raises the adapter timeouts. 0x21 adds 700 ms, waits 500 ms and resends.
                    // 0x23 adds 15 s, waits 900 ms, resends and from then on also resends on every
                    // empty poll. 0x22 and other codes stop the loop.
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
                            Thread.Sleep(500); // wait some time before sending again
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
                            Thread.Sleep(900); // wait some time before sending again
                            Send(_sendMessage);
                        }
                        else
                        {
                            _microCAN2.LogEvent("Unknown error code: " + StringFunctions.ConvertByteToHexString(data[2]));
                            stopBecauseError = true;
                        }
                    }
                    else
                    {
                        // Any other frame is only logged, and the loop keeps polling until the
                        // deadline.
                        _microCAN2.LogEvent("Not correct response: " + StringFunctions.ConvertBytesToHexString(data));
                    }
                }
                else
                {
                    if (firstResponsePending)
                    {
                        // After a 0x23 reply the request is resent on every empty poll, roughly
                        // every 20 ms plus read time, until a reply arrives or the deadline
                        // passes.
                        Send(_sendMessage);
                    }

                    Thread.Sleep(20);
                }

                if (endTime < ProtocolUtil.timeGetTime())
                {
                    stopBecauseError = true;
                }
            } while (!stopBecauseError);

            // setting back default timeout
            _microCAN2.SetTimeouts(500, 500);

            return data;
        }

        /// <summary>
        /// Reads one wrapped CAN frame and, for long replies, its follow-up frames. It acknowledges
        /// them on SourceCanId and returns the payload. Anything unrecognised returns an empty
        /// array without an ack.
        /// </summary>
        public byte[] TP16ReadMessage()
        {
            uint TEL_SOURCE_ID = _protocolConfig.SourceCanId;
            bool ok;
            // The first read waits 75 ms. If unwrapping gives nothing, up to two more 50 ms reads
            // follow, so an idle bus costs roughly 175 ms per call.
            byte[] canInMessage = _microCAN2.ReadCANMessage(75, out ok);
            var newMessage = _microCAN2.RemoveCANWrapper(canInMessage);

            // second try
            for (int i = 0; i < 2; i++)
            {
                if (newMessage.Length != 0)
                    break;

                newMessage = _microCAN2.RemoveCANWrapper(_microCAN2.ReadCANMessage(50, out ok));
            }

            // Single-frame reply: byte 1 is 0x80 plus the payload length, and the payload starts
            // at index 4. For example, [0x30, 0x83, h, h, 0x5A, 0x01, 0x02] yields [0x5A, 0x01,
            // 0x02].
            if (newMessage.Length >= 2 && (newMessage[0] == 0x30 || newMessage[0] == 0x10))
            {
                // read normal message
                if (newMessage[1] < 0x80)
                {
                    _microCAN2.LogEvent("Message length error!");
                    return new byte[0];
                }

                var data = new byte[newMessage[1] - 0x80];
                for (var j = 0; j < data.Length; j++)
                {
                    try
                    {
                        // If the frame is shorter than the declared length, the missing positions
                        // are logged and stay zero rather than aborting the copy.
                        data[j] = newMessage[j + 4];
                    }
                    catch
                    {
                        _microCAN2.LogEvent("Message copy error!");
                    }
                }

                // The ack depends on the header: a 0x30 frame is answered with 0x30, a 0x10 frame
                // with 0xB1.
                if (newMessage[0] == 0x30)
                {
                    var confirmMessageSend = new byte[] { 0x30 };
                    _microCAN2.CANSend(TEL_SOURCE_ID, confirmMessageSend, false);
                }
                else
                {
                    var confirmMessageSend = new byte[] { 0xB1 };
                    _microCAN2.CANSend(TEL_SOURCE_ID, confirmMessageSend, false);
                }

                _microCAN2.LogEvent("NormalRead:" + StringFunctions.ConvertBytesToHexString(data));
                return data;
            }

            // Multi-frame reply starting with 0x20. The buffer is the declared length plus 4 and
            // is filled with bytes 1..7 of this frame and bytes 1 onward of each follow-up. It
            // therefore starts with the length byte itself, and the whole buffer is passed to
            // RemoveResponseHeaderKwp2000Short on return.
            if (newMessage.Length >= 2 && newMessage[0] == 32)
            {
                // Rejects a length byte below 0x7C, which would give a negative buffer size.
                if (newMessage[1] - 0x80 + 4 < 0)
                {
                    _microCAN2.LogEvent("Message length error!");
                    return new byte[0];
                }

                var confirmMessageSend = new byte[] { 0xB1 };
                _microCAN2.CANSend(TEL_SOURCE_ID, confirmMessageSend, false);

                var data1 = new byte[newMessage[1] - 0x80 + 4];

                var data1Len = data1.Length + 1;
                var j = 0;

                for (var i = 1; i < 8 && i < newMessage.Length && j < data1.Length; i++)
                {
                    data1[j] = newMessage[i];
                    j++;
                }

                // The frame count is ceil((buffer length + 1) / 7), with one frame already in
                // hand. Example: length byte 0x8A gives a 14-byte buffer, and 15 / 7 rounds up to
                // 3, so two more frames are read. The first of them fills the remaining 7 bytes
                // and the second adds nothing.
                var l = data1Len / 7;

                if ((data1Len - l * 7) > 0)
                {
                    l++;
                }

                for (var i = 0; i < l - 1; i++)
                {
                    // Each follow-up waits up to 200 ms. An empty read adds nothing and sends no
                    // ack, and the loop still runs its fixed count, so missing bytes stay zero.
                    var newMessage1 = _microCAN2.RemoveCANWrapper(_microCAN2.ReadCANMessage(200, out ok));
                    for (var n = 1; n < newMessage1.Length; n++)
                    {
                        if (j == data1.Length)
                        {
                            break;
                        }

                        data1[j] = newMessage1[n];
                        j++;
                    }

                    if (newMessage1.Length > 1)
                    {
                        // Follow-ups below 0x20 are acked with 0xB0 plus their position plus one
                        // (0xB2 for the first). Those from 0x30 up are acked with 0x30, and
                        // 0x20..0x2F get no ack.
                        if (newMessage1[0] < 0x20)
                        {
                            confirmMessageSend = new byte[] { 0xB0 };
                            confirmMessageSend[0] += (byte)(i + 2);
                            _microCAN2.CANSend(TEL_SOURCE_ID, confirmMessageSend, false);
                        }
                        else if (newMessage1[0] > 0x2f)
                        {
                            confirmMessageSend = new byte[] { 0x30 };
                            _microCAN2.CANSend(TEL_SOURCE_ID, confirmMessageSend, false);
                        }
                    }
                }

                _microCAN2.LogEvent("NormalRead:" + StringFunctions.ConvertBytesToHexString(data1));
                return StringFunctions.RemoveResponseHeaderKwp2000Short(data1);
            }
            else
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// Splits a frame into CAN parts, each a header byte plus up to 7 data bytes, and sends
        /// them to SourceCanId 5 ms apart. It reads nothing back.
        /// </summary>
        public void Send(byte[] dataToSend)
        {
            _sendMessage = dataToSend;
            uint TEL_SOURCE_ID = _protocolConfig.SourceCanId;

            // Up to 7 bytes fit one part with header 0x30. Longer frames use ceil(length / 7)
            // parts: a 0x20 part with 7 bytes, then parts counting 0x21, 0x22 and so on, with the
            // last one 0x3n. Example: 10 bytes make 0x20 + bytes 0..6 and a 4-byte last part 0x31
            // + bytes 7..9.
            if (dataToSend.Length > 7)
            {
                // count messages that need to be send to protocol
                var l = dataToSend.Length / 7;

                if ((dataToSend.Length - l * 7) > 0)
                    l++;

                var k = 0;
                var j = 0;
                var messageSendParts = new byte[l][];

                for (var i = 0; i < l; i++)
                {
                    if (k == 0)
                    {
                        var aCanBuffer = new byte[8];

                        aCanBuffer[0] = 0x20;
                        for (var n = 1; n < aCanBuffer.Length; n++)
                        {
                            aCanBuffer[n] = dataToSend[j];
                            j++;
                        }

                        messageSendParts[0] = aCanBuffer;
                        k++;
                    }
                    else
                    {
                        // Remaining bytes plus the header, capped at 8, so only the final part can
                        // be shorter than 8 bytes.
                        var datalen = dataToSend.Length - j + 1;

                        if (datalen > 8)
                        {
                            datalen = 8;
                        }

                        var aCanBuffer = new byte[datalen];

                        // The counter wraps after 16 parts, and the next part's header counts from 0
                        // again.
                        if (k == 16)
                        {
                            k = 0;
                        }

                        // Only the last part gets the 0x3n header. All others get 0x2n.
                        if (i == l - 1)
                        {
                            aCanBuffer[0] = (byte)(0x30 + k);
                        }
                        else
                        {
                            aCanBuffer[0] = (byte)(0x20 + k);
                        }

                        for (var n = 1; n < aCanBuffer.Length; n++)
                        {
                            if (j < dataToSend.Length)
                            {
                                aCanBuffer[n] = dataToSend[j];
                            }

                            j++;
                        }

                        messageSendParts[i] = aCanBuffer;
                        k++;
                    }
                }

                for (var i = 0; i < l; i++)
                {
                    _microCAN2.CANSend(_protocolConfig.SourceCanId, messageSendParts[i], false);
                    Thread.Sleep(5);
                }
            }
            else
            {
                var aCanBuffer = new byte[dataToSend.Length + 1];
                aCanBuffer[0] = 0x30;
                dataToSend.CopyTo(aCanBuffer, 1);
                _microCAN2.CANSend(_protocolConfig.SourceCanId, aCanBuffer, false);
            }
        }
    }
}
