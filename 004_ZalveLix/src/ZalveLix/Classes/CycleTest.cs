/*
 * Runs a polling state machine that sends cycle commands to the SELNEBEX module and decides when
 * the test ends. StartTestCycles resets the counters and launches CycleTestMethod on a new thread.
 * Each pass of that loop checks the timeout and the failure limit, sends a StartRoutine request
 * when one is due, counts new failure patterns through DetectFailures and reads the next state
 * from module feedback through GetCurrentState. StopTestCycles reaches the worker only through a
 * shared flag, and every way out of the loop clears mCycleTestIsRunning. Listeners follow progress
 * through NewCycleTestEvent, NewCycleFailureEvent and PropertyChanged for the two counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;

namespace ZalveLix.Classes
{
    /// <summary>
    /// Drives repeated deploy/stow cycles of the SELNEBEX module on its own thread and reports
    /// state changes, cycle counts and error counts to listeners. Events are raised from the worker
    /// thread, so UI subscribers must marshal back to their own thread.
    /// </summary>
    public class CycleTest : INotifyPropertyChanged
    {
        /// <summary>
        /// The worker treats Timeout, StoppedByUser, Completed_OK and Completed_ERROR as terminal
        /// and ends its loop when it handles them. Error and DoorOnlyCycle are produced only by
        /// GetCurrentState, and Unknown is only the value before the first start.
        /// </summary>
        public enum CycleTestStates
        {
            Unknown,
            Started,
            Deployed,
            Deploying,
            Stowed,
            Stowing,
            DoorOnlyCycle,
            Error,
            Timeout,
            Completed_OK,
            Completed_ERROR,
            StoppedByUser
        }
        #region Delegates & Events
        public delegate void NewCycleEventHandler(object sender, CycleTestEventArgs e);
        public delegate void NewCycleFailureEventHandler(object sender, CycleTestErrorArgs e);
        
        /// <summary>
        /// Raised with each reported state; the Started report comes from the thread that calls
        /// StartTestCycles, and the rest come from the worker.
        /// </summary>
        public event NewCycleEventHandler NewCycleTestEvent;
        /// <summary>
        /// Raised once when a configured failure pattern starts matching, not on every pass while
        /// it still matches.
        /// </summary>
        public event NewCycleFailureEventHandler NewCycleFailureEvent;

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /* Private fields */
        private volatile bool mCycleTestIsRunning;
        private Thread mCycleTestThread;
        private SELNEBEXModule mSELNEBEXModule;
        private CycleTestStates mCurrentState;
        /// <summary>
        /// mPreviousState holds the state before the latest feedback read. Comparing it with
        /// mCurrentState decides when a change is reported, and a value of Completed_OK stops
        /// further feedback reads.
        /// </summary>
        private CycleTestStates mDesiredState, mPreviousState;
        private bool mNeedToStow, mNeedToDeploy;
        /// <summary>
        /// The test ends only when the count goes above this value, so 0 ends it at the first
        /// failure and 2 ends it at the third.
        /// </summary>
        private uint mNumberOfFailuresAllowed;
        private uint mTotalNumberOfCycles;
        /// <summary>
        /// Milliseconds, like the other time fields, since each is compared with
        /// Stopwatch.ElapsedMilliseconds.
        /// </summary>
        private uint mCycleRestTime;
        /// <summary>
        /// Length of the pause in Deployed before the next command; GetCurrentState also sleeps for
        /// half of it.
        /// </summary>
        private uint mStowWaitTime;
        /// <summary>
        /// Measured from the last command sent, not from the start of the run.
        /// </summary>
        private uint mCycleTimeoutTime;
        private uint mCurrentCycleCount;

        //Failure Tracking
        private uint mFailureCount;
        /// <summary>
        /// Outer keys only name groups; each inner map gives a feedback name and the value it must
        /// have for the group to match.
        /// </summary>
        private Dictionary<string, Dictionary<string, bool>> mCycleTestFailureList;

        /// <summary>
        /// Set by StopTestCycles from another thread, and cleared again when the Started case sends
        /// the first command.
        /// </summary>
        private bool mStoppedByUser;

        /// <summary>
        /// Only stores settings; nothing runs until StartTestCycles is called.
        /// </summary>
        public CycleTest(SELNEBEXModule selnebexModule, Dictionary<string, Dictionary<string, bool>> cycleTestFailureList,
            uint numberOfTestCycles, uint cycleRestTime, uint stowWaitTime, uint cycleTimeoutTime, uint numberOfFailuresAllowed)
        {

            mSELNEBEXModule = selnebexModule;
            mSELNEBEXModule.NewDataReceived += new SELNEBEXModule.NewDataEventHandler(mSELNEBEXModule_NewDataReceived);

            mCycleTestFailureList = cycleTestFailureList;
            // The field already starts at zero, so this assignment raises no PropertyChanged.
            CurrentErrorCount = 0;
            mNumberOfFailuresAllowed = numberOfFailuresAllowed;
            mTotalNumberOfCycles = numberOfTestCycles;
            
            CurrentCycleCount = 0;

            mCycleRestTime = cycleRestTime;
            mStowWaitTime = stowWaitTime;
            mCycleTimeoutTime = cycleTimeoutTime;
            mCurrentState = CycleTestStates.Unknown;
            mCycleTestIsRunning = false;

            mNeedToDeploy = false;
            mNeedToStow = false;
        }

        /// <summary>
        /// Counters and the previous state are reset here, so the same instance can be run again.
        /// Each call starts a new worker thread, so calling it while a run is active leaves two
        /// threads sharing the same state.
        /// </summary>
        public void StartTestCycles()
        {
            CurrentErrorCount = 0;
            CurrentCycleCount = 0;

            mPreviousState = CycleTestStates.Unknown;
            mStoppedByUser = false;
            mCycleTestIsRunning = true;
            mCurrentState = CycleTestStates.Started;
            // Raised before the worker exists, so listeners get Started on the caller's thread.
            OnNewCycleState(mCurrentState);
            
            // A new Thread is a foreground thread by default, so it keeps the process alive until
            // its loop ends.
            mCycleTestThread = new Thread(new ThreadStart(CycleTestMethod));
            mCycleTestThread.Start();
        }

        /// <summary>
        /// Only sets a flag; the worker thread notices it on its next pass, reports StoppedByUser
        /// and ends its loop.
        /// </summary>
        public void StopTestCycles()
        {
            mStoppedByUser = true;
        }
        /// <summary>
        /// Goes false on the worker as soon as it decides to stop, before the final state event is
        /// raised.
        /// </summary>
        public bool CycleTestIsRunning
        {
            get { return mCycleTestIsRunning; }
        }
        public CycleTestStates CycleTestState
        {
            get { return mCurrentState; }
        }

        /// <summary>
        /// Counts StartRoutine commands sent from Started and Stowed; commands sent from Deployed
        /// do not add to it.
        /// </summary>
        public uint CurrentCycleCount
        {
            get { return mCurrentCycleCount; }
            set
            {
                if (mCurrentCycleCount != value)
                {
                    mCurrentCycleCount = value;
                    OnPropertyChanged("CurrentCycleCount");
                }
            }
        }

        public uint CurrentErrorCount
        {
            get { return mFailureCount; }
            set {
                if (mFailureCount != value)
                {
                    mFailureCount = value;
                    OnPropertyChanged("CurrentErrorCount");
                }
            }
        }

        private void CycleTestMethod()
        {
            // The watch starts stopped with zero elapsed time. That keeps the timeout check quiet
            // and lets the Started case send its command only once.
            Stopwatch timeoutWatch = new Stopwatch();
            Stopwatch cycleRestWatch = new Stopwatch();
            //Process states:
            //Cycle test starts at Deployed/Deploying or
            //at Stowed/Stowing
            bool BetweenCyclePause = false;
            // Length of the current pause: the rest time after Stowed or the stow wait after
            // Deployed.
            long CycleRestTimeActual=0;
            // Set by each reported state change, and turned into a pause by the next Stowed or
            // Deployed pass that gets past its 5000 ms gate.
            bool HaltCounting = false;
            // Result of DetectFailures on the previous pass, used so that a failure is counted
            // only on its first pass.
            bool FailureActive = false;

            // The loop has no delay of its own; it polls as fast as the thread runs, apart from
            // the sleep in GetCurrentState.
            while (mCycleTestIsRunning)
            {
                try
                {
                    //Time out state           
                    if (timeoutWatch.ElapsedMilliseconds > mCycleTimeoutTime)
                    {
                        mCurrentState = CycleTestStates.Timeout;
                        CurrentErrorCount++;
                        timeoutWatch.Restart();
                        OnNewCycleState(mCurrentState);
                        continue;
                    }

                    //Check if failure count has exceeded the failures allowed
                    if (mFailureCount > mNumberOfFailuresAllowed)
                    {
                        mCycleTestIsRunning = false;
                        mCurrentState = CycleTestStates.Completed_ERROR;

                        cycleRestWatch.Stop();
                        timeoutWatch.Stop();
                        BetweenCyclePause = false;
                        CycleRestTimeActual = 0;
                        OnNewCycleState(mCurrentState);
                        continue;
                    }

                    // Deploying, Stowing, DoorOnlyCycle, Error and Unknown have no case. Passes in
                    // those states send nothing and only wait for feedback, the timeout, the
                    // failure limit or a stop.
                    switch (mCurrentState)
                    {
                        case CycleTestStates.Started:
                            //kick off a cycle test
                            if (mCycleTestIsRunning && (timeoutWatch.ElapsedMilliseconds == 0))
                            {
                                mStoppedByUser = false;
                                timeoutWatch.Restart();                                
                                // The same StartRoutine request on RIDSystemCycle is sent from
                                // Started, Stowed and Deployed; none of its arguments gives a
                                // direction.
                                mSELNEBEXModule.LanlaTroInterface.SendRoutineControlReq(
                                    SELNEBEXModule.RoutineControlType.StartRoutine,
                                    mSELNEBEXModule.RIDSystemCycle);
                                mNeedToDeploy = false;
                                // This first command counts as cycle 1.
                                CurrentCycleCount++;
                            }
                            break;

                        case CycleTestStates.Stowed:
                            // A command goes out at least 5000 ms after the previous one, so
                            // mCycleTimeoutTime must exceed 5000 plus the rest time. With a
                            // timeout of 4000, the Timeout check fires before this gate opens.
                            if (mCycleTestIsRunning && (timeoutWatch.ElapsedMilliseconds >= 5000))// Time to let remote control go through sleep mode may cause issue
                            {
                                // With 3 cycles, Started sends cycle 1 and two Stowed passes send
                                // cycles 2 and 3. The next Stowed pass, with the count at 3, sets
                                // Completed_OK.
                                if (mCurrentCycleCount < (mTotalNumberOfCycles))
                                {
                                    // The first eligible pass after a state change only starts the
                                    // rest pause. The command waits until the pause-end check
                                    // after the switch clears BetweenCyclePause.
                                    if (HaltCounting)
                                    {
                                        CycleRestTimeActual = mCycleRestTime;
                                        cycleRestWatch.Restart();
                                        BetweenCyclePause = true;
                                        HaltCounting = false;
                                    }

                                    if (!BetweenCyclePause)
                                    {
                                        mSELNEBEXModule.LanlaTroInterface.SendRoutineControlReq(
                                            SELNEBEXModule.RoutineControlType.StartRoutine,
                                            mSELNEBEXModule.RIDSystemCycle);
                                        timeoutWatch.Restart();
                                        mNeedToDeploy = false;//Added to address cycle count issue
                                        CurrentCycleCount++;
                                    }
                                }
                                else
                                {
                                    // Feedback may still replace this on the same pass. It sticks
                                    // once a pass has stored Completed_OK as the previous state.
                                    mCurrentState = CycleTestStates.Completed_OK;
                                }
                            }
                            break;

                        case CycleTestStates.Deployed:
                            if (mCycleTestIsRunning && (timeoutWatch.ElapsedMilliseconds >= 5000))// Time to let remote control go through sleep mode may cause issue 
                            {
                                //wait "x" seconds (stow wait time) before cycling the SELNEBEX module again
                                if (HaltCounting)
                                {
                                    // Same pause logic as Stowed, but timed by mStowWaitTime, and
                                    // the command sent afterwards does not raise the cycle count.
                                    CycleRestTimeActual = mStowWaitTime;
                                    cycleRestWatch.Restart();
                                    BetweenCyclePause = true;
                                    HaltCounting = false;
                                }

                                if (!BetweenCyclePause)
                                {
                                    mSELNEBEXModule.LanlaTroInterface.SendRoutineControlReq(
                                        SELNEBEXModule.RoutineControlType.StartRoutine,
                                        mSELNEBEXModule.RIDSystemCycle);
                                    mNeedToStow = false;//Added to address cycle count issue
                                    timeoutWatch.Restart();
                                }
                            }
                            break;

                        case CycleTestStates.Timeout:
                        case CycleTestStates.StoppedByUser:
                        case CycleTestStates.Completed_OK:
                        case CycleTestStates.Completed_ERROR:
                            // Reaching here ends the loop, but the rest of this pass still runs.
                            // Feedback or a stop request can therefore still raise one more state
                            // event after this one.
                            mCycleTestIsRunning = false;
                            timeoutWatch.Stop();
                            cycleRestWatch.Stop();
                            BetweenCyclePause = false;
                            HaltCounting = false;
                            CycleRestTimeActual = 0;

                            OnNewCycleState(mCurrentState);
                            break;
                    }

                    //Check for module issues here - set state accordingly
                    // A failure is counted once when it appears, not again on each pass while it
                    // lasts.
                    bool failureDetected = DetectFailures();
                    if (failureDetected && !FailureActive)
                    {
                        CurrentErrorCount++;
                        // The arguments carry the error count with this failure already added, and
                        // the state from before this pass's feedback read.
                        if (NewCycleFailureEvent != null)
                            NewCycleFailureEvent(this, new CycleTestErrorArgs(mCurrentState, mCurrentCycleCount, mFailureCount, mCycleTestIsRunning));
                    }
                    FailureActive = failureDetected;
                    
                    
                    // The first time Stowed sets Completed_OK, this block still runs and feedback
                    // may replace it, but Completed_OK is stored as the previous state. From then
                    // on feedback is not read, so the next Completed_OK set by Stowed stays and
                    // reaches the terminal case.
                    if (mPreviousState != CycleTestStates.Completed_OK)
                    {
                        mPreviousState = mCurrentState;
                        mCurrentState = GetCurrentState(mPreviousState);
                    }

                    //Received "Stop Test" from user
                    if (mStoppedByUser)
                        mCurrentState = CycleTestStates.StoppedByUser;

                    //Raise event if State changes
                    if (mPreviousState != mCurrentState)
                    {
                        HaltCounting = true; //addressed overcount issue to count the first transition between states if "Disable" input detected in between cycles
                        OnNewCycleState(mCurrentState);
                    }
                    // With a rest time of 3000, the pause ends on the first pass at least 3 s
                    // after it began. A time of 0 ends the pause on the pass that starts it, so
                    // the command goes out on the next pass. With no pause active, both values are
                    // at or past zero, so this check simply passes.
                    if (cycleRestWatch.ElapsedMilliseconds >= CycleRestTimeActual)
                    {
                        cycleRestWatch.Stop();
                        BetweenCyclePause = false;
                    }
                }
                catch (Exception)
                {
                    // An error in a pass ends the test as Completed_ERROR; thrown on this worker
                    // thread it would end the program.
                    mCycleTestIsRunning = false;
                    mCurrentState = CycleTestStates.Completed_ERROR;
                    OnNewCycleState(mCurrentState);
                }
            }
        }

        /// <summary>
        /// Handlers run synchronously on the raising thread. One that throws on the worker inside
        /// the try ends the test as Completed_ERROR.
        /// </summary>
        private void OnNewCycleState(CycleTestStates state)
        {
            if (NewCycleTestEvent != null)
                NewCycleTestEvent(this, new CycleTestEventArgs(state));
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SendDeployStowCmd()
        {
            mSELNEBEXModule.LanlaTroInterface.SendRoutineControlReq(
                SELNEBEXModule.RoutineControlType.RequestRoutineResults,
                mSELNEBEXModule.RIDSystemCycle);
        }

        /// <summary>
        /// Checks run in a fixed order and each match overwrites the result, so priority rises from
        /// Stowed to Stowing, Deployed, Deploying, DoorOnlyCycle and Error. If nothing matches, the
        /// state passed in is returned unchanged.
        /// </summary>
        private CycleTestStates GetCurrentState(CycleTestStates initialState)
        {
            //Returns the current system state based on the SELNEBEX feedback
            CycleTestStates currentState = initialState;

            //We're stowed if...
            //  1)Ramp In
            //  2)Kneel Up
            //  3)Door Closed
            //  4)No Ramp Motor Activity and No Kneel Motor Activity

            if (mSELNEBEXModule.RampIn && mSELNEBEXModule.KneelUp && mSELNEBEXModule.DoorClose &&
                !mSELNEBEXModule.RampMotorActivity && !mSELNEBEXModule.KneelMotorActivity)
            {
                // mPreviousState equals initialState here, because the caller assigns it just
                // before the call.
                if(mPreviousState != CycleTestStates.Stowed)
                {
                    mNeedToDeploy = true;
                    mNeedToStow = false;
                }
                    
                currentState = CycleTestStates.Stowed;
            }             

            if ((mSELNEBEXModule.RampMotorActivity && mSELNEBEXModule.RampDirection == SELNEBEXModule.MotorDirection.Reverse) ||
                (mSELNEBEXModule.KneelMotorActivity && mSELNEBEXModule.KneelDirection == SELNEBEXModule.MotorDirection.Reverse))
            {
                currentState = CycleTestStates.Stowing;
                mNeedToStow = false;
                mNeedToDeploy = false;
            }

            // Any one of three patterns counts as deployed; for instance, an open door with
            // neither ramp nor kneel enabled.
            if ((mSELNEBEXModule.RampEnable && mSELNEBEXModule.RampOut && !mSELNEBEXModule.RampMotorActivity) ||
                ((mSELNEBEXModule.KneelEnable && !mSELNEBEXModule.KneelUp && !mSELNEBEXModule.KneelMotorActivity) ||
                (mSELNEBEXModule.DoorOpen && !mSELNEBEXModule.RampEnable && !mSELNEBEXModule.KneelEnable)))
            {
                if (mPreviousState != CycleTestStates.Deployed)
                {
                    mNeedToStow = true;
                    mNeedToDeploy = false;
                }
                    
                currentState = CycleTestStates.Deployed;
                // This sleep happens whenever the deployed pattern matches, even if a later check
                // overrides the result. With a stow wait of 4000, each such pass blocks the worker
                // for 2000 ms, which also delays the timeout and stop checks.
                System.Threading.Thread.Sleep((int)(mStowWaitTime / 2)); //added to properly count dwell time between transitions
            }

            if ((mSELNEBEXModule.RampMotorActivity && mSELNEBEXModule.RampDirection == SELNEBEXModule.MotorDirection.Forward) ||
                (mSELNEBEXModule.KneelMotorActivity && mSELNEBEXModule.KneelDirection == SELNEBEXModule.MotorDirection.Forward))
            {
                currentState = CycleTestStates.Deploying;
                mNeedToDeploy = false;
                mNeedToStow = false;
            }

            //What if we don't have a Ramp, Knee, or Door in the system - use this to cycle doors only
            if (!mSELNEBEXModule.KneelEnable && !mSELNEBEXModule.RampEnable &&
                !mSELNEBEXModule.DoorClose && !mSELNEBEXModule.DoorOpen)
            {
                currentState = CycleTestStates.DoorOnlyCycle;
            }

            //One last check for an error
            if(mFailureCount > mNumberOfFailuresAllowed)
            {
                currentState = CycleTestStates.Error;
            }            

            return currentState;
        }

        /// <summary>
        /// Returns true only if every entry in every group matches the module's current value; the
        /// first mismatch returns false. An empty list gives false; names that match no case give
        /// true.
        /// </summary>
        private bool DetectFailures()
        {
            //Performs a continuous comparison check of the CycleTestFailureList (contains SELNEBEX feedback configuration settings)
            //to the current SELNEBEX feedback state
            //Once failure is detected, the method will return immediately

            bool testOK = mCycleTestFailureList.Count > 0;

            //Check the compatibility check list for the current feedback "state"
            foreach(string key in mCycleTestFailureList.Keys)
            {
                Dictionary<string, bool> feedbackState = mCycleTestFailureList[key];
                foreach(string feedBackName in feedbackState.Keys)
                {
                    bool feedBackValue = feedbackState[feedBackName];
                    // Names are compared with exact, case-sensitive string matching, so a
                    // differently cased name falls to the default case.
                    switch (feedBackName)
                    {
                        case "Ramp_Out":
                            if (mSELNEBEXModule.RampOut != feedBackValue)
                                testOK = false;
                            break;
                        case "Ramp_In":
                            if (mSELNEBEXModule.RampIn != feedBackValue)
                                testOK = false;
                            break;
                        case "Door_Open":
                            if (mSELNEBEXModule.DoorOpen != feedBackValue)
                                testOK = false;
                            break;
                        case "Door_Closed":
                            if (mSELNEBEXModule.DoorClose != feedBackValue)
                                testOK = false;
                            break;
                        case "Kneel_Enabled":
                            if(mSELNEBEXModule.KneelEnable != feedBackValue)
                                testOK = false;
                            break;
                        case "Ramp_Enabled":
                            if (mSELNEBEXModule.RampEnable != feedBackValue)
                                testOK = false;
                            break;
                        case "Kneel_Down":
                            if (mSELNEBEXModule.KneelDown != feedBackValue)
                                testOK = false;
                            break;
                        case "Kneel_Up":
                            if (mSELNEBEXModule.KneelUp != feedBackValue)
                                testOK = false;
                            break;
                        case "V12":
                            if (mSELNEBEXModule.V12 != feedBackValue)
                                testOK = false;
                            break;
                        case "Switch":
                            if (mSELNEBEXModule.Switch != feedBackValue)
                                testOK = false;
                            break;
                        case "BTSI_Enabled":
                            if (mSELNEBEXModule.BTSIEnabled != feedBackValue)
                                testOK = false;
                            break;
                        case "Door_Disabled":
                            // A Door_Disabled entry of true therefore matches when DoorEnable is
                            // false.
                            if (mSELNEBEXModule.DoorEnable == feedBackValue) //Notice the "==" operator here
                                testOK = false;
                            break;
                        case "Ign_On":
                            if (mSELNEBEXModule.IgnitionOn != feedBackValue)
                                testOK = false;
                            break;
                        case "Ramp_Motor":
                            if (mSELNEBEXModule.RampMotorActivity != feedBackValue)
                                testOK = false;
                            break;
                        case "Kneel_Motor":
                            if (mSELNEBEXModule.KneelMotorActivity != feedBackValue)
                                testOK = false;
                            break;
                        case "Fault":
                            if (mSELNEBEXModule.Fault != feedBackValue)
                                testOK = false;
                            break;
                        case "Over_Current":
                            if (mSELNEBEXModule.OverCurrent != feedBackValue)
                                testOK = false;
                            break;

                        default:
                            break;
                    }
                    if (!testOK) break;
                }
                if (!testOK) break;
            }


            return testOK;
        }
        
        private void mSELNEBEXModule_NewDataReceived(object sender, NewDataEventArgs e)
        {
        }
    }
}
