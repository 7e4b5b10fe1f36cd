/*
 * Consecutive codes 1 to 5, not flags: Enable|Disable equals PropChange.
 */
namespace Devices
{
    internal enum StateChangeAction
    {
        Enable = 0x00000001,
        Disable = 0x00000002,
        PropChange = 0x00000003,
        Start = 0x00000004,
        Stop = 0x00000005
    }
}
