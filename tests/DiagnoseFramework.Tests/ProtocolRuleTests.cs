using System;
using System.Collections.Generic;
using System.Linq;
using DiagnoseFramework.K2CP;
using Xunit;
using static DiagnoseFramework.Tests.Script;

namespace DiagnoseFramework.Tests
{
    /// <summary>
    /// The rules the protocols rest on: checksums, negative replies, block streams, line choice,
    /// fallback and the CAN transports' segmentation.
    /// </summary>
    public class ProtocolRuleTests
    {
        /// <summary>
        /// An empty block, so the read after the write that releases it finds nothing.
        /// </summary>
        private static readonly byte[] Silence = new byte[0];

        private static KWP2000 Kwp2000(AdapterDevice adapter, byte kLine = 1)
        {
            return new KWP2000(new ProtocolConfig { MessageAddress = 0x10, ToolAddress = 0xF1, KLine = kLine }, new MicroCAN2(adapter, 1));
        }

        [Fact]
        public void KWP2000_ChecksumMismatchSetsFlagButKeepsTelegram()
        {
            var bad = Kwp(0x61, 0x01);
            // Bumping the last byte spoils the checksum. The telegram must still come back, and
            // the static flag stays set until the next good read clears it.
            bad[bad.Length - 1]++;
            var protocol = Kwp2000(new AdapterDevice(bad, Kwp(0x61, 0x02)));

            Assert.Equal(new byte[] { 0x61, 0x01 }, protocol.SendRead(new byte[] { 0x21, 0x01 }));
            Assert.True(MicroCAN2.ChecksumError);
            Assert.Equal(new byte[] { 0x61, 0x02 }, protocol.SendRead(new byte[] { 0x21, 0x02 }));
            Assert.False(MicroCAN2.ChecksumError);
        }

        [Fact]
        public void KWP2000_PendingReplyKeepsReadingWithoutResending()
        {
            // The 0x78 pending reply and the real reply share one block, released by the single
            // write, so a resend would show up as a second write.
            var adapter = new AdapterDevice(Join(Kwp(0x7F, 0x21, 0x78), Kwp(0x61, 0x01)));

            Assert.Equal(new byte[] { 0x61, 0x01 }, Kwp2000(adapter).SendRead(new byte[] { 0x21, 0x01 }));
            Assert.Single(adapter.Written);
        }

        [Fact]
        public void KWP2000_BusyReplySendsRequestAgain()
        {
            // The busy reply 0x21 has its own block. The real reply is released only by a second
            // write, which must equal the first.
            var adapter = new AdapterDevice(Kwp(0x7F, 0x21, 0x21), Kwp(0x61, 0x01));

            Assert.Equal(new byte[] { 0x61, 0x01 }, Kwp2000(adapter).SendRead(new byte[] { 0x21, 0x01 }));
            Assert.Equal(2, adapter.Written.Count);
            Assert.Equal(adapter.Written[0], adapter.Written[1]);
        }

