using System;
using System.Windows.Forms;

namespace EsxBack.net
{
    static class Program
    {
        /// <summary>
        /// The main window, which Tools fills and reports to.
        /// </summary>
        public static frmMain frmMain;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            frmMain = new frmMain();
            Application.Run(frmMain);
        }
    }
}
