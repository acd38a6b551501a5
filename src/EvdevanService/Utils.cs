/*
 * Static helpers that turn array ranges into space-separated lowercase hex text and parse such
 * text back into bytes. DateTime2000 is a shared reference time parsed once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvdevanService
{
    public class Utils
    {
        /// <summary>
        /// Parsed once on first use of the class, using the current culture's parsing rules.
        /// </summary>
        public readonly static DateTime DateTime2000 = DateTime.Parse("2000-1-1");

        public static string DumpToStr(byte[] buffer, int offset, int count)
        {
            var sb = new StringBuilder();

            // Stops at count items or the array's end, so an oversized count is cut short; buffer
            // {0a, ff} with offset 1 and count 5 gives "ff".
            for (int i = 0; i < count && (offset + i) < buffer.Length; i++)
            {
                // A space is added only once something has been written, so the result has no
                // leading or trailing space.
                sb.Append(((sb.Length > 0) ? " " : "") + buffer[offset + i].ToString("x02"));
            }

            return sb.ToString();
        }

        public static string DumpToStr(int[] buffer, int offset, int count)
        {
            var sb = new StringBuilder();

            for (int i = 0; i < count && (offset + i) < buffer.Length; i++)
            {
                // x02 pads to at least two digits but does not truncate, so 300 becomes "12c" and
                // -1 becomes "ffffffff".
                sb.Append(((sb.Length > 0) ? " " : "") + buffer[offset + i].ToString("x02"));
            }

            return sb.ToString();
        }

        public static string ByteArrayToStr(byte[] buffer, int offset, int count)
        {
            var sb = new StringBuilder();

            for (int i = 0; i < count && (offset + i) < buffer.Length; i++)
            {
                sb.Append(((sb.Length > 0) ? " " : "") + buffer[offset + i].ToString("x02"));
            }

            return sb.ToString();
        }

        public static Byte[] StrToByteArray(string str)
        {
            List<Byte> list = new List<byte>();
            // Runs of spaces or tabs produce empty pieces, which the check below skips.
            var hexValStrList = str.Split(new char[] { ' ', '\t' });
            foreach (var hexValStr in hexValStrList)
            {
                var vStr = hexValStr.Trim();
                if (string.IsNullOrEmpty(vStr))
                {
                    continue;
                }
                // Throws FormatException on non-hex text and OverflowException above ff; "1a 0B"
                // parses to {0x1a, 0x0b}.
                var byteVal = Convert.ToByte(vStr, 16);
                list.Add(byteVal);
            }

            return list.ToArray();
        }
    }
}
