using System.Linq;
using Xunit;

// MicroCAN2.ChecksumError is static, so the protocol tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiagnoseFramework.Tests
{
    /// <summary>
    /// Builds the adapter's script blocks: K2CP packets, CAN frames and the unit's telegrams.
    /// </summary>
    internal static class Script
    {
        public static byte[] Packet(params byte[] body)
        {
            var packet = new byte[body.Length + 2];
            packet[0] = (byte)body.Length;
            body.CopyTo(packet, 1);
            packet[packet.Length - 1] = Sum(packet);
            return packet;
        }

        public static byte[] Can(uint id, params byte[] data)
        {
            return Packet(new[] { (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id }.Concat(data).ToArray());
        }

        /// <summary>
        /// A short-form KWP2000 telegram from unit 0x10 to tester 0xF1.
        /// </summary>
        public static byte[] Kwp(params byte[] data)
        {
            var telegram = new byte[] { (byte)(0x80 + data.Length), 0xF1, 0x10 }.Concat(data).Concat(new byte[1]).ToArray();
            telegram[telegram.Length - 1] = Sum(telegram);
            return telegram;
        }

        /// <summary>
        /// A KW1281 block: length, counter, command, data, block end.
        /// </summary>
        public static byte[] Kw(byte counter, byte command, params byte[] data)
        {
            return new[] { (byte)(data.Length + 3), counter, command }.Concat(data).Concat(new byte[] { 3 }).ToArray();
        }

        public static byte[] Join(params byte[][] parts)
        {
            return parts.SelectMany(part => part).ToArray();
        }

        public static byte[][] Blocks(byte[][] first, params byte[][] rest)
        {
            return first.Concat(rest).ToArray();
        }

        private static byte Sum(byte[] frame)
        {
            return (byte)frame.Take(frame.Length - 1).Sum(value => value);
        }
    }
}
