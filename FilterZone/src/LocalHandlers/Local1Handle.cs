/*
 * Declares an empty handler for local packet header 1, type 2, so these packets are accepted and
 * ignored.
 */
using FilterAPI.Networking;
using FilterZone.LocalNetworking;
using FilterZone.ZoneNetworking;

namespace FilterZone.LocalHandlers
{
    class Local1Handle
    {
        [LocalPacketHandler(1, 2)]
        public static void HandlePong(LocalClient ClientSocket, Packet ClientPacket)
        {

        }
    }
}
