/*
 * Event data that carries one read-only fault text string, set once in the constructor.
 */
using System;

namespace LanlaTro
{
    public class FaultDataEvenArgs : EventArgs
    {
        private String mFaultData;

        public FaultDataEvenArgs(String FaultData)
        {
            mFaultData = FaultData;
        }

        public String FaultData
        {
            get
            {
                return mFaultData;
            }
        }
    }
}
