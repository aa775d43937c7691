namespace FilterZone.ZoneNetworking
{
    /// <summary>
    /// One object the player was shown: a player (sID), a mob (MobID) or a drop (ItemID).
    /// </summary>
    class MapObject
    {
        public ushort MapObjectID;
        public string sID;
        public ushort MobID;
        public ushort ItemID;
        public int X;
        public int Y;
    }
}
