using System;
using System.Windows.Forms;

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
        /// valid. The loop ends with Application.Exit (tray menu "Выход").
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (new MainForm())
            {
                Application.Run();
            }
        }
    }
}
