using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;

namespace LanlaTro
{
    /// <summary>
    /// Wraps one SerialPort; received bytes go into a 0x8000-byte ring buffer and are also passed
    /// out through NewRawDataReceived.
    /// </summary>
    public class SerialCommunication
    {
        public enum DataType
        {
            ASCII,
            HEX
        }

        public enum FlowControl
        {
            XonXoff,
            Hardware,
            None
        }

        // Buffer for new data
        private BlockingCollection<string> mNewData;

        // Holds port names.  Updated on demand.
        public string[] PortNames;
        private string[] mOldPortNames;

        private ManagementEventWatcher mUSBEventWatcher;

        // Ring buffer holding received bytes
        private RingBuffer mRingBuffer;

        private List<string> mNewLines = new List<string>();

        // Notifies registered objects when a new message has arrived
        public event SerialDataReceivedEventHandler NewMessageReceived;

        // Notifies registered objects when new data arrives, not just a complete message
        public event RawSerialDataEventHandler NewRawDataReceived;

        // The delegate that acts as a signature for the function that is ran when raw data is received
        public delegate void RawSerialDataEventHandler(object sender, RawDataEventArgs e);

        private Queue<byte> mReceivedBytes = new Queue<byte>();

        // The main control for communicating through the RS-232 port
        private SerialPort mSerialPort = new SerialPort();

        /// <summary>
        /// Offered choices only; Connect accepts any value and leaves validation to SerialPort.
        /// </summary>
        public int[] BaudRates = { 110, 300, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600 };
        public int[] DataBits = { 5, 6, 7, 8 };
        public double[] StopBits = { 1, 1.5, 2 };

        public SerialCommunication()
        {
            // Must run before any Connect call, since Connect(int, ...) reads PortNames.Length and
            // a null array would throw.
            UpdatePortNames();
            // Bounded to 100 entries, so an Add blocks once 100 items wait unread.
            mNewData = new BlockingCollection<string>(100);
            // 0x8000 is 32768 slots, but the ring holds at most 32767 bytes because a full buffer
            // is reported as soon as write reaches read.
            mRingBuffer = new RingBuffer(0x8000);
            // Null bytes are dropped by the port before they reach the ring buffer.
            mSerialPort.DiscardNull = true;
            mSerialPort.DataReceived += mSerialPort_DataReceived;
        }

        public SerialPort Port
        {
            get { return mSerialPort; }
        }

        #region Port wrappers

        // Attempt connecting to each available port in turn
        public bool Connect(int baudRate, int dataBits, Parity parity, StopBits stopBits)
        {
            // If there are no ports to connect, just return failure
            if (PortNames.Length <= 0) return false;

            // Iterate over all serial ports and attempt to connect
            for (var i = 0; i < PortNames.Length; i++)
            {
                // Stops at the first port that opens; a port that opens at the wrong speed still
                // counts as success.
                if (Connect(PortNames[i], baudRate, dataBits, parity, stopBits))
                    return true;
            }

            return false;

        }

        public bool Connect(string portName, int baudRate, int dataBits, Parity parity, StopBits stopBits)
        {
            // A port must be closed before PortName can change; errors on close are ignored so the
            // new open is still tried.
            if (mSerialPort.IsOpen)
            {
                try
                {
                    mSerialPort.Close();
                }
                catch { }
            }

            mSerialPort.PortName = portName;    // Set serial port name
            mSerialPort.BaudRate = baudRate;    // Set baud-rate
            mSerialPort.DataBits = dataBits;    // Set data bits
            mSerialPort.Parity = parity;        // Set parity
            mSerialPort.StopBits = stopBits;    // Set stop bits

            // Attempt to connect to serial port, inform that it was a success or failure
            try
            {
                // Any open failure, including a busy or missing port, becomes false instead of an
                // exception.
                mSerialPort.Open();
                return true;
            }
            catch (Exception )
            {
                return false;
            }
        }

        // Send data to serial port
        public void Send(string msg)
        {
            // If the port is not open, open it with the current settings
            if (!mSerialPort.IsOpen) mSerialPort.Open();

            // Send string
            mSerialPort.Write(msg);
        }

        #endregion
        #region Buffer functions
        // drains buffer
        public void ClearBuffer()
        {
            mRingBuffer.Clear();
        }

        // Displays buffer in terms of ASCII. 
        //HEX and DEC not included due to ASCII usage in SELNEBEX data

        public string DisplayBufferASCII()
        {
            var buffer = mRingBuffer.DisplayBuffer();
            // Bytes above 127 decode to '?' under ASCII.
            return System.Text.Encoding.ASCII.GetString(buffer);
        }

        public byte[] DisplayBufferHEX()
        {
            return null;
        }

        public byte[] DisplayBufferDEC()
        {
            return null;
        }
        #endregion
        #region Byte functions
        // Same wrap as Send(string)
        public void Send(byte[] msg)
        {
            // If the port is not open, open it with the current settings
            if (!mSerialPort.IsOpen) mSerialPort.Open();

            // Send data out
            mSerialPort.Write(msg, 0, msg.Length);
        }

        #endregion

        #region Properties

        // Rolling data buffer for displaying inner workings of the serial port
        public RingBuffer ReceiveBuffer
        {
            get { return mRingBuffer; }
        }

        // Rolling data buffer for displaying only new lines of data
        // Useful for high-throughput communication for displaying data in real time
        public BlockingCollection<string> NewData
        {
            get { return mNewData; }
        }

        public List<string> newLines { get { return mNewLines; } }

        #endregion

        #region Updaters

        /// <summary>
        /// The previous list is kept in mOldPortNames so callers can compare before and after a
        /// refresh.
        /// </summary>
        public void UpdatePortNames()
        {
            // Update old list of port names
            mOldPortNames = PortNames;

            // Attempt to update port list several times
            // Due to a bug related to the SerialPort.GetPortNames() it sometimes returns
            // the wrong list of ports
            for (byte i = 0; i < 3; i++)
                PortNames = SerialPort.GetPortNames();
        }

        #endregion

        // Event handler for data received from the serial port
        private void mSerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {   // Create new byte array to hold data from serial buffer
                // Reads only what is buffered now; a zero-length read is possible if another
                // reader drained the port first.
                var data = new byte[Port.BytesToRead];
                // data is byte array created to read in serial port bytes
                // Read bytes into array

                Port.Read(data, 0, data.Length);

                // Writing more than 32767 unread bytes throws inside the ring; the catch below
                // then silently drops the rest of the chunk and the event.
                mRingBuffer.Write(data);

                // Raise raw data event
                if (NewRawDataReceived != null)
                    NewRawDataReceived(this, new RawDataEventArgs(data));
            }
            catch (Exception )
            {
            }
        }

        // Attempt locating the character in the byte array
        // Returns -1 if not found
        private int GetByteIndex(byte[] data, byte findValue)
        {
            // Returns the first match only.
            for (var i = 0; i < data.Length; i++)
                if (data[i] == findValue)
                    return i;

            return -1;
        }
    }
}
