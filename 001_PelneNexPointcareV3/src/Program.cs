using System;
using System.Windows.Forms;

namespace PelneNex.PointcareV3
{
    /// <summary>
    /// Application entry point, which runs the main form on the UI thread until that form closes.
    /// No loop starts when the form disposed itself in its constructor (first-run settings
    /// cancelled, configuration not loaded): an Application.Exit made before a loop would not end it.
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
            using (var form = new MainForm())
            {
                if (!form.IsDisposed)
                    Application.Run(form);
            }
        }
    }
}
