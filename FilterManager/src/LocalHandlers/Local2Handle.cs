/*
 * Handles two local packet types. One is accepted and ignored; the other whispers a warning to
 * every connected manager client and then reloads data through Program.LoadSHNs.
 */
using FilterManager.LocalNetworking;
using FilterAPI.Networking;

namespace FilterManager.LocalHandlers
{
    internal class Local2Handle
    {
        [LocalPacketHandler(0x02, 0x02)]
        public static void HandleNameOK(LocalClient ClientSocket, Packet ClientPacket)
        { 
        }

        [LocalPacketHandler(0x02, 0x04)]
        public static void HandleReload(LocalClient ClientSocket, Packet ClientPacket)
        { 
            foreach (var ManagerClient in Program.ManagerClients.Values)
            {
                // Every warning is sent before the reload starts, so the reload does not hold up
                // the messages.
                GlobalPacket.SendWhisperMessageFromServer(ManagerClient, "Server", "The server is initializing a reload, there might be lag for a few seconds!");
            }

            Program.LoadSHNs();
        }
    }
}
