/*
 * Checks the Hex class's CRC and how it reads Intel HEX files written to temporary files,
 * including the flash range that VerifyFlash derives from them.
 */
using System.IO;
using System.Text;
using ZalveLix.Classes;
using Xunit;

namespace ZalveLix.Tests
{
    public class HexTests
    {
        [Fact]
        public void CrcIsTheCcittCrcThatTheBootloaderCompares()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789");

            // 0x31C3 is the standard check value of the CRC-16 with polynomial 0x1021 and start
            // value 0 over the ASCII digits 1 to 9.
            Assert.Equal(0x31C3, new Hex().CalculateCrc(data, 0, (uint)data.Length));
        }

        [Fact]
        public void HexRecordsAreReadAsTheirBytes()
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[]
            {
                ":020000041D00DD",
                ":0400000001020304F2",
                ":00000001FF"
            });
            var hex = new Hex();
            hex.LoadHexFile(path);

            Assert.Equal(3u, hex.TotalLines);
            // Each record comes back as the bytes its hex digits encode after the colon: count,
            // address, type, data and checksum; after the last line the reader returns null.
            Assert.Equal(new byte[] { 0x02, 0x00, 0x00, 0x04, 0x1D, 0x00, 0xDD }, hex.GetNextHexRecord());
            Assert.Equal(new byte[] { 0x04, 0x00, 0x00, 0x00, 0x01, 0x02, 0x03, 0x04, 0xF2 }, hex.GetNextHexRecord());
            Assert.Equal(new byte[] { 0x00, 0x00, 0x00, 0x01, 0xFF }, hex.GetNextHexRecord());
            Assert.Null(hex.GetNextHexRecord());
            Assert.Equal(3u, hex.CurrentLineNo);
            hex.Close();
            File.Delete(path);
        }

        [Fact]
        public void VerifyFlashSkipsABlankLineAndRoundsTheEndUpToAWord()
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] { ":020000041D00DD", ":03000000010203F7", ":00000001FF", "" });
            var hex = new Hex();
            hex.LoadHexFile(path);

            hex.VerifyFlash(out uint start, out uint length, out uint crc);

            // The 1D00 extended address record sets the upper half of the address to give
            // 0x1D000000, and VerifyFlash reports that with 0x80000000 added. The three data bytes
            // round up to a 4-byte word padded with 0xFF, and the CRC covers the padding.
            Assert.Equal(0x9D000000u, start);
            Assert.Equal(4u, length);
            Assert.Equal(hex.CalculateCrc(new byte[] { 1, 2, 3, 0xFF }, 0, 4), crc);
            hex.Close();
            File.Delete(path);
        }
    }
}
