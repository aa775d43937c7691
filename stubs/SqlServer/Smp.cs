// Stands in for SQL Server's MARS transport (SMP): several sessions on one connection, each DATA frame
// carrying one TDS packet; every request is answered on the session it came on.
using System;
using System.Collections.Generic;
using System.IO;

namespace SqlServer
{
    internal class Smp
    {
        private const byte Syn = 0x01, Ack = 0x02, Fin = 0x04, Data = 0x08;
        /// <summary>
        /// This stub advertises a fixed window and ignores the client's window and ACK frames,
        /// where SQL Server's SMP tracks both for flow control.
        /// </summary>
        private const uint Window = 0x7FFFFFFF;

        private readonly Stream Stream;
        private readonly TdsConnection Connection;
        // Per session: the request being gathered and the last sequence number sent.
        private readonly Dictionary<ushort, MemoryStream> Requests = new Dictionary<ushort, MemoryStream>();
        private readonly Dictionary<ushort, uint> Sequence = new Dictionary<ushort, uint>();

        public Smp(Stream Stream, TdsConnection Connection)
        {
            this.Stream = Stream;
            this.Connection = Connection;
        }

        public void Run()
        {
            byte[] Header;
            while ((Header = TdsConnection.ReadExactly(Stream, 16)) != null)
            {
                byte Flags = Header[1];
                ushort Session = BitConverter.ToUInt16(Header, 2);
                byte[] Packet = TdsConnection.ReadExactly(Stream, BitConverter.ToInt32(Header, 4) - 16);
                if (Flags == Syn)
                {
                    Requests[Session] = new MemoryStream();
                    Sequence[Session] = 0;
                    Send(Ack, Session, new byte[0]);
                }
                else if (Flags == Fin)
                {
                    Requests.Remove(Session);
                    Sequence.Remove(Session);
                }
                else if (Flags == Data)
                {
                    Requests[Session].Write(Packet, 8, Packet.Length - 8);
                    if ((Packet[1] & 0x01) == 0)
                        continue;
                    byte[] Request = Requests[Session].ToArray();
                    Requests[Session] = new MemoryStream();
                    byte[] Reply = Connection.Handle(Packet[0], Request);
                    Connection.Send(Reply, 0x04, Tds => { Sequence[Session]++; Send(Data, Session, Tds); });
                }
            }
        }

        private void Send(byte Flags, ushort Session, byte[] Packet)
        {
            byte[] Frame = new byte[16 + Packet.Length];
            Frame[0] = 0x53;
            Frame[1] = Flags;
            BitConverter.GetBytes(Session).CopyTo(Frame, 2);
            BitConverter.GetBytes(Frame.Length).CopyTo(Frame, 4);
            BitConverter.GetBytes(Sequence[Session]).CopyTo(Frame, 8);
            BitConverter.GetBytes(Window).CopyTo(Frame, 12);
            Packet.CopyTo(Frame, 16);
            Stream.Write(Frame, 0, Frame.Length);
        }
    }
}
