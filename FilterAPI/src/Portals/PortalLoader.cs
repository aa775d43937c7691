using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Data;
using SHN;
using CS;

namespace FilterAPI.Portals
{
    public class PortalLoader
    {
        public List<MultiPortal> MultiPortals = new List<MultiPortal>();

        public PortalLoader(Authentication Auth)
        {
            MethodInfo ShineCrypto = CSFile.LoadCode(Auth.ConfigValues["SHNCryptoFile"], "SHN.SHNCrypto", Auth.ConfigValues["SHNCryptoName"]);
            SHNFile PortalFile = new SHNFile(string.Format("{0}MultiPortals.shn", Auth.ConfigValues["FilterSHNPath"]), ShineCrypto);
            // Legacy files decode as ASCII, which in .NET turns bytes above 0x7F into '?'.
            // ISO-8859-1 maps every byte to one character, so nothing is lost.
            if (PortalFile.Type == SHNType.Legacy)
            {
                PortalFile.SHNEncoding = Encoding.ASCII;
            }
            else
            {
                PortalFile.SHNEncoding = Encoding.GetEncoding("ISO-8859-1");
            }
            if (PortalFile.Type != SHNType.Quest)
            {
                PortalFile.Read();
            }
            else
            {
                PortalFile.ReadQuest();
            }
            PortalFile.DisallowRowChanges();
            // Columns are read by position: 0 map, 1 mob, 2 question, then text, index, X and Y
            // for each of three targets starting at 3, 7 and 11. A value that does not convert (a
            // mob ID above 65535, say) throws and aborts the whole load.
            foreach (DataRow Dr in PortalFile.Table.Rows)
            {
                MultiPortal NewPortal = new MultiPortal
                {
                    MapIndex = Convert.ToString(Dr.ItemArray[0]),
                    MobID = Convert.ToUInt16(Dr.ItemArray[1]),
                    Question = Convert.ToString(Dr.ItemArray[2]),
                    Map1Text = Convert.ToString(Dr.ItemArray[3]),
                    Map1Index = Convert.ToString(Dr.ItemArray[4]),
                    Map1X = Convert.ToInt32(Dr.ItemArray[5]),
                    Map1Y = Convert.ToInt32(Dr.ItemArray[6]),
                    Map2Text = Convert.ToString(Dr.ItemArray[7]),
                    Map2Index = Convert.ToString(Dr.ItemArray[8]),
                    Map2X = Convert.ToInt32(Dr.ItemArray[9]),
                    Map2Y = Convert.ToInt32(Dr.ItemArray[10]),
                    Map3Text = Convert.ToString(Dr.ItemArray[11]),
                    Map3Index = Convert.ToString(Dr.ItemArray[12]),
                    Map3X = Convert.ToInt32(Dr.ItemArray[13]),
                    Map3Y = Convert.ToInt32(Dr.ItemArray[14])
                };
                MultiPortals.Add(NewPortal);
            }
        }
    }
}
