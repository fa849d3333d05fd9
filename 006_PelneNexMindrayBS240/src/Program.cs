using System;
using System.Windows.Forms;

namespace PelneNex.MindrayBS240
{
    /// <summary>
    /// Точка входа приложения PelneNex Mindray BS240
    /// </summary>
    static class Program
    {
    /// <summary>
    /// Главная точка входа для приложения
    /// </summary>
    [STAThread]
    static void Main()
    {
        // Visual styles must be enabled before any control is created, or controls keep the
        // classic look.
        Application.EnableVisualStyles();
        // This must run before the first window is created; WinForms throws
        // InvalidOperationException if it is called later.
        Application.SetCompatibleTextRenderingDefault(false);
        // No loop starts when the form disposed itself in its constructor (first-run settings
        // cancelled, configuration not loaded): an Application.Exit made before a loop would not
        // end it.
        using (var form = new MainForm())
        {
            if (!form.IsDisposed)
                Application.Run(form);
        }
    }
    }
}
