using System;
using System.Windows.Forms;
using FilterAPI;

namespace FilterPermissionsEditor
{
    static class Program
    {
        public static Authentication Auth;
        public static Database SQL;

        /// <summary>
        /// The form's Shown handler sets Auth and SQL; both handlers read them.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Main());
        }
    }
}
