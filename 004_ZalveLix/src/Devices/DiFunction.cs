namespace Devices
{
    /// <summary>
    /// The SetupAPI device installation function code that PropertyChangeParameters carries.
    /// </summary>
    internal enum DiFunction
    {
        PropertyChange = 0x00000012
    }
}
