using System.Collections.Generic;
using DiagnoseFramework.K2CP;
using Xunit;
using static DiagnoseFramework.Tests.Script;

namespace DiagnoseFramework.Tests
{
    /// <summary>
    /// Each protocol class initializes, sends and reads, keeps alive and disconnects through
    /// MicroCAN2 on the adapter stand-in.
    /// </summary>
    public class ProtocolTests
    {
        /// <summary>
        /// An empty block, so the read after that write finds nothing.
        /// </summary>
        private static readonly byte[] Silence = new byte[0];

        /// <summary>
        /// The order is fixed: initialize, one request, keep-alive, disconnect. Each script lists
        /// the blocks those writes release, in this order.
        /// </summary>
        private static List<byte[]> Run(IProtocol protocol, List<byte[]> initialCommands, out bool initialized, out List<byte[]> initResults, byte[] request, byte[] keepAlive)
        {
            initialized = protocol.Initialize(initialCommands, out initResults);
            var replies = protocol.SendRead(new List<byte[]> { request });
            protocol.KeepAlive(new[] { new CommandContainer { command = keepAlive } });
            protocol.Disconnect();
            return replies;
        }

        [Fact]
        public void KW1281_WakesUpReadsIdentificationAndGroup()
        {
            var adapter = new AdapterDevice(
                Join(Packet(0x10), Packet(0x55, 0x01, 0x8A), Kw(1, 0xF6, 0x34)),
                Kw(3, 0xF7, 0x39),
                Kw(5, 0xE7, 0x01, 0x64), Silence,
                Kw(7, 0x09), Silence);
            var protocol = new KW1281(new ProtocolConfig { MessageAddress = 0x01 }, new MicroCAN2(adapter, 1));

            var replies = Run(protocol, new List<byte[]> { new byte[0] }, out var initialized, out var initResults, new byte[] { 0x29, 0x01 }, null);

            Assert.True(initialized);
            Assert.Equal(new[] { new byte[] { 0x34 }, new byte[] { 0x39 } }, initResults);
            Assert.Equal(new byte[] { 0x01, 0x64 }, Assert.Single(replies));
            Assert.True(adapter.Dtr);
            Assert.Equal(new byte[] { 0x08, 0x10, 0x01, 0x0A, 0x02, 0x08, 0x01, 0xF4, 0x01, 0x23 }, adapter.Written[1]);
            // The acknowledgement 0x09 goes out with counter 2, after the unit's block 1.
            Assert.Equal(new byte[] { 0x03, 0x02, 0x09, 0x03 }, adapter.Written[2]);
            // The request 0x29 0x01 has length 4 and counter 4.
            Assert.Equal(new byte[] { 0x04, 0x04, 0x29, 0x01, 0x03 }, adapter.Written[3]);
            Assert.Equal(new byte[] { 0x03, 0x01, 0x03, 0x03 }, adapter.Written[^1]);
        }

        [Fact]
        public void KW71_WakesUpAndReadsReply()
        {
            var adapter = new AdapterDevice(
                Join(Packet(0x10), Packet(0x55, 0x00, 0x81), Kw(1, 0xF7, 0x45)),
                Kw(3, 0xF7, 0x12, 0x34),
                Kw(5, 0xF7, 0x00));
            var protocol = new KW71(new ProtocolConfig { MessageAddress = 0x11 }, new MicroCAN2(adapter, 1));

            var replies = Run(protocol, new List<byte[]> { new byte[0] }, out var initialized, out var initResults, new byte[] { 0x01 }, new byte[] { 0x09 });

            Assert.True(initialized);
            Assert.Equal(new byte[] { 0x45 }, Assert.Single(initResults));
            Assert.Equal(new byte[] { 0x12, 0x34 }, Assert.Single(replies));
            // The request 0x01 goes out with counter 2, after the unit's block 1.
            Assert.Equal(new byte[] { 0x03, 0x02, 0x01, 0x03 }, adapter.Written[2]);
            // The keep-alive 0x09 goes out with counter 6, after the unit's block 5.
            Assert.Equal(new byte[] { 0x03, 0x06, 0x09, 0x03 }, adapter.Written[^1]);
        }

