using System;
using System.Windows.Forms;
using evtanor.Properties;

namespace evtanor
{
    /// <summary>
    /// Entry type for the WinForms application.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Main is the form class here; the message loop runs until that form closes.
            Application.Run(new Main());
        }
    }
}
