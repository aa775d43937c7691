using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using FilterAPI;
using FilterAPI.CustomCurrency;
using FilterAPI.Handlers;
using FilterAPI.ItemExchange;
using FilterAPI.Networking;

using Xunit;

namespace FilterTests
{
    public class FilterAPITests
    {
        private class ReceivingClient : Client
        {
            public BlockingCollection<byte[]> Bodies = new BlockingCollection<byte[]>();

            public ReceivingClient(int Port) : base(IPAddress.Loopback, Port, false) { }
            public override void Connected() { }
            public override void Received(byte[] Buffer) { Bodies.Add(Buffer); }
            public override void Disconnected() { }
        }

        public class Handlers
        {
            [PacketHandler(0x07, 0x21)]
            public static void HandleTest(Packet ClientPacket) { }
        }

        [Fact]
        public void LoadersReadEveryRowOfTheirTables()
        {
            Authentication Auth = Suite.NewAuth();

            CurrencyLoader Currencies = new CurrencyLoader(Auth);
            TokenLoader Tokens = new TokenLoader(Auth);

            Assert.Equal(new byte[] { 1, 2 }, Currencies.Currencies.Select(C => C.CurrencyID));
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
                FiestaCrypto Encrypt = new FiestaCrypto(Auth, 497, true);
                foreach (FiestaCrypto Crypto in new FiestaCrypto[] { null, Encrypt })
                {
                    using (Packet Written = new Packet(0x08, 0x4B))
                    {
                        Written.WriteString("Player", 16);
                        Written.PacketWriter.Write(-5);
                        Written.PacketWriter.Write(Long);
                        byte[] Framed;
                        Written.ToArray(Crypto, out Framed);
                        Assert.Equal(new byte[] { 0 }, Framed.Take(1));
                        Sender.Send(Framed);
                    }

                    byte[] Body;
                    Assert.True(Receiver.Bodies.TryTake(out Body, 5000));
                    if (Crypto != null)
                        new FiestaCrypto(Auth, 497, true).Crypt(Body, 0, Body.Length);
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
            using (Packet Empty = new Packet(new byte[] { 0x01 }))
            {
                Assert.False(Empty.SetHeaderAndType());
            }
            using (Packet Small = new Packet(0x02, 0x07))
            {
                Small.PacketWriter.Write((short)2);
                byte[] Framed;
                Small.ToArray(out Framed);
                Assert.Equal(new byte[] { 4, 0x07, 0x08, 2, 0 }, Framed);
            }
        }

        [Fact]
        public void HandlerTablesAreBuiltFromAttributedMethods()
        {
            HandlerLoader Loader = new HandlerLoader();
            foreach (Combine<PacketHandlerAttribute, System.Reflection.MethodInfo> Handler in FilterAssembly.FindHandlers<PacketHandlerAttribute>().Where(H => H.MethodInfo.DeclaringType == typeof(Handlers)))
            {
                Loader.Handlers[Handler.PacketAttribute.Header] = new System.Collections.Generic.Dictionary<byte, System.Reflection.MethodInfo>() { { Handler.PacketAttribute.Type, Handler.MethodInfo } };
            }

            Assert.True(Loader.HasHandler(0x07, 0x21));
            Assert.False(Loader.HasHandler(0x07, 0x22));
            Assert.Equal("HandleTest", Loader.GetHandler(0x07, 0x21).Name);
            Assert.Null(Loader.GetHandler(0x01, 0x21));
        }

        [Fact]
        public void InjectionChecksFindTheOffendingCharacter()
        {
            char Symbol;
            Assert.False(Injection.ContainsInvalidSymbol("Hello there, 'friend' 100%!", out Symbol));
            Assert.True(Injection.ContainsInvalidSymbol("bad\u2019quote", out Symbol));
            Assert.Equal('\u2019', Symbol);
            Assert.False(Injection.ContainsInvalidSymbol("a^b", out Symbol));
            Assert.True(Injection.ContainsInvalidSymbol("a^b", true, out Symbol));
            Assert.Equal('^', Symbol);
            Assert.True(Injection.ContainsOnlyLetterOrDigit("Name42"));
            Assert.False(Injection.ContainsOnlyLetterOrDigit("Name_42"));
            Assert.False(Injection.ContainsOnlyLetterOrDigit("Näme"));
        }

        [Fact]
        public void MoneyLeavesOutEmptyUnits()
        {
            Assert.Equal("1 Gold 500 Silver", Money.ConvertMoney(1500000));
            Assert.Equal("2 Gem 7 Copper", Money.ConvertMoney(200000007));
            Assert.Equal("0 Copper", Money.ConvertMoney(0));
        }
    }
}
