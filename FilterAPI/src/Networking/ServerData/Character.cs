namespace FilterAPI.Networking.ServerData.Character
{
    /// <summary>
    /// A character as the client asks to create it (FilterManager's 5/1), kept until the server
    /// confirms it.
    /// </summary>
    public class Character
    {
        public short Slot;
        public string sID;
        public short JobGender;
        public short Hair;
        public short Color;
        public short Style;
        public bool IsMale;
        public byte ClassID;
    }
}
