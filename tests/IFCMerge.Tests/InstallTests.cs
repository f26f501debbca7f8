/*
 * Tests the built uninstaller and the installer form under Mono against a temporary HOME. The
 * uninstaller tests copy the built output into place, register it through Fixtures.Registry, and
 * then check the registry and the folders. The installer test drives a real SetupForm on its own
 * STA thread, using a timer that clicks through the form and records the final page. It then
 * accepts either a complete install or a rollback to the earlier install planted beforehand.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IFCMerge.Tests
{
    public class InstallTests
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\IFC Merge";
        /// <summary>
        /// These are subKey|name entries for Fixtures.Registry: the first and last read named
        /// values, the two without a bar only check that a key exists, and .ifc| reads that key's
        /// default value.
        /// </summary>
        static readonly string[] Registration = { UninstallKey + "|DisplayName", @"Software\Classes\Applications\IFC Merge.exe", @"Software\Classes\PrivaTo.IFCMerge.IFC", @"Software\Classes\.ifc|", @"Software\Classes\.ifc\OpenWithProgids|PrivaTo.IFCMerge.IFC" };

        [Fact]
        public void UninstallerOutsideItsInstallFolderExitsTwoAndTouchesNothing()
        {
            Fixtures.RequireTemporaryHome();
            string copy = Fixtures.NewFolder();
            Fixtures.CopyFolder(Fixtures.UninstallDir, copy);
            var before = Directory.GetFiles(copy).OrderBy(f => f).ToArray();
            string output;
            // Exit code 2 is expected when the uninstaller runs from a folder other than the
            // install folder, and only the file list is compared, not the file contents.
            Assert.Equal(2, Fixtures.Run(Path.Combine(copy, "Uninstall IFC Merge.exe"), "/quiet", 60000, out output));
            Assert.Equal(before, Directory.GetFiles(copy).OrderBy(f => f).ToArray());
        }

        [Fact]
        public void UninstallerRemovesTheInstallersRegistrationAndTheFolder()
        {
            Fixtures.RequireTemporaryHome();
            string install = Fixtures.InstallDir, parent = Path.GetDirectoryName(install);
            if (Directory.Exists(install)) Directory.Delete(install, true);
            Fixtures.CopyFolder(Fixtures.AppDir, install);
            Fixtures.CopyFolder(Fixtures.UninstallDir, install);
            Fixtures.Registry("register", install);
            // Every entry must have a value after registering, since an absent entry reads as =
            // followed directly by a newline.
            Assert.DoesNotContain("=\n", Fixtures.Registry("read", Registration));

            string output;
            Assert.Equal(0, Fixtures.Run(Path.Combine(install, "Uninstall IFC Merge.exe"), "/quiet", 60000, out output));
            // After uninstalling, every entry must read empty, which is exactly this text for all
            // five entries.
            Assert.Equal(string.Concat(Registration.Select(k => k + "=\n")), Fixtures.Registry("read", Registration));
            Assert.False(Directory.Exists(install));
            // Polls for up to 100 × 100 ms, about 10 s, for any IFC Merge.remove.* folders beside
            // the install folder to disappear.
            for (int i = 0; i < 100 && Directory.GetDirectories(parent, "IFC Merge.remove.*").Any(); i++) Thread.Sleep(100);
            Assert.Empty(Directory.GetDirectories(parent, "IFC Merge.remove.*"));
        }

        [Fact]
        public void InstallerEndsCompleteOrRollsBackToTheEarlierInstall()
        {
            Fixtures.RequireTemporaryHome();
            string install = Fixtures.InstallDir;
            if (Directory.Exists(install)) Directory.Delete(install, true);
            Directory.CreateDirectory(install);
            // The planted files are only a few bytes long, so the size check below can tell a real
            // install apart from them.
            File.WriteAllText(Path.Combine(install, "IFC Merge.exe"), "earlier install");
            File.WriteAllText(Path.Combine(install, "Uninstall IFC Merge.exe"), "earlier uninstaller");
            Fixtures.Registry("register", install);
            string registeredBefore = Fixtures.Registry("read", UninstallKey + "|DisplayName", UninstallKey + "|InstallLocation", UninstallKey + "|UninstallString");
            // Mono gives no Start Menu folder, so the installer's start-menu folder lands in the working folder.
            Environment.CurrentDirectory = Fixtures.NewFolder();

            string page = null;
            var thread = new Thread(() =>
            {
                var form = new SetupForm();
                // The first tick ticks the terms box and clicks Install; later ticks, every 200
                // ms, read the subtitle, and after 600 of them, about two minutes, the page is
                // taken whatever it shows.
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                int ticks = 0;
                timer.Tick += (s, e) =>
                {
                    // Only the form's children and their children are searched.
                    var controls = form.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).ToList();
                    if (ticks++ == 0)
                    {
                        // As a person would: accept the terms, then Install.
                        controls.OfType<CheckBox>().Single(c => c.Text.StartsWith("I have read")).Checked = true;
                        controls.OfType<Button>().Single(c => c.Text == "Install").PerformClick();
                        return;
                    }
                    string subtitle = controls.OfType<Label>().First(l => l.Text.StartsWith("Setup")).Text;
                    if (subtitle.EndsWith("Complete") || subtitle.EndsWith("failed") || ticks > 600)
                    {
                        page = subtitle + "\n" + string.Join("\n", controls.OfType<TextBox>().Select(t => t.Text));
                        timer.Stop();
                        form.Close();
                    }
                };
                timer.Start();
                Application.Run(form);
            });
            // WinForms needs a single-threaded apartment for the form's message loop.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(180000), "The installer did not finish.");

            Assert.DoesNotContain("payload was not found", page);
            // Whether the install completed or failed, no .previous backup folder may be left
            // behind.
            Assert.False(Directory.Exists(install + ".previous"), page);
            if (page.StartsWith("Setup · Complete"))
            {
                Assert.True(new FileInfo(Path.Combine(install, "IFC Merge.exe")).Length >= 4096);
                Assert.True(File.Exists(Path.Combine(install, "viewer", "index.html")));
                // The key prefix is removed so that the result reads DisplayVersion=3.65 followed
                // by a newline.
                Assert.Contains("DisplayVersion=3.65", Fixtures.Registry("read", UninstallKey + "|DisplayVersion").Replace(UninstallKey + "|", ""));
            }
            else
            {
                Assert.StartsWith("Setup · Installation failed", page);
                // On failure, the folder must hold exactly the two planted files with unchanged
                // content, and the registration must read as it did before.
                Assert.Equal(new[] { "IFC Merge.exe", "Uninstall IFC Merge.exe" }, Directory.GetFiles(install).Select(Path.GetFileName).OrderBy(f => f).ToArray());
                Assert.Equal("earlier install", File.ReadAllText(Path.Combine(install, "IFC Merge.exe")));
                Assert.Equal(registeredBefore, Fixtures.Registry("read", UninstallKey + "|DisplayName", UninstallKey + "|InstallLocation", UninstallKey + "|UninstallString"));
            }
        }
    }
}
