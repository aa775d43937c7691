/*
 * Checks the transfer key a client sends on entry and ties the connection to the user number the
 * local side stored for that key. It also clears the character state when the client goes back to
 * character select.
 */
using System.Data;
using System.Linq;

using FilterAPI.Networking;

namespace FilterManager.ManagerHandlers
{
    internal class Manager3Handle
    {
        [ManagerPacketHandler(0x03, 0x0F)]
        public static void HandleTransferKey(ManagerNetworking.ManagerClient ClientSocket, Packet ClientPacket)
        { 
            byte[] Empty = new byte[0x12];
            string TransferKey = string.Empty;

            // The 18 bytes before the key are read only to move past them; only the key after them
            // is checked.
            if ((Empty = ClientPacket.PacketReader.ReadBytes(0x12)) != null)
            {
                if ((TransferKey = ClientPacket.ReadString(64)) != string.Empty)
                {
                    // A key of any length other than 64 characters disconnects the client.
                    if (TransferKey.Length != 64)
                    {
                        ClientSocket.Dispose();

                        return;
                    }

                    int nUserNo = 0;
                    // A key that was never stored gives a default pair whose value is 0. That
                    // disconnects the client, just as a key stored with 0 by
                    // Local4Handle.HandleGetnUserNo on failure does.
                    if ((nUserNo = Program.GrabbednUserNos.Where(Key => Key.Key == TransferKey).FirstOrDefault().Value) == 0)
                    {
                        ClientSocket.Dispose();

                        return;
                    }

                    // nUserNo must be set here, because HandleCharacterSelect uses it to look up
                    // the chosen slot.
                    ClientSocket.nUserNo = nUserNo;

                    ClientSocket.SendPacketServer(ClientPacket);
                }
                else
                {
                    ClientSocket.Dispose();

                    return;
                }
            }
            else
            {
                ClientSocket.Dispose();

                return;
            }
        }

        [ManagerPacketHandler(0x03, 0x18)]
        public static void HandleBackToCharacterSelect(ManagerNetworking.ManagerClient ClientSocket, Packet ClientPacket)
        {
            // The party rows are deleted before nCharNo is reset to -1, because the delete needs
            // the old number.
            Program.SQL.DeletetParties(ClientSocket.nCharNo);

            ClientSocket.nCharNo = -1;
            ClientSocket.sID = string.Empty;
            ClientSocket.PartyMaster = string.Empty;
            ClientSocket.PartyMembers.Clear();

            ClientSocket.SendPacketServer(ClientPacket);
        }
    }
}
