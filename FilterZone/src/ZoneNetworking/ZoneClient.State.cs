using System;
using System.Collections.Generic;

using FilterAPI.Portals;

namespace FilterZone.ZoneNetworking
{
    /// <summary>
    /// The player's state that the zone handlers read and write.
    /// </summary>
    partial class ZoneClient
    {
        public int nCharNo;
        public int nUserNo;

        public string sMap = string.Empty;
        public string InstanceID = string.Empty;
        public int X;
        public int Y;
        public ushort MapObjectID = ushort.MaxValue;

        /// <summary>
        /// &amp;hideplayers turns ShowPlayers off and resets ReadySinceHidePlayers; the next ready
        /// sets it again and the ready after that turns ShowPlayers back on.
        /// </summary>
        public bool ReadySinceHidePlayers = false;
        public bool ShowPlayers = true;
        public bool IsReady = false;
        public bool AutoAttacking = false;

        public List<MapObject> MapObjects = new List<MapObject>();
        public ushort ClickedMapObjectID = ushort.MaxValue;
        public ushort RidingID = ushort.MaxValue;
        public bool IsMounted = false;

        public bool SentMessages = false;
        public bool SentWarning = false;

        public bool TradeWaitAccept = false;
        public bool InTrade = false;
        public ushort TradeMapObjectID = ushort.MaxValue;
        public bool IsVending = false;

        /// <summary>
        /// The portal whose question the player was last asked.
        /// </summary>
        public MultiPortal Portal = null;

        public ushort MapMobs;
        public ushort MapPlayers;
        public ushort ZoneTotalPlayers;
        public ushort ZoneTotalMobs;

        public bool CanWalk = true;

        public DateTime RoarDateTime = DateTime.Now;
        public DateTime OpenDateTime = DateTime.Now;
        public DateTime EditDateTime = DateTime.Now;
    }
}
