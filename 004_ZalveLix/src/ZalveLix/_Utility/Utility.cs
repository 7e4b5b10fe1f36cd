using System;
using System.Collections;
using System.Text;

namespace ZalveLix._Utility
{
    /// <summary>
    /// Conversions between the hex strings of the configuration ("0xF190") and packet bytes.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// "0xFEEF" or "FEEF" gives { 0xFE, 0xEF }.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hex = hex.Substring(2);
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Upper-case hex with no prefix: { 0xFE, 0xEF } gives "FEEF".
        /// </summary>
        public static string ByteArrayToHexString(byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                hex.Append(b.ToString("X2"));
            return hex.ToString();
        }

        /// <summary>
        /// Bit i counts 2^i.
        /// </summary>
        public static int GetValueFromBitArray(BitArray bits)
        {
            int value = 0;
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i])
                    value += 1 << i;
            }
            return value;
        }

        public static int HexStringToInt(string hex)
        {
            return Convert.ToInt32(hex, 16);
        }

        /// <summary>
        /// 0x101 gives "0x0101", the form of the configuration's IDs.
        /// </summary>
        public static string IntToHexString(int value)
        {
            return "0x" + value.ToString("X4");
        }
    }
}
