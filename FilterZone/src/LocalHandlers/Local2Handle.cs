/*
 * Handles local packets with header 2: type 2 is accepted and ignored, and type 4 reloads data
 * through Program.LoadSHNs.
 */
using FilterAPI.Networking;
using FilterZone.LocalNetworking;

namespace FilterZone.LocalHandlers
{
    class Local2Handle
    {
        [LocalPacketHandler(2, 2)]
        public static void HandleNameOK(LocalClient ClientSocket, Packet ClientPacket)
        {

        }

        [LocalPacketHandler(2, 4)]
        public static void HandleReload(LocalClient ClientSocket, Packet ClientPacket)
        {
            Program.LoadSHNs();
        }
    }
}
