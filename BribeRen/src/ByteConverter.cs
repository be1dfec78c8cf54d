/*
 * Converts between byte arrays and big-endian integers and length-prefixed UTF-8 strings, in both
 * directions. Integers are decoded by copying their bytes in reverse order and handing the copy to
 * BitConverter, which yields big-endian values on a little-endian host. The string readers and
 * writers build on the integer helpers, using a 4-byte big-endian length before the UTF-8 bytes.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace BribeRen
{
    public class ByteConverter
    {
        public static byte[] GetReversedBytes(byte[] bytes, int offset, int length)
        {
            byte[] buffer = new byte[length];
            int j = length - 1;
            for (int i = offset; i < offset + length; i++)
            {
                // Fills the copy from its last slot backwards, so bytes {1,2,3} with offset 0 and
                // length 3 become {3,2,1}.
                buffer[j--] = bytes[i];
            }
            return buffer;
        }

        public static long GetBigEndianLong(byte[] bytes, int offset)
        {
            return BitConverter.ToInt64(GetReversedBytes(bytes, offset, 8), 0);
        }

        public static int GetBigEndianInt32(byte[] bytes, int offset)
        {
            return BitConverter.ToInt32(GetReversedBytes(bytes, offset, 4), 0);
        }

        public static byte[] GetBigEndianBytes(int integer)
        {
            byte[] temp = BitConverter.GetBytes(integer);
            byte[] bytes = new byte[temp.Length];
            for (int i = 3; i >= 0; i--)
            {
                // BitConverter gives the four bytes of an int, and this loop writes them in
                // reverse, so 258 becomes {0,0,1,2}.
                bytes[3 - i] = temp[i];
            }
            return bytes;
        }

        public static string GetUtf8String(byte[] bytes, int offset, int length)
        {
            return Encoding.UTF8.GetString(bytes, offset, length);
        }

        /// <summary>
        /// Reads the 4-byte length, decodes that many bytes after it and moves offset past both, so
        /// a prefix of 5 at offset 10 decodes bytes 14 to 18 and leaves offset at 19.
        /// </summary>
        public static string GetDelcaredBigEndianUtf8String(byte[] bytes, ref int offset)
        {
            int strLen = GetBigEndianInt32(bytes, offset);
            string value = GetUtf8String(bytes, offset + 4, strLen);
            offset += strLen + 4;
            return value;
        }

        public static string GetDelcaredBigEndianUtf8String(byte[] bytes, int offset)
        {
            // Offset is passed by value, so the caller's own offset does not move.
            return GetDelcaredBigEndianUtf8String(bytes, ref offset);
        }

        public static byte[] GetUtf8StringBytes(string str)
        {
            return Encoding.UTF8.GetBytes(str);
        }

        public static byte[] GetDeclaredBigEndianUtf8StringBytes(string str)
        {
            byte[] strBytes = GetUtf8StringBytes(str);
            List<byte> builder = new List<byte>();
            // The prefix counts UTF-8 bytes rather than characters, which is what the reader above
            // expects.
            builder.AddRange(GetBigEndianBytes(strBytes.Length));
            builder.AddRange(strBytes);
            return builder.ToArray();
        }
    }
}
