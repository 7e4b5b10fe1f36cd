// Stand-in for LibUsbDotNet, which no package registry serves. It holds only the members that
// USBCommunication calls. Its notifier watches the serial port names every 500 ms and raises
// OnDeviceNotify for each port that appears or goes away.
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace LibUsbDotNet
{
    public class UsbDevice
    {
    }
}

namespace LibUsbDotNet.Main
{
    public class UsbDeviceFinder
    {
        public UsbDeviceFinder(int vid, int pid)
        {
        }
    }
}

namespace LibUsbDotNet.DeviceNotify
{
    public enum EventType
    {
        DeviceArrival = 0x8000,
        DeviceRemoveComplete = 0x8004
    }

    public class UsbDeviceNotifyInfo
    {
        public int IdVendor { get; set; }
        public int IdProduct { get; set; }
        public string Name { get; set; }
        public string SerialNumber { get; set; }
    }

    public class DeviceNotifyEventArgs : EventArgs
    {
        public object Object { get; set; }
        public UsbDeviceNotifyInfo Device { get; set; }
        public EventType EventType { get; set; }
    }

    public interface IDeviceNotifier
    {
        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }

    public static class DeviceNotifier
    {
        public static IDeviceNotifier OpenDeviceNotifier()
        {
            return new PortNameNotifier();
        }

        /// <summary>
        /// From its first subscriber on, compares the port names with the ones seen last and keeps
        /// the new list before it raises DeviceArrival or DeviceRemoveComplete for each change.
        /// </summary>
        private class PortNameNotifier : IDeviceNotifier
        {
            private readonly object mLock = new object();
            private EventHandler<DeviceNotifyEventArgs> mHandlers;
            private string[] mLastNames;
            private Timer mTimer;

            public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify
            {
                add
                {
                    lock (mLock)
                    {
                        if (mTimer == null)
                        {
                            mLastNames = SerialPort.GetPortNames();
                            mTimer = new Timer(CheckPortNames, null, 500, 500);
                        }
                        mHandlers += value;
                    }
                }
                remove { lock (mLock) { mHandlers -= value; } }
            }

            private void CheckPortNames(object state)
            {
                string[] names = SerialPort.GetPortNames();
                string[] lastNames;
                EventHandler<DeviceNotifyEventArgs> handlers;
                lock (mLock)
                {
                    lastNames = mLastNames;
                    mLastNames = names;
                    handlers = mHandlers;
                }
                foreach (string name in names.Except(lastNames))
                    Raise(handlers, name, EventType.DeviceArrival);
                foreach (string name in lastNames.Except(names))
                    Raise(handlers, name, EventType.DeviceRemoveComplete);
            }

            private void Raise(EventHandler<DeviceNotifyEventArgs> handlers, string name, EventType eventType)
            {
                if (handlers != null)
                    handlers(this, new DeviceNotifyEventArgs { Object = name, Device = new UsbDeviceNotifyInfo { Name = name }, EventType = eventType });
            }
        }
    }
}
