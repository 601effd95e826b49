/*
 * Converts between byte arrays and space-separated two-digit hex text, the form that ROM strings
 * and bus commands take, and defines the resolution and device-type codes.
 */
using System;
namespace BranoTec
{
    public static class Util
    {
        /// <summary>
        /// Formats len bytes starting at off as uppercase pairs joined by single spaces, so {0x28,
        /// 0xFF} gives "28 FF".
        /// </summary>
        public static string ToHex(byte[] buff, int off, int len)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(buff.Length * 3);
            for (int i = 0; i < len; i++) {
                if (i > 0) { sb.Append(' '); }
                sb.Append(buff[off + i].ToString("X2"));
            }
            return sb.ToString();
        }

        public static byte[] FromHex(string s)
        {
            // Uppercases the text and drops every character outside 0-9A-F, so "28 ff 0a" parses
            // as 28 FF 0A; an odd number of digits left makes Substring throw.
            s = System.Text.RegularExpressions.Regex.Replace(s.ToUpper(), "[^0-9A-F]", "");
            byte[] data = new byte[s.Length / 2];
            for (int i = 0; i < s.Length; i += 2) {
                data[i / 2] = byte.Parse(s.Substring(i, 2),
                  System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            return data;
        }
    }

    public enum DeviceResolution
    {
        Resolution12bit = 0,
        Resolution11bit = 1,
        Resolution10bit = 2,
        Resolution9bit = 3,
        Unknown = 4,
    }
    public enum DeviceType
    {
        DS18S20 = 0,
        DS1822 = 1,
        DS18B20 = 2,
        Unknown = 3,
    }
}
