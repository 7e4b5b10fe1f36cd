using System;

namespace LanlaTro
{
    // Event arguments for new raw data arrivals
    public class RawDataEventArgs : EventArgs
    {
        private byte[] mRawData;

        /// <summary>
        /// The array is kept, not copied, so handlers share the same bytes the ring was given.
        /// </summary>
        public RawDataEventArgs(byte[] rawData)
        {
            mRawData = rawData;
        }

        public virtual byte[] RawData
        {
            get { return mRawData; }
        }
    }
}
