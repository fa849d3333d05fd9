using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace PelneNex.Stubs.SerialLauncher
{
    /// <summary>
    /// Stand-in for a host part missing under Mono: Mono never raises SerialPort.DataReceived.
    /// Runs the real program's Main (PelneNex.EasyLyte.exe in this launcher's folder, so the
    /// program's base directory and config stay its own) and raises DataReceived on the program's
    /// open serial port whenever bytes are waiting, as the .NET Framework's event thread does.
    /// </summary>
    static class Program
    {
        private static readonly MethodInfo OnDataReceived =
            typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic, null,
                new[] { typeof(SerialDataReceivedEventArgs) }, null);

        [STAThread]
        static void Main()
        {
            var program = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelneNex.EasyLyte.exe"));
            new Thread(RaiseDataReceived) { IsBackground = true }.Start();
            program.EntryPoint.Invoke(null, null);
        }

        private static void RaiseDataReceived()
        {
            var args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.Instance | BindingFlags.NonPublic,
                null, new object[] { SerialData.Chars }, null);
            while (true)
            {
                Thread.Sleep(50);
                try
                {
                    foreach (var port in OpenPorts().Where(p => p.BytesToRead > 0))
                        OnDataReceived.Invoke(port, new[] { args });
                }
                catch (Exception)
                {
                    // The forms or the port changed while being looked at: look again next time
                }
            }
        }

        /// <summary>
        /// The open SerialPort fields of the objects the program's main form holds (its port
        /// manager). The form hides itself before its window is created, so Mono leaves it out of
        /// Application.OpenForms; it is found through its menu strip, which ToolStripManager lists.
        /// </summary>
        private static IEnumerable<SerialPort> OpenPorts()
        {
            const BindingFlags fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var form = ToolStripManager.FindToolStrip("")?.FindForm();
            if (form == null)
                return Enumerable.Empty<SerialPort>();
            return form.GetType().GetFields(fields).Select(f => f.GetValue(form))
                .Where(held => held != null && !(held is Control))
                .SelectMany(held => held.GetType().GetFields(fields).Where(f => f.FieldType == typeof(SerialPort)).Select(f => f.GetValue(held)))
                .OfType<SerialPort>()
                .Where(port => port.IsOpen)
                .ToList();
        }
    }
}