        /// <summary>
        /// A pending reply raises the read timeout to 12 s only until the reply it waits for.
        /// </summary>
        [Fact]
        public void PendingReplyRestoresDefaultReadTimeout()
        {
            void Check(Func<MicroCAN2, IProtocol> create, byte[] block, byte[] expected)
            {
                var adapter = new AdapterDevice(block);
                var controller = new MicroCAN2(adapter, 1);
                // The request is the reply's service minus 0x40, so 0x61 is asked with 0x21 and
                // 0x5A with 0x1A.
                Assert.Equal(expected, create(controller).SendRead(new List<byte[]> { new byte[] { (byte)(expected[0] - 0x40), expected[1] } })[0]);
                // One more read after the reply shows the timeout a later read gets. The stub
                // records it even when nothing is left to read.
                controller.ReadByte();
                Assert.Equal(500, adapter.ReadTimeout);
            }

            Check(controller => new KWP2000(new ProtocolConfig { MessageAddress = 0x10, ToolAddress = 0xF1 }, controller),
                Join(Kwp(0x7F, 0x21, 0x78), Kwp(0x61, 0x01)), new byte[] { 0x61, 0x01 });
            Check(controller => new KWP2000Lite(new ProtocolConfig(), controller),
                new byte[] { 0x03, 0x7F, 0x1A, 0x78, 0x14, 0x02, 0x5A, 0x80, 0xDC }, new byte[] { 0x5A, 0x80 });
            Check(controller => new KWPFast(new ProtocolConfig { MessageAddress = 0x12, ToolAddress = 0xF1, CurrentKWPFastStatus = KWPFastStatus.InitializedCAN }, controller),
                Join(Can(0x612, 0xF1, 0x03, 0x7F, 0x21, 0x78), Can(0x612, 0xF1, 0x02, 0x61, 0x01)), new byte[] { 0x61, 0x01 });
            Check(controller => new TP16CAN(ProtocolTests.TP16Config(), controller),
                Join(Can(0x300, Join(new byte[] { 0x30 }, Kwp(0x7F, 0x21, 0x78))), Can(0x300, Join(new byte[] { 0x30 }, Kwp(0x61, 0x01)))), new byte[] { 0x61, 0x01 });
            Check(controller => new Tp20Protocol(new ProtocolConfig(), controller),
                Join(Can(0x300, 0xB1), Can(0x300, 0x10, 0x00, 0x03, 0x7F, 0x1A, 0x78), Can(0x300, 0x11, 0x00, 0x02, 0x5A, 0x9B)), new byte[] { 0x5A, 0x9B });
        }

        [Fact]
        public void KWP2000_KLine3TriesLine1ThenLine2()
        {
            var adapter = new AdapterDevice(Packet(0x12), Join(Packet(0x12), Kwp(0xC1, 0xEF)), Kwp(0xC1, 0xEF));

            Assert.True(Kwp2000(adapter, 3).Initialize(new List<byte[]> { new byte[] { 0x81 } }, out _));
            // Init packets are the writes whose second byte is 0x12, and their fourth byte names
            // the line.
            var initPackets = adapter.Written.Where(written => written[1] == 0x12).ToList();
            Assert.Equal(new byte[] { 1, 2 }, initPackets.Select(packet => packet[3]));
        }

        [Fact]
        public void KW1281_BlockStreamEndsWithoutAcknowledgeOn0xFE()
        {
            // After the 0xFE block the tool writes no acknowledgement, so the third block is never
            // released and 0x43 must not appear.
            var adapter = new AdapterDevice(Kw(1, 0xF6, 0x41), Kw(3, 0xFE, 0x42), Kw(5, 0xF6, 0x43));
            var protocol = new KW1281(new ProtocolConfig(), new MicroCAN2(adapter, 1));

            var blocks = protocol.SendReadTele(new byte[] { 0x29 });

            Assert.Equal(new[] { new byte[] { 0x41 }, new byte[] { 0x42 } }, blocks);
            // Only the request with counter 1 and one 0x09 acknowledgement with counter 2 are
            // written.
            Assert.Equal(new[] { new byte[] { 0x03, 0x01, 0x29, 0x03 }, new byte[] { 0x03, 0x02, 0x09, 0x03 } }, adapter.Written);
        }

        [Fact]
        public void TP16_FallsBackToKWP2000WhenCANIsSilent()
        {
            var config = ProtocolTests.TP16Config();
            config.KLine = 1;
            config.ToolAddress = 0xF1;
            // Silence answers the CAN attempt, and the next two blocks answer the K-line fast
            // init.
            var adapter = new AdapterDevice(Packet(0x0D), Silence, Join(Packet(0x12), Kwp(0xC1, 0xEF)), Kwp(0xC1, 0xEF), Kwp(0x61, 0x01));
            var protocol = new TP16(config, new MicroCAN2(adapter, 1));

            Assert.True(protocol.Initialize(new List<byte[]> { new byte[] { 0x81 } }, out _));
            Assert.Equal(new byte[] { 0x61, 0x01 }, protocol.SendRead(new byte[] { 0x21, 0x01 }));
            Assert.Equal("FAST", config.InitType);
            // 0x82 + 0x01 + 0xF1 + 0x21 + 0x01 = 0x196, so the checksum is 0x96. The 0x01 is
            // TP16Config's MessageAddress.
            Assert.Equal(new byte[] { 0x82, 0x01, 0xF1, 0x21, 0x01, 0x96 }, adapter.Written[^1]);
        }

