/*
 * Starts the program: Init builds the shared state in Program, loads the SHN tables and creates
 * the timers that config enables, each running on its own thread. OnStart runs Init when started
 * as a service, and Main calls it directly in interactive runs. Unhandled exceptions are echoed
 * over the console link and written to a crash file.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using FilterAPI;
using FilterTimers.LocalNetworking;
using FilterTimers.Timers;
using FilterTimers.LocalHandlers;

namespace FilterTimers
{
    public class Service : ServiceBase
    {
        public Service()
        {

        }

        protected override void OnStart(string[] Args)
        {
            Init();
        }

        internal void Init()
        {
            // Subscribed first so that failures in the rest of Init are reported.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Auth comes first because SQL, Currencies and every config lookup below read from it.
            // LoadSHNs must finish before the timers, since the rebirth money loop reads
            // Program.Rebirth and PartyAbstateTimer reads PartyAbstates.
            Program.Auth = new Authentication();
            Program.SQL = new Database(Program.Auth);
            Program.Currencies = new FilterAPI.CustomCurrency.CurrencyLoader(Program.Auth);
            Program.LocalHandlers = new LocalHandlerLoader();
            Program.LocalClient = new LocalClient();

            Program.LoadSHNs();

            // Uses numbered keys: with TimersMTC set to 2, timers are built from TimersMT1I/A/M
            // and TimersMT2I/A/M, and a count of 0 builds none. The instances are not stored, and
            // their threads keep them running.
            for (byte I = 1; I < Convert.ToByte(Program.Auth.ConfigValues["TimersMTC"]) + 1; I++) { new MoneyTimer(Convert.ToInt32(Program.Auth.ConfigValues["TimersMT" + I + "I"]), Convert.ToInt32(Program.Auth.ConfigValues["TimersMT" + I + "A"]), Program.Auth.ConfigValues["TimersMT" + I + "M"]); }
            if (Convert.ToBoolean(Program.Auth.ConfigValues["TimersTLE"])) { new TaxLotteryTimer(Convert.ToInt32(Program.Auth.ConfigValues["TimersTLI"]), "You have won WIN_AMOUNT, from the tax lottery!", "\"CHARACTER_NAME\" who is IS_ONLINE has won WIN_AMOUNT.", Convert.ToInt32(Program.Auth.ConfigValues["TimersTLMP"])); }
            if (Convert.ToBoolean(Program.Auth.ConfigValues["TimersREATE"])) { new RebirthAbstateTimer(Convert.ToInt32(Program.Auth.ConfigValues["TimersREATI"]), Convert.ToInt32(Program.Auth.ConfigValues["TimersREATD"])); }
            // Creates one RebirthMoneyTimer per Rebirth row whose third column is "MONEY". Each
            // takes its interval from column 4, the amount from column 3 and the rebirth level
            // from column 0, which also goes into the message.
            if (Convert.ToBoolean(Program.Auth.ConfigValues["TimersREMTE"])) { foreach (System.Data.DataRow Row in Program.Rebirth.Table.Rows.Cast<System.Data.DataRow>().Where(ItemArray => Convert.ToString(ItemArray.ItemArray[2]) == "MONEY")) { new RebirthMoneyTimer(Convert.ToInt32(Row[4]), Convert.ToInt32(Row[3]), "You have been given " + Money.ConvertMoney(Convert.ToInt64(Row[3])) + " for being rebirth level " + Row[0] + ".", Convert.ToByte(Row[0])); } }
            if (Convert.ToBoolean(Program.Auth.ConfigValues["TimersLUSTE"])) { new LevelUpSkillsTimer(); }
            if (Convert.ToBoolean(Program.Auth.ConfigValues["TimersPATE"])) { new PermanentAbstateTimer(Convert.ToInt32(Program.Auth.ConfigValues["TimersPATI"]), Convert.ToInt32(Program.Auth.ConfigValues["TimersPATD"])); }
            if (Convert.ToBoolean(Program.Auth.ConfigValues["TimersDNTE"])) { new DayNightTimer(Convert.ToInt32(Program.Auth.ConfigValues["TimersDNTI"])); }
            if (Convert.ToBoolean(Program.Auth.ConfigValues["TimersMCTE"])) { for (byte I = 1; I < Convert.ToByte(Program.Auth.ConfigValues["TimersMCTC"]) + 1; I++) { new MallCoinTimer(Convert.ToInt32(Program.Auth.ConfigValues["TimersMCT" + I + "I"]), "You have won WIN_AMOUNT mall coins!", "\"CHARACTER_NAME\" who is IS_ONLINE has won WIN_AMOUNT mall coins.", Convert.ToInt32(Program.Auth.ConfigValues["TimersMCT" + I + "CWA"]), Convert.ToInt32(Program.Auth.ConfigValues["TimersMCT" + I + "WPM"])); } }
            // These two timers are created regardless of config. PartyAbstateTimer gets a fixed
            // 5-second interval and 7-second duration.
            new DBBackupTimer(Convert.ToInt32(Program.Auth.ConfigValues["TimersDBBTI"]));
            new PartyAbstateTimer(5, 7);
            if (Convert.ToBoolean(Program.Auth.ConfigValues["TimersDBCTE"])) { new DBCheckerTimer(Convert.ToInt32(Program.Auth.ConfigValues["TimersDBCTI"])); }
            if (Convert.ToBoolean(Program.Auth.ConfigValues["TimersDBDTE"])) { new DBDupeCheckerTimer(Convert.ToInt32(Program.Auth.ConfigValues["TimersDBDTI"])); }
            if (Convert.ToBoolean(Program.Auth.ConfigValues["TimersIATE"])) { new ItemAbstateTimer(Convert.ToInt32(Program.Auth.ConfigValues["TimersIATI"]), Convert.ToInt32(Program.Auth.ConfigValues["TimersIATD"])); }
            if (Convert.ToBoolean(Program.Auth.ConfigValues["TimersRATE"])) { new RandomAbstateTimer(Convert.ToInt32(Program.Auth.ConfigValues["TimersRATI"]), "You have won ABSTATE_NAME, from the random abstate!", "\"CHARACTER_NAME\" who is IS_ONLINE has won ABSTATE_NAME."); }
        }

        private void CurrentDomain_UnhandledException(object Sender, UnhandledExceptionEventArgs Args)
        {
            Program.SendConsoleText(ConsoleColor.Red, "{0}", Args.ExceptionObject.ToString());
            // The file is named after the app domain's friendly name with ".exe" removed plus
            // "Crash.txt". Each crash overwrites the previous file.
            System.IO.File.WriteAllLines(String.Format("{0}{1}Crash.txt", AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "")), new string[] { Args.ExceptionObject.ToString() }); // Print to file because console instance will be disposed of
        }

        protected override void OnStop()
        {

        }
    }
}
