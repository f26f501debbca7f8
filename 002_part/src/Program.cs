/*
 * Runs the setup form as the application's only window, then returns the form's exit code as the
 * process exit code.
 */
using System;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        SetupForm form = new SetupForm();
        Application.Run(form);
        return form.ExitCode;
    }
}
