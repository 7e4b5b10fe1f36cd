/*
 * Sequential native layout pairing a function code with a state-change action, scope and hardware
 * profile.
 */
using System.Runtime.InteropServices;

namespace Devices
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct PropertyChangeParameters
    {
        public int Size;
        public DiFunction DiFunction;
        public StateChangeAction StateChange;
        public Scopes Scope;
        public int HwProfile;
    }
}