        [Fact]
        public void KWP2000_FastInitReadsReply()
        {
            var adapter = new AdapterDevice(
                Join(Packet(0x12), Kwp(0xC1, 0xEF, 0x8F)),
                Kwp(0xC1, 0xEF, 0x8F),
                Kwp(0x61, 0x01, 0x0A),
                Kwp(0x7E),
                Kwp(0xC2));
            var config = new ProtocolConfig { MessageAddress = 0x10, ToolAddress = 0xF1, KLine = 1 };
            var protocol = new KWP2000(config, new MicroCAN2(adapter, 1));

            var replies = Run(protocol, new List<byte[]> { new byte[] { 0x81 } }, out var initialized, out _, new byte[] { 0x21, 0x01 }, new byte[] { 0x3E });

            Assert.True(initialized);
            Assert.Equal("FAST", config.InitType);
            Assert.Equal(new byte[] { 0x61, 0x01, 0x0A }, Assert.Single(replies));
            Assert.False(MicroCAN2.ChecksumError);
            // This packet ends in the low byte of the sum of the bytes before it: 0x05 + 0x12 +
            // 0x10 + 0x01 = 0x28.
            Assert.Equal(new byte[] { 0x05, 0x12, 0x10, 0x01, 0x00, 0x00, 0x28 }, adapter.Written[1]);
            // Telegram checksum: 0x82 + 0x10 + 0xF1 + 0x21 + 0x01 = 0x1A5, so the last byte is
            // 0xA5.
            Assert.Equal(new byte[] { 0x82, 0x10, 0xF1, 0x21, 0x01, 0xA5 }, adapter.Written[3]);
            // Disconnect sends 0x82: 0x81 + 0x10 + 0xF1 + 0x82 = 0x204, so the checksum is 0x04.
            Assert.Equal(new byte[] { 0x81, 0x10, 0xF1, 0x82, 0x04 }, adapter.Written[^1]);
        }

        [Fact]
        public void KWP2000Lite_FastInitReadsReply()
        {
            var adapter = new AdapterDevice(
                Packet(0x11),
                new byte[] { 0x03, 0xC1, 0xEF, 0x8F, 0x42 },
                new byte[] { 0x02, 0x5A, 0x80, 0xDC },
                new byte[] { 0x01, 0x7E, 0x7F },
                new byte[] { 0x01, 0xC2, 0xC3 });
            var config = new ProtocolConfig { KLine = 1, InitType = "Fast", BaudRate = 10400 };
            var protocol = new KWP2000Lite(config, new MicroCAN2(adapter, 1));

            var replies = Run(protocol, new List<byte[]> { new byte[] { 0x81 } }, out var initialized, out _, new byte[] { 0x1A, 0x80 }, new byte[] { 0x3E });

            Assert.True(initialized);
            Assert.Equal(new byte[] { 0x5A, 0x80 }, Assert.Single(replies));
            // The last byte is the sum of the others: 0x06 + 0x11 + 0x01 + 0x5F = 0x77.
            Assert.Equal(new byte[] { 0x06, 0x11, 0x01, 0x00, 0x00, 0x5F, 0x00, 0x77 }, adapter.Written[1]);
            // A length byte, the data, then their sum: 0x02 + 0x1A + 0x80 = 0x9C. The replies
            // follow the same rule, for example 0x02 + 0x5A + 0x80 = 0xDC.
            Assert.Equal(new byte[] { 0x02, 0x1A, 0x80, 0x9C }, adapter.Written[3]);
            Assert.Equal(new byte[] { 0x01, 0x82, 0x83 }, adapter.Written[^1]);
        }

        [Fact]
        public void KWPFast_InitializesOverCANAndReadsReply()
        {
            var adapter = new AdapterDevice(
                Packet(0x0E),
                Can(0x612, 0xF1, 0x03, 0xC1, 0xEF, 0x8F),
                Can(0x612, 0xF1, 0x04, 0x61, 0x01, 0x55, 0xAA),
                Can(0x612, 0xF1, 0x01, 0x7E));
            var config = new ProtocolConfig { MessageAddress = 0x12, ToolAddress = 0xF1, FilterCAN = 0x612 };
            var protocol = new KWPFast(config, new MicroCAN2(adapter, 1));

            var replies = Run(protocol, new List<byte[]> { new byte[] { 0x81 } }, out var initialized, out _, new byte[] { 0x21, 0x01 }, new byte[] { 0x3E });

            Assert.True(initialized);
            Assert.Equal(KWPFastStatus.InitializedCAN, config.CurrentKWPFastStatus);
            Assert.Equal(new byte[] { 0x61, 0x01, 0x55, 0xAA }, Assert.Single(replies));
            // 0x06 + 0x0E + 0x12 + 0x06 + 0x12 = 0x3E.
            Assert.Equal(new byte[] { 0x06, 0x0E, 0x12, 0x00, 0x00, 0x06, 0x12, 0x3E }, adapter.Written[0]);
            // 0x08 + 0x80 + 0x06 + 0xF1 + 0x12 + 0x02 + 0x21 + 0x01 = 0x1B5, so the last byte is
            // 0xB5.
            Assert.Equal(new byte[] { 0x08, 0x80, 0x00, 0x06, 0xF1, 0x12, 0x02, 0x21, 0x01, 0xB5 }, adapter.Written[2]);
        }

