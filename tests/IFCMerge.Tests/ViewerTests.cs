using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IFCMerge.Tests
{
    public class ViewerTests
    {
        readonly string folder = Fixtures.NewFolder();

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
            var identity = (string)typeof(MainForm).GetMethod("ViewerSourceIdentity", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(form, new object[] { model, CancellationToken.None, false });
            using (var server = new LocalViewerServer(viewer))
            {
                server.Start();
                server.SetModel(model, identity);
                server.SetSources(new[] { model }, new[] { identity });
                string key = "?k=" + server.AccessToken;
                Assert.Equal(200, Get(server.BaseUrl));
                Assert.Equal(403, Get(server.BaseUrl + "source0.ifc"));
                Assert.Equal(403, Get(server.BaseUrl + "model.ifc?k=wrong"));
                Assert.Equal(200, Get(server.BaseUrl + "source0.ifc" + key));
                Assert.Equal(200, Get(server.BaseUrl + "model.ifc" + key));
                Assert.Equal(404, Get(server.BaseUrl + "source1.ifc" + key));
                Assert.Contains(Get(server.BaseUrl + "..%2fsecret.txt"), new[] { 403, 404 });
                Assert.Contains(Get(server.BaseUrl + "%2e%2e/secret.txt"), new[] { 403, 404 });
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
                domain.DoCallBack(MeasureLeftPanel);
                widths = (int[])domain.GetData("widths");
            }
            finally { AppDomain.Unload(domain); }
            Assert.True(widths[0] >= 285, "panel " + widths[0]);
            Assert.Equal(new[] { widths[0] - 24, widths[0] - 24, widths[0] - 12 }, new[] { widths[1], widths[2], widths[3] });
        }

        static void MeasureLeftPanel()
        {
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
        public void VirtualQaRunPassesWithBothWallsLoadedInTheViewer()
        {
            string a = Fixtures.WriteWall(folder, "A.ifc", 'A', 0), b = Fixtures.WriteWall(folder, "B.ifc", 'B', 5000), qa = Path.Combine(folder, "qa");
            string output;
            int exit = Fixtures.Run(Path.Combine(Fixtures.AppDir, "IFC Merge.exe"), "/virtualqa \"/qaout=" + qa + "\" \"" + a + "\" \"" + b + "\"", 240000, out output);
            string report = File.ReadAllText(Path.Combine(qa, "VIRTUAL_QA_REPORT.txt"));
            Assert.True(exit == 0, report + output);
            Assert.Contains("STATUS PASS", report);
            Assert.Contains("PASS\tviewer_sources_loaded\tVIEWER\t2 of 2 sources loaded with geometry", report);
            Assert.Contains("PASS\tviewer_placement_fields", report);
            Assert.True(File.Exists(Path.Combine(qa, "screenshots", "final.png")));
        }
    }
}
