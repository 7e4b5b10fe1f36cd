// Stand-in for LibUsbDotNet, which no package registry serves. It holds only the members that
// USBCommunication calls. There is no USB bus behind it: the notifier never raises OnDeviceNotify.
using System;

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
            Vid = vid;
            Pid = pid;
        }

        public int Vid { get; private set; }
        public int Pid { get; private set; }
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
            return new SilentDeviceNotifier();
        }

        private class SilentDeviceNotifier : IDeviceNotifier
        {
            public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify { add { } remove { } }
        }
    }
}
