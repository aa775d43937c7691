/*
 * Marks an empty static method as the handler for local packets with header 1 and type 2, so
 * dispatch finds it and the packet has no effect.
 */
using System;
using FilterAPI.Networking;
using FilterTimers.LocalNetworking;

namespace FilterTimers.LocalHandlers
{
    class Local1Handle
    {
        [LocalPacketHandler(1, 2)]
        public static void HandlePong(LocalClient ClientSocket, Packet ClientPacket)
        {

        }
    }
}
