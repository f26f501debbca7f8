/*
 * Removes a per-user installation of the application, working from the folder that holds this
 * executable, and returns an exit code for each outcome. Main applies checks in order: the folder
 * must equal the expected local-app-data path, no other instance may run from it, the user must
 * confirm unless /quiet is given, and every file must open exclusively. Only then is the folder
 * renamed aside, the registry entries and shortcuts deleted, and a hidden command shell started to
 * delete the renamed folder after this process exits. If unregistration throws, the rename is
 * undone where possible.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;

static class Program
{
    // Removal deletes the current executable image. Only the exact directory
    // that contains this uninstaller may be removed.
    static bool IsExpectedInstallDirectory(string installDir)
    {
        // A null path is rejected, and a malformed path makes GetFullPath throw, which the catch
        // turns into a mismatch.
        if (installDir == null) return false;
        try
        {
            // Both sides are normalized and stripped of trailing separators, so "...\IFC Merge\"
            // and "...\IFC Merge" compare equal, ignoring case.
            string install = Path.GetFullPath(installDir).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            string expected = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IFC Merge")).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
            return string.Equals(install, expected, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // Uninstallation deletes the installed application folder. The running
    // process image is locked, so uninstall is deliberately blocked while the
    // application itself is open.
    static bool IsIfcMergeRunningFromInstallDirectory(string installDir)
    {
        try
        {
            string appExe = Path.GetFullPath(Path.Combine(installDir, "IFC Merge.exe"));
            foreach (Process process in Process.GetProcessesByName("IFC Merge"))
            {
                using (process)
                {
                    try
                    {
                        // The uninstaller's own process is skipped if it shares the name.
                        if (process.Id == Process.GetCurrentProcess().Id) continue;
                        // A process whose module can't be read throws here, and the inner catch
                        // skips it, so it never counts as running.
                        string path = process.MainModule == null ? string.Empty : process.MainModule.FileName;
                        if (!string.IsNullOrWhiteSpace(path) &&
                            string.Equals(Path.GetFullPath(path), appExe, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { }
                }
            }
        }
        catch { }
        // Any failure, including enumeration itself, is reported as not running.
        return false;
    }

    // The uninstaller itself lives in the install tree; its own loaded image
    // is skipped rather than inspected like a normal application file.
    static bool PreflightInstallTreeForRemoval(string installDir, out string problem)
    {
        problem = null;
        try
        {
            string uninstallerPath = Path.GetFullPath(Application.ExecutablePath);
            foreach (string path in Directory.GetFiles(installDir, "*", SearchOption.AllDirectories))
            {
                // This comparison skips the running uninstaller, which could never pass the
                // exclusive open below.
                if (string.Equals(Path.GetFullPath(path), uninstallerPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                FileAttributes attrs = File.GetAttributes(path);
                // A read-only file ends the preflight before anything on disk or in the registry
                // has changed.
                if ((attrs & FileAttributes.ReadOnly) != 0)
                {
                    problem = "A read-only application file cannot be removed: " + path;
                    return false;
                }
                try
                {
                    // ReadWrite with FileShare.None fails if another process holds the file open
                    // or write access is denied. The stream closes at once, so the check leaves no
                    // handle behind.
                    using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                }
                catch (Exception fileEx)
                {
                    problem = "An application file is still in use or cannot be removed: " + path +
                        "\r\n\r\n" + fileEx.Message;
                    return false;
                }
            }
            // Once every file passes, a uniquely named file is written and deleted to show that
            // the folder itself accepts changes.
            string probe = Path.Combine(installDir, ".ifcmerge-uninstall-probe-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "probe");
            File.Delete(probe);
            return true;
        }
        catch (Exception ex)
        {
            problem = ex.Message;
            return false;
        }
    }

    static bool TryStageInstallDirectoryForRemoval(string installDir, out string stagedDir, out string problem)
    {
        stagedDir = null;
        problem = null;
        try
        {
            string parent = Directory.GetParent(installDir).FullName;
            // The staged name sits beside the install folder in the same parent, so the move is a
            // rename on one volume. The Guid in "N" form keeps repeated attempts from colliding.
            stagedDir = Path.Combine(parent, "IFC Merge.remove." + Guid.NewGuid().ToString("N"));
            // After this move the install path no longer exists. Main moves the folder back if
            // unregistration later fails.
            Directory.Move(installDir, stagedDir);
            return true;
        }
        catch (Exception ex)
        {
            problem = ex.Message;
            // Cleared so the caller never receives a path for a move that did not happen.
            stagedDir = null;
            return false;
        }
    }

    static void ScheduleStagedDirectoryCleanup(string stagedDir)
    {
        // A missing path starts nothing.
        if (string.IsNullOrWhiteSpace(stagedDir)) return;
        // Three loopback pings act as a short delay before rmdir. This gives the uninstaller,
        // whose executable moved into the staged folder, time to exit and release it.
        string args = "/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"%IFCMERGE_STAGED_DIR%\"";
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = "cmd.exe";
        psi.Arguments = args;
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        psi.CreateNoWindow = true;
        // UseShellExecute must be false for EnvironmentVariables to apply to the child.
        psi.UseShellExecute = false;
        // The path reaches cmd through an environment variable expanded in the command, not
        // through text spliced into the arguments.
        psi.EnvironmentVariables["IFCMERGE_STAGED_DIR"] = stagedDir;
        Process.Start(psi);
    }

    static void RemoveRegistrationAndShortcuts()
    {
        // Passing false lets a missing key pass without an exception, so a repeated uninstall does
        // not fail here.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\IFC Merge", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Applications\IFC Merge.exe", false);
        // Drop the per-user ProgID + .ifc claim so "Open With" no
        // longer lists IFC Merge after uninstall. A conservative removal:
        // the .ifc default value is deleted only where it still points at
        // this ProgID, and in OpenWithProgids only where this ProgID lives.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\PrivaTo.IFCMerge.IFC", false);
        using (RegistryKey ifc = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.ifc", true))
        {
            if (ifc != null)
            {
                // A missing default value gives null, which Convert.ToString makes empty, so the
                // comparison fails and nothing is deleted.
                string cur = Convert.ToString(ifc.GetValue(""));
                if (string.Equals(cur, "PrivaTo.IFCMerge.IFC", StringComparison.OrdinalIgnoreCase))
                    ifc.DeleteValue("", false);
                using (RegistryKey owp = ifc.OpenSubKey("OpenWithProgids", true))
                    if (owp != null) owp.DeleteValue("PrivaTo.IFCMerge.IFC", false);
            }
        }
        // File.Delete does not throw when the shortcut is absent. The Start menu folder is removed
        // with all its contents.
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "IFC Merge.lnk"));
        string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "IFC Merge");
        if (Directory.Exists(startMenu)) Directory.Delete(startMenu, true);
    }

    [STAThread]
    static int Main(string[] args)
    {
        // /quiet suppresses every message box, including the confirmation, so a quiet run goes
        // ahead without asking.
        bool quiet = args != null && Array.Exists(args, delegate(string a) { return string.Equals(a, "/quiet", StringComparison.OrdinalIgnoreCase); });
        string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // Exit codes: 2 wrong folder, 3 still running, 4 preflight failed, 5 staging failed, 1
        // unregistration failed, 0 removed or declined.
        if (!IsExpectedInstallDirectory(dir)) {
            if (!quiet) MessageBox.Show("For safety, IFC Merge can only be uninstalled from its installed application folder.",
                "IFC Merge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 2;
        }
        if (IsIfcMergeRunningFromInstallDirectory(dir)) {
            if (!quiet) MessageBox.Show("Close IFC Merge before uninstalling it. No files or settings were changed.",
                "IFC Merge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 3;
        }
        if (!quiet && MessageBox.Show("Remove IFC Merge from this computer?", "IFC Merge",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
        string problem;
        if (!PreflightInstallTreeForRemoval(dir, out problem)) {
            if (!quiet) MessageBox.Show("IFC Merge could not start uninstall because the application folder is not safely removable. No registration or shortcuts were changed.\r\n\r\n" + problem,
                "IFC Merge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 4;
        }
        string stagedDir, stageProblem;
        if (!TryStageInstallDirectoryForRemoval(dir, out stagedDir, out stageProblem)) {
            if (!quiet) MessageBox.Show("IFC Merge could not stage the installed application for safe removal. Nothing was unregistered.\r\n\r\n" + stageProblem,
                "IFC Merge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 5;
        }
        try {
            // The registration is touched only after the folder has been moved aside, so each
            // earlier failure leaves everything unchanged.
            RemoveRegistrationAndShortcuts();
            ScheduleStagedDirectoryCleanup(stagedDir);
            return 0;
        } catch (Exception ex) {
            try {
                // The folder is moved back only if the original path is still free and the staged
                // folder exists. Errors are swallowed so the message below still appears.
                if (!Directory.Exists(dir) && !string.IsNullOrWhiteSpace(stagedDir) && Directory.Exists(stagedDir))
                    Directory.Move(stagedDir, dir);
            } catch { }
            if (!quiet) MessageBox.Show("IFC Merge could not be fully removed. The application folder was restored where possible.\r\n\r\n" + ex.Message,
                "IFC Merge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }
}
