using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using FilterAPI;
using FilterAPI.CustomCurrency;
using FilterAPI.ItemExchange;
using FilterAPI.Networking;

using Xunit;

namespace FilterTests
{
    /// <summary>
    /// Each test makes its own listeners and peers on free ports, so the tests share only the
    /// suite's database and central server.
    /// </summary>
    public class FilterAPITests
    {
        /// <summary>
        /// Queues every body that Received is handed, so a test can wait for one with TryTake.
        /// </summary>
        private class ReceivingClient : Client
        {
            public BlockingCollection<byte[]> Bodies = new BlockingCollection<byte[]>();

            public ReceivingClient(int Port) : base(IPAddress.Loopback, Port, false) { }
            public override void Connected() { }
            public override void Received(byte[] Buffer) { Bodies.Add(Buffer); }
            public override void Disconnected() { }
        }

        /// <summary>
        /// Bodies from both directions go into the one queue, so a test must take each body before
        /// it sends the next.
        /// </summary>
        private class Tunnel : ClientMulti
        {
            public BlockingCollection<byte[]> Bodies = new BlockingCollection<byte[]>();

            public Tunnel(Socket Accepted, int ServerPort) : base(Accepted, null, IPAddress.Loopback, ServerPort) { }
            public override void ReceivedClient(byte[] Buffer) { Bodies.Add(Buffer); }
            public override void ReceivedServer(byte[] Buffer) { Bodies.Add(Buffer); }
            public override void Disconnected() { }
        }

        /// <summary>
        /// Sends a framed 300-byte body in two writes with a pause between them, and takes what Bodies got.
        /// </summary>
        private static byte[] SendSplit(Socket Sender, BlockingCollection<byte[]> Bodies)
        {
            // 303 bytes are a 3-byte frame plus the 300-byte body. Byte 0 stays 0, which marks a
            // two-byte length; 300 is written little-endian as 44, 1. Byte 302 is body[299], the
            // last body byte.
            byte[] Framed = new byte[303];
            Framed[1] = 300 & 0xFF;
            Framed[2] = 300 >> 8;
            Framed[302] = 7;
            // The first write stops partway into the body. The pause lets it arrive on its own, so
            // the reader has to wait for the other 203 bytes.
            Sender.Send(Framed, 0, 100, SocketFlags.None);
            System.Threading.Thread.Sleep(200);
            Sender.Send(Framed, 100, 203, SocketFlags.None);
            byte[] Body;
            // A 5-second limit makes a body that never completes fail the test instead of hanging
            // it.
            Assert.True(Bodies.TryTake(out Body, 5000));
            return Body;
        }

        [Fact]
        public void BodiesSplitOverSeveralSegmentsAreReadToTheirEnd()
        {
            // Port 0 lets the system pick a free port.
            TcpListener Server = new TcpListener(IPAddress.Loopback, 0);
            Server.Start();
            int Port = ((IPEndPoint)Server.LocalEndpoint).Port;
            ReceivingClient Receiver = new ReceivingClient(Port);
            using (Socket Sender = Server.AcceptSocket())
                Assert.Equal(7, SendSplit(Sender, Receiver.Bodies)[299]);
            Receiver.Dispose();

            // Accept order matters here. The first AcceptSocket gets GameClient and hands it to
            // the Tunnel. The second gets the Tunnel's own connection back to Port, which then
            // acts as the game server.
            using (TcpClient GameClient = new TcpClient("127.0.0.1", Port))
            {
                Tunnel Filter = new Tunnel(Server.AcceptSocket(), Port);
                using (Socket GameServer = Server.AcceptSocket())
                {
                    Assert.Equal(300, SendSplit(GameClient.Client, Filter.Bodies).Length);
                    Assert.Equal(300, SendSplit(GameServer, Filter.Bodies).Length);
                }
                Filter.Dispose();
            }
            Server.Stop();
        }

