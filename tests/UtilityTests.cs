/*
 * Checks the hex-string, integer and bit-array conversions in Utility.
 */
using System.Collections;
using ZalveLix._Utility;
using Xunit;

namespace ZalveLix.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void HexStringsAndBitsBecomeValues()
        {
            // The 0x prefix is optional, and the digits become bytes in the order they are
            // written.
            Assert.Equal(new byte[] { 0xFE, 0xEF }, Utility.HexStringToByteArray("0xFEEF"));
            Assert.Equal(new byte[] { 0xF1, 0x90 }, Utility.HexStringToByteArray("F190"));
            Assert.Equal(0xF190, Utility.HexStringToInt("0xF190"));

            // GetDataSizeFromFirstFrame: the low nibble of 0x11 above the bits of 0x23 gives 0x123.
            BitArray b0 = new BitArray(new byte[] { 0x11 });
            BitArray b1 = new BitArray(new byte[] { 0x23 });
            // BitArray puts a byte's lowest bit at index 0, so bits 0 to 7 hold 0x23 and bits 8 to
            // 11 hold 1, and GetValueFromBitArray must read index 0 as the least significant bit.
            BitArray size = new BitArray(12);
            for (int i = 0; i < 8; i++)
                size[i] = b1[i];
            for (int i = 0; i < 4; i++)
                size[i + 8] = b0[i];
            Assert.Equal(0x123, Utility.GetValueFromBitArray(size));
        }

        [Fact]
        public void ValuesBecomeHexStrings()
        {
            Assert.Equal("FEEF0A", Utility.ByteArrayToHexString(new byte[] { 0xFE, 0xEF, 0x0A }));
            // Values come back with a 0x prefix and padded to four digits.
            Assert.Equal("0x0101", Utility.IntToHexString(0x101));
            Assert.Equal("0x0102", Utility.IntToHexString(Utility.HexStringToInt("0x0101") + 1));
        }
    }
}
