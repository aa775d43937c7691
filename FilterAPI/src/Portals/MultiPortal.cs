namespace FilterAPI.Portals
{
    /// <summary>
    /// A portal mob on a map that offers up to three destinations as a question.
    /// </summary>
    public class MultiPortal
    {
        public string MapIndex;
        public ushort MobID;
        public string Question;
        public string Map1Text;
        public string Map1Index;
        public int Map1X;
        public int Map1Y;
        public string Map2Text;
        public string Map2Index;
        public int Map2X;
        public int Map2Y;
        public string Map3Text;
        public string Map3Index;
        public int Map3X;
        public int Map3Y;
    }
}
