using System;
using System.Windows.Forms;
using PelneNex.Core.Configuration;

namespace PelneNex.EasyLyte
{
    /// <summary>
    /// Точка входа приложения PelneNex EasyLyte
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The message loop runs without a main form: Application.Run(form) would make the form
        /// visible and undo the hiding to the tray that MainForm does when the configuration is
        /// valid. The loop ends with Application.Exit (tray menu "Выход"). When the first-run
        /// settings were cancelled, no config file exists and no loop starts: an Application.Exit
        /// made before any loop would not end it.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (new MainForm())
            {
                if (ConfigurationManager.ConfigFileExists())
                    Application.Run();
            }
        }
    }
}
