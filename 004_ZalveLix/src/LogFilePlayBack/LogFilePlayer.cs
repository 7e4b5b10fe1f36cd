using System;
using System.IO;
using System.Threading;

namespace LogFilePlayBack
{
    /// <summary>
    /// Multipliers of the playback speed, shown as x1, x2, x4 and x8.
    /// </summary>
    public enum PlaybackSpeed : uint
    {
        Normal = 1,
        Fast1 = 2,
        Fast2 = 4,
        FullSpeed = 8
    }

    public class LogFileEventArgs : EventArgs
    {
        public LogFileEventArgs(string logFileLine)
        {
            LogFileLine = logFileLine;
        }

        public string LogFileLine { get; private set; }
    }

    public class LogFileStatusArgs : EventArgs
    {
        public LogFileStatusArgs(LogFileStates logFileState)
        {
            LogFileState = logFileState;
        }

        public LogFileStates LogFileState { get; private set; }
    }

    /// <summary>
    /// Plays a saved log file back line by line on a background thread. The wait between lines is
    /// PlaybackBaseSpeed / PlaybackMultiplier milliseconds, none when either is 0.
    /// </summary>
    public class LogFilePlayer
    {
        public delegate void LogFileEventHandler(object sender, LogFileEventArgs e);
        public delegate void LogFileStatusHandler(object sender, LogFileStatusArgs e);

        public event LogFileEventHandler NewLogFileData;
        public event LogFileStatusHandler NewLogFileState;

        private string mFileName;
        private Thread mPlayThread;
        private ManualResetEvent mResumeEvent = new ManualResetEvent(true);
        // Cuts the wait between two lines short on a stop or a finish.
        private AutoResetEvent mWakeEvent = new AutoResetEvent(false);
        // Each start is a new run; a stop moves on to the next run, so an old thread ends silently.
        private volatile int mRun;
        private int mThreadRun;
        private volatile bool mFinishLoading;

        public LogFilePlayer(string fileName, int speed)
        {
            mFileName = fileName;
            PlaybackMultiplier = (uint)speed;
        }

        public uint PlaybackMultiplier { get; set; }
        public int PlaybackBaseSpeed { get; set; }

        /// <summary>
        /// Plays from the first line; a playback that is only paused goes on where it was.
        /// </summary>
        public void StartLogFile()
        {
            if (mPlayThread != null && mPlayThread.IsAlive && mThreadRun == mRun)
            {
                ResumeLogFile();
                return;
            }
            mThreadRun = ++mRun;
            mFinishLoading = false;
            mResumeEvent.Set();
            mWakeEvent.Reset();
            OnNewLogFileState(LogFileStates.Playing);
            int run = mThreadRun;
            mPlayThread = new Thread(() => Play(run)) { IsBackground = true };
            mPlayThread.Start();
        }

        public void PauseLogFile()
        {
            mResumeEvent.Reset();
            OnNewLogFileState(LogFileStates.Paused);
        }

        public void ResumeLogFile()
        {
            mResumeEvent.Set();
            OnNewLogFileState(LogFileStates.Playing);
        }

        public void StopLogFile()
        {
            mRun++;
            mResumeEvent.Set();
            mWakeEvent.Set();
            OnNewLogFileState(LogFileStates.Stopped);
        }

        // Delivers the rest of the file at once.
        public void FinishLoading()
        {
            mFinishLoading = true;
            mResumeEvent.Set();
            mWakeEvent.Set();
        }

        private void Play(int run)
        {
            using (StreamReader reader = new StreamReader(mFileName))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    mResumeEvent.WaitOne();
                    if (run != mRun)
                        return;
                    if (NewLogFileData != null)
                        NewLogFileData(this, new LogFileEventArgs(line));
                    if (!mFinishLoading && PlaybackMultiplier > 0 && PlaybackBaseSpeed > 0)
                        mWakeEvent.WaitOne((int)(PlaybackBaseSpeed / PlaybackMultiplier));
                }
            }
            if (run == mRun)
                OnNewLogFileState(LogFileStates.Done);
        }

        private void OnNewLogFileState(LogFileStates state)
        {
            if (NewLogFileState != null)
                NewLogFileState(this, new LogFileStatusArgs(state));
        }
    }
}
