using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

using FilterPayment.PaymentNetworking;

using Xunit;

namespace FilterTests
{
    public class PaymentTests
    {
        /// <summary>
        /// FilterPayment's own start after its "new Authentication()" line, once, with the listener on a free port.
        /// </summary>
        private static void Start()
        {
            // A non-null Auth means the service has already been started by another test in this
            // class.
            if (FilterPayment.Program.Auth != null)
                return;
            FilterPayment.Program.Auth = Suite.NewAuth();
            FilterPayment.Program.Auth.ConfigValues["PaymentBindPort"] = Suite.FreePort().ToString();
            FilterPayment.Program.Start();

            Assert.True(Suite.WaitFor(() => Suite.CentralServer.Screen.Contains("[Central] FilterPayment connected")));
        }

        private static int NewAccount(string Username)
        {
            Suite.Sql("INSERT INTO Account..tUser (sUsername) VALUES (@Name)", "@Name", Username);
            return Convert.ToInt32(Suite.Sql("SELECT MAX(nEMID) FROM Account..tUser WHERE sUsername = @Name", "@Name", Username));
        }

        private static long Credited(int UID)
        {
            object Amount = Suite.Sql("SELECT SUM(nAmount) FROM Filter..tMallCoins WHERE nUserNo = @UID", "@UID", UID);
            return Amount is DBNull ? 0 : Convert.ToInt64(Amount);
        }

        /// <summary>
        /// The provider's postback query, signed with SuperRewardsASK.
        /// </summary>
        private static string Query(long ID, long New, int UID)
        {
            using (MD5 Hash = MD5.Create())
            {
                // The signature is the lowercase hex MD5 of "id:new:uid:ask", for example
                // "8002:500:" + UID + ":" + the key.
                byte[] Sig = Hash.ComputeHash(Encoding.ASCII.GetBytes(string.Format("{0}:{1}:{2}:{3}", ID, New, UID, FilterPayment.Program.Auth.ConfigValues["SuperRewardsASK"])));
                // total repeats new, and oid is fixed at 3.
                return string.Format("id={0}&new={1}&total={1}&oid=3&uid={2}&sig={3}", ID, New, UID, BitConverter.ToString(Sig).Replace("-", "").ToLower());
            }
        }

        /// <summary>
        /// Sends the GET and gives the body of the answer ("" when the connection is closed unanswered).
        /// </summary>
        private static string Request(TcpClient Caller, string Query)
        {
            byte[] Get = Encoding.ASCII.GetBytes("GET /?" + Query + " HTTP/1.1\r\nHost: filter\r\n\r\n");
            // Without a timeout, ReadToEnd would block forever if the server never answers or
            // closes the connection.
            Caller.ReceiveTimeout = 5000;
            Caller.GetStream().Write(Get, 0, Get.Length);
            string Answer = new StreamReader(Caller.GetStream()).ReadToEnd();
            string Blank = Environment.NewLine + Environment.NewLine;
            // The body is whatever follows the first blank line; a close with no answer gives "".
            return Answer.Contains(Blank) ? Answer.Substring(Answer.IndexOf(Blank) + Blank.Length) : Answer;
        }

        /// <summary>
        /// The test's own call: hands PaymentClient a connection as coming from one of the provider's addresses.
        /// </summary>
        private static string Postback(string Query)
        {
            TcpListener Local = new TcpListener(IPAddress.Loopback, 0);
            Local.Start();
            using (TcpClient Caller = new TcpClient())
            {
                Caller.Connect(IPAddress.Loopback, ((IPEndPoint)Local.LocalEndpoint).Port);
                // The provider's address is passed in place of the socket's real loopback peer.
                // The listener is stopped because it is needed only for this one accept.
                PaymentClient Provider = new PaymentClient(Local.AcceptSocket(), new IPEndPoint(IPAddress.Parse("54.85.0.76"), 443));
                Local.Stop();
                return Request(Caller, Query);
            }
        }

        [Fact]
        public void SignedRequestFromThisMachineIsAnUnknownRequestOnCentralsScreen()
        {
            Start();
            int UID = NewAccount("LocalCaller");
            string Signed = Query(8001, 500, UID);

            // The same signed query coming in on the real listener from this machine gets no
            // answer. Central is told of an unknown request, and nothing is credited.
            using (TcpClient Caller = new TcpClient("127.0.0.1", Convert.ToInt32(FilterPayment.Program.Auth.ConfigValues["PaymentBindPort"])))
                Assert.Equal("", Request(Caller, Signed));

            Assert.True(Suite.WaitFor(() => Suite.CentralServer.Screen.Contains("[Payment] Unknown request sent to payment system\n" + Signed)));
            Assert.Equal(0, Credited(UID));
        }

        [Fact]
        public void SignedPostbackCreditsStoresAndThanksTheOnlineCharacter()
        {
            Start();
            int UID = NewAccount("Buyer");
            Suite.Sql("INSERT INTO Character..tCharacter (nUserNo, sID) VALUES (@UID, 'BuyerChar')", "@UID", UID);
            Suite.Sql("INSERT INTO Filter..tLoggedInChars (sID) VALUES ('BuyerChar')");

            Assert.Equal("1\n", Postback(Query(8002, 500, UID)));

            Assert.Equal(500, Credited(UID));
            Assert.Equal(1, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Filter..tSRPayment WHERE nID = 8002 AND nNew = 500 AND nUserNo = @UID", "@UID", UID)));
            string Thanks = "Thank you BuyerChar for donating to " + FilterPayment.Program.Auth.ConfigValues["ServerName"] + ".";
            // This is the expected hex as central shows it: 4/8, the bytes 01 00, a one-byte
            // length and Thanks in ASCII. The byte cast wraps if Thanks is ever longer than 255.
            string Wall = "4 8 0100" + ((byte)Thanks.Length).ToString("x2") + BitConverter.ToString(Encoding.ASCII.GetBytes(Thanks)).Replace("-", "").ToLower();
            Assert.True(Suite.WaitFor(() => Suite.CentralServer.Screen.Contains("[Central] FilterPayment -> all: " + Wall)));
        }

        [Fact]
        public void WrongSignatureUnknownAccountOrRepeatedTransactionAnswerZeroAndCreditNothing()
        {
            Start();
            int UID = NewAccount("Refused");

            // The extra "0" spoils the signature, UID + 1000 has no account, and sending 8005 a
            // second time counts as a repeat. Each of these must answer "0\n".
            Assert.Equal("0\n", Postback(Query(8003, 500, UID).Replace("&sig=", "&sig=0")));
            Assert.Equal("0\n", Postback(Query(8004, 500, UID + 1000)));
            Assert.Equal("1\n", Postback(Query(8005, 500, UID)));
            Assert.Equal("0\n", Postback(Query(8005, 500, UID)));

            Assert.Equal(500, Credited(UID));
            // Only the accepted 8005 is stored, and only once.
            Assert.Equal(1, Convert.ToInt32(Suite.Sql("SELECT COUNT(*) FROM Filter..tSRPayment WHERE nID IN (8003, 8004, 8005)")));
        }
    }
}
