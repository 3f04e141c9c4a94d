/*
 * Decodes Ascii85 text into bytes. Each group of five characters from '!' to 'u' is read as
 * base-85 digits and written out as four big-endian bytes. A 'z' stands for a whole zero group. A
 * short final group is padded with 'u', and WriteTuple then drops the extra bytes.
 */
using System;
using System.IO;

internal static class Ascii85Decoder
{
    /// <summary>
    /// Place values 85^4 down to 85^0, indexed by a digit's position within its group.
    /// </summary>
    private static readonly uint[] Powers = new uint[]
    {
        52200625u,
        614125u,
        7225u,
        85u,
        1u
    };

    public static byte[] Decode(string encoded)
    {
        if (encoded == null)
        {
            throw new Exception();
        }

        using (var memoryStream = new MemoryStream(encoded.Length * 4 / 5))
        {
            var count = 0;
            uint tuple = 0;
            foreach (var c in encoded)
            {
                // A 'z' counts only at a group boundary. In the middle of a group it falls outside
                // '!'..'u' and throws below.
                if (c == 'z' && count == 0)
                {
                    WriteTuple(memoryStream, tuple, 0);
                    continue;
                }

                if (c < '!' || c > 'u')
                {
                    throw new Exception();
                }

                // The checked context covers both the cast and the sum, so a group whose value
                // exceeds 2^32-1 throws OverflowException.
                tuple = checked(tuple + (uint) (Powers[count] * (long) (c - 33)));
                count++;
                if (count == 5)
                {
                    WriteTuple(memoryStream, tuple, 0);
                    count = 0;
                    tuple = 0;
                }
            }

            if (count == 1)
            {
                throw new Exception();
            }

            if (count > 1)
            {
                // Missing digits count as 'u' (84). For example, three trailing digits get two
                // pads, so padding is 2 and WriteTuple keeps two bytes.
                for (var j = count; j < 5; j++)
                {
                    tuple = checked(tuple + 84u * Powers[j]);
                }

                WriteTuple(memoryStream, tuple, 5 - count);
            }

            return memoryStream.ToArray();
        }
    }

    private static void WriteTuple(Stream stream, uint tuple, int padding)
    {
        stream.WriteByte((byte) (tuple >> 24));
        if (padding == 3)
        {
            return;
        }

        stream.WriteByte((byte) ((tuple >> 16) & 255u));
        if (padding == 2)
        {
            return;
        }

        stream.WriteByte((byte) ((tuple >> 8) & 255u));
        if (padding != 1)
        {
            stream.WriteByte((byte) (tuple & 255u));
        }
    }
}
