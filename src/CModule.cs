using System;

namespace LANNOTRA
{
    /// <summary>
    /// The I/O module's settings. The host program sets them.
    /// </summary>
    public class CModule
    {
        public short aiCh;
        public short doCh;
        public bool autoConfig;
        public string Firmware = String.Empty;
        public string ID = String.Empty;
    }
}
