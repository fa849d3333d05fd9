using System;
using System.Windows.Forms;

namespace PelneNex.PointcareV3
{
    /// <summary>
    /// Application entry point, which runs the main form on the UI thread until that form closes.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Visual styles must be enabled before any control is created, or the first controls
            // would keep the classic look.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
