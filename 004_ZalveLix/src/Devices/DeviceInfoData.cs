/*
 * Lays out one device record in sequential field order for native interop.
 */
using System;
using System.Runtime.InteropServices;

namespace Devices
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct DeviceInfoData
    {
        public int Size;
        public Guid ClassGuid;
        public int DevInst;
        public IntPtr Reserved;
    }
}
