using System.Diagnostics;

namespace DiagnoseFramework.K2CP
{
    /// <summary>
    /// Clock, checksums and the request frames of the K-line protocols. Each frame is the one
    /// that the same protocol's reader reads back.
    /// </summary>
    public static class ProtocolUtil
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>
        /// Milliseconds since the library started.
        /// </summary>
        public static int timeGetTime()
        {
            return (int)Clock.ElapsedMilliseconds;
        }

        /// <summary>
        /// Sum of every byte before the last slot, which is where the checksum goes.
        /// </summary>
        public static byte CalcChecksumKWP2000(byte[] frame)
        {
            byte checksum = 0;
            for (var i = 0; i < frame.Length - 1; i++)
            {
                checksum += frame[i];
            }
            return checksum;
        }

        /// <summary>
        /// Up to 60 data bytes put the length in the format byte (0x80 plus length); longer data
        /// use format 0x80 and a length byte. Then target, source, data and the checksum.
        /// </summary>
        public static byte[] KWP2000FormatMessage(byte target, byte source, byte[] data)
        {
            var header = data.Length <= 60
                ? new byte[] { (byte)(0x80 + data.Length), target, source }
                : new byte[] { 0x80, target, source, (byte)data.Length };
            return WithChecksumKWP2000(Frame(header, data));
        }

        /// <summary>
        /// Length byte, data, checksum.
        /// </summary>
        public static byte[] KWP2000FormatMessageLite(byte[] data)
        {
            return WithChecksumKWP2000(Frame(new byte[] { (byte)data.Length }, data));
        }

        /// <summary>
        /// Address, length counting the 3 overhead bytes, data, then the XOR of all bytes before it.
        /// </summary>
        public static byte[] BMWDS2FormatMessage(byte[] data, byte address)
        {
            var frame = Frame(new byte[] { address, (byte)(data.Length + 3) }, data);
            for (var i = 0; i < frame.Length - 1; i++)
            {
                frame[frame.Length - 1] ^= frame[i];
            }
            return frame;
        }

        /// <summary>
        /// KWP-2000 long form on an 8N1 line: format 0x80, target, source, length byte, data,
        /// checksum.
        /// </summary>
        public static byte[] BMWDS3FormatMessage(byte[] data, byte tool, byte address)
        {
            return WithChecksumKWP2000(Frame(new byte[] { 0x80, address, tool, (byte)data.Length }, data));
        }

        /// <summary>
        /// Header and data, with one free slot at the end for the checksum.
        /// </summary>
        private static byte[] Frame(byte[] header, byte[] data)
        {
            var frame = new byte[header.Length + data.Length + 1];
            header.CopyTo(frame, 0);
            data.CopyTo(frame, header.Length);
            return frame;
        }

        private static byte[] WithChecksumKWP2000(byte[] frame)
        {
            frame[frame.Length - 1] = CalcChecksumKWP2000(frame);
            return frame;
        }
    }
}
