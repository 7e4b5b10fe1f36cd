namespace ZalveLix
{
    /// <summary>
    /// Slots of LEDDataSet, which is filled in the order of the LEDs section of the configuration;
    /// each value is the position of that LED in the file.
    /// </summary>
    public enum LEDPosition
    {
        DoorClose,
        DoorOpen,
        RampOut,
        RampIn,
        KneelDown,
        KneelUp,
        RampDisabled,
        KneelDisabled,
        DoorDisabled,
        BTSIStatus,
        SwitchStatus,
        V12Status,
        FaultStatus,
        KneelActivity,
        RampActivity,
        IgnitionSwitch,
        EncoderStatus,
        OverCurrent
    }
}
