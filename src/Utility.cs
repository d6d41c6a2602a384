namespace LANNOTRA
{
    public static class Utility
    {
        /// <summary>
        /// The digits of a firmware version read as one number: "B1.05" gives 105.
        /// </summary>
        public static int ToFirmware(string firmware)
        {
            int number = 0;
            foreach (char c in firmware)
            {
                if (c >= '0' && c <= '9')
                    number = number * 10 + (c - '0');
            }
            return number;
        }
    }
}
