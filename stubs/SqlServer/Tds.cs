// Stands in for SQL Server's network protocol (TDS 7.4) as System.Data.SqlClient speaks it: PRELOGIN
// without encryption, LOGIN7 (any login), SQL batches, sp_executesql calls with typed parameters,
// result sets, row counts, errors and attention.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace SqlServer
{
    internal class TdsConnection
    {
        private const int PacketSize = 8000;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient Client;
        private readonly Stream Stream;
        private readonly Storage Storage;
        private byte PacketId;

        public TdsConnection(TcpClient Client, Storage Storage)
        {
            this.Client = Client;
            this.Stream = Client.GetStream();
            this.Storage = Storage;
        }

        /// <summary>
        /// Serves the connection until the client closes it.
        /// </summary>
        public void Run()
        {
            try
            {
                bool Mars = false;
                byte Type, Status;
                byte[] Payload;
                while (ReadMessage(out Type, out Status, out Payload))
                {
                    if (Type == 0x12)
                    {
                        Mars = PreloginMars(Payload);
                        Send(PreloginReply(Mars), 0x04, null);
                    }
                    else if (Type == 0x10)
                    {
                        // Every LOGIN7 gets a successful login reply here whatever its
                        // credentials, unlike SQL Server, which checks them and refuses a bad
                        // login with an error.
                        Send(Login(), 0x04, null);
                        if (Mars)
                        {
                            new Smp(Stream, this).Run();
                            return;
                        }
                    }
                    else
                        Send(Handle(Type, Payload), 0x04, null);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally { Client.Close(); }
        }

        private bool ReadMessage(out byte Type, out byte Status, out byte[] Payload)
        {
            MemoryStream Message = new MemoryStream();
            Type = Status = 0;
            Payload = null;
            do
            {
                byte[] Header = ReadExactly(Stream, 8);
                if (Header == null)
                    return false;
                Type = Header[0];
                Status = Header[1];
                byte[] Body = ReadExactly(Stream, ((Header[2] << 8) | Header[3]) - 8);
                Message.Write(Body, 0, Body.Length);
            } while ((Status & 0x01) == 0);
            Payload = Message.ToArray();
            return true;
        }

        public static byte[] ReadExactly(Stream Stream, int Count)
        {
            byte[] Buffer = new byte[Count];
            for (int Read = 0; Read < Count;)
            {
                int N = Stream.Read(Buffer, Read, Count - Read);
                if (N <= 0)
                    return null;
                Read += N;
            }
            return Buffer;
        }

        /// <summary>
        /// Splits a reply into TDS packets; sends each one plain, or through Frame (one SMP DATA
        /// frame per packet) under MARS.
        /// </summary>
        public void Send(byte[] Reply, byte Type, Action<byte[]> Frame)
        {
            int Offset = 0;
            do
            {
                int Length = Math.Min(PacketSize - 8, Reply.Length - Offset);
                byte[] Packet = new byte[Length + 8];
                Packet[0] = Type;
                Packet[1] = (byte)(Offset + Length == Reply.Length ? 0x01 : 0x00);
                Packet[2] = (byte)((Length + 8) >> 8);
                Packet[3] = (byte)(Length + 8);
                Packet[6] = ++PacketId;
                Array.Copy(Reply, Offset, Packet, 8, Length);
                if (Frame == null)
                    Stream.Write(Packet, 0, Packet.Length);
                else
                    Frame(Packet);
                Offset += Length;
            } while (Offset < Reply.Length);
        }

        private static bool PreloginMars(byte[] Payload)
        {
            for (int i = 0; Payload[i] != 0xFF; i += 5)
                if (Payload[i] == 0x04)
                    return Payload[(Payload[i + 1] << 8) | Payload[i + 2]] == 0x01;
            return false;
        }

        /// <summary>
        /// ENCRYPTION is always answered as not supported, so a client that requires encryption
        /// cannot connect; SQL Server can negotiate TLS at this step.
        /// </summary>
        private static byte[] PreloginReply(bool Mars)
        {
            // VERSION (6 bytes), ENCRYPTION = 2 (not supported), MARS, terminator; then the data.
            return new byte[] { 0x00, 0x00, 0x10, 0x00, 0x06, 0x01, 0x00, 0x16, 0x00, 0x01, 0x04, 0x00, 0x17, 0x00, 0x01, 0xFF,
                                0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02, (byte)(Mars ? 0x01 : 0x00) };
        }

        private static byte[] Login()
        {
            TokenWriter Writer = new TokenWriter();
            Writer.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00 });
            Writer.Write(new byte[] { 0xE3, 0x13, 0x00, 0x04, 0x04 });
            Writer.Write(Encoding.Unicode.GetBytes("8000"));
            Writer.Write((byte)0x04);
            Writer.Write(Encoding.Unicode.GetBytes("4096"));
            byte[] Name = Encoding.Unicode.GetBytes("SqlServer");
            Writer.Write((byte)0xAD);
            Writer.Write((ushort)(1 + 4 + 1 + Name.Length + 4));
            Writer.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)(Name.Length / 2) });
            Writer.Write(Name);
            Writer.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            Writer.Done(0xFD, 0, 0, 0);
            return Writer.ToArray();
        }

        /// <summary>
        /// Answers one request message: SQL batch, RPC or attention.
        /// </summary>
        public byte[] Handle(byte Type, byte[] Payload)
        {
            TokenWriter Writer = new TokenWriter();
            if (Type == 0x06)
            {
                Writer.Done(0xFD, 0x20, 0, 0);
                return Writer.ToArray();
            }
            int Start = BitConverter.ToInt32(Payload, 0);
            if (Type == 0x01)
            {
                string Sql = Encoding.Unicode.GetString(Payload, Start, Payload.Length - Start);
                Writer.Results(Storage.Execute(Sql, new Dictionary<string, object>()), false);
                return Writer.ToArray();
            }
            if (Type != 0x03)
                throw new IOException("Unsupported TDS message type " + Type);

            // RPC: sp_executesql by id (FFFF 0A00), option flags; @stmt, @params, then the values.
            BinaryReader Reader = new BinaryReader(new MemoryStream(Payload, Start, Payload.Length - Start), Encoding.Unicode);
            Reader.ReadBytes(6);
            List<KeyValuePair<string, object>> Parameters = new List<KeyValuePair<string, object>>();
            while (Reader.BaseStream.Position < Reader.BaseStream.Length)
            {
                string Name = Encoding.Unicode.GetString(Reader.ReadBytes(Reader.ReadByte() * 2));
                Reader.ReadByte();
                Parameters.Add(new KeyValuePair<string, object>(Name, ReadValue(Reader)));
            }
            Dictionary<string, object> Values = Parameters.Skip(2).ToDictionary(Parameter => Parameter.Key, Parameter => Parameter.Value, StringComparer.OrdinalIgnoreCase);
            Writer.Results(Storage.Execute(Convert.ToString(Parameters[0].Value), Values), true);
            return Writer.ToArray();
        }

        /// <summary>
        /// Reads a parameter's type info and value, as a value SQLite can bind.
        /// </summary>
        private static object ReadValue(BinaryReader Reader)
        {
            byte Type = Reader.ReadByte();
            switch (Type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6F: // DATETIMEN
                    {
                        Reader.ReadByte();
                        byte Length = Reader.ReadByte();
                        if (Length == 0)
                            return DBNull.Value;
                        if (Type == 0x6F)
                        {
                            DateTime Date = new DateTime(1900, 1, 1).AddDays(Reader.ReadInt32()).AddMilliseconds(Math.Round(Reader.ReadUInt32() * 10 / 3.0));
                            return Date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                        }
                        return Length == 1 ? Reader.ReadByte() : Length == 2 ? Reader.ReadInt16() : Length == 4 ? Reader.ReadInt32() : Reader.ReadInt64();
                    }
                case 0xE7: // NVARCHAR
                    {
                        Reader.ReadBytes(7);
                        ushort Length = Reader.ReadUInt16();
                        return Length == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(Reader.ReadBytes(Length));
                    }
                default:
                    // Only INTN, BITN, DATETIMEN and NVARCHAR parameters are read here, while SQL
                    // Server accepts every TDS type; any other type throws, and Run then closes
                    // the connection.
                    throw new IOException("Unsupported parameter type " + Type);
            }
        }

        /// <summary>
        /// Writes TDS tokens: DONE, COLMETADATA, ROW, ERROR.
        /// </summary>
        private class TokenWriter : BinaryWriter
        {
            public TokenWriter() : base(new MemoryStream(), Encoding.Unicode) { }

            public byte[] ToArray()
            {
                return ((MemoryStream)BaseStream).ToArray();
            }

            public void Done(byte Token, ushort Status, ushort Command, long Count)
            {
                Write(Token);
                Write(Status);
                Write(Command);
                Write(Count);
            }

            /// <summary>
            /// Result sets, then DONE per statement (batch), or DONEINPROC per statement with
            /// RETURNSTATUS and DONEPROC (RPC). An error ends the reply.
            /// </summary>
            public void Results(List<Result> Results, bool Rpc)
            {
                bool Failed = false;
                for (int i = 0; i < Results.Count; i++)
                {
                    Result Result = Results[i];
                    if (Result.Error != null)
                    {
                        Error(Result.Error);
                        Failed = true;
                        break;
                    }
                    if (Result.Names != null)
                        Rows(Result);
                    ushort Status = (ushort)((Result.Count >= 0 ? 0x10 : 0x00) | (i + 1 < Results.Count ? 0x01 : 0x00));
                    Done(Rpc ? (byte)0xFF : (byte)0xFD, Status, Result.Command, Math.Max(Result.Count, 0));
                }
                if (Rpc)
                {
                    Write((byte)0x79);
                    Write(Failed ? 1 : 0);
                    Done(0xFE, (ushort)(Failed ? 0x02 : 0x00), 0xE0, 0);
                }
                else if (Failed || Results.Count == 0)
                    Done(0xFD, (ushort)(Failed ? 0x02 : 0x00), 0, 0);
            }

            private void Error(string Message)
            {
                byte[] Text = Encoding.Unicode.GetBytes(Message);
                byte[] Server = Encoding.Unicode.GetBytes("SqlServer");
                Write((byte)0xAA);
                Write((ushort)(4 + 1 + 1 + 2 + Text.Length + 1 + Server.Length + 1 + 4));
                Write(50000);
                Write((byte)1);
                Write((byte)16);
                Write((ushort)Message.Length);
                Write(Text);
                Write((byte)(Server.Length / 2));
                Write(Server);
                Write((byte)0);
                Write(1);
            }

            private void Rows(Result Result)
            {
                Write((byte)0x81);
                Write((ushort)Result.Names.Length);
                for (int i = 0; i < Result.Names.Length; i++)
                {
                    Write(0);
                    Write((ushort)0x0009);
                    switch (Result.Types[i])
                    {
                        case "tinyint": Write(new byte[] { 0x26, 1 }); break;
                        case "int": Write(new byte[] { 0x26, 4 }); break;
                        case "bigint": Write(new byte[] { 0x26, 8 }); break;
                        case "bit": Write(new byte[] { 0x68, 1 }); break;
                        case "datetime": Write(new byte[] { 0x6F, 8 }); break;
                        default:
                            Write((byte)0xE7);
                            Write((ushort)8000);
                            Write(Collation);
                            break;
                    }
                    Write((byte)Result.Names[i].Length);
                    Write(Encoding.Unicode.GetBytes(Result.Names[i]));
                }
                foreach (object[] Row in Result.Rows)
                {
                    Write((byte)0xD1);
                    for (int i = 0; i < Row.Length; i++)
                        Value(Result.Types[i], Row[i]);
                }
            }

            private void Value(string Type, object Value)
            {
                if (Type == "nvarchar")
                {
                    if (Value is DBNull)
                    {
                        Write((ushort)0xFFFF);
                        return;
                    }
                    byte[] Text = Encoding.Unicode.GetBytes((string)Value);
                    Write((ushort)Text.Length);
                    Write(Text);
                    return;
                }
                if (Value is DBNull)
                {
                    Write((byte)0);
                    return;
                }
                switch (Type)
                {
                    case "tinyint": Write((byte)1); Write((byte)Value); break;
                    case "int": Write((byte)4); Write((int)Value); break;
                    case "bigint": Write((byte)8); Write((long)Value); break;
                    case "bit": Write((byte)1); Write((bool)Value); break;
                    case "datetime":
                        {
                            DateTime Date = (DateTime)Value;
                            int Days = (Date.Date - new DateTime(1900, 1, 1)).Days;
                            uint Ticks = (uint)Math.Round(Date.TimeOfDay.TotalMilliseconds * 0.3);
                            if (Ticks >= 25920000)
                            {
                                Days++;
                                Ticks = 0;
                            }
                            Write((byte)8);
                            Write(Days);
                            Write(Ticks);
                            break;
                        }
                }
            }
        }
    }
}