        [Fact]
        public void KWPFast_SendsAndReadsCANMultiFrame()
        {
            const uint tester = 0x800006F1;
            var reply = new byte[] { 0x61, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
            // The reply's consecutive frames sit in the last block, released only after the tool's
            // own flow control, which is its last write.
            var adapter = new AdapterDevice(
                Can(0x612, 0xF1, 0x30, 0x00, 0x00),
                Can(0x612, Join(new byte[] { 0xF1, 0x10, 12 }, reply.Take(5).ToArray())),
                Join(Can(0x612, Join(new byte[] { 0xF1, 0x21 }, reply.Skip(5).Take(6).ToArray())), Can(0x612, 0xF1, 0x22, 11)));
            var config = new ProtocolConfig { MessageAddress = 0x12, ToolAddress = 0xF1, CurrentKWPFastStatus = KWPFastStatus.InitializedCAN };
            var protocol = new KWPFast(config, new MicroCAN2(adapter, 1));

            Assert.Equal(reply, protocol.SendRead(new byte[] { 0x21, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 }));
            // The 12 request bytes split as 5 after 0x10 0x0C, 6 in the next frame and 1 in the
            // last, padded with 0xFF. Every frame starts with target 0x12.
            Assert.Equal(new[]
            {
                Can(tester, 0x12, 0x10, 0x0C, 0x21, 1, 2, 3, 4),
                Can(tester, 0x12, 0x21, 5, 6, 7, 8, 9, 10),
                Can(tester, 0x12, 0x22, 11, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF),
                Can(tester, 0x12, 0x30, 0x00, 0x02)
            }, adapter.Written);
        }

        [Fact]
        public void TP16CAN_LongRequestGoesOutWholeAndIsAnswered()
        {
            var request = Enumerable.Range(0x3B, 120).Select(value => (byte)value).ToArray();
            var adapter = new AdapterDevice(Can(0x300, Join(new byte[] { 0x30 }, Kwp(0x7B, 0x01))));
            var protocol = new TP16CAN(ProtocolTests.TP16Config(), new MicroCAN2(adapter, 1));

            Assert.Equal(new byte[] { 0x7B, 0x01 }, protocol.SendRead(request));
            var framed = ProtocolUtil.KWP2000FormatMessage(0x01, 0xF1, request);
            // 18 frames of 7 bytes hold up to 126 framed bytes. The first byte is 0x20 plus the
            // part number modulo 16, or 0x30 plus it on the last part, so part 16 is 0x20 again
            // and part 17 is 0x31.
            var parts = Enumerable.Range(0, 18).Select(part => Can(0x300, Join(new[] { (byte)((part == 17 ? 0x30 : 0x20) + part % 16) }, framed.Skip(part * 7).Take(7).ToArray())));
            Assert.Equal(parts, adapter.Written.Take(18));
        }

        private static readonly byte[] ConnectReply = Join(Can(0x300, 0xB1), Can(0x300, 0x10, 0x00, 0x02, 0x50, 0x89));

        private static readonly byte[] ChannelSetUp = Can(0x200, 0x01, 0xC0, 0x00, 0x10, 0x01, 0x03, 0x01);

        private static Tp20Protocol Tp20(AdapterDevice adapter)
        {
            return new Tp20Protocol(new ProtocolConfig { InitAddress = 0x01 }, new MicroCAN2(adapter, 1));
        }

        [Fact]
        public void Tp20_ChannelSetUpRetriesUntilAccepted()
        {
            // The second block answers the first set-up unlike TP20SetUp's answer does, so the
            // set-up must go out a second time.
            var adapter = new AdapterDevice(Packet(0x0D), Can(0x201, 0x00, 0xD8), ProtocolTests.TP20SetUp[1], ProtocolTests.ChannelParameters, ConnectReply, ProtocolTests.ChannelParameters);

            Assert.True(Tp20(adapter).Initialize(new List<byte[]> { new byte[] { 0x10, 0x89 } }, out _));
            Assert.Equal(2, adapter.Written.Count(written => written.SequenceEqual(ChannelSetUp)));
            // Every write after the first four must carry id 0x740, taken from the accepted
            // answer.
            Assert.All(adapter.Written.Skip(4), written => Assert.Equal(new byte[] { 0x00, 0x00, 0x07, 0x40 }, written.Skip(1).Take(4)));
        }

        [Fact]
        public void Tp20_ChannelSetUpFailsAfterTenSilentAttempts()
        {
            // Only the interface's packet is scripted, so all ten set-ups go unanswered and no
            // result is returned.
            var adapter = new AdapterDevice(Packet(0x0D));

            Assert.False(Tp20(adapter).Initialize(new List<byte[]> { new byte[] { 0x10, 0x89 } }, out var initResults));
            Assert.Empty(initResults);
            Assert.Equal(10, adapter.Written.Count(written => written.SequenceEqual(ChannelSetUp)));
        }

        [Fact]
        public void Tp20_SegmentsCarrySequenceNumbersBothWays()
        {
            var reply = new byte[] { 0x5A, 1, 2, 3, 4, 5, 6, 7, 8 };
            // The 9-byte reply splits as 5 bytes after 0x21 0x00 0x09 and 4 after 0x12. The low
            // nibble is the sequence number, 1 then 2.
            var adapter = new AdapterDevice(Blocks(ProtocolTests.TP20SetUp, ConnectReply, ProtocolTests.ChannelParameters,
                Join(Can(0x300, 0xB3), Can(0x300, Join(new byte[] { 0x21, 0x00, 9 }, reply.Take(5).ToArray())), Can(0x300, Join(new byte[] { 0x12 }, reply.Skip(5).ToArray()))),
                ProtocolTests.ChannelParameters));
            var protocol = Tp20(adapter);
            protocol.Initialize(new List<byte[]> { new byte[] { 0x10, 0x89 } }, out _);
            var sentBefore = adapter.Written.Count;

            Assert.Equal(reply, protocol.SendRead(new byte[] { 0x1A, 1, 2, 3, 4, 5, 6, 7 }));
            // The 8-byte request splits as 5 and 3, with sequence numbers 1 then 2.
            Assert.Equal(new[]
            {
                Can(0x740, 0x21, 0x00, 0x08, 0x1A, 1, 2, 3, 4),
                Can(0x740, 0x12, 5, 6, 7),
                Can(0x740, 0xB3),
                Can(0x740, 0xA3)
            }, adapter.Written.Skip(sentBefore));
        }

        [Fact]
        public void Tp20_LongRequestAndReplyCarryBothLengthBytes()
        {
            // 260 is 0x0104, so the first segment must carry both length bytes, 0x01 0x04.
            var request = Enumerable.Range(0, 260).Select(value => (byte)(0x3B + value)).ToArray();
            var reply = Enumerable.Range(0, 260).Select(value => (byte)(0x7B + value)).ToArray();
            var frames = new List<byte[]> { Can(0x300, 0xB1), Can(0x300, Join(new byte[] { 0x20, 0x01, 0x04 }, reply.Take(5).ToArray())) };
            // 5 bytes in the first segment and 7 in each of 37 more make room for 264, enough for
            // 260. Sequence numbers start at 1 and wrap after 15, and the last segment is marked
            // with 0x10.
            for (var part = 0; part < 37; part++)
            {
                frames.Add(Can(0x300, Join(new[] { (byte)((part == 36 ? 0x10 : 0x20) + (part + 1) % 16) }, reply.Skip(5 + part * 7).Take(7).ToArray())));
            }
            var adapter = new AdapterDevice(Blocks(ProtocolTests.TP20SetUp, ConnectReply, ProtocolTests.ChannelParameters, Join(frames.ToArray()), ProtocolTests.ChannelParameters));
            var protocol = Tp20(adapter);
            protocol.Initialize(new List<byte[]> { new byte[] { 0x10, 0x89 } }, out _);
            var sentBefore = adapter.Written.Count;

            Assert.Equal(reply, protocol.SendRead(request));
            Assert.Equal(Can(0x740, Join(new byte[] { 0x21, 0x01, 0x04 }, request.Take(5).ToArray())), adapter.Written[sentBefore]);
        }
    }
}
