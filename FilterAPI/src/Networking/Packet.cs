using System;
using System.IO;
using System.Text;

namespace FilterAPI.Networking
{
    /// <summary>
    /// One packet body: a UInt16 opcode (header = opcode >> 10, type = opcode &amp; 0x3FF) followed by
    /// the fields. ToArray frames the whole body, whatever has been read of it.
    /// </summary>
    public class Packet : IDisposable
    {
        private static readonly Encoding StringEncoding = Encoding.GetEncoding("ISO-8859-1");

        private MemoryStream PacketStream;

        public byte Header;
        public byte Type;

        public BinaryReader PacketReader;
        public BinaryWriter PacketWriter;

        public Packet(byte Header, byte Type)
        {
            PacketStream = new MemoryStream();
            PacketReader = new BinaryReader(PacketStream);
            PacketWriter = new BinaryWriter(PacketStream);

            this.Header = Header;
            this.Type = Type;
            PacketWriter.Write((ushort)((Header << 10) | Type));
        }

        public Packet(byte[] Buffer)
        {
            PacketStream = new MemoryStream();
            PacketStream.Write(Buffer, 0, Buffer.Length);
            PacketStream.Position = 0;
            PacketReader = new BinaryReader(PacketStream);
            PacketWriter = new BinaryWriter(PacketStream);
        }

        /// <summary>
        /// Reads the opcode from the start of the body and leaves the reader after it; false when
        /// the body is shorter than the opcode.
        /// </summary>
        public bool SetHeaderAndType()
        {
            if (PacketStream.Length < 2)
                return false;

            PacketStream.Position = 0;
            ushort OpCode = PacketReader.ReadUInt16();
            Header = (byte)(OpCode >> 10);
            Type = (byte)(OpCode & 0x3FF);
            return true;
        }

        /// <summary>
        /// Reads a fixed-width string of Length bytes, ending at the first NUL.
        /// </summary>
        public string ReadString(int Length)
        {
            string Value = StringEncoding.GetString(PacketReader.ReadBytes(Length));
            int End = Value.IndexOf('\0');
            return End < 0 ? Value : Value.Substring(0, End);
        }

        /// <summary>
        /// Writes Value into exactly Length bytes, cut or padded with NULs.
        /// </summary>
        public void WriteString(string Value, int Length)
        {
            byte[] Fixed = new byte[Length];
            byte[] Bytes = StringEncoding.GetBytes(Value ?? string.Empty);
            Buffer.BlockCopy(Bytes, 0, Fixed, 0, Math.Min(Bytes.Length, Length));
            PacketWriter.Write(Fixed);
        }

        public void ToArray(out byte[] Buffer)
        {
            ToArray(null, out Buffer);
        }

        /// <summary>
        /// Frames a copy of the whole body (length byte, or 0 and an Int16 length past 255),
        /// encrypted with Crypto when one is given.
        /// </summary>
        public void ToArray(FiestaCrypto Crypto, out byte[] Buffer)
        {
            PacketWriter.Flush();
            byte[] Body = PacketStream.ToArray();
            if (Crypto != null)
                Crypto.Crypt(Body, 0, Body.Length);

            int Prefix = Body.Length < 256 ? 1 : 3;
            Buffer = new byte[Prefix + Body.Length];
            if (Prefix == 1)
            {
                Buffer[0] = (byte)Body.Length;
            }
            else
            {
                Buffer[1] = (byte)Body.Length;
                Buffer[2] = (byte)(Body.Length >> 8);
            }
            System.Buffer.BlockCopy(Body, 0, Buffer, Prefix, Body.Length);
        }

        public void Dispose()
        {
            PacketReader.Dispose();
            PacketWriter.Dispose();
            PacketStream.Dispose();
        }
    }
}
