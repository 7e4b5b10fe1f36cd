/*
 * Runs SerialCommunication against a real peer. socat links two pseudo terminals in a fresh
 * temporary folder; the class under test opens one end and a plain SerialPort opens the other. The
 * constructor waits up to 5 seconds for both links to appear, and Dispose stops socat and deletes
 * the folder, so socat must be on the path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using LanlaTro;
using Xunit;

namespace ZalveLix.Tests
{
    // Runs SerialCommunication over a socat pty pair; the peer end is a plain SerialPort.
    public class SerialCommunicationTests : IDisposable
    {
        private readonly string mFolder = Directory.CreateTempSubdirectory("lanlatro").FullName;
        private readonly Process mSocat;

        public SerialCommunicationTests()
        {
            mSocat = Process.Start("socat", $"pty,raw,echo=0,link={mFolder}/ttyA pty,raw,echo=0,link={mFolder}/ttyB");
            for (int i = 0; i < 50 && !(File.Exists(PortA) && File.Exists(PortB)); i++)
                Thread.Sleep(100);
        }

        private string PortA => Path.Combine(mFolder, "ttyA");
        private string PortB => Path.Combine(mFolder, "ttyB");

        public void Dispose()
        {
            mSocat.Kill();
            mSocat.WaitForExit();
            Directory.Delete(mFolder, true);
        }

        [Fact]
        public void SendsAndReceivesOverTheLine()
        {
            var serial = new SerialCommunication();
            var received = new StringBuilder();
            serial.NewRawDataReceived += (sender, e) => { lock (received) received.Append(Encoding.ASCII.GetString(e.RawData)); };
            Assert.True(serial.Connect(PortA, 115200, 8, Parity.None, StopBits.One));

            using var peer = new SerialPort(PortB, 115200, Parity.None, 8, StopBits.One) { ReadTimeout = 5000, NewLine = "\n" };
            peer.Open();
            serial.Send("ping\n");
            // ReadLine strips the newline, so only the word is compared.
            Assert.Equal("ping", peer.ReadLine());

            peer.Write("pong\r\n");
            for (int i = 0; i < 50 && !serial.DisplayBufferASCII().Contains("pong"); i++)
                Thread.Sleep(100);
            // Both the display buffer and the raw-data event keep the CR and LF that the peer
            // sent.
            Assert.Equal("pong\r\n", serial.DisplayBufferASCII());
            lock (received) Assert.Equal("pong\r\n", received.ToString());
            serial.Port.Close();
        }

        [Fact]
        public void ConnectToAMissingPortReturnsFalse()
        {
            var serial = new SerialCommunication();
            // A port that does not exist makes Connect return false rather than throw.
            Assert.False(serial.Connect(Path.Combine(mFolder, "ttyNone"), 9600, 8, Parity.None, StopBits.One));
        }
    }
}
