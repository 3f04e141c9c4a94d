using System;
using System.Linq;

namespace DiagnoseFramework.K2CP
{
    public static class StringFunctions
    {
        /// <summary>
        /// Two upper-case hex digits a byte, separated by spaces.
        /// </summary>
        public static string ConvertBytesToHexString(this byte[] bytes)
        {
            return string.Join(" ", Array.ConvertAll(bytes, ConvertByteToHexString));
        }

        public static string ConvertByteToHexString(this byte value)
        {
            return value.ToString("X2");
        }

        /// <summary>
        /// The data of a long-form telegram: drops format, target, source and length in front and
        /// the checksum behind.
        /// </summary>
        public static byte[] RemoveResponseHeaderKwp2000(this byte[] telegram)
        {
            return telegram.Skip(4).Take(telegram.Length - 5).ToArray();
        }

        /// <summary>
        /// The data of a short-form telegram: drops format, target and source in front and the
        /// checksum behind.
        /// </summary>
        public static byte[] RemoveResponseHeaderKwp2000Short(this byte[] telegram)
        {
            return telegram.Skip(3).Take(telegram.Length - 4).ToArray();
        }
    }
}
