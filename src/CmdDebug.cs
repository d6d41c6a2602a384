namespace LANNOTRA
{
    /// <summary>
    /// Names the command that a protocol call is made for.
    /// </summary>
    public class CmdDebug
    {
        public string name;

        public CmdDebug(string name)
        {
            this.name = name;
        }
    }
}
