/*
 * Bit flags with one distinct bit each, so several can be ORed into a single argument.
 */
using System;

namespace Devices
{
    [Flags]
    internal enum SetupDiGetClassDevsFlags
    {
        Default = 0x00000001,
        Present = 0x00000002,
        AllClasses = 0x00000004,
        Profile = 0x00000008,
        DeviceInterface = 0x00000010
    }
}