        [Fact]
        public void DS1_ConfiguresLinesAndReadsReply()
        {
            var adapter = new AdapterDevice(
                Packet(0x0F),
                new byte[] { 0x12, 0x06, 0xA0, 0x31, 0x32, 0xB7 },
                new byte[] { 0x12, 0x05, 0xA0, 0x05, 0xB2 });
            var protocol = new DS1(new ProtocolConfig { MessageAddress = 0x12, BaudRate = 9600 }, new MicroCAN2(adapter, 1));

            var replies = Run(protocol, new List<byte[]> { new byte[] { 0x00 }, new byte[] { 0x04 } }, out var initialized, out var initResults, new byte[] { 0x0B, 0x03 }, null);

            Assert.True(initialized);
            Assert.Equal(new[] { new byte[] { 0xA0, 0x31, 0x32 }, new byte[] { 0x04 } }, initResults);
            Assert.Equal(new byte[] { 0xA0, 0x05 }, Assert.Single(replies));
            // The line byte is 1 here and 2 in DS2's test, with everything else equal, so the sum
            // byte moves from 0x8F to 0x90.
            Assert.Equal(new byte[] { 0x0B, 0x0F, 0x02, 0x01, 0x02, 0x00, 0x08, 0x01, 0x00, 0x00, 0x67, 0x00, 0x8F }, adapter.Written[1]);
            Assert.Equal(new byte[] { 0x12, 0x05, 0x0B, 0x03, 0x1F }, adapter.Written[^1]);
        }

        [Fact]
        public void DS2_ConfiguresChosenLineAndReadsReply()
        {
            var adapter = new AdapterDevice(
                Packet(0x0F),
                new byte[] { 0x12, 0x06, 0xA0, 0x31, 0x32, 0xB7 },
                new byte[] { 0x12, 0x05, 0xA0, 0x05, 0xB2 });
            var protocol = new DS2(new ProtocolConfig { MessageAddress = 0x12, KLine = 2, BaudRate = 9600 }, new MicroCAN2(adapter, 1));

            var replies = Run(protocol, new List<byte[]> { new byte[] { 0x00 } }, out var initialized, out var initResults, new byte[] { 0x0B, 0x03 }, null);

            Assert.True(initialized);
            Assert.Equal(new byte[] { 0xA0, 0x31, 0x32 }, Assert.Single(initResults));
            Assert.Equal(new byte[] { 0xA0, 0x05 }, Assert.Single(replies));
            Assert.Equal(new byte[] { 0x0B, 0x0F, 0x02, 0x02, 0x02, 0x00, 0x08, 0x01, 0x00, 0x00, 0x67, 0x00, 0x90 }, adapter.Written[1]);
        }

        internal static ProtocolConfig TP16Config()
        {
            // Shared with ProtocolRuleTests, so changing an id changes the frames both classes
            // expect.
            return new ProtocolConfig { MessageAddress = 0x01, InitAddress = 0x01, SourceCanId = 0x300, RouteCanId = 0x200, DeviceCanId = 0x300, RouteConfig = new byte[] { 0x01 } };
        }

        /// <summary>
        /// The set-up answers, then TP1.6 single frames carrying KWP2000 telegrams to the tester.
        /// </summary>
        internal static byte[][] TP16Script(params byte[][] replies)
        {
            var blocks = new List<byte[]> { Packet(0x0D), Can(0x300, 0xA1), Can(0x300, 0xA1), Can(0x300, 0xD0), Can(0x300, 0xB1) };
            foreach (var reply in replies)
            {
                blocks.Add(Can(0x300, Join(new byte[] { 0x30 }, Kwp(reply))));
            }
            return blocks.ToArray();
        }

