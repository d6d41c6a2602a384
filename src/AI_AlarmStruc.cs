namespace LANNOTRA
{
    /// <summary>
    /// One AI channel's high or low alarm, as the host program sets it.
    /// </summary>
    public struct AI_AlarmStruc
    {
        // "D" disabled, "M" momentary, "L" latch
        public string alarmMode;
        // the output that the alarm drives
        public short alarmDOCh;
    }
}
