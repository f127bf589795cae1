/*
 * Reads and writes fixed-width byte fields on a Stream, one byte per character, as used for the
 * text fields of the wireless module records. A read consumes the full field width, so the next
 * field starts in the right place. A write pads with zero bytes up to the width.
 */
using System.IO;


namespace Pelroria
{
    static class StreamHelper
    {
        /// <summary>
        /// Returns the text before the first zero byte. For example, bytes 41 42 00 58 with count 4
        /// give "AB" and consume all four bytes. If all count bytes are read with no zero byte,
        /// they all form the string; if the stream ends first with no zero byte, the result is
        /// null.
        /// </summary>
        public static string ReadString(this Stream stream, int count)
        {
            var str = new char[count];

            var nullIndex = -1;

            int i;
            for (i = 0; i < count; i++)
            {
                var value = stream.ReadByte();
                // The stream ended before count bytes were read.
                if (value == -1)
                {
                    break;
                }

                str[i] = (char)value;

                if (str[i] == 0 && nullIndex == -1)
                {
                    nullIndex = i;
                }
            }

            if (i == count && nullIndex == -1)
            {
                nullIndex = count;
            }
            else if (nullIndex == -1)
            {
                return null;
            }

            return new string(str, 0, nullIndex);
        }

        public static void WriteString(this Stream stream, string str, int offset, int count)
        {
            if (str == null)
            {
                str = string.Empty;
            }

            var strlen = str.Length;
            var i = offset;

            for (; i < strlen && i < count; i++)
            {
                // The cast keeps only the low 8 bits of each character.
                stream.WriteByte((byte)str[i]);
            }

            for (; i < count; i++)
            {
                stream.WriteByte(0);
            }
        }

        public static void WriteBytes(this Stream stream, byte[] bytes, int offset, int count)
        {
            var len = bytes.Length;
            var i = offset;

            for (; i < len && i < count; i++)
            {
                stream.WriteByte(bytes[i]);
            }

            for (; i < count; i++)
            {
                stream.WriteByte(0);
            }
        }
    }
}