        [Fact]
        public void TP16CAN_SetsUpChannelAndReadsReply()
        {
            var adapter = new AdapterDevice(TP16Script(new byte[] { 0xC1, 0xEF }, new byte[] { 0x61, 0x01, 0x33 }, new byte[] { 0x7E }));
            var protocol = new TP16CAN(TP16Config(), new MicroCAN2(adapter, 1));

            var replies = Run(protocol, new List<byte[]> { new byte[] { 0x81 }, new byte[] { 0x04 } }, out var initialized, out var initResults, new byte[] { 0x21, 0x01 }, new byte[] { 0x3E });

            Assert.True(initialized);
            Assert.Equal(new[] { new byte[0], new byte[] { 0x04 } }, initResults);
            Assert.Equal(new byte[] { 0x61, 0x01, 0x33 }, Assert.Single(replies));
            // 0x05 + 0x02 + 0x01 = 0x08. The 0x02 0x00 bytes match RouteCanId 0x200.
            Assert.Equal(new byte[] { 0x05, 0x00, 0x00, 0x02, 0x00, 0x01, 0x08 }, adapter.Written[3]);
            // The telegram 0x82 0x01 0xF1 0x21 0x01 0x96 travels behind 0x30. The twelve bytes
            // before the sum add up to 0x26A, giving 0x6A.
            Assert.Contains(new byte[] { 0x0B, 0x00, 0x00, 0x03, 0x00, 0x30, 0x82, 0x01, 0xF1, 0x21, 0x01, 0x96, 0x6A }, adapter.Written);
            // 0x05 + 0x03 + 0xA8 = 0xB0.
            Assert.Equal(new byte[] { 0x05, 0x00, 0x00, 0x03, 0x00, 0xA8, 0xB0 }, adapter.Written[^1]);
        }

        [Fact]
        public void TP16_UsesTP16CANWhenItAnswers()
        {
            var adapter = new AdapterDevice(TP16Script(new byte[] { 0xC1, 0xEF }, new byte[] { 0x61, 0x01, 0x33 }, new byte[] { 0x7E }));
            var protocol = new TP16(TP16Config(), new MicroCAN2(adapter, 1));

            var replies = Run(protocol, new List<byte[]> { new byte[] { 0x81 } }, out var initialized, out _, new byte[] { 0x21, 0x01 }, new byte[] { 0x3E });

            Assert.True(initialized);
            Assert.Equal(new byte[] { 0x61, 0x01, 0x33 }, Assert.Single(replies));
            // The same closing write as in TP16CAN's test shows that the CAN path was used.
            Assert.Equal(new byte[] { 0x05, 0x00, 0x00, 0x03, 0x00, 0xA8, 0xB0 }, adapter.Written[^1]);
        }

        internal static readonly byte[] ChannelParameters = Can(0x300, 0xA1, 0x0F, 0x8A, 0xFF, 0x4A, 0xFF);

        /// <summary>
        /// The interface's acknowledgement, then the channel set-up answer giving transmit id 0x740.
        /// </summary>
        internal static readonly byte[][] TP20SetUp = { Packet(0x0D), Can(0x201, 0x00, 0xD0, 0x00, 0x03, 0x40, 0x07, 0x01), ChannelParameters };

        [Fact]
        public void Tp20Protocol_OpensChannelAndReadsReply()
        {
            var adapter = new AdapterDevice(Blocks(TP20SetUp,
                Join(Can(0x300, 0xB1), Can(0x300, 0x10, 0x00, 0x02, 0x50, 0x89)), ChannelParameters,
                Join(Can(0x300, 0xB2), Can(0x300, 0x11, 0x00, 0x03, 0x5A, 0x9B, 0x01)), ChannelParameters,
                ChannelParameters, Can(0x300, 0xA8)));
            var protocol = new Tp20Protocol(new ProtocolConfig { InitAddress = 0x01 }, new MicroCAN2(adapter, 1));

            var replies = Run(protocol, new List<byte[]> { new byte[] { 0x10, 0x89 } }, out var initialized, out var initResults, new byte[] { 0x1A, 0x9B }, null);

            Assert.True(initialized);
            Assert.Equal(new byte[] { 0x50, 0x89 }, Assert.Single(initResults));
            Assert.Equal(new byte[] { 0x5A, 0x9B, 0x01 }, Assert.Single(replies));
            // 0x0B + 0x02 + 0x01 + 0xC0 + 0x10 + 0x01 + 0x03 + 0x01 = 0x1E3, so the last byte is
            // 0xE3.
            Assert.Equal(new byte[] { 0x0B, 0x00, 0x00, 0x02, 0x00, 0x01, 0xC0, 0x00, 0x10, 0x01, 0x03, 0x01, 0xE3 }, adapter.Written[2]);
            // A single segment 0x11 (last, sequence 1) with length 0x00 0x02. The sum is 0x118, so
            // the last byte is 0x18.
            Assert.Equal(new byte[] { 0x09, 0x00, 0x00, 0x07, 0x40, 0x11, 0x00, 0x02, 0x1A, 0x9B, 0x18 }, adapter.Written[7]);
            // 0x05 + 0x07 + 0x40 + 0xA8 = 0xF4.
            Assert.Equal(new byte[] { 0x05, 0x00, 0x00, 0x07, 0x40, 0xA8, 0xF4 }, adapter.Written[^1]);
        }
    }
}
