using System;
using System.Windows.Forms;

namespace FoundationProducts
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application: the wizard's main page.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Application.Run(new frmMain());
            }
            catch (ObjectDisposedException e) when (e.ObjectName == typeof(frmMain).FullName)
            {
                // Mono shows the main form after its Load event even when Load ended the program
                // (missing configuration); the program has ended by then.
            }
        }
    }
}
