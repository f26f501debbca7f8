/*
 * Runs the merge engine against small generated wall models and checks what it reports, what it
 * refuses and where a merged file places its second model. One further test starts the built
 * program's self-test under Mono. xUnit makes a new instance for each test, so each test gets its
 * own temporary folder through the folder field, and files with the same name in different tests
 * never meet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace IFCMerge.Tests
{
    public class EngineTests
    {
        readonly string folder = Fixtures.NewFolder();

        [Fact]
        public void SelfTestStartExitsZero()
        {
            string output;
            // The self-test runs through Fixtures.Run, which kills it after 120 s and throws.
            Assert.Equal(0, Fixtures.Run(Path.Combine(Fixtures.AppDir, "IFC Merge.exe"), "/selftest", 120000, out output));
        }

        [Fact]
        public void AddingAFileReportsSchemaUnitsGeoAndEntityCount()
        {
            IfcInfo info = IfcGraphEngine.Inspect(Fixtures.WriteWall(folder, "A.ifc", 'A', 0));
            Assert.Equal("IFC4", info.Schema);
            Assert.Equal("mm", info.Units);
            Assert.Equal("No", info.Geo);
            // WriteWall writes entities #1 to #22, hence 22; the .MILLI. prefix gives mm, and a
            // file without a map conversion reports No.
            Assert.Equal(22, info.Entities);
        }

        [Fact]
        public void PreflightAuditPassesCompatibleFilesAndNamesTheFileOnUnitMismatch()
        {
            // Passing null as the unit writes $ as the prefix, so Metres.ifc is in plain metres
            // while A and B are in millimetres. B differs only by its 5000 mm offset and still
            // passes.
            string a = Fixtures.WriteWall(folder, "A.ifc", 'A', 0), b = Fixtures.WriteWall(folder, "B.ifc", 'B', 5000), metres = Fixtures.WriteWall(folder, "Metres.ifc", 'C', 0, null);
            IfcGraphEngine.ValidateCompatibility(new List<string> { a, b });
            var ex = Assert.Throws<Exception>(() => IfcGraphEngine.ValidateCompatibility(new List<string> { a, metres }));
            Assert.Equal("Length unit mismatch: Metres.ifc", ex.Message);

            // Georeferenced files match only when their projected CRS names are the same text.
            Func<string, string, string> geo = (name, crs) =>
            {
                string path = Fixtures.WriteWall(folder, name, name[0], 0);
                // Only the final ENDSEC is followed by END-ISO, so the CRS and map conversion are
                // added at the end of the DATA section as #30 and #31.
                File.WriteAllText(path, File.ReadAllText(path).Replace("ENDSEC;\nEND-ISO", "#30=IFCPROJECTEDCRS('" + crs + " / UTM zone 10N',$,$,$,$,$,$);\n#31=IFCMAPCONVERSION(#3,#30,500000.,4000000.,0.,1.,0.,1.);\nENDSEC;\nEND-ISO"));
                return path;
            };
            IfcGraphEngine.ValidateCompatibility(new List<string> { geo("N.ifc", "NAD83(2011)"), geo("M.ifc", "NAD83(2011)") });
            var mismatch = Assert.Throws<Exception>(() => IfcGraphEngine.ValidateCompatibility(new List<string> { geo("N.ifc", "NAD83(2011)"), geo("W.ifc", "WGS84(2011)") }));
            Assert.Equal("Georeference mismatch: different CRS/coordinate operations.", mismatch.Message);
        }

        [Fact]
        public void MergePutsSecondModelUnderOneWrapperPlacementAndRefusesAnExistingOutput()
        {
            string a = Fixtures.WriteWall(folder, "A.ifc", 'A', 0), b = Fixtures.WriteWall(folder, "B.ifc", 'B', 0), output = Path.Combine(folder, "Merged.ifc");
            // In these millimetre files, X = 1 with Rz = 90 is expected below as a location at
            // 1000 with an X direction of (0,1,0).
            var transforms = new Dictionary<string, ModelTransform> { { a, new ModelTransform() }, { b, new ModelTransform { X = 1, Rz = 90 } } };
            MergeResult result = IfcGraphEngine.Merge(new List<string> { a, b }, output, transforms);
            Assert.Equal(2, result.Files);

            // Maps each entity id to its type and the text inside its outer brackets; for example,
            // 7 maps to IFCCARTESIANPOINT and ((0.,0.,0.)).
            var entities = File.ReadAllLines(output).Select(l => Regex.Match(l, @"^#(\d+)=(\w+)\((.*)\);$")).Where(m => m.Success).ToDictionary(m => m.Groups[1].Value, m => Tuple.Create(m.Groups[2].Value, m.Groups[3].Value));
            var project = Assert.Single(entities.Values, e => e.Item1 == "IFCPROJECT");
            // The bracketed list just before the project's last argument holds its representation
            // contexts, and one is expected for each source model.
            var contexts = Regex.Matches(Regex.Match(project.Item2, @"\(([^()]*)\),#\d+$").Groups[1].Value, @"#(\d+)").Cast<Match>().Select(m => entities[m.Groups[1].Value].Item1).ToList();
            Assert.Equal(new[] { "IFCGEOMETRICREPRESENTATIONCONTEXT", "IFCGEOMETRICREPRESENTATIONCONTEXT" }, contexts);

            // The wrapper: a root placement whose axis sits at 1000 mm on X, turned 90° (its X axis along Y).
            var roots = entities.Where(e => e.Value.Item1 == "IFCLOCALPLACEMENT" && e.Value.Item2.StartsWith("$,")).ToList();
            var wrapper = Assert.Single(roots, r =>
            {
                // A root's arguments read $,#n, so Substring(3) gives n; the axis placement's
                // first and third arguments are its location and its X direction.
                string[] axis = entities[r.Value.Item2.Substring(3)].Item2.Split(',');
                return entities[axis[0].Substring(1)].Item2 == "(1000,0,0)" && entities[axis[2].Substring(1)].Item2 == "(0,1,0)";
            });
            var children = entities.Where(e => e.Value.Item1 == "IFCLOCALPLACEMENT" && e.Value.Item2.StartsWith("#" + wrapper.Key + ",")).ToList();
            Assert.Single(children);
            // Exactly two root placements remain: A's site and the wrapper, whose only child is
            // B's site placement.
            Assert.Equal(2, roots.Count);

            var again = Assert.Throws<Exception>(() => IfcGraphEngine.Merge(new List<string> { a, b }, output, transforms));
            Assert.Contains("already exists", again.Message);
        }

        [Fact]
        public void MergeRefusesSourcesThatShareGlobalIdsAndWritesNothing()
        {
            string a = Fixtures.WriteWall(folder, "A.ifc", 'A', 0), copy = Fixtures.WriteWall(folder, "Copy.ifc", 'A', 0), output = Path.Combine(folder, "Merged.ifc");
            var ex = Assert.Throws<Exception>(() => IfcGraphEngine.Merge(new List<string> { a, copy }, output, null));
            Assert.Contains("Duplicate IFC GlobalId", ex.Message);
            Assert.False(File.Exists(output));
            // No partial or temporary file with the output's name is left behind either.
            Assert.Empty(Directory.GetFiles(folder, "Merged.ifc*"));
        }
    }
}
