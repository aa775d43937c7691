/*
 * Marks an empty static method as the handler for local packets with header 2 and type 2, so
 * dispatch finds it and the packet has no effect.
 */
using System;
using FilterAPI.Networking;
using FilterTimers.LocalNetworking;

namespace FilterTimers.LocalHandlers
{
    class Local2Handle
    {
        [LocalPacketHandler(2, 2)]
        public static void HandleNameOK(LocalClient ClientSocket, Packet ClientPacket)
        {

        }
    }
}
