/*
 * Starts the application. With /selftest it runs the graph engine's self-test and reports the
 * result only through the exit code. Otherwise it installs crash logging and opens the main form
 * with the .ifc files given on the command line. Startup failures are logged under local
 * application data and shown in a message box.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace IFCMerge
{
    internal static class Program
    {
        /// <summary>
        /// Appends an entry with a timestamp and the kind tag to the crash log. Any failure while
        /// logging is swallowed, so reporting a crash cannot raise a second exception.
        /// </summary>
        private static void LogUnhandled(Exception ex, string kind)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IFC Merge");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "CRASH.log"), DateTime.Now.ToString("O", CultureInfo.InvariantCulture) + " [" + kind + "]" + Environment.NewLine + (ex == null ? "Unknown error" : ex.ToString()) + Environment.NewLine + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
        [STAThread]
        static void Main()
        {
            // The self-test never creates the form: exit code 0 means it passed, and 17 means it
            // threw, with the exception text written to a file in the temp folder.
            if (Environment.GetCommandLineArgs().Skip(1).Any(a => string.Equals(a, "/selftest", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    IfcGraphEngine.RunSelfTest();
                    Environment.ExitCode = 0;
                }
                catch (Exception ex)
                {
                    try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "IFC_Merge_SELFTEST_ERROR.log"), ex.ToString(), Encoding.UTF8); } catch { }
                    Environment.ExitCode = 17;
                }
                return;
            }

            try
            {
                // CatchException sends UI-thread exceptions to the ThreadException handler below
                // instead of ending the process. It must be set before any form is created.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (sender, e) =>
                {
                    LogUnhandled(e.Exception, "UI");
                    MessageBox.Show("IFC Merge encountered an unexpected error. A local diagnostic log was saved.", "IFC Merge", MessageBoxButtons.OK, MessageBoxIcon.Error);
                };
                // Exceptions on other threads are only logged, with no message box.
                AppDomain.CurrentDomain.UnhandledException += (sender, e) => LogUnhandled(e.ExceptionObject as Exception, "Background");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var rawArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
                bool wantsVirtualQa = rawArgs.Any(a => string.Equals(a, "/virtualqa", StringComparison.OrdinalIgnoreCase));
                string qaOutForLaunch = rawArgs.FirstOrDefault(a => a.StartsWith("/qaout=", StringComparison.OrdinalIgnoreCase));
                // For example, /qaout="reports" yields reports once the prefix is cut and the
                // quotes are trimmed.
                if (!string.IsNullOrWhiteSpace(qaOutForLaunch)) qaOutForLaunch = qaOutForLaunch.Substring("/qaout=".Length).Trim('"');
                // Keeps only arguments that end in .ifc and name an existing file, and makes each
                // path absolute.
                var launchIfcs = rawArgs
                    .Where(a => !string.IsNullOrWhiteSpace(a) && a.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase) && File.Exists(a))
                    .Select(Path.GetFullPath);
                // Paths that differ only in case are merged, unless /virtualqa is given, in which
                // case repeats reach the form unchanged.
                Application.Run(new MainForm(wantsVirtualQa ? launchIfcs.ToArray() : launchIfcs.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), wantsVirtualQa, qaOutForLaunch));
            }
            catch (Exception ex)
            {
                // If the log cannot be written, the fallback still shows the error without the log
                // path.
                try
                {
                    string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IFC Merge", "STARTUP_ERROR.log");
                    Directory.CreateDirectory(Path.GetDirectoryName(log));
                    File.WriteAllText(log, DateTime.Now + Environment.NewLine + ex, Encoding.UTF8);
                    MessageBox.Show("IFC Merge could not start.\r\n\r\n" + ex.Message + "\r\n\r\nA diagnostic log was saved here:\r\n" + log, "IFC Merge - Startup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch { MessageBox.Show("IFC Merge could not start.\r\n\r\n" + ex.Message, "IFC Merge - Startup Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
    }
}
