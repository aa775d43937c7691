using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Timers;

using FilterChatViewer;

using Xunit;

namespace FilterTests
{
    /// <summary>
    /// FilterChatViewer: Program.Start is the rest of Main after the licence check; its timer
    /// polls the chat tables every 2 s.
    /// </summary>
    public class ChatViewerTests : IDisposable
    {
        private readonly ConsoleCapture Output = new ConsoleCapture();

        /// <summary>
        /// Program keeps its state in static fields, so each test gives it a fresh Auth and clears
        /// TablenIDs so an earlier test's run does not carry over.
        /// </summary>
        private static void Start()
        {
            Program.Auth = Suite.NewAuth();
            ((List<long>)ConsoleCapture.Field(typeof(Program), "TablenIDs")).Clear();
            // Main's last line waits for Enter; here there is none to wait for.
            Console.SetIn(new StringReader(""));
            ConsoleCapture.Call(typeof(Program), "Start");
        }

        private static void Say(string Table, string sID, string sMessage)
        {
            if (Table == "tWhisper")
                Suite.Sql("INSERT INTO Filter..tWhisper (dDate, sID, sIDReceive, sMessage) VALUES ('2018-01-02 13:14:15', @sID, 'Bob', @sMessage)", "@sID", sID, "@sMessage", sMessage);
            else if (Table == "tNormal" || Table == "tShout" || Table == "tRoar")
                Suite.Sql(string.Format("INSERT INTO Filter..{0} (dDate, ZoneID, sID, sMessage) VALUES ('2018-01-02 13:14:15', '1', @sID, @sMessage)", Table), "@sID", sID, "@sMessage", sMessage);
            else
                Suite.Sql(string.Format("INSERT INTO Filter..{0} (dDate, sID, sMessage) VALUES ('2018-01-02 13:14:15', @sID, @sMessage)", Table), "@sID", sID, "@sMessage", sMessage);
        }

        public void Dispose()
        {
            // Takes the poll off this run's timer and waits for a poll in progress to end.
            Timer ChatViewTimer = (Timer)ConsoleCapture.Field(typeof(Program), "ChatViewTimer");
            if (ChatViewTimer != null)
            {
                // A delegate built anew from the same static method compares equal to the one
                // attached, so this removal detaches Program's handler.
                ChatViewTimer.Elapsed -= (ElapsedEventHandler)Delegate.CreateDelegate(typeof(ElapsedEventHandler), typeof(Program).GetMethod("ChatViewTimer_Elapsed", BindingFlags.Static | BindingFlags.NonPublic));
                Suite.WaitFor(() => ChatViewTimer.Enabled);
                ChatViewTimer.Stop();
            }
            Output.Dispose();
        }

        [Fact]
        public void PrintsEachNewChatRowInItsTablesColour()
        {
            Start();
            Say("tGuild", "Alice", "guild hello");
            Say("tAcademy", "Alice", "academy hello");
            Say("tParty", "Alice", "party hello");
            Say("tWhisper", "Alice", "whisper hello");
            Say("tNormal", "Alice", "normal hello");
            Say("tShout", "Alice", "shout hello");
            Say("tRoar", "Alice", "roar hello");

            // Only the roar row is awaited, so the other six rows must already be printed by then
            // or the [0] lookups below throw.
            Assert.True(Suite.WaitFor(() => Output.With("roar hello").Count == 1));
            Assert.Equal(Tuple.Create(ConsoleColor.Green, "13:14:15 || Guild || Alice: guild hello"), Output.With("guild hello")[0]);
            Assert.Equal(Tuple.Create(ConsoleColor.Gray, "13:14:15 || Academy || Alice: academy hello"), Output.With("academy hello")[0]);
            Assert.Equal(Tuple.Create(ConsoleColor.Blue, "13:14:15 || Party || Alice: party hello"), Output.With("party hello")[0]);
            Assert.Equal(Tuple.Create(ConsoleColor.Magenta, "13:14:15 || Alice -> Bob: whisper hello"), Output.With("whisper hello")[0]);
            Assert.Equal(Tuple.Create(ConsoleColor.White, "13:14:15 || Normal || Alice: normal hello"), Output.With("normal hello")[0]);
            Assert.Equal(Tuple.Create(ConsoleColor.Yellow, "13:14:15 || Shout || Alice: shout hello"), Output.With("shout hello")[0]);
            Assert.Equal(Tuple.Create(ConsoleColor.Cyan, "13:14:15 || Roar || Alice: roar hello"), Output.With("roar hello")[0]);
        }

        [Fact]
        public void RowsStoredBeforeStartAreNotPrintedAndTheNewestIsPrintedAtOnce()
        {
            // This row is stored before Start, so the first poll must count it as already seen and
            // never print it.
            Say("tShout", "Alice", "said before start");
            Start();
            Say("tShout", "Alice", "said after start");

            Assert.True(Suite.WaitFor(() => Output.With("said after start").Count == 1));
            Assert.Empty(Output.With("said before start"));
        }

        [Fact]
        public void AnEmptyTableAtStartPrintsItsFirstRow()
        {
            // Start must find this table empty, which is the case where the first row added later
            // still has to print.
            Suite.Sql("DELETE FROM Filter..tParty");
            Start();
            Say("tParty", "Alice", "first party row");

            Assert.True(Suite.WaitFor(() => Output.With("first party row").Count == 1));
        }

        [Fact]
        public void AFailedScanIsReportedAndPollingGoesOn()
        {
            Start();
            string FilterDB = Program.Auth.ConfigValues["FilterDB"];
            // A database that does not exist makes every scan fail until the old name is put back.
            Program.Auth.ConfigValues["FilterDB"] = "NoSuchDB";
            Assert.True(Suite.WaitFor(() => Output.With("Chat scan failed").Count > 0));
            // The name is restored before the next row is added, so a later poll can pick that row
            // up.
            Program.Auth.ConfigValues["FilterDB"] = FilterDB;
            Say("tRoar", "Alice", "said after a failed scan");

            Assert.True(Suite.WaitFor(() => Output.With("said after a failed scan").Count == 1));
        }
    }
}
