/*
 * Runs every start-up check in its constructor and loads settings into ConfigValues. Lines of
 * Conf/Hashes.txt and Conf/Config.txt under the base directory are read as "key: value" pairs.
 * When Hashes.txt sets Enabled, the running program's entry must equal ExecutingHash.GetMD5OfExE
 * for the executable. When Config.txt sets TimeLocked, the current time must not pass TimeLockEnd.
 * Any failed check or exception ends the process, so a constructor that returns has passed them
 * all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;

using FilterAPI.External;

namespace FilterAPI
{
    public class Authentication
    {
        /// <summary>
        /// Maps the text before the first ": " of each Config.txt line to the text after it, up to
        /// any second ": ".
        /// </summary>
        public Dictionary<string, string> ConfigValues = new Dictionary<string, string>();

        public Authentication()
        {
            string Container = "rCZnS9NERSFBVctGyokjX4e+ViXjzKkQ8IjvtTZZw/o=";
            string Blob = "1rmNBpLr95EzB1EyuIZgZCtZBGXCnYGPKZYC1D5dSpQ=";
            string Key = "YOUR_ENCRYPTION_KEY";
            string URL = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Conf", "Config.txt");
            string HashURL = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Conf", "Hashes.txt");

            Container = Encryption.DecryptText(Container, Key);
            Blob = Encryption.DecryptText(Blob, Key);

            WebClient Export = new WebClient();

            try
            {
                using (StreamReader Reader = new StreamReader(Export.OpenRead(HashURL)))
                {
                    List<string> Hashes = new List<string>();
                    string Line;

                    while ((Line = Reader.ReadLine()) != null)
                    {
                        Hashes.Add(Line);
                    }

                    string[] Contents = Hashes.ToArray();
                    Dictionary<string, string> Hs = new Dictionary<string, string>();

                    foreach (string S in Contents)
                    {
                        // "Enabled: true" gives key Enabled and value true. A line without ": ",
                        // blank lines included, makes Vals[1] throw, and a repeated key makes Add
                        // throw; both end in the catch block.
                        string[] Vals = S.Split(new string[] { ": " }, StringSplitOptions.None);

                        Hs.Add(Vals[0], Vals[1]);
                    }

                    if (Convert.ToBoolean(Hs["Enabled"]))
                    {
                        string App = AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "");

                        // Any name starting with FilterZone, such as FilterZone2 from
                        // FilterZone2.exe, is looked up under the one key FilterZone.
                        if (App.StartsWith("FilterZone"))
                        {
                            App = "FilterZone";
                        }

                        if (!Hs.ContainsKey(App))
                            Environment.Exit(0);

                        if (Hs[App] != ExecutingHash.GetMD5OfExE(AppDomain.CurrentDomain.BaseDirectory + AppDomain.CurrentDomain.FriendlyName))
                        {
                            Environment.Exit(0);
                        }
                    }
                }

                using (StreamReader Reader = new StreamReader(Export.OpenRead(URL)))
                {
                    List<string> Config = new List<string>();
                    string Line;

                    while ((Line = Reader.ReadLine()) != null)
                    {
                        Config.Add(Line);
                    }

                    string[] Contents = Config.ToArray();

                    foreach (string C in Contents)
                    {
                        string[] Values = C.Split(new string[] { ": " }, StringSplitOptions.None);

                        if (ConfigValues.ContainsKey(Values[0]))
                        {
                            // The key is written to AuthDuplicateRow.txt before the Add below
                            // throws for it, which then exits through the catch block.
                            File.WriteAllLines(string.Format("{0}{1}AuthDuplicateRow.txt", AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "")), new string[] { Values[0] });
                        }

                        ConfigValues.Add(Values[0], Values[1]);
                    }
                }

                if (Convert.ToBoolean(ConfigValues["TimeLocked"]))
                {
                    // TimeLockEnd is read as day/month/year, with EV[0] the day and EV[2] the
                    // year. Check is the midnight that starts that day, so any local time after it
                    // exits.
                    string[] EV = ConfigValues["TimeLockEnd"].Split(new char[] { '/' });
                    DateTime Check = new DateTime(Convert.ToInt32(EV[2]), Convert.ToInt32(EV[1]), Convert.ToInt32(EV[0]), 0, 0, 0);

                    if (DateTime.Now > Check)
                        Environment.Exit(0);
                }
            }
            catch (Exception e)
            {
                // A missing file, a missing Enabled, TimeLocked or TimeLockEnd key, or text
                // Convert.ToBoolean cannot parse all land here. The exception text goes to
                // <name>Crash.txt in the base directory, and the process exits with code 0.
                File.WriteAllLines(string.Format("{0}{1}Crash.txt", AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "")), new string[] { e.ToString() });
                Environment.Exit(0);
            }
        }
    }
}