        [Fact]
        public void LoadersReadEveryRowOfTheirTables()
        {
            Authentication Auth = Suite.NewAuth();

            CurrencyLoader Currencies = new CurrencyLoader(Auth);
            TokenLoader Tokens = new TokenLoader(Auth);

            Assert.Equal(new byte[] { 1, 2 }, Currencies.Currencies.Select(Currency => Currency.CurrencyID));
            Assert.Equal("tEventCoins", Currencies.Currencies[1].TableName);
            Assert.True(Currencies.Currencies[1].IsCharacter);
            Assert.Equal(500, Currencies.Currencies[1].Maximum);
            Assert.Equal(2, Currencies.CurrencyItemIDs.Count);
            Assert.Equal("StaSpeedUp", Currencies.CurrencyItemIDs[1].AbstateIndex);
            Assert.Equal((byte)4, Currencies.CurrencyItemIDs[1].Upgrade);
            Assert.Equal("Silver Token", Tokens.TokenInfo[1].TokenName);
            Assert.Equal(12, Tokens.TokenItemIDs[0].TokenCost);
            Assert.True(Tokens.TokenItemIDs[1].IsCharacterCreated);
        }

        [Fact]
        public void PacketsSurviveFramingAndCrypto()
        {
            Authentication Auth = Suite.NewAuth();
            TcpListener Server = new TcpListener(IPAddress.Loopback, 0);
            Server.Start();
            ReceivingClient Receiver = new ReceivingClient(((IPEndPoint)Server.LocalEndpoint).Port);
            using (Socket Sender = Server.AcceptSocket())
            {
                string Long = new string('x', 300);
                byte[] Plain = null;
                // This instance and the one that decrypts below are built with the same arguments,
                // so both start in the same state.
                FiestaCrypto Encrypt = new FiestaCrypto(Auth, 497, true);
                // Null comes first, so the plain body is stored before the encrypted one is
                // compared with it.
                foreach (FiestaCrypto Crypto in new FiestaCrypto[] { null, Encrypt })
                {
                    using (Packet Written = new Packet(0x08, 0x4B))
                    {
                        Written.WriteString("Player", 16);
                        Written.PacketWriter.Write(-5);
                        Written.PacketWriter.Write(Long);
                        byte[] Framed;
                        Written.ToArray(Crypto, out Framed);
                        // This body is well over 255 bytes (16 + 4 + 300 plus prefixes), so it
                        // needs the long frame, and a leading 0 marks that.
                        Assert.Equal(new byte[] { 0 }, Framed.Take(1));
                        Sender.Send(Framed);
                    }

                    byte[] Body;
                    Assert.True(Receiver.Bodies.TryTake(out Body, 5000));
                    if (Crypto == null)
                        Plain = Body;
                    else
                    {
                        Assert.NotEqual(Plain, Body);
                        // A second pass with a fresh, identically built instance must give back
                        // the plain body, and the reads below check that.
                        new FiestaCrypto(Auth, 497, true).Crypt(Body, 0, Body.Length);
                    }
                    using (Packet Read = new Packet(Body))
                    {
                        Assert.True(Read.SetHeaderAndType());
                        Assert.Equal(0x08, Read.Header);
                        Assert.Equal(0x4B, Read.Type);
                        Assert.Equal("Player", Read.ReadString(16));
                        Assert.Equal(-5, Read.PacketReader.ReadInt32());
                        Assert.Equal(Long, Read.PacketReader.ReadString());
                    }
                }
            }
            Receiver.Dispose();
            Server.Stop();
        }

        [Fact]
        public void ShortBodiesHaveNoHeaderAndSmallOnesOneLengthByte()
        {
            // One byte is too short to hold header and type.
            using (Packet Empty = new Packet(new byte[] { 0x01 }))
            {
                Assert.False(Empty.SetHeaderAndType());
            }
            using (Packet Small = new Packet(0x02, 0x07))
            {
                Small.PacketWriter.Write((short)2);
                byte[] Framed;
                Small.ToArray(out Framed);
                // The length byte 4 counts 2 header/type bytes and the 2-byte short. Header 2 and
                // type 7 are packed as 2 * 1024 + 7 = 0x807, sent little-endian as 0x07, 0x08.
                Assert.Equal(new byte[] { 4, 0x07, 0x08, 2, 0 }, Framed);
            }
        }

        [Fact]
        public void MoneyLeavesOutEmptyUnits()
        {
            // These imply 1 Gold = 1,000,000 and 1 Silver = 1000, so 1500000 has no copper part.
            // Gem = 100,000,000.
            Assert.Equal("1 Gold 500 Silver", Money.ConvertMoney(1500000));
            Assert.Equal("2 Gem 7 Copper", Money.ConvertMoney(200000007));
            // Zero still prints one unit, not an empty string.
            Assert.Equal("0 Copper", Money.ConvertMoney(0));
        }
    }
}
