/*
 * Reads command-line switches, sets up WinForms and runs the installer form either as a window or
 * headlessly. With silent or dry-run set, no message loop runs; the form's async headless routine
 * runs on the thread pool and its result becomes the exit code. Otherwise the form's ExitCode is
 * returned after the window closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolviNo
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // A failed DPI-awareness call is ignored so startup still continues.
                Native.SetProcessDPIAware();
            }
            catch
            {
            }

            bool silent = false;
            bool dryRun = false;
            // Matching ignores case, both flags can be set together, and unknown arguments are
            // skipped.
            foreach (string arg in args)
            {
                if (string.Equals(arg, "/S", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(arg, "--silent", StringComparison.OrdinalIgnoreCase))
                {
                    silent = true;
                }
                if (string.Equals(arg, "--dry-run", StringComparison.OrdinalIgnoreCase))
                {
                    dryRun = true;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            InstallerForm form = new InstallerForm(silent, dryRun);

            if (silent || dryRun)
            {
                // With no context and the work on the pool, awaits inside the headless routine
                // don't wait to resume on this thread while GetResult blocks it.
                SynchronizationContext.SetSynchronizationContext(null);
                return Task.Run(() => form.RunHeadlessAsync()).GetAwaiter().GetResult();
            }

            Application.Run(form);
            return form.ExitCode;
        }
    }

    internal static class Native
    {
        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();
    }
}
