/*
 * Shared helpers for the tests: they find the repository root by its solution file, make fresh
 * temporary folders, write a minimal IFC4 wall model, run built programs under Mono and collect
 * their exit code and output, copy folder trees, and read or write current-user registry entries
 * from a throwaway application domain. The registry write path calls SetupForm's own private
 * registration methods by reflection, so the tests see the keys the installer itself writes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// The tests share one temporary HOME (see README), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IFCMerge.Tests
{
    static class Fixtures
    {
        public static readonly string Root = FindRoot();
        public static string AppDir { get { return Path.Combine(Root, "out", "app"); } }
        public static string UninstallDir { get { return Path.Combine(Root, "out", "uninstall"); } }
        public static string InstallDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IFC Merge"); } }

        static string FindRoot()
        {
            // BaseDirectory ends with a separator, so it is trimmed before each step up; without
            // the trim, GetDirectoryName of /a/b/ would give /a/b and the loop would not climb. If
            // no folder above holds IFCMerge.sln, the walk reaches null and Path.Combine throws.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "IFCMerge.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ifcmerge-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A small IFC4 model: one site and one extruded wall 4 m long, 3 m high, placed at xMm.</summary>
        public static string WriteWall(string folder, string name, char guid, double xMm, string unit = ".MILLI.")
        {
            // Each GlobalId is the guid letter, twenty A's and the entity number, which is 22
            // characters for n up to 9. So 'B' with 3 gives B, twenty A's, then 3, and two files
            // written with the same letter share every GlobalId.
            Func<int, string> id = n => guid + new string('A', 20) + n.ToString(CultureInfo.InvariantCulture);
            // Any unit other than .MILLI., null included, means lengths are written in metres:
            // 3000 mm becomes 3 and prints as 3.0 with the 0.0## format, and 200 becomes 0.2.
            double scale = unit == ".MILLI." ? 1 : 0.001;
            // Lines are joined with a bare newline, which the georeference test relies on when it
            // looks for ENDSEC, a newline and END-ISO; a null unit writes $ as the SI prefix.
            string f = string.Join("\n", new[] {
                "ISO-10303-21;", "HEADER;", "FILE_DESCRIPTION(('ViewDefinition [CoordinationView]'),'2;1');", "FILE_NAME('" + name + "','2026-01-01T00:00:00',(''),(''),'','','');", "FILE_SCHEMA(('IFC4'));", "ENDSEC;", "DATA;",
                "#1=IFCOWNERHISTORY($,$,$,.ADDED.,$,$,$,0);",
                "#2=IFCPROJECT('" + id(1) + "',#1,'Project " + guid + "',$,$,$,$,(#3),#4);",
                "#3=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#5,$);",
                "#4=IFCUNITASSIGNMENT((#6));",
                "#5=IFCAXIS2PLACEMENT3D(#7,$,$);",
                "#6=IFCSIUNIT(*,.LENGTHUNIT.," + (unit ?? "$") + ",.METRE.);",
                "#7=IFCCARTESIANPOINT((0.,0.,0.));",
                "#8=IFCSITE('" + id(2) + "',#1,'Site',$,$,#9,$,$,.ELEMENT.,$,$,$,$,$);",
                "#9=IFCLOCALPLACEMENT($,#5);",
                "#10=IFCRELAGGREGATES('" + id(3) + "',#1,$,$,#2,(#8));",
                "#11=IFCWALL('" + id(4) + "',#1,'Wall " + guid + "',$,$,#12,#13,$,$);",
                "#12=IFCLOCALPLACEMENT(#9,#21);",
                "#13=IFCPRODUCTDEFINITIONSHAPE($,$,(#14));",
                "#14=IFCSHAPEREPRESENTATION(#3,'Body','SweptSolid',(#15));",
                "#15=IFCEXTRUDEDAREASOLID(#16,#5,#18," + (3000 * scale).ToString("0.0##", CultureInfo.InvariantCulture) + ");",
                "#16=IFCRECTANGLEPROFILEDEF(.AREA.,$,#17," + (4000 * scale).ToString("0.0##", CultureInfo.InvariantCulture) + "," + (200 * scale).ToString("0.0##", CultureInfo.InvariantCulture) + ");",
                "#17=IFCAXIS2PLACEMENT2D(#19,$);",
                "#18=IFCDIRECTION((0.,0.,1.));",
                "#19=IFCCARTESIANPOINT((0.,0.));",
                "#20=IFCRELCONTAINEDINSPATIALSTRUCTURE('" + id(5) + "',#1,$,$,(#11),#8);",
                "#21=IFCAXIS2PLACEMENT3D(#22,$,$);",
                "#22=IFCCARTESIANPOINT((" + (xMm * scale).ToString("0.0##", CultureInfo.InvariantCulture) + ",0.,0.));",
                "ENDSEC;", "END-ISO-10303-21;", "" });
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, f);
            return path;
        }

        /// <summary>Starts a built program with Mono as a user would, with stubs/ on PATH; returns its exit code.</summary>
        public static int Run(string exe, string arguments, int timeoutMs, out string output)
        {
            // The exe path is quoted because the built program names contain spaces, and each
            // program runs from its own folder.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
            {
                // Both pipes are read from the start, so a child that fills one of them cannot
                // block while the test waits for it to exit.
                var stdout = p.StandardOutput.ReadToEndAsync();
                var stderr = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } throw new TimeoutException(exe + " did not finish."); }
                // Once the timed wait succeeds, this untimed wait and the Result reads ensure that
                // both streams have reached their end before the output is joined.
                p.WaitForExit();
                output = stdout.Result + stderr.Result;
                return p.ExitCode;
            }
        }

        public static void RequireTemporaryHome()
        {
            string home = Environment.GetEnvironmentVariable("HOME") ?? "";
            // HOME must lie under the temp path, which is compared without its trailing slash;
            // with /tmp/ as the temp path, /tmp/home-1 passes, while an unset HOME, read as empty,
            // fails.
            Assert.True(home.StartsWith(Path.GetTempPath().TrimEnd('/'), StringComparison.Ordinal), "Run these tests with a temporary HOME, as the README's test command does (HOME is " + home + ").");
        }

        public static void CopyFolder(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Keeps the path relative to from: for from /x/app and the file
                // /x/app/viewer/index.html, the rest is viewer/index.html once the leading
                // separator is trimmed.
                string target = Path.Combine(to, file.Substring(from.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        /// <summary>
        /// Mono caches registry keys per application domain, so values that another process changed are
        /// read, and test values written, in a fresh domain. Returns "subKey|name" => value ("" when absent).
        /// </summary>
        public static string Registry(string action, params string[] keys)
        {
            // The new domain reuses this domain's setup so it can load the test and SetupForm
            // assemblies; the arguments and the result cross between domains as domain data.
            AppDomain domain = AppDomain.CreateDomain("registry", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("action", action);
                domain.SetData("keys", keys);
                domain.DoCallBack(RegistryInDomain);
                return (string)domain.GetData("result");
            }
            finally { AppDomain.Unload(domain); }
        }

        static void RegistryInDomain()
        {
            var domain = AppDomain.CurrentDomain;
            string action = (string)domain.GetData("action");
            string[] keys = (string[])domain.GetData("keys");
            string result = "";
            if (action == "read")
                foreach (string entry in keys)
                {
                    string[] parts = entry.Split('|');
                    using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(parts[0]))
                    {
                        // A missing key gives null. An entry with no bar only checks that the key
                        // exists and gives (key), and an entry ending in a bar, such as .ifc|,
                        // reads the key's default value.
                        object value = key == null ? null : parts.Length < 2 ? "(key)" : key.GetValue(parts[1]);
                        // Each entry becomes one line of the form entry=value, with (value) for an
                        // empty string, so an absent entry ends in = directly before the newline.
                        result += entry + "=" + (value == null ? "" : Convert.ToString(value) == "" ? "(value)" : Convert.ToString(value)) + "\n";
                    }
                }
            else
            {
                // The installer's own registration, as SetupForm writes it after an install.
                var setup = typeof(SetupForm);
                const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
                // Only an ArgumentException thrown inside the registration is handled here; any
                // other failure is not caught.
                try { setup.GetMethod("RegisterIfcFileAssociation", flags).Invoke(null, new object[] { Path.Combine(keys[0], "IFC Merge.exe") }); }
                catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is ArgumentException)
                {
                    // Mono's registry stores no value of kind None: the last OpenWithProgids value is written as an empty string.
                    using (RegistryKey open = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\.ifc\OpenWithProgids"))
                        open.SetValue("PrivaTo.IFCMerge.IFC", string.Empty);
                }
                // keys[0] is the install folder, and the exe path above is built from it.
                setup.GetMethod("RegisterUninstallEntry", flags).Invoke(null, new object[] { keys[0] });
            }
            domain.SetData("result", result);
        }
    }
}
