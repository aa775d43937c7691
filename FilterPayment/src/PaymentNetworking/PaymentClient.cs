/*
 * Serves a payment notification endpoint as a minimal HTTP handler over a raw accepted socket. The
 * constructor starts one asynchronous receive, and PaymentReceived parses the GET query string
 * from that single read. It accepts a request only from a fixed list of three source addresses,
 * and only when all six expected fields are present. If the MD5 signature matches, the account
 * exists and the transaction ID is new, it credits the configured currency, records the payment
 * and replies "1"; every other outcome that is checked replies "0". Disconnect closes the socket
 * exactly once, guarded by an interlocked flag shared by the callback, Dispose and the finalizer.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

using FilterAPI.Networking;
using FilterAPI.External;
using FilterAPI.CustomCurrency;


namespace FilterPayment.PaymentNetworking
{
    /// <summary>
    /// Handles the FilterPayment clients
    /// </summary>
    internal class PaymentClient : IDisposable
    {
        /// <summary>
        /// Payment client socket
        /// </summary>
        private Socket ClientSocket;

        /// <summary>
        /// Payment client ip
        /// </summary>
        private IPEndPoint ClientEndPoint;

        /// <summary>
        /// Payment client buffer
        /// </summary>
        private byte[] ClientBuffer;

        /// <summary>
        /// ClientSocket Connection status
        /// </summary>
        private Int32 IsDisconnected = 0;

        /// <summary>
        /// Accepts a PaymentClient
        /// </summary>
        public PaymentClient(Socket AcceptedSocket, IPEndPoint AcceptedEndPoint)
        {
            ClientSocket = AcceptedSocket;
            ClientEndPoint = AcceptedEndPoint;
            // A fixed 1024-byte buffer; the request is parsed from this one receive only, with no
            // further reads.
            ClientBuffer = new byte[1024];

            try
            {
                ClientSocket.BeginReceive(ClientBuffer, 0, ClientBuffer.Length, SocketFlags.None, new AsyncCallback(PaymentReceived), null);
            }
            catch
            {
                // If the receive cannot even start, the socket is released at once, so the
                // callback never runs.
                Disconnect();
            }
        }

        /// <summary>
        /// Receives data from PaymentClient
        /// </summary>
        private void PaymentReceived(IAsyncResult Result)
        {
            // Disconnect may already have run from Dispose or the finalizer, and then the disposed
            // socket must not be touched.
            if (IsDisconnected == 1) return;

            int iReceivedBytes = 0;
            try { iReceivedBytes = ClientSocket.EndReceive(Result); }
            catch { Disconnect(); return; }

            if (iReceivedBytes > 0)
            {
                // Shrinking to the received count keeps unused zero bytes out of the decoded
                // string.
                Array.Resize(ref ClientBuffer, iReceivedBytes);
                // Example: "GET /?id=5&new=100 HTTP/1.1\r\n..." is cut at " HTTP/1.1" to "GET
                // /?id=5&new=100", then stripped to "id=5&new=100"; the '\n' split keeps only the
                // first line.
                string[] PacketLines = (Encoding.ASCII.GetString(ClientBuffer).Split(new string[] { " HTTP/1.1" }, StringSplitOptions.None))[0].Replace("GET /", "").Replace("?", "").Split('\n');
                string sPacket = PacketLines[0];

                string[] ReceivedTokens = sPacket.Split('&');
                Dictionary<string, string> ReceivedData = new Dictionary<string, string>();
                foreach (string Token in ReceivedTokens)
                {
                    // A token with no '=' throws on index 1, and a repeated key throws in Add;
                    // both are swallowed, so such tokens are dropped and the first value for a key
                    // wins. "a=b=c" stores "b".
                    try { ReceivedData.Add(Token.Split('=')[0], Token.Split('=')[1]); }
                    catch { }
                }

                string strIP = Convert.ToString(ClientEndPoint.Address);
                if ((strIP == "54.85.0.76" || strIP == "54.84.205.80" || strIP == "54.84.27.163") && ReceivedData.ContainsKey("id") && ReceivedData.ContainsKey("new") && ReceivedData.ContainsKey("total") && ReceivedData.ContainsKey("oid") && ReceivedData.ContainsKey("sig") && ReceivedData.ContainsKey("uid"))
                {
                    long lTransactionID = Convert.ToInt64(ReceivedData["id"]);
                    long lNew = Convert.ToInt64(ReceivedData["new"]);
                    long lTotal = Convert.ToInt64(ReceivedData["total"]);
                    long lOID = Convert.ToInt64(ReceivedData["oid"]);
                    string sSig = Convert.ToString(ReceivedData["sig"]);
                    int iUID = Convert.ToInt32(ReceivedData["uid"]);
                    // The hashed text is "id:new:uid:secret", e.g. "5:100:7:" followed by the
                    // configured key; the order differs from the query order and leaves out total
                    // and oid.
                    string Signature = MD5String.CreateMD5(string.Format("{0}:{1}:{2}:{3}", lTransactionID, lNew, iUID, Program.Auth.ConfigValues["SuperRewardsASK"]), "x2");

                    // This is an ordinal, case-sensitive comparison against the "x2" hex output.
                    if (sSig != Signature)
                    {
                        Program.SendConsoleText(ConsoleColor.Red, "Invalid signature receieved from superrewards. SR sig: {0}. Filter sig: {1}.", sSig, Signature);
                        SendResponse("0\n");
                    }
                    else if (!Program.SQL.nEMIDExists(iUID))
                    {
                        Program.SendConsoleText(ConsoleColor.Red, "Superrewards sent payment for {0} ({1}) but could not find the account.", iUID, lTransactionID);
                        SendResponse("0\n");
                    }
                    else if (Program.SQL.nIDExists(lTransactionID))
                    {
                        Program.SendConsoleText(ConsoleColor.Red, "Superrewards sent transaction twice. Transaction ID: {0}.", lTransactionID);
                        SendResponse("0\n");
                    }
                    else
                    {
                        // Finds the currency whose ID equals the configured byte value;
                        // FirstOrDefault yields null when none matches.
                        Currency PaymentCurrency = Program.Currencies.Currencies.Where(CurrencyID => CurrencyID.CurrencyID == Convert.ToByte(Program.Auth.ConfigValues["PaymentMCID"])).FirstOrDefault();
                        Program.SQL.AddAmountForCC(PaymentCurrency.TableName, lNew, "nUserNo", iUID);

                        Program.SQL.InserttSRPayment(lTransactionID, lNew, lTotal, lOID, sSig, iUID);
                        SendResponse("1\n");

                        Program.SendConsoleText(ConsoleColor.Green, "Received payment from {0} ({1}). Transaction ID: {2}.", Program.SQL.GetsUsernameFromnEMID(iUID), iUID, lTransactionID);

                        if (Convert.ToBoolean(Program.Auth.ConfigValues["PaymentFeatureAP"]))
                        {
                            string ActiveUserID = string.Empty;
                            // When several characters of the account are logged in, the last one
                            // in the enumeration is thanked.
                            foreach (string User in Program.SQL.GetsIDsFornUserNo(iUID))
                            {
                                if (Program.SQL.GettLoggedInChar(User))
                                {
                                    ActiveUserID = User;
                                }
                            }

                            if (ActiveUserID != string.Empty)
                            {
                                // The wall message is written as a byte flag of 1, an empty
                                // string, then the thank-you text, and is sent through the shared
                                // local client.
                                using (Packet WallMessage = new Packet(4, 8))
                                {
                                    WallMessage.PacketWriter.Write((byte)1);
                                    WallMessage.PacketWriter.Write("");
                                    WallMessage.PacketWriter.Write(string.Format("Thank you {0} for donating to {1}.", ActiveUserID, Program.Auth.ConfigValues["ServerName"]));
                                    Program.LocalClient.SendPacket(WallMessage);
                                }
                            }
                        }
                    }
                }
                else
                {
                    Program.SendConsoleText(ConsoleColor.Blue, "Unknown request sent to payment system\n{0}", sPacket);
                }
                // Each request is handled from one receive, and the connection closes whether or
                // not it was accepted.
                Disconnect();
            }
            else
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Sends a response to the client
        /// </summary>
        private void SendResponse(string Text)
        {
            String RespString = String.Empty;
            RespString += "HTTP/1.1 200 OK" + Environment.NewLine;
            // The "r" specifier produces the RFC 1123 date layout that HTTP headers use.
            RespString += "Date: " + String.Format("{0:r}", DateTime.Now) + Environment.NewLine;
            RespString += "Server: Example Web Server." + Environment.NewLine;
            // Because the body is encoded as ASCII, the character count equals the byte count.
            RespString += "Content-Length: " + Text.Length + Environment.NewLine;
            RespString += "Content-Type: text/html" + Environment.NewLine;
            RespString += Environment.NewLine;
            RespString += Text;

            ClientSocket.Send(Encoding.ASCII.GetBytes(RespString));
        }

        /// <summary>
        /// Disconnects the current ClientSocket
        /// </summary>
        private void Disconnect()
        {
            // The plain read skips the atomic operation once the flag is set. CompareExchange lets
            // only the first of any racing callers go on to dispose.
            if (IsDisconnected == 0 && Interlocked.CompareExchange(ref IsDisconnected, 1, 0) == 0)
            {
                try { ClientSocket.Dispose(); }
                catch { }

                ClientEndPoint = null;
                // An empty array replaces the buffer so the old one can be released while this
                // object lives on.
                ClientBuffer = new byte[0];
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~PaymentClient()
        {
            // The finalizer reuses the idempotent Disconnect path, so running after an explicit
            // Dispose has no further effect.
            Dispose();
        }

        /// <summary>
        /// IDisposable implementation
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            return;
        }
    }
}
