/*
 * Registers a handler that does nothing for local packets with header 2 and type 2.
 */
using FilterDiscord.LocalNetworking;
using FilterAPI.Networking;

namespace FilterDiscord.LocalHandlers
{
    class Local2Handle
    {
        [LocalPacketHandler(2, 2)]
        public static void HandleNameOK(LocalClient ClientSocket, Packet ClientPacket)
        { }
    }
}
