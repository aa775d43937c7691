using System;
using System.Linq;
using System.Windows.Forms;

using FilterAPI;
using FilterPermissionsEditor;

using Xunit;

namespace FilterTests
{
    /// <summary>
    /// FilterPermissionsEditor, under Xvfb: the form's Shown handler is the licence check, so
    /// it is taken off and Program.Auth/Program.SQL are set as it would set them; the text box and
    /// check boxes then run the form's own handlers.
    /// </summary>
    public class PermissionsEditorTests : IDisposable
    {
        private readonly Main Editor;
        /// <summary>
        /// The name takes the clock's ticks modulo 1,000,000,000, so each test instance inserts its
        /// own character into the shared tables, e.g. "Editor123456789".
        /// </summary>
        private readonly string sID = "Editor" + DateTime.Now.Ticks % 1000000000;
        private readonly int nCharNo;

        public PermissionsEditorTests()
        {
            Suite.Sql("INSERT INTO Character..tCharacter (sID) VALUES (@sID)", "@sID", sID);
            nCharNo = Convert.ToInt32(Suite.Sql("SELECT nCharNo FROM Character..tCharacter WHERE sID = @sID", "@sID", sID));
            Suite.Sql("INSERT INTO Filter..tPermissions (nCharNo) VALUES (@nCharNo)", "@nCharNo", nCharNo);

            Program.Auth = Suite.NewAuth();
            Program.SQL = new Database(Program.Auth);
            Editor = new Main();
            // Delegate removal matches on target and method, so this takes off the handler the
            // form added. It has to happen before Show, which raises Shown.
            Editor.Shown -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), Editor, "Main_Shown");
            Editor.Show();
        }

        public void Dispose()
        {
            Editor.Dispose();
        }

        private TextBox Name
        {
            get { return (TextBox)Editor.Controls["CharacterName"]; }
        }

        private CheckBox Box(string Column)
        {
            return (CheckBox)Editor.Controls[Column];
        }

        private bool Stored(string Column)
        {
            // Column goes into the SQL text as it is, so it may only be a column name written in
            // this class.
            return Convert.ToBoolean(Suite.Sql(string.Format("SELECT {0} FROM Filter..tPermissions WHERE nCharNo = @nCharNo", Column), "@nCharNo", nCharNo));
        }

        [Fact]
        public void WindowOpensWithItsNameBoxAndThe36PermissionBoxes()
        {
            Assert.True(Editor.Visible);
            Assert.NotNull(Editor.Icon);
            Assert.IsType<TextBox>(Editor.Controls["CharacterName"]);
            Assert.Equal(36, Editor.Controls.OfType<CheckBox>().Count());
        }

        [Fact]
        public void TypingACharactersNameLoadsItsRowIntoTheBoxes()
        {
            Suite.Sql("UPDATE Filter..tPermissions SET bSendAdmin = 1, bCanTrade = 0, bTp = 1 WHERE nCharNo = @nCharNo", "@nCharNo", nCharNo);

            Name.Text = sID;

            Assert.True(Box("bSendAdmin").Checked);
            Assert.False(Box("bCanTrade").Checked);
            Assert.True(Box("bTp").Checked);
            // bCanStorage and bItem were not set above, so they show what the inserted row holds.
            Assert.True(Box("bCanStorage").Checked);
            Assert.False(Box("bItem").Checked);
            Assert.True(Stored("bTp"));
            Assert.False(Stored("bCanTrade"));

            // A character without a row shows no flags, not the previous character's.
            Suite.Sql("INSERT INTO Character..tCharacter (sID) VALUES (@sID)", "@sID", sID + "R");
            // This second character gets no tPermissions row.
            Name.Text = sID + "R";
            Assert.False(Box("bSendAdmin").Checked);
            Assert.False(Box("bTp").Checked);
            Assert.False(Box("bCanStorage").Checked);
        }

        [Fact]
        public void TickingAndUntickingABoxWritesThatColumn()
        {
            Name.Text = sID;

            Box("bItem").Checked = true;
            Assert.True(Stored("bItem"));
            Box("bItem").Checked = false;
            Assert.False(Stored("bItem"));
        }

        [Fact]
        public void ANameThatIsNotACharacterChangesNothing()
        {
            Name.Text = sID;
            // An unknown name leaves the previous character's boxes showing and stops the writes:
            // the tick below reaches no row.
            Name.Text = sID + "X";

            Assert.True(Box("bCanTrade").Checked);
            Box("bItem").Checked = true;
            Assert.False(Stored("bItem"));
        }
    }
}
