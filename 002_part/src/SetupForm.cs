/*
 * Runs a per-user setup wizard in one window. A terms page enables Install, an install page shows
 * progress while a background task unpacks an embedded zip resource and copies its app folder into
 * the local application data folder, and then a completion page or a failure page takes its place.
 * Each page is built by clearing the shared content panel and adding fresh controls, so fields
 * such as accept, progress and launchCheck point at the current page's controls. InstallCore runs
 * off the UI thread and touches the UI only through SetProgress. On an upgrade it moves the old
 * install aside and snapshots the shortcuts and the uninstall registry key, and on failure it
 * undoes those steps.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: AssemblyVersion("3.65.0.0")]

internal sealed class SetupForm : Form
{
    private const string ProductNameText = "IFC Merge";
    private const string VersionText = "3.65";

    /// <summary>
    /// Instance colours shared by the header, page headings and accent buttons across every page.
    /// </summary>
    private readonly Color Navy = Color.FromArgb(22, 55, 86);
    private readonly Color Accent = Color.FromArgb(20, 122, 184);
    private readonly Color Success = Color.FromArgb(31, 154, 92);

    private Panel content;
    private Label title;
    private Label subtitle;
    private RichTextBox termsBox;
    private CheckBox accept;
    private Button installButton;
    private Button cancelButton;
    private ProgressBar progress;
    private Label stepLabel;
    private Label percentLabel;
    private Button finishButton;
    private CheckBox launchCheck;
    private CheckBox defaultIfcCheck;
    /// <summary>
    /// Starts at 1 in the constructor and is set to 0 only by the Finish button, so any other way
    /// of closing the window leaves 1 for the caller to read.
    /// </summary>
    public int ExitCode { get; private set; }
    private PictureBox logo;
    /// <summary>
    /// True only while BeginInstallAsync awaits the background install; the FormClosing handler
    /// reads it to refuse user closes.
    /// </summary>
    private bool installInProgress;

    public SetupForm()
    {
        this.ExitCode = 1;
        this.Text = "IFC Merge Setup";
        this.Width = 720;
        this.Height = 590;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = true;
        this.BackColor = Color.White;
        this.Font = new Font("Segoe UI", 9F);
        this.Icon = LoadEmbeddedIconOrDefault();
        this.FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            // Only closes reported as UserClosing are cancelled, so other close reasons such as a
            // Windows shutdown still go ahead in the middle of an install.
            if (installInProgress && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                MessageBox.Show(
                    "IFC Merge Setup is still installing files. Please wait for the installation to finish.",
                    "IFC Merge Setup",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            }
        };

        // BuildUi must run first because every page method writes to subtitle and adds to content,
        // which BuildUi creates.
        BuildUi();
        ShowTermsPage();
    }

    /// <summary>
    /// Falls back to the stock application icon when the executable's associated icon cannot be
    /// read.
    /// </summary>
    private Icon LoadEmbeddedIconOrDefault()
    {
        try
        {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
            return SystemIcons.Application;
        }
    }

    private void BuildUi()
    {
        Panel header = new Panel();
        header.Dock = DockStyle.Top;
        header.Height = 82;
        header.BackColor = Navy;

        logo = new PictureBox();
        logo.Left = 22;
        logo.Top = 17;
        logo.Width = 48;
        logo.Height = 48;
        logo.SizeMode = PictureBoxSizeMode.Zoom;
        // If icon extraction fails, the logo box is simply left empty and the header still builds.
        try
        {
             Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
             if (icon != null) logo.Image = icon.ToBitmap();
        }
        catch {}

        title = new Label();
        title.Left = 84;
        title.Top = 15;
        title.AutoSize = true;
        title.Text = ProductNameText;
        title.ForeColor = Color.White;
        title.Font = new Font("Segoe UI Semibold", 19F, FontStyle.Bold);

        subtitle = new Label();
        subtitle.Left = 87;
        subtitle.Top = 50;
        subtitle.AutoSize = true;
        subtitle.Text = "Setup";
        subtitle.ForeColor = Color.FromArgb(215, 229, 241);
        subtitle.Font = new Font("Segoe UI", 9.5F);

        header.Controls.Add(logo);
        header.Controls.Add(title);
        header.Controls.Add(subtitle);

        content = new Panel();
        content.Dock = DockStyle.Fill;
        content.Padding = new Padding(24);
        content.BackColor = Color.White;

        // Docking is applied to controls from last to first, so adding content before header lets
        // the header claim the top 82 pixels and content fill the rest.
        this.Controls.Add(content);
        this.Controls.Add(header);
    }

    private void ClearContent()
    {
        // Each page calls this first, so controls from the previous page never remain on screen
        // beside the new ones.
        content.Controls.Clear();
    }

    private void ShowTermsPage()
    {
        ClearContent();

        subtitle.Text = "Setup · Terms of Use";

        Label heading = new Label();
        heading.Left = 24;
        heading.Top = 20;
        heading.AutoSize = true;
        heading.Text = "Terms of Use";
        heading.ForeColor = Navy;
        heading.Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold);

        Label info = new Label();
        info.Left = 24;
        info.Top = 52;
        info.Width = 640;
        info.Height = 38;
        info.Text = "Please review the terms below. You must accept them before IFC Merge can be installed.";
        info.ForeColor = Color.FromArgb(70, 78, 86);

        termsBox = new RichTextBox();
        termsBox.Left = 24;
        termsBox.Top = 92;
        termsBox.Width = 640;
        termsBox.Height = 290;
        termsBox.ReadOnly = true;
        termsBox.BorderStyle = BorderStyle.FixedSingle;
        termsBox.BackColor = Color.FromArgb(249, 250, 252);
        termsBox.ForeColor = Color.FromArgb(45, 50, 56);
        termsBox.Font = new Font("Segoe UI", 9F);
        termsBox.Text = GetTermsText();

        accept = new CheckBox();
        accept.Left = 24;
        accept.Top = 396;
        accept.Width = 640;
        accept.Height = 28;
        accept.Text = "I have read and accept the Terms of Use.";
        accept.ForeColor = Color.FromArgb(45, 50, 56);
        // Keeps Install enabled exactly while the box is ticked; Install starts disabled, so
        // nothing can start without acceptance.
        accept.CheckedChanged += delegate
        {
            installButton.Enabled = accept.Checked;
        };

        cancelButton = new Button();
        cancelButton.Left = 466;
        cancelButton.Top = 442;
        cancelButton.Width = 94;
        cancelButton.Height = 34;
        cancelButton.Text = "Cancel";
        cancelButton.FlatStyle = FlatStyle.System;
        cancelButton.Click += delegate
        {
            this.Close();
        };

        installButton = new Button();
        installButton.Left = 570;
        installButton.Top = 442;
        installButton.Width = 94;
        installButton.Height = 34;
        installButton.Text = "Install";
        installButton.Enabled = false;
        installButton.BackColor = Accent;
        installButton.ForeColor = Color.White;
        installButton.FlatStyle = FlatStyle.Flat;
        installButton.FlatAppearance.BorderColor = Accent;
        // Failures from the install task are caught inside BeginInstallAsync and shown on the
        // failure page, so this async handler does not need its own try.
        installButton.Click += async delegate
        {
            await BeginInstallAsync();
        };

        content.Controls.Add(heading);
        content.Controls.Add(info);
        content.Controls.Add(termsBox);
        content.Controls.Add(accept);
        content.Controls.Add(cancelButton);
        content.Controls.Add(installButton);
    }

    private async System.Threading.Tasks.Task BeginInstallAsync()
    {
        // Rechecks acceptance even though the button is disabled until the box is ticked.
        if (!accept.Checked) return;

        ClearContent();

        subtitle.Text = "Setup · Installing";

        Label heading = new Label();
        heading.Left = 24;
        heading.Top = 38;
        heading.AutoSize = true;
        heading.Text = "Installing IFC Merge";
        heading.ForeColor = Navy;
        heading.Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold);

        Label info = new Label();
        info.Left = 24;
        info.Top = 72;
        info.Width = 640;
        info.Height = 40;
        info.Text = "Please wait while Setup installs the application files and creates shortcuts.";
        info.ForeColor = Color.FromArgb(70, 78, 86);

        progress = new ProgressBar();
        progress.Left = 24;
        progress.Top = 142;
        progress.Width = 640;
        progress.Height = 22;
        progress.Minimum = 0;
        progress.Maximum = 100;
        progress.Value = 0;
        progress.Style = ProgressBarStyle.Continuous;

        stepLabel = new Label();
        stepLabel.Left = 24;
        stepLabel.Top = 178;
        stepLabel.Width = 560;
        stepLabel.Height = 25;
        stepLabel.Text = "Preparing installation...";
        stepLabel.ForeColor = Color.FromArgb(60, 68, 75);

        percentLabel = new Label();
        percentLabel.Left = 594;
        percentLabel.Top = 178;
        percentLabel.Width = 70;
        percentLabel.Height = 25;
        percentLabel.TextAlign = ContentAlignment.TopRight;
        percentLabel.Text = "0%";
        percentLabel.ForeColor = Color.FromArgb(60, 68, 75);

        Label note = new Label();
        note.Left = 24;
        note.Top = 238;
        note.Width = 640;
        note.Height = 76;
        // Must match the folder that InstallCore installs into and the path the Finish button
        // launches, or the page would show a different location.
        note.Text = "Installation location:\r\n" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductNameText) + "\r\n\r\nIFC files remain local to this computer during normal application use.";
        note.ForeColor = Color.FromArgb(90, 98, 105);

        content.Controls.Add(heading);
        content.Controls.Add(info);
        content.Controls.Add(progress);
        content.Controls.Add(stepLabel);
        content.Controls.Add(percentLabel);
        content.Controls.Add(note);

        // Set before the await so a user close is refused for the whole background run; the
        // finally block clears it after both success and failure.
        installInProgress = true;
        try
        {
            // File and registry work runs on a pool thread, and the await resumes on the UI
            // thread, so ShowCompletePage and ShowFailure can touch controls directly.
            await System.Threading.Tasks.Task.Run(delegate
            {
                InstallCore();
            });
            // Reached only when InstallCore returns normally; every exception it raises, including
            // a combined rollback error, goes to ShowFailure instead.
            ShowCompletePage();
        }
        catch (Exception ex)
        {
            ShowFailure(ex);
        }
        finally
        {
            installInProgress = false;
        }
    }

    private void SetProgress(int value, string message)
    {
        // Called from the worker thread. Invoke runs the same method on the UI thread and blocks
        // the worker until the labels are updated.
        if (this.InvokeRequired)
        {
            this.Invoke(new Action<int, string>(SetProgress), new object[] { value, message });
            return;
        }

        // ProgressBar.Value throws outside Minimum..Maximum, so the value is clamped first; for
        // example 120 becomes 100 and -5 becomes 0.
        if (value < 0) value = 0;
        if (value > 100) value = 100;

        progress.Value = value;
        percentLabel.Text = value.ToString() + "%";
        stepLabel.Text = message;
    }

    private void InstallCore()
    {
        // A fixed name in the temp folder, so WriteAllText replaces any log from an earlier run;
        // ShowFailure displays the same path.
        string logPath = Path.Combine(Path.GetTempPath(), "IFC_Merge_Setup_v3.65.log");
        // The GUID in "N" format gives a unique folder for each run, and the outer finally deletes
        // it with everything inside, including the shortcut rollback copies.
        string tempExtract = Path.Combine(Path.GetTempPath(), "IFC_Merge_Setup_" + Guid.NewGuid().ToString("N"));

        try
        {
            SetProgress(5, "Preparing installation...");
            Directory.CreateDirectory(tempExtract);
            File.WriteAllText(logPath, "IFC Merge v3.65 setup started\r\n" + DateTime.Now.ToString() + "\r\n", System.Text.Encoding.UTF8);

            string zipPath = Path.Combine(tempExtract, "payload.zip");

            SetProgress(16, "Reading application package...");
            // The resource name has to match the embedded manifest name exactly; a null stream
            // means the payload was not built into this executable.
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("IFC_MERGE_PAYLOAD"))
            {
                if (resource == null) throw new Exception("Embedded installer payload was not found.");
                using (FileStream fs = File.Create(zipPath))
                {
                    resource.CopyTo(fs);
                }
            }

            SetProgress(30, "Extracting application files...");
            // The archive extracts beside payload.zip, and it must contain a top-level app folder
            // holding IFC Merge.exe, which the next checks enforce before anything on disk is
            // changed.
            ZipFile.ExtractToDirectory(zipPath, tempExtract);

            string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductNameText);
            // The backup is a sibling folder with a .previous suffix, so moving the old install
            // aside stays on the same volume.
            string backupDir = installDir + ".previous";
            string sourceDir = Path.Combine(tempExtract, "app");

            if (!Directory.Exists(sourceDir)) throw new Exception("The installer payload is incomplete.");
            if (!File.Exists(Path.Combine(sourceDir, "IFC Merge.exe"))) throw new Exception("The installer payload does not contain IFC Merge.exe.");


            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ProductNameText);
            string desktopShortcut = Path.Combine(desktop, "IFC Merge.lnk");
            string startShortcut = Path.Combine(startMenu, "IFC Merge.lnk");

            // Shortcut copies live in the temp folder. They are needed only if the install has to
            // be rolled back, and they are removed with that folder.
            string desktopShortcutRollback = Path.Combine(tempExtract, "rollback_desktop.lnk");
            string startShortcutRollback = Path.Combine(tempExtract, "rollback_start.lnk");

            bool hadDesktopShortcut = File.Exists(desktopShortcut);
            bool hadStartShortcut = File.Exists(startShortcut);

            bool hadInstallDir = Directory.Exists(installDir);
            bool hadBackupDir = Directory.Exists(backupDir);
            // A leftover .previous folder from an interrupted earlier run counts as a previous
            // install. If only the backup exists, it is kept for rollback on failure and deleted
            // after success.
            bool stagedPreviousInstall = hadInstallDir || hadBackupDir;

            // Returns null when no uninstall key exists yet; RestoreRegistryValues then does
            // nothing, so a rollback leaves the key absent as before.
            Dictionary<string, RegistryValueSnapshot> previousUninstallRegistry =
                CaptureRegistryValues(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\IFC Merge");

            // Preserve user shortcuts before the application folder is replaced.
            if (hadDesktopShortcut) File.Copy(desktopShortcut, desktopShortcutRollback, true);
            if (hadStartShortcut) File.Copy(startShortcut, startShortcutRollback, true);

            // Safe upgrade: keep the previous installation available at a stable
            // location until the new copy and shortcuts have completed successfully.
            SetProgress(42, "Staging safe upgrade...");
            try
            {
                // Directory.Move fails when the destination exists, so a stale backup is deleted
                // first, but only when there is a current install to replace it.
                if (hadInstallDir && hadBackupDir)
                    Directory.Delete(backupDir, true);

                if (hadInstallDir)
                    Directory.Move(installDir, backupDir);
            }
            catch (Exception ex)
            {
                // Typically reached when files in the old folder are locked. This throw sits
                // outside the rollback block, so no new files or shortcuts have been written at
                // this point.
                throw new Exception(
                    "The existing IFC Merge installation could not be staged safely. " +
                    "Close IFC Merge and try again.\r\n\r\n" + ex.Message
                );
            }

            try
            {
                SetProgress(56, "Copying IFC Merge files...");
                // Copies into the now-empty install folder; CopyDirectory creates it and all
                // subfolders.
                CopyDirectory(sourceDir, installDir);

                string installedExe = Path.Combine(installDir, "IFC Merge.exe");
                // The 4096-byte minimum rejects an empty or truncated executable as well as a
                // missing one, and either case triggers the full rollback below.
                if (!File.Exists(installedExe) || new FileInfo(installedExe).Length < 4096)
                    throw new Exception("The new IFC Merge application failed installation validation.");

                SetProgress(74, "Creating shortcuts...");
                Directory.CreateDirectory(startMenu);

                // Both shortcuts point their icon at a file inside the install folder; the
                // shortcut is created even if that icon file was not in the payload.
                CreateShortcut(desktopShortcut, installedExe, installDir, Path.Combine(installDir, "ifc_merge_icon.ico"));
                CreateShortcut(startShortcut, installedExe, installDir, Path.Combine(installDir, "ifc_merge_icon.ico"));

                SetProgress(88, "Finalising setup...");
                // The receipt is written before the uninstall entry, and RegisterUninstallEntry
                // throws when the uninstaller is missing, so a payload without it rolls everything
                // back.
                WriteInstallReceipt(installDir);
                RegisterUninstallEntry(installDir);
            }
            catch (Exception primaryException)
            {
                // Each rollback step has its own try, so one failure does not skip the later
                // steps; every failure message is collected here instead.
                var rollbackErrors = new List<string>();

                // Remove failed new-install artefacts
                try { if (File.Exists(desktopShortcut)) File.Delete(desktopShortcut); }
                catch (Exception ex) { rollbackErrors.Add("desktop shortcut cleanup: " + ex.Message); }

                try { if (File.Exists(startShortcut)) File.Delete(startShortcut); }
                catch (Exception ex) { rollbackErrors.Add("Start shortcut cleanup: " + ex.Message); }

                // Restore user shortcuts
                try
                {
                    if (hadDesktopShortcut && File.Exists(desktopShortcutRollback))
                        File.Copy(desktopShortcutRollback, desktopShortcut, true);
                }
                catch (Exception ex) { rollbackErrors.Add("desktop shortcut restore: " + ex.Message); }

                try
                {
                    if (hadStartShortcut && File.Exists(startShortcutRollback))
                    {
                        Directory.CreateDirectory(startMenu);
                        File.Copy(startShortcutRollback, startShortcut, true);
                    }
                }
                catch (Exception ex) { rollbackErrors.Add("Start shortcut restore: " + ex.Message); }

                // Restore uninstall registration
                try
                {
                    // With throwOnMissingSubKey set to false, a missing key is not an error.
                    // Deleting first removes values the new install added before the captured ones
                    // are written back.
                    Registry.CurrentUser.DeleteSubKeyTree(
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\IFC Merge",
                        false
                    );
                    RestoreRegistryValues(
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\IFC Merge",
                        previousUninstallRegistry
                    );
                }
                catch (Exception ex) { rollbackErrors.Add("Apps & Features restore: " + ex.Message); }

                // Remove failed new application files
                try
                {
                    // The new files must be removed before the backup can be moved back, because
                    // Directory.Move needs the install folder to be absent.
                    if (Directory.Exists(installDir))
                        Directory.Delete(installDir, true);
                }
                catch (Exception ex) { rollbackErrors.Add("new installation cleanup: " + ex.Message); }

                // Restore previous installation
                try
                {
                    // Restores only when a previous install or backup existed, and refuses to move
                    // the backup over a folder that could not be deleted.
                    if (stagedPreviousInstall)
                    {
                        if (!Directory.Exists(backupDir))
                            rollbackErrors.Add("previous installation backup is missing");
                        else if (!Directory.Exists(installDir))
                            Directory.Move(backupDir, installDir);
                        else
                            rollbackErrors.Add("previous installation could not be restored because the install folder still exists");
                    }
                }
                catch (Exception ex) { rollbackErrors.Add("previous installation restore: " + ex.Message); }

                // With rollback errors, the original exception becomes the inner exception of one
                // combined message; with none, the bare throw rethrows the original with its
                // stack.
                if (rollbackErrors.Count > 0)
                {
                    throw new Exception(
                        "IFC Merge setup failed and Windows could not fully restore the previous installation.\r\n\r\n" +
                        string.Join("\r\n", rollbackErrors.ToArray()) +
                        "\r\n\r\nOriginal setup error: " + primaryException.Message,
                        primaryException
                    );
                }

                throw;
            }

            try
            {
                // Backup removal after success is best effort. A .previous folder left behind is
                // deleted by the next run, because both folders will exist then.
                if (Directory.Exists(backupDir))
                    Directory.Delete(backupDir, true);
            }
            catch {}

            SetProgress(100, "Installation complete.");
            // A short pause so the bar visibly reaches 100% before BeginInstallAsync switches to
            // the completion page.
            Thread.Sleep(350);
        }
        finally
        {
            // Runs after success, failure or a rethrown rollback error, and ignores delete errors
            // so they never mask the real outcome.
            try { if (Directory.Exists(tempExtract)) Directory.Delete(tempExtract, true); } catch {}
        }
    }

    private void ShowCompletePage()
    {
        ClearContent();

        subtitle.Text = "Setup · Complete";

        Label check = new Label();
        check.Left = 24;
        check.Top = 34;
        check.Width = 58;
        check.Height = 58;
        check.Text = "✓";
        check.TextAlign = ContentAlignment.MiddleCenter;
        check.BackColor = Success;
        check.ForeColor = Color.White;
        check.Font = new Font("Segoe UI", 28F, FontStyle.Bold);

        Label heading = new Label();
        heading.Left = 100;
        heading.Top = 36;
        heading.AutoSize = true;
        heading.Text = "IFC Merge is installed";
        heading.ForeColor = Navy;
        heading.Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold);

        Label info = new Label();
        info.Left = 100;
        info.Top = 70;
        info.Width = 540;
        info.Height = 50;
        info.Text = "Setup completed successfully. A desktop shortcut and Start Menu shortcut have been created.";
        info.ForeColor = Color.FromArgb(65, 73, 80);

        launchCheck = new CheckBox();
        launchCheck.Left = 100;
        launchCheck.Top = 144;
        launchCheck.Width = 360;
        launchCheck.Height = 28;
        launchCheck.Checked = true;
        launchCheck.Text = "Launch IFC Merge now";

        defaultIfcCheck = new CheckBox();
        defaultIfcCheck.Left = 100;
        defaultIfcCheck.Top = 178;
        defaultIfcCheck.Width = 480;
        defaultIfcCheck.Height = 30;
        defaultIfcCheck.Checked = true;
        defaultIfcCheck.Text = "Add IFC Merge to Windows Open with for .ifc files";

        finishButton = new Button();
        finishButton.Left = 548;
        finishButton.Top = 390;
        finishButton.Width = 116;
        finishButton.Height = 36;
        finishButton.Text = "Finish";
        finishButton.BackColor = Accent;
        finishButton.ForeColor = Color.White;
        finishButton.FlatStyle = FlatStyle.Flat;
        finishButton.FlatAppearance.BorderColor = Accent;
        finishButton.Click += delegate {
            // Set before the optional steps, so a failed file association or launch still counts
            // as a completed setup.
            ExitCode = 0;
            // Rebuilt with the same folder rule that InstallCore used for installDir.
            string exePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductNameText, "IFC Merge.exe");
            if (defaultIfcCheck != null && defaultIfcCheck.Checked)
            {
                try
                {
                    // The association is registered only after the user clicks Finish and only
                    // when the box is ticked; a failure shows a warning and still continues to
                    // launch and close.
                    RegisterIfcFileAssociation(exePath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "IFC Merge was installed, but Windows could not register the .ifc file association.\r\n\r\n" + ex.Message + "\r\n\r\nYou can still choose IFC Merge from Windows 'Open with'.",
                        ProductNameText,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                }
            }
            if (launchCheck.Checked)
            {
                try
                {
                    // Launch errors are ignored so the window always closes after Finish.
                    if (File.Exists(exePath))
                        Process.Start(exePath);
                }
                catch {}
            }
            this.Close();
        };

        content.Controls.Add(check);
        content.Controls.Add(heading);
        content.Controls.Add(info);
        content.Controls.Add(launchCheck);
        content.Controls.Add(defaultIfcCheck);
        content.Controls.Add(finishButton);
    }

    private void ShowFailure(Exception ex)
    {
        ClearContent();

        subtitle.Text = "Setup · Installation failed";

        Label heading = new Label();
        heading.Left = 24;
        heading.Top = 36;
        heading.AutoSize = true;
        heading.Text = "Installation could not be completed";
        heading.ForeColor = Color.FromArgb(170, 45, 45);
        heading.Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold);

        TextBox box = new TextBox();
        box.Left = 24;
        box.Top = 80;
        box.Width = 640;
        box.Height = 180;
        box.Multiline = true;
        box.ReadOnly = true;
        box.ScrollBars = ScrollBars.Vertical;
        // Shows the exception text, which may hold the combined rollback report, followed by the
        // log path from InstallCore.
        box.Text = ex.Message + "\r\n\r\nSetup log:\r\n" + Path.Combine(Path.GetTempPath(), "IFC_Merge_Setup_v3.65.log");

        Button close = new Button();
        close.Left = 570;
        close.Top = 300;
        close.Width = 94;
        close.Height = 34;
        close.Text = "Close";
        close.Click += delegate { this.Close(); };

        content.Controls.Add(heading);
        content.Controls.Add(box);
        content.Controls.Add(close);
    }

    private static string GetTermsText()
    {
        // Uses plain \n breaks, which the read-only RichTextBox shows as separate paragraphs.
        return "IFC MERGE TERMS OF USE\n\n"
            + "IFC Merge is provided as a free software tool.\n\n"
            + "By installing or using IFC Merge, you agree to the following:\n\n"
            + "1. IFC Merge may be used to view, review, align, measure and merge supported IFC files.\n\n"
            + "2. You are responsible for checking source files, model placement, measurements, alignments and exported results before relying on them.\n\n"
            + "3. IFC Merge does not provide engineering, architectural, surveying, construction or other professional certification.\n\n"
            + "4. Keep backup copies of important project files before editing, converting or exporting.\n\n"
            + "5. Third-party software components included with IFC Merge remain subject to their own licence terms.\n\n"
            + "6. Do not attempt to bypass, disable or interfere with the application's security or technical protections.\n\n"
            + "7. The software is provided without a guarantee that it will be error-free, uninterrupted or suitable for every purpose.\n\n"
            + "8. To the maximum extent permitted by applicable law, PrivaTo is not responsible for indirect or consequential loss arising from use of the software.\n\n"
            + "9. IFC Merge may be updated from time to time to improve features, compatibility, security or reliability.\n\n"
            + "By selecting the acceptance checkbox and continuing with installation, you confirm that you have read and accept these Terms of Use.\n\n"
            + "Website: privato.com\n"
            + "Support: hello@privato.com";
    }

    private static void RegisterIfcFileAssociation(string exePath)
    {
        // Called after install with the expected executable path; a missing file stops everything
        // before any registry key is written.
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            throw new Exception("Installed IFC Merge executable was not found.");

        string iconPath = Path.Combine(Path.GetDirectoryName(exePath), "ifc_merge_icon.ico");

        // Writes three per-user keys under Software\Classes: an Applications entry for the
        // executable, a ProgID, and the .ifc extension key that points to that ProgID.
        using (RegistryKey app = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\IFC Merge.exe"))
        {
            if (app == null) throw new Exception("Could not create application registration.");
            app.SetValue("FriendlyAppName", ProductNameText);
            using (RegistryKey cmd = app.CreateSubKey(@"shell\open\command"))
                cmd.SetValue("", "\"" + exePath + "\" \"%1\"");
            using (RegistryKey supported = app.CreateSubKey("SupportedTypes"))
                supported.SetValue(".ifc", "");
        }

        using (RegistryKey progId = Registry.CurrentUser.CreateSubKey(@"Software\Classes\PrivaTo.IFCMerge.IFC"))
        {
            if (progId == null) throw new Exception("Could not create IFC file registration.");
            progId.SetValue("", "IFC Model");
            using (RegistryKey icon = progId.CreateSubKey("DefaultIcon"))
                icon.SetValue("", File.Exists(iconPath) ? iconPath : (exePath + ",0"));
            using (RegistryKey cmd = progId.CreateSubKey(@"shell\open\command"))
                cmd.SetValue("", "\"" + exePath + "\" \"%1\"");
        }

        using (RegistryKey ext = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.ifc"))
        {
            if (ext == null) throw new Exception("Could not create .ifc association.");
            string current = Convert.ToString(ext.GetValue(""));
            // Takes over the default only when .ifc has no default ProgID or already uses this
            // one, so another program's existing default is left in place.
            if (string.IsNullOrWhiteSpace(current) || string.Equals(current, "PrivaTo.IFCMerge.IFC", StringComparison.OrdinalIgnoreCase))
                ext.SetValue("", "PrivaTo.IFCMerge.IFC");
            using (RegistryKey open = ext.CreateSubKey("OpenWithProgids"))
                open.SetValue("PrivaTo.IFCMerge.IFC", new byte[0], RegistryValueKind.None);
        }

        try
        {
            // Starts ie4uinit.exe -show without waiting for it; any error starting it is ignored
            // because the registry values are already in place.
            var refresh = new ProcessStartInfo();
            refresh.FileName = "ie4uinit.exe";
            refresh.Arguments = "-show";
            refresh.UseShellExecute = false;
            refresh.CreateNoWindow = true;
            Process.Start(refresh);
        }
        catch {}
    }

    private static void RegisterUninstallEntry(string installDir)
    {
        // The uninstaller is expected in the payload's app folder; without it the caller's
        // rollback runs.
        string uninstaller = Path.Combine(installDir, "Uninstall IFC Merge.exe");
        if (!File.Exists(uninstaller)) throw new Exception("The uninstaller was not installed correctly.");
        using (RegistryKey uninstall = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\IFC Merge"))
        {
            if (uninstall == null) throw new Exception("Could not register IFC Merge in Apps & Features.");
            uninstall.SetValue("DisplayName", ProductNameText);
            uninstall.SetValue("DisplayVersion", VersionText);
            uninstall.SetValue("Publisher", "PrivaTo");
            uninstall.SetValue("InstallLocation", installDir);
            uninstall.SetValue("DisplayIcon", Path.Combine(installDir, "ifc_merge_icon.ico"));
            // The path is quoted for spaces; the quiet variant appends /quiet for unattended
            // removal.
            uninstall.SetValue("UninstallString", "\"" + uninstaller + "\"");
            uninstall.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /quiet");
            // DWORD 1 for NoModify and NoRepair leaves only the uninstall action on the Apps &
            // Features entry.
            uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
            uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    private static void WriteInstallReceipt(string installDir)
    {
        // The "O" format writes an ISO 8601 round-trip timestamp, so the install time can be
        // parsed back exactly.
        string content = "Product=" + ProductNameText + "\r\nVersion=" + VersionText + "\r\nInstalled=" + DateTime.Now.ToString("O") + "\r\nTermsAccepted=True\r\n";
        File.WriteAllText(Path.Combine(installDir, "install_receipt.txt"), content, System.Text.Encoding.UTF8);
    }


    /// <summary>
    /// Holds one registry value together with its kind, so it can be written back with the same
    /// type it had.
    /// </summary>
    private sealed class RegistryValueSnapshot
    {
        public object Value;
        public RegistryValueKind Kind;
    }

    private static Dictionary<string, RegistryValueSnapshot> CaptureRegistryValues(string subKey)
    {
        Dictionary<string, RegistryValueSnapshot> result = null;

        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey, false))
        {
            // Returns null for a missing key, which is distinct from an empty dictionary for a key
            // that exists with no values; the restore step relies on that difference.
            if (key == null) return null;

            // Case-insensitive because registry value names are case-insensitive.
            result = new Dictionary<string, RegistryValueSnapshot>(StringComparer.OrdinalIgnoreCase);

            foreach (string name in key.GetValueNames())
            {
                result[name] = new RegistryValueSnapshot
                {
                    Value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames),
                    Kind = key.GetValueKind(name)
                };
            }
        }

        return result;
    }

    private static void RestoreRegistryValues(string subKey, Dictionary<string, RegistryValueSnapshot> values)
    {
        if (values == null) return;

        // CreateSubKey creates the key or opens it for writing, which is needed because the
        // rollback has just deleted it.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey))
        {
            if (key == null) throw new Exception("Could not restore the previous uninstall registration.");

            foreach (KeyValuePair<string, RegistryValueSnapshot> item in values)
            {
                key.SetValue(item.Key, item.Value.Value, item.Value.Kind);
            }
        }
    }


    private static void CopyDirectory(string source, string dest)
    {
        // Files at each level are copied first and then each subfolder is handled by recursion;
        // for example source\x\y.dll lands at dest\x\y.dll. Existing files are overwritten and
        // extra files in dest are left as they are.
        Directory.CreateDirectory(dest);

        foreach (string file in Directory.GetFiles(source))
        {
            string name = Path.GetFileName(file);
            string target = Path.Combine(dest, name);
            File.Copy(file, target, true);
        }

        foreach (string directory in Directory.GetDirectories(source))
        {
            string name = Path.GetFileName(directory);
            string target = Path.Combine(dest, name);
            CopyDirectory(directory, target);
        }
    }

    private static void CreateShortcut(string shortcutPath, string target, string workDir, string icon)
    {
        // Late-bound COM through dynamic. The shell object's CreateShortcut returns a shortcut
        // object, and Save writes the .lnk, replacing any file already at shortcutPath.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = target;
        shortcut.WorkingDirectory = workDir;
        shortcut.IconLocation = icon;
        shortcut.Description = ProductNameText;
        shortcut.Save();
    }
}
