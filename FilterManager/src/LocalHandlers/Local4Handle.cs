/*
 * Handles commands from the local connection that act on connected manager clients. They store the
 * user number looked up for a transfer key, disconnect everyone or one character, and send a
 * whisper or a world message to everyone or to one character. Each handler reads its fields in the
 * fixed order the sender writes them. A single target is the first manager client whose sID
 * matches; when none matches, the handler does nothing.
 */
using System.Linq;
using System.Threading;

using FilterManager.LocalNetworking;
using FilterAPI.Networking;

namespace FilterManager.LocalHandlers
{
    internal class Local4Handle
    {
        [LocalPacketHandler(0x04, 0x04)]
        public static void HandleGetnUserNo(LocalClient ClientSocket, Packet ClientPacket)
        { 
            bool Succeed = ClientPacket.PacketReader.ReadBoolean();
            string TransferKey = ClientPacket.PacketReader.ReadString();

            // The user number is in the packet only on success. On failure the key is stored with
            // 0, and Manager3Handle.HandleTransferKey treats 0 as no user and disconnects the
            // client.
            if (Succeed)
            {
                Program.GrabbednUserNos.Add(TransferKey, ClientPacket.PacketReader.ReadInt32());
            }
            else
            {
                Program.GrabbednUserNos.Add(TransferKey, 0);
            }
        }

        [LocalPacketHandler(0x04, 0x06)]
        public static void HandleDisconnectAll(LocalClient ClientSocket, Packet ClientPacket)
        { 
            // All three fields are always read, even when no whisper is sent, because the reader
            // has to move past them.
            bool WhisperAll = ClientPacket.PacketReader.ReadBoolean();
            string Sender = ClientPacket.PacketReader.ReadString();
            string Whisper = ClientPacket.PacketReader.ReadString();

            // ManagerClients is a ConcurrentDictionary, so the clients Dispose removes from it do not
            // break this enumeration.
            foreach (var ManagerClient in Program.ManagerClients.Values)
            {
                if (WhisperAll)
                {
                    GlobalPacket.SendWhisperMessageFromServer(ManagerClient, Sender, Whisper);
                }

                // The pause comes after the whisper and before Dispose, and it also happens when
                // no whisper was sent. Because it runs once per client, 50 clients keep this
                // handler busy for at least 5 seconds.
                Thread.Sleep(100);
                ManagerClient.Dispose();
            }
        }

        [LocalPacketHandler(0x04, 0x07)]
        public static void HandleDisconnectPlayer(LocalClient ClientSocket, Packet ClientPacket)
        { 
            string sID = ClientPacket.PacketReader.ReadString();
            bool WhisperAll = ClientPacket.PacketReader.ReadBoolean();
            string Sender = ClientPacket.PacketReader.ReadString();
            string Whisper = ClientPacket.PacketReader.ReadString();

            ManagerNetworking.ManagerClient ManagerClient;
            // FirstOrDefault over key-value pairs returns a default pair when no sID matches, and
            // its null Value is what the test catches; only the first match is disconnected.
            if ((ManagerClient = Program.ManagerClients.Where(Value => Value.Value.sID == sID)
                .FirstOrDefault().Value) != null)
            {
                if (WhisperAll)
                {
                    GlobalPacket.SendWhisperMessageFromServer(ManagerClient, Sender, Whisper);
                }

                Thread.Sleep(100);
                ManagerClient.Dispose();
            }
        }

        // Recipient 0x00 is a whisper message, anything else a world message.
        [LocalPacketHandler(0x04, 0x08)]
        public static void HandleMessageAll(LocalClient ClientSocket, Packet ClientPacket)
        { 
            byte Recipient = ClientPacket.PacketReader.ReadByte();
            string Sender = ClientPacket.PacketReader.ReadString();
            string Message = ClientPacket.PacketReader.ReadString();

            foreach (var ManagerClient in Program.ManagerClients.Values)
            {
                if (Recipient == 0x00)
                {
                    GlobalPacket.SendWhisperMessageFromServer(ManagerClient, Sender, Message);
                }
                else
                {
                    // World messages carry no sender, so the Sender field is used only for
                    // whispers.
                    GlobalPacket.SendWorldMessageClient(ManagerClient, Message);
                }
            }
        }

        [LocalPacketHandler(0x04, 0x09)]
        public static void HandleMessagePlayer(LocalClient ClientSocket, Packet ClientPacket)
        { 
            string sID = ClientPacket.PacketReader.ReadString();
            byte Recipient = ClientPacket.PacketReader.ReadByte();
            string Sender = ClientPacket.PacketReader.ReadString();
            string Message = ClientPacket.PacketReader.ReadString();

            ManagerNetworking.ManagerClient ManagerClient;
            // As in HandleDisconnectPlayer, a missing sID gives a default pair with a null Value,
            // and then nothing is sent.
            if ((ManagerClient = Program.ManagerClients.Where(Value => Value.Value.sID == sID)
                .FirstOrDefault().Value) != null)
            {
                if (Recipient == 0x00)
                {
                    GlobalPacket.SendWhisperMessageFromServer(ManagerClient, Sender, Message);
                }
                else
                {
                    GlobalPacket.SendWorldMessageClient(ManagerClient, Message);
                }
            }
        }
    }
}
