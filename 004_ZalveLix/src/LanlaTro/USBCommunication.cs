using System;
using System.IO.Ports;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Management;
using System.Linq;
using System.Threading;


using LibUsbDotNet;
using LibUsbDotNet.Main;
using LibUsbDotNet.DeviceNotify;

namespace LanlaTro
{
    /// <summary>
    /// Finds the device's serial port by USB vendor and product ID, owns that port, and raises
    /// events for received data, sent data, port errors, and plug or unplug of the device.
    /// </summary>
    public class USBCommunication
    {
        #region Internal Declarations
        public UsbDeviceFinder usbDeviceFinder = new UsbDeviceFinder(0x04d8, 0x000a);
        public IDeviceNotifier UsbDeviceNotifier = DeviceNotifier.OpenDeviceNotifier();
        EventType mLastEventType = (EventType)0x00008006;
        string mLastName = "";
        string mLastSerialNumber = "";
        private static object notifyLock = new object();

        public delegate void ConnectionLostHandler(object sender, EventArgs e);
        public delegate void ConnectionReconnectHandler(object sender, EventArgs e);
        public delegate void FaultMessageReceivedHandler(object sender, FaultDataEvenArgs e);
        public delegate void NewMessageReceivedHandler(object sender, USBEventArgs e);
        public delegate void NewMessageSentHandler(object sender, USBEventArgs e);

        /// <summary>
        /// Runs under notifyLock so an arrival and a removal are never handled at the same time. It
        /// only reacts to a one-line notification mentioning "com", or to one whose second line
        /// carries the vendor ID.
        /// </summary>
        private void OnDeviceNotifyEvent(object sender, DeviceNotifyEventArgs e)
        {
            bool USBFound = false;

            lock (notifyLock)
            {
                string[] lines = e.Object.ToString().Split('\n');
                if ((lines.Length == 1) && (lines[0].ToLower().Contains("com")))
                {
                    USBFound = true;
                }
                if ((lines.Length > 1) && (lines[1].Contains("0x04D8")))
                {
                    USBFound = true;
                }
                if (USBFound)
                {
                    // Without device details there is nothing to compare or record, so the event
                    // is ignored entirely.
                    if (e.Device == null)
                    {
                        return;
                    }
                    // A notification identical to the last one recorded (same type, IDs, name and
                    // serial number) is dropped, so one plug event delivered twice does not
                    // reconnect twice.
                    if ((mLastEventType == e.EventType) && (mLastIDProduct == e.Device.IdProduct) && (mLastIDVendor == e.Device.IdVendor) && (mLastName == e.Device.Name) && (mLastSerialNumber == e.Device.SerialNumber))
                    {
                        return;
                    }
                    if (e.EventType == EventType.DeviceArrival)
                    {
                        try
                        {
                            // Connect throws IOException when no port name appears within 5 s;
                            // that is reported to listeners as ConnectionLost instead of being
                            // thrown.
                            Connect();
                            if (ConnectionReconnect != null)
                                ConnectionReconnect(this, e);
                        }
                        catch (System.IO.IOException)
                        {
                            if (ConnectionLost != null)
                                ConnectionLost(this, e);
                        }
                    }
                    if (e.EventType == EventType.DeviceRemoveComplete)
                    {
                        ResetConnection();
                        if (ConnectionLost != null)
                            ConnectionLost(this, e);
                    }
                }
            }

            // This runs outside the lock and for every device, so the repeat filter compares
            // against the most recent notification of any device.
            if (e.Device == null)
            {
                return;
            }
            mLastEventType = e.EventType;
            mLastIDProduct = e.Device.IdProduct;
            mLastIDVendor = e.Device.IdVendor;
            mLastName = e.Device.Name;
            mLastSerialNumber = e.Device.SerialNumber;
        }
        #endregion

        #region Properties
        public event NewMessageReceivedHandler NewMessageReceived;               //New Message Received handler, used for all serial port notifications
        public event NewMessageSentHandler NewMessageSent;
        public event FaultMessageReceivedHandler FaultMessageReceived;
        public event ConnectionLostHandler ConnectionLost;
        public event ConnectionReconnectHandler ConnectionReconnect;

        private string mPortName = "";
        public string PortName { get { return mPortName; } set { mPortName = value; } }
        #endregion

