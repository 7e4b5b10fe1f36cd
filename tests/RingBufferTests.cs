/*
 * Checks RingBuffer's wrap-around, discarding, overflow, peeking and printable-text view on small
 * capacities.
 */
using LanlaTro;
using Xunit;

namespace ZalveLix.Tests
{
    public class RingBufferTests
    {
        [Fact]
        public void WriteWrapsAroundAndCountFollows()
        {
            var ring = new RingBuffer(8);
            ring.Write(new byte[] { 1, 2, 3, 4, 5, 6 });
            // After six bytes are written and discarded, only two slots remain before the end of
            // the 8-byte store, so the next four bytes must wrap to the start.
            ring.Discard(6);
            ring.Write(new byte[] { 7, 8, 9, 10 });

            Assert.Equal(4, ring.Count);
            Assert.Equal(new byte[] { 7, 8, 9, 10 }, ring.DisplayBuffer());
            var read = new byte[4];
            ring.Read(read, 0, 4);
            Assert.Equal(new byte[] { 7, 8, 9, 10 }, read);
            Assert.True(ring.IsEmpty);
        }

        [Fact]
        public void DiscardBeyondCountEmptiesTheBuffer()
        {
            var ring = new RingBuffer(8);
            ring.Write(new byte[] { 1, 2, 3 });
            // Discarding more than the count empties the buffer without an error, and the buffer
            // keeps working afterwards.
            ring.Discard(5);

            Assert.Equal(0, ring.Count);
            Assert.True(ring.IsEmpty);
            ring.Write(4);
            Assert.Equal(4, ring.Read());
        }

        [Fact]
        public void WriteIntoAFullRingKeepsTheUnreadData()
        {
            var ring = new RingBuffer(4);
            ring.Write(new byte[] { 1, 2, 3 });

            // A ring of 4 that already holds 3 bytes refuses a fourth with OutOfMemoryException
            // and keeps its count and contents unchanged.
            Assert.Throws<System.OutOfMemoryException>(() => ring.Write(4));
            Assert.Equal(3, ring.Count);
            Assert.Equal(new byte[] { 1, 2, 3 }, ring.DisplayBuffer());
        }

        [Fact]
        public void GetStringDropsUnprintableBytes()
        {
            var ring = new RingBuffer(16);
            ring.Write(new byte[] { (byte)'O', 0x01, (byte)'K', 0x0D, 0x0A, 0xFE });

            // The control bytes 0x01, CR and LF and the byte 0xFE above ASCII are all dropped,
            // leaving only O and K.
            Assert.Equal("OK", ring.GetString(0, 6));
        }

        [Fact]
        public void PeekShowsTheByteThatReadReturns()
        {
            var ring = new RingBuffer(8);
            ring.Write(new byte[] { 0x11, 0x22 });

            Assert.Equal(0x11, ring.Peek());
            Assert.Equal(0x11, ring.Read());
            Assert.Equal(0x22, ring.Peek());
            Assert.Equal(1, ring.Count);
        }
    }
}
