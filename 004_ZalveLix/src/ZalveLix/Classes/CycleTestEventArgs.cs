/*
 * Carries data for the two CycleTest events. CycleTestEventArgs holds just the reported state,
 * while CycleTestErrorArgs holds a snapshot of state, cycle count, error count and running flag
 * taken when a failure first matches. Neither exposes a way to change its values after
 * construction.
 */
using System;


namespace ZalveLix.Classes
{
    public class CycleTestEventArgs : EventArgs
    {
        private CycleTest.CycleTestStates mCycleTestState;
        public CycleTestEventArgs(CycleTest.CycleTestStates CycleState)
        {
            mCycleTestState = CycleState;
        }
        public CycleTest.CycleTestStates CycleTestState
        {
            get { return mCycleTestState; }
        }     
    }

    public class CycleTestErrorArgs : EventArgs
    {
        private bool mIsRunning;
        private CycleTest.CycleTestStates mCycleTestState;
        private uint mCurrentCycleCount;
        private uint mCurrentErrorCount;

        /// <summary>
        /// Parameter order differs from field order. CycleTest passes an error count that already
        /// includes the failure being reported.
        /// </summary>
        public CycleTestErrorArgs(CycleTest.CycleTestStates state, uint currentCycleCount, uint currentErrorCount, bool isRunning)
        {
            mIsRunning = isRunning;
            mCycleTestState = state;
            mCurrentCycleCount = currentCycleCount;
            mCurrentErrorCount = currentErrorCount;
        }
        public bool CycleTestIsRunning
        {
            get { return mIsRunning; }
        }
        public CycleTest.CycleTestStates CycleTestState
        {
            get { return mCycleTestState; }
        }

        public uint CurrentCycleCount
        {
            get { return mCurrentCycleCount; }
        }

        public uint CurrentErrorCount
        {
            get { return mCurrentErrorCount; }
        }
    }
}
