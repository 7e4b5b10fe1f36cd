/*
 * Bit flags, one distinct bit each, so scopes combine bitwise.
 */
using System;

namespace Devices
{
    [Flags]
    internal enum Scopes
    {
        Global = 0x00000001,
        ConfigSpecific = 0x00000002,
        ConfigGeneral = 0x00000004
    }
}
