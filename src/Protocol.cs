namespace LANNOTRA
{
    public static class Protocol
    {
        /// <summary>
        /// The version of the module protocol that AIProtocol speaks.
        /// </summary>
        public static string GetVersion()
        {
            return "1.0";
        }

        /// <summary>
        /// bits[i] gets bit i of value for i below count, bit 0 being channel 0.
        /// </summary>
        public static void toBinary(uint value, int count, byte[] bits)
        {
            for (int i = 0; i < count; i++)
                bits[i] = (byte)((value >> i) & 1);
        }
    }
}
