namespace FilterAPI
{
    /// <summary>
    /// The options written with a created item (see FilterZone's ItemCreator).
    /// </summary>
    public class ItemOptions
    {
        public byte Type;
        public byte Amount;
        public byte Upgrade;
        public short STR;
        public short END;
        public short DEX;
        public short INT;
        public short SPR;
        public long RunOut;
        public int LeftToUse;
        public int Durability;
    }
}
