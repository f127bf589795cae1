/*
 * Converts between hexadecimal text and the characters or bytes it encodes, two digits per value,
 * with uppercase digits on output.
 */
using System.Text;

namespace Pelroria
{
    static class StringHelper
    {
        public static string ConvertHexToString(string str)
        {
            var outstr = new StringBuilder();
            var cs = str.ToUpper().ToCharArray();
            for (var i = 0; i < cs.Length; i += 2)
            {
                var a = (byte)cs[i];
                // With an odd number of digits, the last one becomes the high nibble of a final
                // value, so "ABC" gives the characters 0xAB and 0xC0.
                var b = (byte)(i == (cs.Length - 1) ? '0' : cs[i + 1]);
                // Digits map by subtracting '0', and letters, after ToUpper, by subtracting '7'
                // (0x37), so 'A' (0x41) gives 10 and 'F' gives 15.
                a = (a < 'A') ? (byte)(a - '0') : (byte)(a - '7');
                b = (b < 'A') ? (byte)(b - '0') : (byte)(b - '7');

                var c = (char)((a << 4) | b);

                outstr.Append(c);
            }

            return outstr.ToString();
        }

        public static byte[] ConvertHexStringToBin(string str)
        {
            var cs = str.ToUpper().ToCharArray();
            // With an odd number of digits the last digit gets a '0' after it, as in
            // ConvertHexToString, so the array has room for that padded byte.
            var outbin = new byte[(cs.Length + 1) / 2];
            var pos = 0;
            for (var i = 0; i < cs.Length; i += 2)
            {
                var a = (byte)cs[i];
                var b = (byte)(i == (cs.Length - 1) ? '0' : cs[i + 1]);
                a = (a < 'A') ? (byte)(a - '0') : (byte)(a - '7');
                b = (b < 'A') ? (byte)(b - '0') : (byte)(b - '7');

                var c = (byte)((a << 4) | b);
                outbin[pos++] = c;
            }

            return outbin;
        }

        /// <summary>
        /// Each character yields two uppercase digits of its low 8 bits, so 'A' (0x41) gives "41",
        /// and any higher bits of a character are dropped.
        /// </summary>
        public static string ConvertStringToHex(string str)
        {
            var outstr = new StringBuilder();
            var cs = str.ToCharArray();
            char a, b;
            byte c, d;
            for (var i = 0; i < cs.Length; i++)
            {
                c = (byte)((cs[i] >> 4) & 0x0f);
                d = (byte)(cs[i] & 0x0f);

                a = (char)((c < 10) ? c + '0' : c + '7');
                b = (char)((d < 10) ? d + '0' : d + '7');
                outstr.Append(a);
                outstr.Append(b);
            }

            return outstr.ToString();
        }
    }
}
