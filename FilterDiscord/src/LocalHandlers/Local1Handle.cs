/*
 * Registers an empty handler for local packets with header 1 and type 2.
 */
using FilterDiscord.LocalNetworking;
using FilterAPI.Networking;

namespace FilterDiscord.LocalHandlers
{
    class Local1Handle
    {
        [LocalPacketHandler(1, 2)]
        public static void HandlePong(LocalClient ClientSocket, Packet ClientPacket)
        { }
    }
}