        #region Public Methods
        //-------------------------------------------------------------------------
        //  Function:   Initialize
        //  Inputs:     None
        //  Outputs:    None
        //  Description:    This function creates the USB serial port and starts the port name monitor. 
        //-------------------------------------------------------------------------
        public bool Initialize()
        {
            try
            {
                // Each call creates a new port and lock. The monitor thread is only started when
                // none exists or the previous one has ended.
                mSerialPort = new SafeSerialPort();
                mPortLock = new object();
                mGetPorts = false;

                if (PortNameMonitorThread == null)
                {
                    PortNameMonitorThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.PortNameMonitor));
                    PortNameMonitorThread.IsBackground = true;
                    PortNameMonitorThread.Start();
                }
                else if (PortNameMonitorThread.ThreadState == System.Threading.ThreadState.Aborted || PortNameMonitorThread.ThreadState == System.Threading.ThreadState.Stopped)
                {
                    PortNameMonitorThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.PortNameMonitor));
                    PortNameMonitorThread.IsBackground = true;
                    PortNameMonitorThread.Start();
                }
                // Set only after the thread exists, so the monitor's first searches start from
                // here.
                mGetPorts = true;
            }
            catch (System.Exception e)
            {
                // Throw a new exception
                throw new System.IO.IOException("Serial port is not created.");
            }

            // Reached only when setup succeeded, because a failure above has already thrown.
            mSerialPort.DataReceived += new SerialDataReceivedEventHandler(mSerialPort_ReceivedEvent);
            mSerialPort.ErrorReceived += new SerialErrorReceivedEventHandler(mSerialPort_ErrorReceivedEvent);
            return (true);
        }

        /// <summary>
        /// Never exits; it runs in the background, so it does not keep the program open. Every
        /// 250 ms it searches while mGetPorts is set, and clears the flag once a non-empty name is
        /// found, so the system queries stop until Connect asks again.
        /// </summary>
        private void PortNameMonitor()
        {
            while (true)
            {
                lock (mPortLock)
                {
                    if (mGetPorts)
                    { mPortName = GetSELNEBEXPortName(); }

                    if (mPortName != "")
                    { mGetPorts = false; }
                }
                System.Threading.Thread.Sleep(250);
            }
        }
        //-------------------------------------------------------------------------
        //  Function:   Uninitialize
        //  Inputs:     None
        //  Outputs:    None
        //  Description:    This function closes the USB serial port connection. 
        //-------------------------------------------------------------------------
        public void Uninitialize()
        {
            // Detaches the handlers and disposes the port; Initialize must run again before the
            // object is reused.
            mSerialPort.DataReceived -= new SerialDataReceivedEventHandler(mSerialPort_ReceivedEvent);
            mSerialPort.ErrorReceived -= new SerialErrorReceivedEventHandler(mSerialPort_ErrorReceivedEvent);
            mSerialPort.Dispose();
        }

        public void Disconnect()
        {
            Stop();
        }

        /// <summary>
        /// Closes any open port, clears the last name and asks the monitor for a new search, then
        /// polls every 1 ms for up to 5000 ms while the name is still empty.
        /// </summary>
        public void Connect()
        {
            Stopwatch stopwatch = new Stopwatch();

            if (mSerialPort.IsOpen) { mSerialPort.Close(); }

            mPortName = "";
            mGetPorts = true;

            stopwatch.Start();
            while (mPortName == "")
            {
                if (stopwatch.ElapsedMilliseconds >= 5000)
                { break; }
                System.Threading.Thread.Sleep(1);
            }
            stopwatch.Stop();

            // Copied once so the checks and the assignment below all use the same value, even if
            // the monitor changes mPortName meanwhile.
            string name = mPortName;

            if (name != "")
            { mSerialPort.PortName = name; }
            else
            { throw new System.IO.IOException("USB Port could not be opened. No available port"); }

            if (mSerialPort.PortName == "") { throw new System.IO.IOException("Error connecting to serial port. VMIQ serial port is not available."); }

            mSerialPort.Open();
            UsbDeviceNotifier.OnDeviceNotify -= OnDeviceNotifyEvent;
            UsbDeviceNotifier.OnDeviceNotify += OnDeviceNotifyEvent;
        }

        /// <summary>
        /// Reads the open port's count of waiting bytes only to provoke an IOException when the
        /// device is gone; only then is the port disposed and closed. If the port still works,
        /// nothing is sent and nothing is closed.
        /// </summary>
        public void ResetConnection()
        {
            try
            {
                if (mSerialPort.IsOpen)
                {
                    int bytesWaiting = mSerialPort.BytesToRead;
                }
            }
            catch (IOException)
            {
                mSerialPort.Dispose();
                mSerialPort.Close();
            }
        }
		
        /// <summary>
        /// Any Connect failure reaches the caller as IOException, with the original exception as
        /// inner.
        /// </summary>
        public void Start()
        {
            try
            {
                Connect();
                UsbDeviceNotifier.OnDeviceNotify -= OnDeviceNotifyEvent;
                UsbDeviceNotifier.OnDeviceNotify += OnDeviceNotifyEvent;
            }
            catch (Exception e)
            {
                throw new System.IO.IOException("USB Communication Start() Error", e);
            }
        }

        //-------------------------------------------------------------------------
        //  Function:   Stop
        //  Inputs:     None
        //  Outputs:    None
        //  Description:    This function closes the USB port. 
        //-------------------------------------------------------------------------
        public void Stop()
        {
            // Close runs on its own thread, so Stop returns at once; a failed close is reported to
            // the FaultMessageReceived listeners.
            Thread CloseThread = new Thread(this.ClosePort);
            CloseThread.Start();
        }

        private void ClosePort()
        {
            try
            {
                mSerialPort.Close();
            }
            catch (Exception e)
            {
                if (FaultMessageReceived != null)
                    FaultMessageReceived(this, new FaultDataEvenArgs("USB ClosePort() Error: " + e.Message));
            }
        }

        //-------------------------------------------------------------------------
        //  Function:   mSerialPort_ReceivedEvent
        //  Inputs:     Sender of data
        //  Outputs:    None
        //  Description:    This function receives data and generates a NewMessageReceived
        //                  event. If reading fails, the connection is reset.
        //-------------------------------------------------------------------------
        private void mSerialPort_ReceivedEvent(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Reads exactly what is buffered when the event fires, so one buffer may hold part
                // of a packet or several packets.
                int numOfBytesAvailable = mSerialPort.BytesToRead;
                byte[] buffer = new byte[numOfBytesAvailable];
                mSerialPort.Read(buffer, 0, numOfBytesAvailable);

                if (NewMessageReceived != null)
                    NewMessageReceived(this, new USBEventArgs(buffer));
            }
            catch (Exception e1)
            {
                // The try also covers the listeners, so an exception thrown by a
                // NewMessageReceived handler also resets the connection.
                ResetConnection();
            }
        }
        #endregion

        private void mSerialPort_ErrorReceivedEvent(object sender, SerialErrorReceivedEventArgs e)
        {
            // The error type in e is not passed on; listeners only receive the text "Error".
            if (FaultMessageReceived != null)
                FaultMessageReceived(this, new FaultDataEvenArgs("Error"));
        }

        //-------------------------------------------------------------------------
        //  Function:   SendUSBMsg
        //  Inputs:     USB packets
        //  Outputs:    None
        //  Description:    This function writes the USB packets to the serial port and 
        //                  generates a NewMessageSent event to the control software
        //-------------------------------------------------------------------------
        public void SendUSBMsg(byte[] USBPacket)
        {
            try
            {
                // NewMessageSent is raised only after a successful write; a failed write resets
                // the connection instead.
                mSerialPort.Write(USBPacket, 0, USBPacket.Length);
                if (NewMessageSent != null)
                    NewMessageSent(this, new USBEventArgs(USBPacket));
            }
            catch (Exception e1)
            {
                ResetConnection();
            }
        }

        /// <summary>
        /// Releases all runtime references to the COM object, and forces a collection whether or
        /// not the release succeeded.
        /// </summary>
        private void ReleaseInteropObject(object obj)
        {
            try
            {
                Marshal.FinalReleaseComObject(obj);
            }
            catch (Exception e)
            {
                obj = null;
                throw new System.IO.IOException("Unable to release Interop Object in USBCommunications.", e);
            }
            finally
            {
                GC.Collect();
            }
        }

        private SafeSerialPort mSerialPort;
        private static object mPortLock;
        private bool mGetPorts = false;
        private Thread PortNameMonitorThread;
        private Guid guid = new Guid("4d36e978-e325-11ce-bfc1-08002be10318");
        public UsbDevice usbDevice;
        private int mLastIDProduct;
        private int mLastIDVendor;

        //-------------------------------------------------------------------------
        //  Function:   GetSELNEBEXPortName
        //  Inputs:     None
        //  Outputs:    Name of the USB serial port, or an empty string
        //  Description:    This function searches for the USB serial port and returns its name.
        //-------------------------------------------------------------------------
        private string GetSELNEBEXPortName()
        {
            // Returns the port name, such as "COM7", or "" when neither search finds the device;
            // Connect treats "" as not found.
            string[] portNames = SerialPort.GetPortNames();
            string portName = "";
            string[] hwidArray = null;
            int comIndex = 0;

            // First try to find the port using WMI Win32_PnPEntity
            ManagementObjectSearcher w32_PNPEntity = new ManagementObjectSearcher(@"Select * from Win32_PnPEntity");
            foreach (ManagementObject obj in w32_PNPEntity.Get())
            {
                PropertyDataCollection props = obj.Properties;
                // Only the first hardware ID string is checked against the vendor and product IDs.
                hwidArray = (string[])(props["HardwareID"].Value);  // HWID is a array of strings, but the content seems to be only one.

                if ((hwidArray != null) && hwidArray[0].Contains("VID_04D8&PID_000A") && (props["Status"].Value.ToString().ToLower() == "ok") && (props["Name"].Value != null))
                {
                    // The name must end in ")": "USB Serial Device (COM7)" gives "COM7)" after the
                    // "(" and then "COM7" once the last character is removed.
                    portName = props["Name"].Value.ToString();
                    comIndex = portName.IndexOf('(');
                    string retVal = portName.Substring(comIndex + 1);
                    portName = retVal.Remove(retVal.Length - 1);
                    return portName;
                }
            }

            if (portName == "")
            {
                // If finding the port using WMI Win32_PnPEntity fails, then revert
                // to the old method of finding the port using Win32_SerialPort and match
                // to C# returned port list.
                using (var searcher = new ManagementObjectSearcher("select * from WIN32_SerialPort"))
                {
                    // Fallback search: OS port names are joined to Win32_SerialPort entries on
                    // DeviceID, giving items like "COM3 - caption". The first item whose caption
                    // matches yields the text before its first "-", so "COM3".
                    var portList = searcher.Get().Cast<ManagementBaseObject>().ToList();

                    // Join the VMIQ USB port to the list, then filter for device ID and use device ID to pull the COM##
                    foreach (var item in portNames
                        .Join(portList, n => n, p => p["DeviceID"].ToString(), (n, p) => n + " - " + p["Caption"])
                        .ToList())
                    {
                        if (item.ToLower().Contains("vmiq usb port"))
                        {
                            portName = item.Split('-')[0].Trim();
                            return portName;
                        }
                    }
                }
            }
            return portName;
        }
    }
    /// <summary>
    /// Keeps its own reference to BaseStream and suppresses that stream's finalizer while open.
    /// Dispose closes the stream itself and enables finalization again.
    /// </summary>
    public class SafeSerialPort : SerialPort
    {
        public SafeSerialPort()
        {
        }
        public SafeSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
            : base(portName, baudRate, parity, dataBits, stopBits)
        {
        }

        Stream baseStream;

        public new void Open()
        {
            try
            {
                base.Open();
                baseStream = this.BaseStream;
                GC.SuppressFinalize(this.BaseStream);
            }
            catch (Exception e)
            {
                throw new IOException("Could not open SerialPort.", e);
            }
        }
        public new void Dispose()
        {
            Dispose(true);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.Container != null)
            {
                this.Container.Dispose();
            }
            try
            {
                // If Open never succeeded, baseStream is null; the exception is swallowed and
                // base.Dispose still runs.
                if (this.baseStream.CanRead)
                {
                    this.baseStream.Close();
                    GC.ReRegisterForFinalize(this.baseStream);
                }
            }
            catch { }
            base.Dispose(disposing);
        }
    }
    //-------------------------------------------------------------------------
    //  Class:      USBEventArgs
    //  Inputs:     USB packet (byte array)
    //  Outputs:    None
    //  Description:    This class defines the MessageEvent arguments.
    //                  This class is derived from EventArgs.
    //-------------------------------------------------------------------------
    public class USBEventArgs : EventArgs
    {
        /// <summary>
        /// The array is stored by reference, so later changes by the sender are visible to
        /// listeners.
        /// </summary>
        public USBEventArgs(byte[] USBPacket) { mUSBPacket = USBPacket; }
        public byte[] USBPacket { get { return mUSBPacket; } }
        private byte[] mUSBPacket;
        /// <summary>
        /// Independent of the packet and null until a caller sets it.
        /// </summary>
        public string Message { set { mMessage = value; } get { return mMessage; } }
        private string mMessage;
    }

    /// <summary>
    /// Immutable holder; the values are set only by the constructor.
    /// </summary>
    class USBDeviceInfo
    {
        public USBDeviceInfo(string deviceID, string pnpDeviceID, string description)
        {
            this.DeviceID = deviceID;
            this.PnpDeviceID = pnpDeviceID;
            this.Description = description;
        }
        public string DeviceID { get; private set; }
        public string PnpDeviceID { get; private set; }
        public string Description { get; private set; }
    }
}
