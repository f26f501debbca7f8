/*
 * Tests the viewer side of the program: which requests the local viewer server answers, how the
 * left panel is laid out before the window is shown, what happens to model placement after a
 * restored session when list refreshes overlap, and a full /virtualqa run of the built program.
 * Private MainForm members are reached by reflection. Tests that build a live form run it on an
 * STA thread inside a fresh AppDomain and pass data in and out through that domain's data slots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace IFCMerge.Tests
{
    public class ViewerTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test writes its walls into its own
        /// folder.
        /// </summary>
        readonly string folder = Fixtures.NewFolder();

        /// <summary>
        /// Error statuses arrive as a WebException that carries the response, so both paths return
        /// the status code; failures with no response still throw.
        /// </summary>
        static int Get(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            try { using (var response = (HttpWebResponse)request.GetResponse()) return (int)response.StatusCode; }
            catch (WebException ex) when (ex.Response is HttpWebResponse) { return (int)((HttpWebResponse)ex.Response).StatusCode; }
        }

        [Fact]
        public void ViewerServerServesModelsOnlyWithTheKeyAndRefusesChangedFilesAndPathsOutsideTheViewer()
        {
            string viewer = Directory.CreateDirectory(Path.Combine(folder, "viewer")).FullName;
            File.WriteAllText(Path.Combine(viewer, "index.html"), "<!doctype html>");
            File.WriteAllText(Path.Combine(folder, "secret.txt"), "not for the page");
            string model = Fixtures.WriteWall(folder, "A.ifc", 'A', 0);
            // The identity as MainForm takes it when it loads the federation.
            var form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            // The form is created without running its constructor, so the identity comes from the
            // same method MainForm uses, without building a window.
            var identity = (string)typeof(MainForm).GetMethod("ViewerSourceIdentity", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(form, new object[] { model, CancellationToken.None, false });
            using (var server = new LocalViewerServer(viewer))
            {
                server.Start();
                server.SetModel(model, identity);
                server.SetSources(new[] { model }, new[] { identity });
                // Only the model and source files need this key; the viewer page at the base URL
                // is served without it.
                string key = "?k=" + server.AccessToken;
                Assert.Equal(200, Get(server.BaseUrl));
                Assert.Equal(403, Get(server.BaseUrl + "source0.ifc"));
                Assert.Equal(403, Get(server.BaseUrl + "model.ifc?k=wrong"));
                Assert.Equal(200, Get(server.BaseUrl + "source0.ifc" + key));
                Assert.Equal(200, Get(server.BaseUrl + "model.ifc" + key));
                // Only one source was set, so index 1 does not exist even with the right key.
                Assert.Equal(404, Get(server.BaseUrl + "source1.ifc" + key));
                // Encoded "../" in either form must not reach secret.txt beside the viewer folder;
                // refusing or not finding it both pass.
                Assert.Contains(Get(server.BaseUrl + "..%2fsecret.txt"), new[] { 403, 404 });
                Assert.Contains(Get(server.BaseUrl + "%2e%2e/secret.txt"), new[] { 403, 404 });
                // Appending changes the file after its identity was taken, so both the model and
                // its source must now answer 409 instead of serving the changed bytes.
                File.AppendAllText(model, "/* edited after review */\n");
                Assert.Equal(409, Get(server.BaseUrl + "source0.ifc" + key));
                Assert.Equal(409, Get(server.BaseUrl + "model.ifc" + key));
            }
        }

        [Fact]
        public void LeftPanelControlsTakeThePanelWidthBeforeTheWindowIsShown()
        {
            // Mono's SplitterPanel.Width reads 0 until the panel is visible; the list, Browse and MERGE IFC must still be laid out to the panel.
            // The form is made in its own AppDomain: Mono keeps one WinForms synchronization context per domain, on its first UI thread.
            AppDomain domain = AppDomain.CreateDomain("layout", null, AppDomain.CurrentDomain.SetupInformation);
            int[] widths;
            try
            {
                // MeasureLeftPanel runs inside the other domain, so its result comes back through
                // that domain's data slot.
                domain.DoCallBack(MeasureLeftPanel);
                widths = (int[])domain.GetData("widths");
            }
            finally { AppDomain.Unload(domain); }
            Assert.True(widths[0] >= 285, "panel " + widths[0]);
            // Worked example: a 300-pixel panel needs a list and a MERGE button 276 wide and a
            // Browse button whose right edge sits at 288.
            Assert.Equal(new[] { widths[0] - 24, widths[0] - 24, widths[0] - 12 }, new[] { widths[1], widths[2], widths[3] });
        }

        static void MeasureLeftPanel()
        {
            // WinForms controls need an STA thread. The form is built and disposed without being
            // shown, which is the state the test measures.
            var thread = new Thread(() =>
            {
                using (var form = new MainForm(new string[0], false, null))
                {
                    Func<string, Control> field = name => (Control)typeof(MainForm).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
                    AppDomain.CurrentDomain.SetData("widths", new[] { ((Control)((SplitContainer)field("mainSplit")).Panel1).Width, field("list").Width, field("merge").Width, field("browse").Right });
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }

        [Fact]
        public void ListChangesAfterARestoredSessionKeepTheLivePlacementAndOverlappingRefreshesRaiseNoError()
        {
            string a = Fixtures.WriteWall(folder, "A.ifc", 'A', 0), b = Fixtures.WriteWall(folder, "B.ifc", 'B', 5000);
            // MainForm serves the viewer page from the folder beside the running program.
            Fixtures.CopyFolder(Path.Combine(Fixtures.AppDir, "viewer"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "viewer"));
            AppDomain domain = AppDomain.CreateDomain("refresh", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The callback is a static method with no captured state, so the file paths travel
                // through the domain's data slot.
                domain.SetData("files", new[] { a, b });
                domain.DoCallBack(RefreshAfterRestore);
                // Restored X, live X after two list changes, whether the first of two overlapping refreshes finished, and the dialogs left open.
                Assert.Equal("1 2 True 0", (string)domain.GetData("result"));
            }
            finally { AppDomain.Unload(domain); }
        }

        static void RefreshAfterRestore()
        {
            string[] files = (string[])AppDomain.CurrentDomain.GetData("files");
            var thread = new Thread(() =>
            {
                var form = new MainForm(files, false, null);
                const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                Func<string, object> field = name => typeof(MainForm).GetField(name, flags).GetValue(form);
                Func<string, object> call = name => typeof(MainForm).GetMethod(name, flags).Invoke(form, null);
                var transforms = (Dictionary<string, ModelTransform>)field("modelTransforms");
                // The timer polls every half second until the status shows both files loaded.
                // Stopping it first keeps later ticks from starting the check again while this
                // handler awaits.
                var timer = new System.Windows.Forms.Timer { Interval = 500 };
                timer.Tick += async (s, e) =>
                {
                    if (!((Label)field("status")).Text.StartsWith("2 IFCs loaded", StringComparison.Ordinal)) return;
                    timer.Stop();
                    // The placement saved last session, loaded as Restore Previous Session does.
                    string sid = ((Dictionary<string, string>)field("currentViewerSourceIdentities"))[files[1]];
                    // The session line is keyed by B's viewer source identity; the "1" expected as
                    // the restored X is read back from it.
                    File.WriteAllText((string)typeof(MainForm).GetProperty("SessionPlacementStatePath", flags).GetValue(form), "sid:" + sid + "|1|0|0|0|0|0\n");
                    call("LoadPlacementSessionState");
                    await (Task)call("RefreshReviewerFromListAsync");
                    string restored = transforms[files[1]].X.ToString(CultureInfo.InvariantCulture);
                    // The user aligns B in the viewer, then changes the list twice; the first refresh is held on the fingerprint cache, as if still hashing.
                    transforms[files[1]] = new ModelTransform { X = 2 };
                    object cache = field("sourceFingerprintCacheLock");
                    // The lock is entered and left on the UI thread before any await, as Monitor
                    // requires, so both refreshes start while it is held.
                    Monitor.Enter(cache);
                    var first = (Task)call("RefreshReviewerFromListAsync");
                    var second = (Task)call("RefreshReviewerFromListAsync");
                    Monitor.Exit(cache);
                    // This waits at most ten seconds and asserts nothing; whether the first
                    // refresh finished is recorded in the result string.
                    await Task.WhenAny(Task.WhenAll(first, second), Task.Delay(10000));
                    // Any other open form counts as a dialog, such as an error box raised by the
                    // overlapping refreshes; the test expects none.
                    var dialogs = Application.OpenForms.Cast<Form>().Where(f => f != form).ToList();
                    AppDomain.CurrentDomain.SetData("result", restored + " " + transforms[files[1]].X.ToString(CultureInfo.InvariantCulture) + " " + first.IsCompleted + " " + dialogs.Count);
                    foreach (Form dialog in dialogs) dialog.Close();
                    form.Close();
                };
                timer.Start();
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // After three minutes with no result, this message replaces the expected string so the
            // assertion fails with a reason instead of hanging.
            if (!thread.Join(180000)) AppDomain.CurrentDomain.SetData("result", "no result in 3 minutes");
        }

        [Fact]
        public void VirtualQaRunPassesWithBothWallsLoadedInTheViewer()
        {
            string a = Fixtures.WriteWall(folder, "A.ifc", 'A', 0), b = Fixtures.WriteWall(folder, "B.ifc", 'B', 5000), qa = Path.Combine(folder, "qa");
            string output;
            // Paths are quoted because they may contain spaces. The run is given four minutes to
            // exit, and its console text is captured for the failure message.
            int exit = Fixtures.Run(Path.Combine(Fixtures.AppDir, "IFC Merge.exe"), "/virtualqa \"/qaout=" + qa + "\" \"" + a + "\" \"" + b + "\"", 240000, out output);
            string report = File.ReadAllText(Path.Combine(qa, "VIRTUAL_QA_REPORT.txt"));
            // The report is read before the exit code is checked, so a run that writes no report
            // fails on the missing file first.
            Assert.True(exit == 0, report + output);
            Assert.Contains("STATUS PASS", report);
            Assert.Contains("PASS\tviewer_sources_loaded\tVIEWER\t2 of 2 sources loaded with geometry", report);
            Assert.Contains("PASS\tviewer_placement_fields", report);
            Assert.True(File.Exists(Path.Combine(qa, "screenshots", "final.png")));
        }
    }
}
