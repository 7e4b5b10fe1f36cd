using System;

namespace LanlaTro
{
    /// <summary>
    /// Type of buffer (rotation)
    /// </summary>
    public class RingBuffer
    {
        // Size of the ring buffer
        private int mRingSize;

        // Buffer to hold items
        private byte[] mBuffer;

        // Read and write positions
        private int mReadPos;
        private int mWritePos;

        // Create ring buffer
        public RingBuffer(int size)
        {
            mRingSize = size;
            mBuffer = new byte[mRingSize];
        }

        // Return whether the buffer is empty or not
        public bool IsEmpty
        {
            get
            {
                // Equal positions always mean empty, because Write refuses to let them meet when
                // full.
                if (mReadPos == mWritePos)
                    return true;

                return false;
            }
        }

        // Returns number of elements in the buffer
        public int Count
        {
            get
            {
                // Example with size 8: write 2, read 6 gives -4, corrected to 4.
                int count = mWritePos - mReadPos;

                // Correct count if wrapped
                if (count < 0)
                    count += mRingSize;

                return count;
            }
        }
        // Returns number of elements in the buffer
        public int CurrentBufferSize
        {
            get
            {
                if (mReadPos <= mWritePos)
                    return (mWritePos - mReadPos);

                // Read pos > write pos
                return (mWritePos - mReadPos + mRingSize);
            }
        }

        // lock used during buffer writes
        private static object mBufferLock = new object();


        // Clear the buffer of any contents
        public void Clear()
        {
            // Lock this to avoid data lost due to concurrency
            lock (mBufferLock)
            {
                mWritePos = 0;
                mReadPos = 0;
            }
            
        }

        // Allows indexing the buffer
        public byte this[int index]
        {
            get
            {
                // Index is relative to the read position and wraps; it is not checked against
                // Count, so stale bytes can be returned.
                return mBuffer[(mReadPos + index) % mRingSize];
            }
            set
            {
                mBuffer[(mWritePos + index) % mRingSize] = value;
            }
        }

        // Writes a chunk of data into the buffer
        public void Write(byte[] data)
        {
            for (int i = 0; i < data.Length; ++i)
                Write(data[i]);
            
        }

        // Write into ring buffer
        public void Write(byte data)
        {
            // Lock this to avoid data loss
            lock (mBufferLock)
            {
                // Full when the next write position would meet the read position; the unread
                // data stays as it is.
                if (mReadPos == (mWritePos + 1) % mRingSize)
                    throw new OutOfMemoryException("Ring buffer is full.");

                mBuffer[mWritePos] = data;
                // Wrap back around, if necessary
                mWritePos = (mWritePos + 1) % mRingSize;
            
            }
            
        }

        // Peek at the next value in the buffer
        public byte Peek()
        {
            return Peek(0);
        }

        // Allow the user to specify buffer offset
        public byte Peek(int offset)
        {
            // Offset is not checked against Count.
            return mBuffer[(mReadPos + offset) % mRingSize];
        }

        // Returns a copy of the current buffer contents
        public byte[] DisplayBuffer()
        {
            //lock thread
            lock (mBufferLock)
            {
                //new buffer to let the buffer be dislpayed in a separate function and to keep the original buffer from being altered
                var newBuffer = new byte[CurrentBufferSize];

                // Start at the read position
                int current = mReadPos;

                //Iterates 
                for (int i = 0; i < newBuffer.Length; ++i)
                {
                    newBuffer[i] = mBuffer[current];
                    current = (current + 1) % mRingSize;

                }

                return newBuffer;


            }

        }

        // Read from the ring buffer
        public byte Read()
        {
            // Lock this to avoid concurrency issues
            lock (mBufferLock)
            {
                var oldPos = mReadPos;

                // Wrap around the buffer
                mReadPos = (mReadPos + 1) % mRingSize;

                return mBuffer[oldPos];
            }
        }

        // Read a chunk of data
        public void Read(byte[] buffer, int offset, int len)
        {
            // Read into buffer
            for (int i = 0; i < len; ++i)
                buffer[offset + i] = Read();
        }

        // Discard data
        public void Discard(int bytes)
        {
            // Lock this to avoid concurrency issues
            lock (mBufferLock)
            {
                // Check if attempting to discard more than available, if so, discard all
                if (Count < bytes)
                    bytes = Count;

                // Read pointer will appear at new location
                mReadPos = (mReadPos + bytes) % mRingSize;
            }
        }

        // This converts the bytes in the receive buffer to a legible string of text
        public string GetString(int position, int length)
        {
            var convertedText = "";
            //Iterates through the buffer
            for (var i = position; i < (position + length); i++)
            {
                // Keeps only printable bytes 32 to 127; others are skipped, not replaced, so the
                // result may be shorter than length.
                if (this[i] >= 32 && this[i] <= 127) // Checks to see if the current byte is within the "viewable" range
                {
                    convertedText += (char)this[i];  // Adds the character to the convertedText string
                }
            }

            // Leading and trailing spaces are removed too.
            return convertedText.Trim();
        }

    }
}
