/*
 * Plays a 20-line temporary log file through LogFilePlayer and checks the lines raised by
 * NewLogFileData and the states raised by NewLogFileState. xUnit builds a new instance for each
 * test, so every test gets its own file and player. Both lists are locked because the test thread
 * reads them while the events add to them. Tests poll: WaitFor checks the states every 50 ms for
 * up to 5 seconds, and StartAndWaitForLines spins until enough lines have arrived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LogFilePlayBack;
using Xunit;

namespace ZalveLix.Tests
{
    public class LogFilePlayerTests : IDisposable
    {
        private readonly string mPath = Path.GetTempFileName();
        private readonly List<string> mLines = new List<string>();
        private readonly List<LogFileStates> mStates = new List<LogFileStates>();
        private readonly LogFilePlayer mPlayer;

        public LogFilePlayerTests()
        {
            File.WriteAllLines(mPath, Enumerable.Range(1, 20).Select(i => "Line " + i));
            mPlayer = new LogFilePlayer(mPath, (int)PlaybackSpeed.Normal);
            mPlayer.NewLogFileData += (sender, e) => { lock (mLines) mLines.Add(e.LogFileLine); };
            mPlayer.NewLogFileState += (sender, e) => { lock (mStates) mStates.Add(e.LogFileState); };
        }

        public void Dispose()
        {
            File.Delete(mPath);
        }

        private int LineCount
        {
            get { lock (mLines) return mLines.Count; }
        }

        private bool WaitFor(LogFileStates state)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (mStates)
                    if (mStates.Contains(state))
                        return true;
                Thread.Sleep(50);
            }
            return false;
        }

        // Starts playback with the given wait between lines and returns once some lines are in.
        private void StartAndWaitForLines(int baseSpeed, int lines)
        {
            mPlayer.PlaybackBaseSpeed = baseSpeed;
            mPlayer.StartLogFile();
            // There is no time limit here, so the test hangs if playback never delivers the lines.
            while (LineCount < lines)
                Thread.Sleep(5);
        }

        [Fact]
        public void PlaysEveryLineInOrderThenIsDone()
        {
            mPlayer.StartLogFile();

            Assert.True(WaitFor(LogFileStates.Done));
            Assert.Equal(Enumerable.Range(1, 20).Select(i => "Line " + i), mLines);
            // Matching the exact list also proves that no other state was raised between start and
            // end.
            Assert.Equal(new[] { LogFileStates.Playing, LogFileStates.Done }, mStates);
        }

        [Fact]
        public void PauseHoldsTheLinesAndResumeGoesOn()
        {
            StartAndWaitForLines(40, 2);
            mPlayer.PauseLogFile();
            // The first sleep lets a line already on its way land before the count is taken. The
            // longer second sleep would span several waits at speed 40 if pausing did not hold the
            // lines.
            Thread.Sleep(100);
            int held = LineCount;
            Thread.Sleep(300);

            Assert.Equal(held, LineCount);
            Assert.True(held < 20);
            mPlayer.ResumeLogFile();
            Assert.True(WaitFor(LogFileStates.Done));
            Assert.Equal(20, LineCount);
            Assert.Equal(new[] { LogFileStates.Playing, LogFileStates.Paused, LogFileStates.Playing, LogFileStates.Done }, mStates);
        }

        [Fact]
        public void StopEndsPlaybackWithStopped()
        {
            StartAndWaitForLines(40, 2);
            mPlayer.StopLogFile();
            Thread.Sleep(300);

            Assert.True(LineCount < 20);
            Assert.Equal(new[] { LogFileStates.Playing, LogFileStates.Stopped }, mStates);
        }

        [Fact]
        public void FinishLoadingDeliversTheRestAtOnce()
        {
            // A wait of 60000 per line would keep playback from finishing for a long time, so
            // reaching Done with all 20 lines shows that FinishLoading skips the waits.
            StartAndWaitForLines(60000, 1);
            mPlayer.FinishLoading();

            Assert.True(WaitFor(LogFileStates.Done));
            Assert.Equal(20, LineCount);
        }
    }
}
