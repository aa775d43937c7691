/*
 * Handles character creation in two steps. First the client's request is parsed, the name checked,
 * and the details kept in ClientSocket.NewCharacter before the request goes on to the server.
 * Then, when the server reports that the character was created and the CCC feature is on, each
 * CharacterCreate row for the new class, or with class 0, applies a starting grant through SQL.
 * After that the server's answer is passed on to the client.
 */
using System;
using System.Data;

using FilterAPI;
using FilterAPI.Networking;
using FilterAPI.Networking.ServerData.Character;

namespace FilterManager.ManagerHandlers
{
    internal class Manager5Handle
    {
        [ManagerPacketHandler(0x05, 0x01)]
        public static void HandleCreateCharacter(ManagerNetworking.ManagerClient ClientSocket, Packet ClientPacket)
        { 
            short Slot = -1;
            string sID = string.Empty;
            short JobGender = -1;
            short Hair = -1;
            short Color = -1;
            short Style = -1;
            // Each byte read is 0 to 255, so none of the -1 tests stops this chain; only an empty
            // name does.
            if ((Slot = ClientPacket.PacketReader.ReadByte())                           != -1)
            {
                if ((sID = ClientPacket.ReadString(16))                                 != string.Empty)
                {
                    if ((JobGender = ClientPacket.PacketReader.ReadByte())              != -1)
                    {
                        if ((Hair = ClientPacket.PacketReader.ReadByte())               != -1)
                        {
                            if ((Color = ClientPacket.PacketReader.ReadByte())          != -1)
                            {
                                if ((Style = ClientPacket.PacketReader.ReadByte())      != -1)
                                {
                                    // Worked example: JobGender 0x85 (binary 1000 0101) gives
                                    // IsMale true from bit 7 and ClassID 1 from bits 2 to 6.
                                    bool IsMale = Convert.ToBoolean((JobGender >> 7) & 0x0001);
                                    byte ClassID = (byte)((JobGender >> 2) & 0x001F);

                                    if (Convert.ToBoolean(Program.Auth.ConfigValues["ManagerFeatureCNP"]))
                                    {
                                        // A name with anything other than letters and digits gets
                                        // the same name-taken reply as a real clash, and the
                                        // request is not forwarded.
                                        if (!Injection.ContainsOnlyLetterOrDigit(sID))
                                        {
                                            GlobalPacket.SendCharacterNameTaken(ClientSocket);

                                            return;
                                        }
                                    }

                                    if (Program.SQL.sIDTaken(sID))
                                    {
                                        GlobalPacket.SendCharacterNameTaken(ClientSocket);

                                        return;
                                    }

                                    // NewCharacter keeps the request until the server's created
                                    // answer arrives; HandleCharacterCreated reads its sID and
                                    // ClassID.
                                    ClientSocket.NewCharacter = new Character()
                                    {
                                        Slot = Slot,
                                        sID = sID,
                                        JobGender = JobGender,
                                        Hair = Hair,
                                        Color = Color,
                                        Style = Style,
                                        IsMale = IsMale,
                                        ClassID = ClassID
                                    };

                                    ClientSocket.SendPacketServer(ClientPacket);
                                }
                            }
                        }
                    }
                }
            }
        }

        [ManagerPacketHandler(0x05, 0x06)]
        public static void HandleCharacterCreated(ManagerNetworking.ManagerClient ClientSocket, Packet ServerPacket)
        {
            if (Convert.ToBoolean(Program.Auth.ConfigValues["ManagerFeatureCCC"]))
            {
                // The new character is found by the name stored at request time, so
                // HandleCreateCharacter must already have set NewCharacter on this connection.
                int nCharNo = Program.SQL.GetnCharNoFromsID(ClientSocket.NewCharacter.sID);
                foreach (DataRow DataRow in Program.CharacterCreate.Table.Rows)
                {
                    byte ClassID = Convert.ToByte(DataRow.ItemArray[0]);
                    string Type = Convert.ToString(DataRow.ItemArray[1]);
                    // Column 2 is read as a 16-bit unsigned value kept in an int and is used by
                    // MASTER and FRIEND; column 3 is the amount for the other types.
                    int Integer = Convert.ToUInt16(DataRow.ItemArray[2]);
                    uint Unsigned = Convert.ToUInt32(DataRow.ItemArray[3]);
                    uint Multiplier = Convert.ToUInt32(DataRow.ItemArray[4]);
                    string String = Convert.ToString(DataRow.ItemArray[5]);

                    // A row with class 0 applies to every class; any other value applies only to
                    // that class.
                    if (ClassID != 0x00 && ClientSocket.NewCharacter.ClassID != ClassID)
                        continue;

                    // A type string not listed here is skipped.
                    switch (Type)
                    {
                        case "MASTER":
                            {
                                Program.SQL.InserttHolyPromise(nCharNo, Integer);
                            }
                            break;
                        case "FRIEND":
                            {
                                Program.SQL.InserttFriend(nCharNo, Integer);
                            }
                            break;
                        case "FAME":
                            {
                                Program.SQL.AddnFameFornCharNo(nCharNo, Convert.ToInt32(Unsigned));
                            }
                            break;
                        case "MONEY":
                            {
                                // MONEY and EXP grant column 3 times column 4, worked out in uint
                                // arithmetic: 100 times 1000 gives 100000.
                                Program.SQL.AddnMoneyFornCharNo(nCharNo, Unsigned * Multiplier);
                            }
                            break;
                        case "LEVEL":
                            {
                                // LEVEL and ADMINLEVEL convert column 3 to a byte, and
                                // Convert.ToByte throws for values above 255.
                                Program.SQL.SetnLevelFornCharNo(nCharNo, Convert.ToByte(Unsigned));
                            }
                            break;
                        case "EXP":
                            {
                                Program.SQL.AddnExpFornCharNo(nCharNo, Unsigned * Multiplier);
                            }
                            break;
                        case "ADMINLEVEL":
                            {
                                Program.SQL.SetnAdminLevelFornCharNo(nCharNo, Convert.ToByte(Unsigned));
                            }
                            break;
                        case "PRODUCTION":
                            {
                                Program.SQL.InserttSkill(nCharNo, Convert.ToUInt16(Unsigned));
                            }
                            break;
                    }
                }
            }
            // The answer is passed to the client whether or not any grant was applied.
            ClientSocket.SendPacketClient(ServerPacket);
        }
    }
}
