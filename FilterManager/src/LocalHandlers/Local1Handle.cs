/*
 * Registers a handler for local packet header 0x01, type 0x02 that does nothing, so these packets
 * are accepted and ignored.
 */
using FilterManager.LocalNetworking;
using FilterAPI.Networking;

namespace FilterManager.LocalHandlers
{
    internal class Local1Handle
    {
        [LocalPacketHandler(0x01, 0x02)]
        public static void HandlePong(LocalClient ClientSocket, Packet ClientPacket)
        {

        }
    }
}
