using System;
using System.Windows.Forms;

namespace BelroLor
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
			// Visual styles and text rendering must be set before the first form is created, so
			// both calls precede Application.Run.
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			try
			{
				Application.Run(new ParentForm());
			}
			catch (ObjectDisposedException e) when (e.ObjectName == typeof(ParentForm).FullName)
			{
				// Mono shows the main form after its Load event even when Load closed it (missing
				// batch file, DisplayResults=False); the program has ended by then.
			}
		}
    }
}
