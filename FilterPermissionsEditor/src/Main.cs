/*
 * A Windows form that edits per-character permission flags stored in a database table. Main_Shown
 * builds the authentication and database objects into static Program fields. Both event handlers
 * depend on those fields, so nothing can query until the form has been shown. Typing a name looks
 * up the character number and loads that character's tPermissions row into the check boxes.
 * Toggling any box looks the character up again and writes just that one column back.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace FilterPermissionsEditor
{
    public partial class Main : Form
    {
        public Main()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Crash logging is hooked first, so a failure while building the authentication or
        /// database objects below is still written to the crash file.
        /// </summary>
        private void Main_Shown(object Sender, EventArgs Args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Program.Auth = new FilterAPI.Authentication();
            Program.SQL = new FilterAPI.Database(Program.Auth);
            // The server name comes from the same config dictionary that later supplies the
            // CharacterDB and FilterDB database names used in every query.
            this.Text =  String.Format("{0} Filter (Permissions Editor) :: Belrarex :: 2017", Program.Auth.ConfigValues["ServerName"]);
        }

        private void CurrentDomain_UnhandledException(object Sender, UnhandledExceptionEventArgs Args)
        {
            // The path is the base directory, then the program's friendly name with ".exe"
            // removed, then "Crash.txt". For example, "Editor.exe" gives "EditorCrash.txt" in the
            // base directory. WriteAllLines overwrites the file, so only the latest exception is
            // kept.
            System.IO.File.WriteAllLines(String.Format(@"{0}{1}Crash.txt", AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "")), new string[] { Args.ExceptionObject.ToString() });
        }

        /// <summary>
        /// This runs on every edit of the text box, so each keystroke looks the name up again.
        /// Partial names normally match no character.
        /// </summary>
        private void CharacterName_TextChanged(object Sender, EventArgs Args)
        {
            using (SqlCommand Command = Program.SQL.Connection.CreateCommand()) {
                Command.CommandText = String.Format("SELECT TOP 1 nCharNo FROM {0}..tCharacter WHERE sID = @sID", Program.Auth.ConfigValues["CharacterDB"]);
                Command.Parameters.AddWithValue("@sID", CharacterName.Text);
                // ExecuteScalar returns null when no character matches, and Convert.ToInt32 turns
                // null into 0. An unknown name therefore skips the load entirely, and the boxes
                // keep whatever they showed before.
                int nCharNo = Convert.ToInt32(Command.ExecuteScalar());
                if(nCharNo != 0) {
                    // The same command object is reused with new text. The character number is
                    // formatted directly into the statement inside quotes, while the @sID
                    // parameter stays attached but is not referenced.
                    Command.CommandText = String.Format("SELECT TOP 1 * FROM {0}..tPermissions WHERE nCharNo = '{1}'", Program.Auth.ConfigValues["FilterDB"], nCharNo);
                    using(SqlDataReader Reader = Command.ExecuteReader()) {
                        // With no permissions row, every box is cleared: no row means no flags, as
                        // Database.HasPermission reads it.
                        if (Reader.Read()) {
                        // Each assignment that changes a box raises CheckedChanged, so loading a
                        // character runs Permission_CheckedChanged and writes the loaded value
                        // straight back.
                        this.bBypassChecks.Checked = Convert.ToBoolean(Reader["bBypassChecks"]);
                        this.bSendAdmin.Checked = Convert.ToBoolean(Reader["bSendAdmin"]);
                        this.bSendWorldMessages.Checked = Convert.ToBoolean(Reader["bSendWorldMessages"]);
                        this.bCanTrade.Checked = Convert.ToBoolean(Reader["bCanTrade"]);
                        this.bCanStorage.Checked = Convert.ToBoolean(Reader["bCanStorage"]);
                        this.bCanGuildStorage.Checked = Convert.ToBoolean(Reader["bCanGuildStorage"]);
                        this.bCanPickup.Checked = Convert.ToBoolean(Reader["bCanPickup"]);
                        this.bCanVend.Checked = Convert.ToBoolean(Reader["bCanVend"]);
                        this.bCanDrop.Checked = Convert.ToBoolean(Reader["bCanDrop"]);
                        this.bUnstuck.Checked = Convert.ToBoolean(Reader["bUnstuck"]);
                        this.bTown.Checked = Convert.ToBoolean(Reader["bTown"]);
                        this.bHidePlayers.Checked = Convert.ToBoolean(Reader["bHidePlayers"]);
                        this.bLeaveGuild.Checked = Convert.ToBoolean(Reader["bLeaveGuild"]);
                        this.bDivorce.Checked = Convert.ToBoolean(Reader["bDivorce"]);
                        this.bPortalNPC.Checked = Convert.ToBoolean(Reader["bPortalNPC"]);
                        this.bPortableNPC.Checked = Convert.ToBoolean(Reader["bPortableNPC"]);
                        this.bSpawnMob.Checked = Convert.ToBoolean(Reader["bSpawnMob"]);
                        this.bSpawnMobMulti.Checked = Convert.ToBoolean(Reader["bSpawnMobMulti"]);
                        this.bSpawnMobAll.Checked = Convert.ToBoolean(Reader["bSpawnMobAll"]);
                        this.bSpawnMobPlayer.Checked = Convert.ToBoolean(Reader["bSpawnMobPlayer"]);
                        this.bItem.Checked = Convert.ToBoolean(Reader["bItem"]);
                        this.bItemAll.Checked = Convert.ToBoolean(Reader["bItemAll"]);
                        this.bGiveItem.Checked = Convert.ToBoolean(Reader["bGiveItem"]);
                        this.bTp.Checked = Convert.ToBoolean(Reader["bTp"]);
                        this.bTpAll.Checked = Convert.ToBoolean(Reader["bTpAll"]);
                        this.bMap.Checked = Convert.ToBoolean(Reader["bMap"]);
                        this.bAbstate.Checked = Convert.ToBoolean(Reader["bAbstate"]);
                        this.bKQReward.Checked = Convert.ToBoolean(Reader["bKQReward"]);
                        this.bClearInv.Checked = Convert.ToBoolean(Reader["bClearInv"]);
                        this.bDisconnect.Checked= Convert.ToBoolean(Reader["bDisconnect"]);
                        this.bSetLevel.Checked = Convert.ToBoolean(Reader["bSetLevel"]);
                        this.bRunCommand.Checked = Convert.ToBoolean(Reader["bRunCommand"]);
                        this.bCanWalk.Checked = Convert.ToBoolean(Reader["bCanWalk"]);
                        this.bProduceItems.Checked = Convert.ToBoolean(Reader["bProduceItems"]);
                        this.bMigrateZone.Checked = Convert.ToBoolean(Reader["bMigrateZone"]);
                        this.bOtherCommands.Checked = Convert.ToBoolean(Reader["bOtherCommands"]);
                        }
                        else
                            foreach (Control Box in this.Controls)
                                if (Box is CheckBox)
                                    ((CheckBox)Box).Checked = false;
                    }
                }
            }
        }

        /// <summary>
        /// Shared by every permission box. The box's Name is used as the column name, so each check
        /// box's Name must equal a tPermissions column.
        /// </summary>
        private void Permission_CheckedChanged(object Sender, EventArgs Args)
        {
            CheckBox Box = (CheckBox)Sender;
            using (SqlCommand Command = Program.SQL.Connection.CreateCommand())
            {
                // The character is looked up again from the current text, not cached. A box change
                // therefore always targets whichever name is typed at that moment.
                Command.CommandText = String.Format("SELECT TOP 1 nCharNo FROM {0}..tCharacter WHERE sID = @sID", Program.Auth.ConfigValues["CharacterDB"]);
                Command.Parameters.AddWithValue("@sID", CharacterName.Text);
                int nCharNo = Convert.ToInt32(Command.ExecuteScalar());
                // A result of 0 means no matching character, so nothing is written and the box's
                // new state exists only on screen.
                if (nCharNo != 0)
                {
                    // Box.Checked formats as "True" or "False" inside quotes. If the character has
                    // no tPermissions row, the UPDATE matches nothing and no row is created.
                    Command.CommandText = String.Format("UPDATE {0}..tPermissions SET {1} = '{2}' WHERE nCharNo = '{3}'", Program.Auth.ConfigValues["FilterDB"], Box.Name, Box.Checked, nCharNo);
                    Command.ExecuteNonQuery();
                }
            }
        }
    }
}
