/*
 * Once a minute, a background thread gives each online character any skills and passives it should
 * have but lacks, by sending grant packets through the local client. Each run first reads every
 * character's learned skill numbers once. For each online sID, it then finds the character number,
 * level and class, and builds that class's skill and passive tables. Pending rows from a separate
 * learner list are sent and deleted next. Then every table entry the level reaches and the
 * character lacks is sent. Run clears IsDone while it works and sets it again when it finishes,
 * even after an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FilterAPI.Networking;
using System.Data.SqlClient;
using System.Threading;
using System.Timers;


namespace FilterTimers.Timers
{
    class LevelUpSkillsTimer
    {
        /// <summary>
        /// Cleared for the length of one Run and set again at its end.
        /// </summary>
        private Boolean IsDone = true;

        /// <summary>
        /// Starting the loop here means creating the object is enough to begin the schedule;
        /// nothing else needs to be called.
        /// </summary>
        public LevelUpSkillsTimer()
        {
            // A background thread that never exits; it ends with the process, so it does not
            // keep the process alive once the service has stopped.
            Thread t = new Thread(delegate()
            {
                // Runs first and then sleeps, so the first grant pass happens as soon as the
                // object is created, unlike the timers that sleep first.
                while (true)
                {
                    // Checks to ensure that a task is not already running.
                    if (this.IsDone)
                        this.Run();
                    // 60000 ms is 60 seconds, counted from the end of a run, so runs start
                    // slightly more than a minute apart.
                    Thread.Sleep(60000);
                }
            });
            t.IsBackground = true;
            t.Start();
        }
        /// <summary>
        /// Runs a single task
        /// </summary>
        private void Run()
        {
            
            // Set before any work, so the flag stays false for the whole pass, including while the
            // try block is running.
            this.IsDone = false;
            try
            {
                // A single snapshot taken before the character loop, keyed by character number
                // with that character's skill numbers. Grants sent during this run are not added
                // to it, so a skill listed twice for one character can be sent twice in the same
                // pass.
                Dictionary<int, List<UInt16>> LearnedSkills = Program.SQL.GetnSkillNos();
                // Every step for one character finishes before the next sID is handled; an
                // exception for any character ends the whole pass.
                foreach (String sID in Program.SQL.GetOnlinesIDs())
                {
                    // The character number keys both LearnedSkills and the learner list; level and
                    // class choose which table entries qualify.
                    int nCharNo = Program.SQL.GetnCharNoFromsID(sID);
                    byte level = Program.SQL.GetnLevelFromsID(sID);
                    byte nClass = Program.SQL.GetnClassFromnCharNo(nCharNo);

                    // One inner list per class table added below. Each row is an object array
                    // whose index 0 is the required level and index 1 is the skill number.
                    List<List<object[]>> skills = new List<List<object[]>>();
                    List<List<object[]>> passives = new List<List<object[]>>();

                    // Class numbers 1 to 25 fall into five groups of five. In each group, the
                    // first class takes its own table. The second and third add their own on top
                    // of the earlier ones. The fourth and fifth each take the first three plus
                    // their own. For example, class 5 gets tables 1, 2, 3 and 5 but not 4. Any
                    // other class leaves both lists empty, so only learner-list grants apply.
                    switch (nClass)
                    {
                        // First group: classes 1 to 5 share base table 1.
                        case 1:
                            skills.Add(Program.ClassSkills[1].ToList());
                            passives.Add(Program.ClassPassives[1].ToList());
                            break;
                        case 2:
                            skills.Add(Program.ClassSkills[1].ToList());
                            skills.Add(Program.ClassSkills[2].ToList());
                            passives.Add(Program.ClassPassives[1].ToList());
                            passives.Add(Program.ClassPassives[2].ToList());
                            break;
                        case 3:
                            skills.Add(Program.ClassSkills[1].ToList());
                            skills.Add(Program.ClassSkills[2].ToList());
                            skills.Add(Program.ClassSkills[3].ToList());
                            passives.Add(Program.ClassPassives[1].ToList());
                            passives.Add(Program.ClassPassives[2].ToList());
                            passives.Add(Program.ClassPassives[3].ToList());
                            break;
                        case 4:
                            skills.Add(Program.ClassSkills[1].ToList());
                            skills.Add(Program.ClassSkills[2].ToList());
                            skills.Add(Program.ClassSkills[3].ToList());
                            skills.Add(Program.ClassSkills[4].ToList());
                            passives.Add(Program.ClassPassives[1].ToList());
                            passives.Add(Program.ClassPassives[2].ToList());
                            passives.Add(Program.ClassPassives[3].ToList());
                            passives.Add(Program.ClassPassives[4].ToList());
                            break;
                        case 5:
                            skills.Add(Program.ClassSkills[1].ToList());
                            skills.Add(Program.ClassSkills[2].ToList());
                            skills.Add(Program.ClassSkills[3].ToList());
                            skills.Add(Program.ClassSkills[5].ToList());
                            passives.Add(Program.ClassPassives[1].ToList());
                            passives.Add(Program.ClassPassives[2].ToList());
                            passives.Add(Program.ClassPassives[3].ToList());
                            passives.Add(Program.ClassPassives[5].ToList());
                            break;
                        // Second group starts over from base table 6 and does not include any
                        // table from the first group.
                        case 6:
                            skills.Add(Program.ClassSkills[6].ToList());
                            passives.Add(Program.ClassPassives[6].ToList());
                            break;
                        case 7:
                            skills.Add(Program.ClassSkills[6].ToList());
                            skills.Add(Program.ClassSkills[7].ToList());
                            passives.Add(Program.ClassPassives[6].ToList());
                            passives.Add(Program.ClassPassives[7].ToList());
                            break;
                        case 8:
                            skills.Add(Program.ClassSkills[6].ToList());
                            skills.Add(Program.ClassSkills[7].ToList());
                            skills.Add(Program.ClassSkills[8].ToList());
                            passives.Add(Program.ClassPassives[6].ToList());
                            passives.Add(Program.ClassPassives[7].ToList());
                            passives.Add(Program.ClassPassives[8].ToList());
                            break;
                        case 9:
                            skills.Add(Program.ClassSkills[6].ToList());
                            skills.Add(Program.ClassSkills[7].ToList());
                            skills.Add(Program.ClassSkills[8].ToList());
                            skills.Add(Program.ClassSkills[9].ToList());
                            passives.Add(Program.ClassPassives[6].ToList());
                            passives.Add(Program.ClassPassives[7].ToList());
                            passives.Add(Program.ClassPassives[8].ToList());
                            passives.Add(Program.ClassPassives[9].ToList());
                            break;
                        case 10:
                            skills.Add(Program.ClassSkills[6].ToList());
                            skills.Add(Program.ClassSkills[7].ToList());
                            skills.Add(Program.ClassSkills[8].ToList());
                            skills.Add(Program.ClassSkills[10].ToList());
                            passives.Add(Program.ClassPassives[6].ToList());
                            passives.Add(Program.ClassPassives[7].ToList());
                            passives.Add(Program.ClassPassives[8].ToList());
                            passives.Add(Program.ClassPassives[10].ToList());
                            break;
                        // Third group, built on base table 11.
                        case 11:
                            skills.Add(Program.ClassSkills[11].ToList());
                            passives.Add(Program.ClassPassives[11].ToList());
                            break;
                        case 12:
                            skills.Add(Program.ClassSkills[11].ToList());
                            skills.Add(Program.ClassSkills[12].ToList());
                            passives.Add(Program.ClassPassives[11].ToList());
                            passives.Add(Program.ClassPassives[12].ToList());
                            break;
                        case 13:
                            skills.Add(Program.ClassSkills[11].ToList());
                            skills.Add(Program.ClassSkills[12].ToList());
                            skills.Add(Program.ClassSkills[13].ToList());
                            passives.Add(Program.ClassPassives[11].ToList());
                            passives.Add(Program.ClassPassives[12].ToList());
                            passives.Add(Program.ClassPassives[13].ToList());
                            break;
                        case 14:
                            skills.Add(Program.ClassSkills[11].ToList());
                            skills.Add(Program.ClassSkills[12].ToList());
                            skills.Add(Program.ClassSkills[13].ToList());
                            skills.Add(Program.ClassSkills[14].ToList());
                            passives.Add(Program.ClassPassives[11].ToList());
                            passives.Add(Program.ClassPassives[12].ToList());
                            passives.Add(Program.ClassPassives[13].ToList());
                            passives.Add(Program.ClassPassives[14].ToList());
                            break;
                        case 15:
                            skills.Add(Program.ClassSkills[11].ToList());
                            skills.Add(Program.ClassSkills[12].ToList());
                            skills.Add(Program.ClassSkills[13].ToList());
                            skills.Add(Program.ClassSkills[15].ToList());
                            passives.Add(Program.ClassPassives[11].ToList());
                            passives.Add(Program.ClassPassives[12].ToList());
                            passives.Add(Program.ClassPassives[13].ToList());
                            passives.Add(Program.ClassPassives[15].ToList());
                            break;
                        // Fourth group, built on base table 16.
                        case 16:
                            skills.Add(Program.ClassSkills[16].ToList());
                            passives.Add(Program.ClassPassives[16].ToList());
                            break;
                        case 17:
                            skills.Add(Program.ClassSkills[16].ToList());
                            skills.Add(Program.ClassSkills[17].ToList());
                            passives.Add(Program.ClassPassives[16].ToList());
                            passives.Add(Program.ClassPassives[17].ToList());
                            break;
                        case 18:
                            skills.Add(Program.ClassSkills[16].ToList());
                            skills.Add(Program.ClassSkills[17].ToList());
                            skills.Add(Program.ClassSkills[18].ToList());
                            passives.Add(Program.ClassPassives[16].ToList());
                            passives.Add(Program.ClassPassives[17].ToList());
                            passives.Add(Program.ClassPassives[18].ToList());
                            break;
                        case 19:
                            skills.Add(Program.ClassSkills[16].ToList());
                            skills.Add(Program.ClassSkills[17].ToList());
                            skills.Add(Program.ClassSkills[18].ToList());
                            skills.Add(Program.ClassSkills[19].ToList());
                            passives.Add(Program.ClassPassives[16].ToList());
                            passives.Add(Program.ClassPassives[17].ToList());
                            passives.Add(Program.ClassPassives[18].ToList());
                            passives.Add(Program.ClassPassives[19].ToList());
                            break;
                        case 20:
                            skills.Add(Program.ClassSkills[16].ToList());
                            skills.Add(Program.ClassSkills[17].ToList());
                            skills.Add(Program.ClassSkills[18].ToList());
                            skills.Add(Program.ClassSkills[20].ToList());
                            passives.Add(Program.ClassPassives[16].ToList());
                            passives.Add(Program.ClassPassives[17].ToList());
                            passives.Add(Program.ClassPassives[18].ToList());
                            passives.Add(Program.ClassPassives[20].ToList());
                            break;
                        // Fifth group, built on base table 21; class 25 gets 21, 22, 23 and 25.
                        case 21:
                            skills.Add(Program.ClassSkills[21].ToList());
                            passives.Add(Program.ClassPassives[21].ToList());
                            break;
                        case 22:
                            skills.Add(Program.ClassSkills[21].ToList());
                            skills.Add(Program.ClassSkills[22].ToList());
                            passives.Add(Program.ClassPassives[21].ToList());
                            passives.Add(Program.ClassPassives[22].ToList());
                            break;
                        case 23:
                            skills.Add(Program.ClassSkills[21].ToList());
                            skills.Add(Program.ClassSkills[22].ToList());
                            skills.Add(Program.ClassSkills[23].ToList());
                            passives.Add(Program.ClassPassives[21].ToList());
                            passives.Add(Program.ClassPassives[22].ToList());
                            passives.Add(Program.ClassPassives[23].ToList());
                            break;
                        case 24:
                            skills.Add(Program.ClassSkills[21].ToList());
                            skills.Add(Program.ClassSkills[22].ToList());
                            skills.Add(Program.ClassSkills[23].ToList());
                            skills.Add(Program.ClassSkills[24].ToList());
                            passives.Add(Program.ClassPassives[21].ToList());
                            passives.Add(Program.ClassPassives[22].ToList());
                            passives.Add(Program.ClassPassives[23].ToList());
                            passives.Add(Program.ClassPassives[24].ToList());
                            break;
                        case 25:
                            skills.Add(Program.ClassSkills[21].ToList());
                            skills.Add(Program.ClassSkills[22].ToList());
                            skills.Add(Program.ClassSkills[23].ToList());
                            skills.Add(Program.ClassSkills[25].ToList());
                            passives.Add(Program.ClassPassives[21].ToList());
                            passives.Add(Program.ClassPassives[22].ToList());
                            passives.Add(Program.ClassPassives[23].ToList());
                            passives.Add(Program.ClassPassives[25].ToList());
                            break;
                    }
                    // Records whether any grant packet went out for this character, so the console
                    // line is printed once per character rather than once per skill.
                    bool givenSkill = false;
                    // Entries queued for this character are granted whatever its level or class,
                    // as long as it lacks them.
                    foreach (UInt16 skill in Program.SQL.GettSkillLearnerFornCharNo( nCharNo ))
                    {
                        // A character with no entry in LearnedSkills counts as having learned
                        // nothing, so every queued skill is sent.
                        if (!LearnedSkills.ContainsKey(nCharNo) || !LearnedSkills[nCharNo].Contains(skill))
                        {
                            // Each grant is its own packet, built and sent inside a using block so
                            // it is disposed even if SendPacket throws.
                            using (Packet p = new Packet(0x05, 0x0F))
                            {
                                // The order matters to the receiver: the character's sID comes
                                // first, then the skill number.
                                p.PacketWriter.Write(sID);
                                // Written as an Int32, as the level-based grants below write
                                // it with the same packet opcode.
                                p.PacketWriter.Write(Convert.ToInt32(skill));
                                Program.LocalClient.SendPacket(p);
                                givenSkill = true;
                            }
                        }
                    }
                    // All of this character's learner rows are removed, including rows skipped
                    // because the skill was already learned. If a send above throws, this call is
                    // never reached, so the rows stay for the next tick.
                    Program.SQL.DeletetSkillLearner(nCharNo);
                    // Every table row is checked, even rows from lower-tier tables in the same
                    // group.
                    foreach (List<object[]> skillList in skills)
                    {
                        foreach (object[] sk in skillList)
                        {
                            // A row qualifies when the character lacks its skill number and its
                            // level is at least the row's required level. For example, a row {20,
                            // 501} is skipped at level 19 and sent at level 20 if 501 is not
                            // learned. A required level above 255 makes Convert.ToByte throw and
                            // ends the pass.
                            if ((!LearnedSkills.ContainsKey(nCharNo) || !LearnedSkills[nCharNo].Contains(Convert.ToUInt16(sk[1]))) && level >= Convert.ToByte(sk[0]))
                            {
                                // Same packet shape and opcode as the learner grants above.
                                using (Packet p = new Packet(0x05, 0x0F))
                                {
                                    p.PacketWriter.Write(sID);
                                    p.PacketWriter.Write(Convert.ToInt32(sk[1]));
                                    Program.LocalClient.SendPacket(p);
                                    givenSkill = true;
                                }
                            }
                        }
                    }
                    // Passives follow the same level rule as skills but use their own opcode.
                    foreach (List<object[]> passiveList in passives)
                    {
                        foreach (object[] pass in passiveList)
                        {
                            // Learned passives are looked up with 30000 added to their number, so
                            // passive 12 is checked as 30012. The packet below still carries the
                            // unshifted number. A sum above 65535 makes Convert.ToUInt16 throw.
                            if ((!LearnedSkills.ContainsKey(nCharNo) || !LearnedSkills[nCharNo].Contains(Convert.ToUInt16(Convert.ToUInt16(pass[1]) + 30000))) && level >= Convert.ToByte(pass[0]))
                            {
                                // Opcode 0x10 separates passive grants from skill grants, which
                                // use 0x0F.
                                using (Packet p = new Packet(0x05, 0x10))
                                {
                                    p.PacketWriter.Write(sID);
                                    p.PacketWriter.Write(Convert.ToInt32(pass[1]));
                                    Program.LocalClient.SendPacket(p);
                                    givenSkill = true;
                                }
                            }
                        }
                    }
                    // Printed only when at least one packet was sent for this character.
                    if (givenSkill)
                        Program.SendConsoleText(ConsoleColor.Gray, "Added skills for {0}", sID);
                    // Both lists are rebuilt for each character, so these clears only release the
                    // table copies early.
                    skills.Clear();
                    passives.Clear();
                }
                // The snapshot belongs to this run only; the next run reads it fresh.
                LearnedSkills.Clear();
            }
            catch (Exception ex)
            {
                // Reports the whole exception, then falls through so IsDone is still set again.
                Program.SendConsoleText(ConsoleColor.Red, "Timers error - Levelup skill giver\n{0}", ex.ToString());
            }
            // Reached after both a normal run and a caught exception, so the next tick can run
            // again.
            this.IsDone = true;
        }
    }
}
