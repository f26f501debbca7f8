/*
 * Reads IFC STEP text into flat lists of numbered entities, checks each source graph, and
 * federates several sources into one file. Every public entry point first runs a one-time internal
 * self-test, then parses each path with a streaming reader that splits the DATA section into
 * statements. Merge requires that schema, length unit and georeference agree across sources,
 * renumbers every source into one shared id range, can wrap a source's top-level placements in a
 * rigid transform, and folds every later IFCPROJECT into the first. It then validates, serializes,
 * reparses and compares the result before moving a temporary file into place. Several small
 * scanners handle the text, and each of them skips quoted strings and block comments.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using System.Globalization;

namespace IFCMerge
{
    /// <summary>
    /// The only static state is the selfTested flag; every other method works on IfcStepModel
    /// instances that the parsers create for that call.
    /// </summary>
    internal static class IfcGraphEngine
    {
        /// <summary>
        /// Set only at the very end of EnsureSelfTest, so a run in which any check throws leaves it
        /// false and the next public call repeats the whole test set.
        /// </summary>
        static bool selfTested;

        /// <summary>
        /// Runs the internal checks without touching any user file; it throws the same exception
        /// the first real call would.
        /// </summary>
        public static void RunSelfTest()
        {
            EnsureSelfTest();
        }

        public static IfcInfo Inspect(string path)
        {
            EnsureSelfTest();
            // Parsing alone also resolves the length unit and the georeference signature, so
            // Inspect can report them, but none of the graph validation used by Merge is run here.
            var m = ParseFile(path);
            return new IfcInfo { Path = path, Schema = m.Schema, Units = m.Units, Geo = m.Georeferenced ? "Yes" : "No", Entities = m.Entities.Count };
        }

        /// <summary>
        /// Only the GlobalId check runs here; dangling references, placement cycles and schema
        /// shape are not checked by this entry point.
        /// </summary>
        public static void ValidateGuidIntegrity(string path)
        {
            EnsureSelfTest();
            ValidateGuidUniqueness(ParseFile(path));
        }

        /// <summary>
        /// Applies the same per-source validation and cross-source agreement checks as Merge and
        /// stops at the first mismatch, but it has no size budget and writes nothing. Unlike Merge,
        /// a null list or fewer than two paths returns quietly instead of throwing.
        /// </summary>
        public static void ValidateCompatibility(List<string> paths)
        {
            EnsureSelfTest();
            if (paths == null || paths.Count < 2) return;
            string schema = null;
            string geoSignature = null;
            double? unit = null;
            bool? geo = null;
            foreach (var path in paths)
            {
                var m = ParseFile(path);
                ValidateSourceGraph(m);
                if (schema == null) schema = m.Schema;
                else if (!string.Equals(schema, m.Schema, StringComparison.OrdinalIgnoreCase)) throw new Exception("Schema mismatch: " + Path.GetFileName(path));
                // NaN is how DetectMetresPerUnit reports an unresolved unit. The first valid scale
                // becomes the reference value that every later file is compared against.
                if (double.IsNaN(m.MetresPerUnit) || m.MetresPerUnit <= 0) throw new Exception("Unknown/invalid length unit: " + Path.GetFileName(path));
                if (!unit.HasValue) unit = m.MetresPerUnit;
                else if (Math.Abs(m.MetresPerUnit - unit.Value) / Math.Max(Math.Abs(unit.Value), 1e-15) > 1e-9) throw new Exception("Length unit mismatch: " + Path.GetFileName(path));
                // Non-georeferenced files have a null signature, so they only need to agree on the
                // flag. Georeferenced files must match the full ordinal signature string.
                if (!geo.HasValue) { geo = m.Georeferenced; geoSignature = m.GeoreferenceSignature; }
                else
                {
                    if (geo.Value != m.Georeferenced) throw new Exception("Georeference mismatch: mixed coordinate states.");
                    if (m.Georeferenced && !string.Equals(geoSignature, m.GeoreferenceSignature, StringComparison.Ordinal)) throw new Exception("Georeference mismatch: different CRS/coordinate operations.");
                }
            }
        }

        /// <summary>
        /// The order of paths matters. The first source supplies the surviving IFCPROJECT and the
        /// unit label, and later projects are folded into it. The transforms dictionary is looked
        /// up by the exact path string, so a path spelled differently there is treated as having no
        /// transform.
        /// </summary>
        public static MergeResult Merge(List<string> paths, string outputPath, Dictionary<string, ModelTransform> transforms)
        {
            EnsureSelfTest();
            if (paths == null || paths.Count < 2) throw new Exception("Add at least two checked IFC files.");
            string schema = null; string units = null; double? metresPerUnit = null;
            bool? georeferenced = null; string georeferenceSignature = null;
            var sources = new List<string>();
            var parsed = new List<IfcStepModel>();
            // File sizes are summed before any parsing so an oversized batch is rejected without
            // reading it. checked() turns a long overflow into an OverflowException, and the limit
            // is 768 × 1024 × 1024 = 805,306,368 bytes in total.
            long totalBytes = 0;
            foreach (var p in paths)
            {
                var fi = new FileInfo(p);
                if (!fi.Exists) throw new FileNotFoundException("IFC source is no longer available.", p);
                totalBytes = checked(totalBytes + fi.Length);
                if (totalBytes > 768L * 1024L * 1024L)
                    throw new Exception("The checked IFC files exceed the 768 MB aggregate merge safety budget. Merge fewer/lighter IFCs in one operation to avoid exhausting system memory.");
            }
            // This second pass keeps every parsed model in memory until the output is written,
            // which is why the aggregate byte budget above is enforced first.
            foreach (var path in paths)
            {
                var m = ParseFile(path);
                ValidateSourceGraph(m);
                if (schema == null) schema = m.Schema;
                else if (!string.Equals(schema, m.Schema, StringComparison.OrdinalIgnoreCase)) throw new Exception("Schema mismatch. Expected " + schema + "; found " + m.Schema + " in " + Path.GetFileName(path) + ".");
                if (double.IsNaN(m.MetresPerUnit) || m.MetresPerUnit <= 0)
                    throw new Exception("Could not determine a safe length-unit scale for " + Path.GetFileName(path) + ". Merge is blocked until the IFC has a valid length unit assignment.");
                if (!metresPerUnit.HasValue)
                {
                    // The first source sets both the numeric scale and its label, e.g. 0.001 and
                    // "mm". Later sources are compared by scale only, using the same relative
                    // tolerance as ValidateCompatibility.
                    metresPerUnit = m.MetresPerUnit;
                    units = m.Units;
                }
                else if (Math.Abs(m.MetresPerUnit - metresPerUnit.Value) / Math.Max(Math.Abs(metresPerUnit.Value), 1e-15) > 1e-9)
                    throw new Exception("Length unit mismatch. First model: " + metresPerUnit.Value.ToString("0.###############", CultureInfo.InvariantCulture) + " m/unit; " + Path.GetFileName(path) + ": " + m.MetresPerUnit.ToString("0.###############", CultureInfo.InvariantCulture) + " m/unit. Convert all source IFCs to the same length unit before merge.");
                if (!georeferenced.HasValue)
                {
                    georeferenced = m.Georeferenced;
                    georeferenceSignature = m.GeoreferenceSignature;
                }
                else
                {
                    // A source with a georeference and a source without one cannot share the
                    // single output project, so any mix of the two states is rejected.
                    if (georeferenced.Value != m.Georeferenced)
                        throw new Exception("Georeference mismatch. Some source IFCs contain a coordinate reference/geographic site definition and others do not. Merge is blocked because one shared IFC project cannot safely describe both coordinate states without deliberate conversion.");
                    if (m.Georeferenced && !string.Equals(georeferenceSignature, m.GeoreferenceSignature, StringComparison.Ordinal))
                        throw new Exception("Georeference mismatch. Source IFCs use different CRS or coordinate-operation definitions. Align/re-export the sources to one common coordinate reference system before merge.");
                }
                // A model is stored only after it has passed every check. This keeps parsed and
                // sources index-aligned with paths, which the renumbering loop relies on when it
                // reads paths[fi].
                parsed.Add(m);
                sources.Add(Path.GetFileName(path));
            }

            // The output model starts empty and carries the agreed schema, unit and georeference
            // values. Its georeference fields are recomputed from its own entities after the copy
            // loop and compared with these.
            var outModel = new IfcStepModel { Schema = schema, Units = units ?? "unknown", MetresPerUnit = metresPerUnit.HasValue ? metresPerUnit.Value : double.NaN, Georeferenced = georeferenced.HasValue && georeferenced.Value, GeoreferenceSignature = georeferenceSignature, SourcePath = outputPath };
            // One counter is shared by every source and by every transform wrapper, so ids never
            // overlap. For example, a first source of 8 entities becomes 1..8, and the next source
            // starts after 8 plus any wrapper entities added for the first.
            long nextId = 1;
            long primaryProjectId = -1;
            IfcStepEntity primaryProject = null;
            for (int fi = 0; fi < parsed.Count; fi++)
            {
                // Renumbering produces a new model whose references already point at the new ids.
                // All later edits for this source work on that copy, not on parsed[fi].
                var remapped = RemapToFreshIds(parsed[fi], ref nextId);
                var projectEntities = remapped.OfType("IFCPROJECT").ToList();
                if (projectEntities.Count != 1) throw new Exception(Path.GetFileName(paths[fi]) + " must contain exactly one IFCPROJECT; found " + projectEntities.Count.ToString(CultureInfo.InvariantCulture) + ".");
                var project = projectEntities[0];
                ModelTransform tr = null;
                if (transforms != null && transforms.ContainsKey(paths[fi])) tr = transforms[paths[fi]];
                // The transform is applied to the per-source model before its project is folded.
                // That way the wrapper placement and its point, directions and axis join this
                // source's entities in the copy loop below, and they take ids from the shared
                // counter.
                if (tr != null && !tr.IsIdentity) ApplyProjectTransform(remapped, project.Id, tr, ref nextId, Path.GetFileName(paths[fi]));
                if (fi == 0)
                {
                    // The first source's project entity object is the one added to outModel in the
                    // copy loop. Later context merges edit its Arguments in place, so the changes
                    // appear in the output without re-adding it.
                    primaryProjectId = project.Id;
                    primaryProject = project;
                }
                else
                {
                    // The contexts must be merged before the secondary project is removed, because
                    // its context list is read from that entity. After the merge the primary
                    // project lists both sets of geometric contexts.
                    MergeProjectRepresentationContexts(primaryProject, project);
                    // Every entity in this source that referenced the dropped project, such as a
                    // relationship naming it, is rewritten to point at the primary project's id
                    // instead.
                    RedirectReference(remapped, project.Id, primaryProjectId);
                    remapped.Remove(project.Id);
                }
                foreach (var e in remapped.Entities)
                {
                    // Ids come from one counter, so a repeat here can only arise inside a single
                    // renumbered source. For example, two source entities with the same id both
                    // receive the last id assigned to it.
                    if (outModel.ById.ContainsKey(e.Id)) throw new Exception("Internal merge collision at IFC entity #" + e.Id.ToString(CultureInfo.InvariantCulture) + ".");
                    outModel.Entities.Add(e);
                    outModel.ById[e.Id] = e;
                }
            }
            // Renumbering and transforms must not change what the georeference means. The
            // signatures deliberately leave out entity ids, so the merged model must reproduce the
            // agreed signature exactly.
            RefreshGeoreferenceState(outModel);
            if (outModel.Georeferenced != (georeferenced.HasValue && georeferenced.Value) ||
                !string.Equals(outModel.GeoreferenceSignature, georeferenceSignature, StringComparison.Ordinal))
                throw new Exception("Merged IFC georeference semantics changed during federation.");
            // The in-memory graph is validated before it is serialized, so structural errors are
            // reported against the model rather than against reparsed text.
            ValidateMergedGraph(outModel);
            // The serialized text is parsed again from scratch with the same parser used for
            // input. Entity count, schema, unit scale and georeference are then compared, which
            // catches anything lost or altered in writing.
            string outText = SerializeMergedFile(outModel, outputPath, sources);
            var roundTrip = ParseText(outText, outputPath);
            ValidateMergedGraph(roundTrip);
            if (roundTrip.Entities.Count != outModel.Entities.Count)
                throw new Exception("IFC graph round-trip validation failed: entity count changed.");
            if (!string.Equals(roundTrip.Schema, outModel.Schema, StringComparison.OrdinalIgnoreCase))
                throw new Exception("IFC graph round-trip validation failed: schema changed.");
            double unitDelta = Math.Abs(roundTrip.MetresPerUnit - outModel.MetresPerUnit) / Math.Max(Math.Abs(outModel.MetresPerUnit), 1e-15);
            // The NaN test is separate because any comparison with NaN is false, so a NaN
            // unitDelta would otherwise pass the "> 1e-12" check.
            if (double.IsNaN(roundTrip.MetresPerUnit) || unitDelta > 1e-12)
                throw new Exception("IFC graph round-trip validation failed: length-unit scale changed.");
            if (roundTrip.Georeferenced != outModel.Georeferenced ||
                !string.Equals(roundTrip.GeoreferenceSignature, outModel.GeoreferenceSignature, StringComparison.Ordinal))
                throw new Exception("IFC graph round-trip validation failed: georeference semantics changed.");
            // The temporary file sits next to the output and has a unique suffix for each call, so
            // the final File.Move stays within the same directory.
            string tmp = outputPath + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                // UTF-8 is written without a byte order mark, so the file begins directly with the
                // ISO-10303-21 line.
                File.WriteAllText(tmp, outText, new UTF8Encoding(false));
                // The existence check runs after the temporary file is written. File.Move with two
                // arguments also refuses to overwrite an existing destination.
                if (File.Exists(outputPath)) throw new Exception("The output file already exists. Choose a different output path.");
                File.Move(tmp, outputPath);
            }
            catch
            {
                // Cleanup is best-effort and swallows its own errors. The bare throw then rethrows
                // the original exception with its stack trace.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }
            return new MergeResult { Output = Path.GetFullPath(outputPath), Schema = outModel.Schema, Units = outModel.Units, Files = paths.Count, Entities = outModel.Entities.Count, Sources = sources };
        }

        /// <summary>
        /// Streams one file line by line and splits the DATA section into complete statements. Each
        /// statement is parsed as soon as it is closed, so the whole file text is never held as one
        /// string. Unit and georeference detection run on the finished model.
        /// </summary>
        static IfcStepModel ParseFile(string path)
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) throw new FileNotFoundException("IFC file not found.", path);
            // The limit is 1024 × 1024 × 1024 bytes per source, checked before opening the file.
            // This is separate from Merge's aggregate budget.
            if (fi.Length > 1024L * 1024L * 1024L)
                throw new Exception("Schema-aware merge supports IFC files up to 1 GiB per source.");
            var m = new IfcStepModel { SourcePath = path };
            // true enables byte-order-mark detection, so UTF-16 or UTF-8-with-BOM files decode
            // correctly. UTF-8 is the default otherwise, and the reader uses a 64 KiB buffer.
            using (var sr = new StreamReader(path, Encoding.UTF8, true, 64 * 1024))
            {
                var sb = new StringBuilder();
                var current = new StringBuilder();
                string line;
                // The scanner state persists across lines. inString, inComment and the parenthesis
                // depth let a statement, string or comment span several physical lines.
                bool seenData = false;
                bool inString = false;
                bool inComment = false;
                bool endsec = false;
                int depth = 0;
                while ((line = sr.ReadLine()) != null)
                {
                    if (!seenData)
                    {
                        sb.AppendLine(line);
                        string headerText = sb.ToString();
                        // The header grows until a DATA; token appears outside strings and
                        // comments. The accumulated text is rescanned on every new line.
                        if (FindTokenOutside(headerText, "DATA;", 0) < 0)
                        {
                            // This caps the header at 8 × 1024 × 1024 characters, so a file with
                            // no DATA section fails early instead of buffering the entire file as
                            // header text.
                            if (sb.Length > 8388608) throw new Exception("IFC header is unexpectedly large or malformed.");
                            continue;
                        }
                        // The schema name is upper-cased, so 'ifc4' and 'IFC4' compare equal
                        // later. Any name not starting with IFC is rejected.
                        m.Schema = (ParseFileSchema(headerText) ?? "").ToUpperInvariant();
                        if (string.IsNullOrWhiteSpace(m.Schema) || !m.Schema.StartsWith("IFC", StringComparison.OrdinalIgnoreCase))
                            throw new Exception("Unsupported or missing FILE_SCHEMA in " + Path.GetFileName(path) + ".");
                        seenData = true;
                        int pos = line.IndexOf("DATA;", StringComparison.OrdinalIgnoreCase);
                        if (pos < 0 || pos + 5 >= line.Length) continue;
                        // Only the text after DATA; on the same line is fed to the statement
                        // scanner. If nothing follows it, the next line is read instead.
                        line = line.Substring(pos + 5);
                    }
                    // The loop runs one step past the end of the line to emit a '\n'. This keeps
                    // tokens on adjacent lines separated when a statement spans lines.
                    for (int i = 0; i <= line.Length; i++)
                    {
                        char c = i < line.Length ? line[i] : '\n';
                        if (!inString && !inComment && i + 1 < line.Length && c == '/' && line[i + 1] == '*')
                        {
                            inComment = true;
                            i++;
                            continue;
                        }
                        if (inComment)
                        {
                            if (i + 1 < line.Length && c == '*' && line[i + 1] == '/')
                            {
                                inComment = false;
                                i++;
                            }
                            continue;
                        }
                        // Quotes are copied through. A doubled quote inside a string is an escaped
                        // quote and leaves inString unchanged, e.g. 'it''s' stays one string.
                        if (c == '\'')
                        {
                            current.Append(c);
                            if (inString && i + 1 < line.Length && line[i + 1] == '\'')
                            {
                                current.Append('\'');
                                i++;
                            }
                            else inString = !inString;
                            continue;
                        }
                        if (!inString)
                        {
                            // Depth counts only parentheses outside strings. A ';' inside an
                            // argument list, such as in nested aggregates, therefore never ends a
                            // statement.
                            if (c == '(') depth++;
                            else if (c == ')') depth--;
                            if (c == ';' && depth == 0)
                            {
                                current.Append(c);
                                string stmt = current.ToString().Trim();
                                current.Length = 0;
                                // ENDSEC; at depth zero ends the DATA section. Anything after it
                                // in the file is not read.
                                if (stmt.Equals("ENDSEC;", StringComparison.OrdinalIgnoreCase))
                                {
                                    endsec = true;
                                    break;
                                }
                                // Each complete statement, e.g. "#5=IFCUNITASSIGNMENT((#7));",
                                // goes to ParseEntities alone, which appends one entity to
                                // m.Entities.
                                if (stmt.Length > 0) ParseEntities(stmt, m);
                                continue;
                            }
                        }
                        current.Append(c);
                    }
                    if (endsec) break;
                }
                // A file with no DATA; or no closing ENDSEC; is rejected rather than treated as a
                // partial model.
                if (!seenData || !endsec) throw new Exception("Could not read a complete IFC DATA section in " + Path.GetFileName(path) + ".");
            }
            // The index must be rebuilt first, because DetectUnits and the georeference signature
            // resolve references through ById.
            m.RebuildIndex();
            m.Units = DetectUnits(m);
            RefreshGeoreferenceState(m);
            return m;
        }

        /// <summary>
        /// Parses a complete STEP text held in memory. It is used for the round-trip check after
        /// serialization and for every self-test model, and it runs the same post-processing as
        /// ParseFile.
        /// </summary>
        static IfcStepModel ParseText(string text, string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(text))
                throw new Exception("IFC file is empty: " + Path.GetFileName(sourcePath));
            string schema = ParseFileSchema(text);
            if (string.IsNullOrWhiteSpace(schema) || !schema.StartsWith("IFC", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Unsupported or missing FILE_SCHEMA in " + Path.GetFileName(sourcePath) + ".");
            int dataIdx = FindTokenOutside(text, "DATA;", 0);
            if (dataIdx < 0) throw new Exception("Could not find IFC DATA section in " + Path.GetFileName(sourcePath) + ".");
            int start = dataIdx + "DATA;".Length;
            // The DATA section ends at the first ENDSEC; found after DATA; outside strings and
            // comments.
            int end = FindTokenOutside(text, "ENDSEC;", start);
            if (end < 0) throw new Exception("Could not find IFC DATA ENDSEC in " + Path.GetFileName(sourcePath) + ".");
            string dataText = text.Substring(start, end - start);
            var model = new IfcStepModel { SourcePath = sourcePath, Schema = schema.ToUpperInvariant() };
            ParseEntities(dataText, model);
            model.RebuildIndex();
            model.Units = DetectUnits(model);
            RefreshGeoreferenceState(model);
            return model;
        }

        /// <summary>
        /// Returns the first quoted string after the opening parenthesis of FILE_SCHEMA, unescaping
        /// doubled quotes. For example, FILE_SCHEMA(('IFC4')); yields IFC4. It returns null when
        /// there is no FILE_SCHEMA, no parenthesis or no complete string.
        /// </summary>
        static string ParseFileSchema(string text)
        {
            int fh = IndexOfIgnoreCase(text, "FILE_SCHEMA");
            if (fh < 0) return null;
            int open = text.IndexOf('(', fh);
            if (open < 0) return null;
            bool inString = false;
            bool inComment = false;
            for (int i = open + 1; i < text.Length; i++)
            {
                if (!inString && i + 1 < text.Length && text[i] == '/' && text[i + 1] == '*')
                {
                    inComment = true;
                    i++;
                    continue;
                }
                if (inComment)
                {
                    if (i + 1 < text.Length && text[i] == '*' && text[i + 1] == '/')
                    {
                        inComment = false;
                        i++;
                    }
                    continue;
                }
                if (text[i] == '\'')
                {
                    if (inString && i + 1 < text.Length && text[i + 1] == '\'') { i++; continue; }
                    if (!inString)
                    {
                        var sb = new StringBuilder();
                        i++;
                        for (; i < text.Length; i++)
                        {
                            char c = text[i];
                            if (c == '\'')
                            {
                                if (i + 1 < text.Length && text[i + 1] == '\'') { sb.Append('\''); i++; continue; }
                                return sb.ToString();
                            }
                            sb.Append(c);
                        }
                        return null;
                    }
                    inString = !inString;
                }
            }
            return null;
        }

        /// <summary>
        /// Walks data as a series of "#id = TYPE(args);" records, with whitespace and comments
        /// allowed between tokens. For example, "#12 = IfcWall(...);" becomes Id 12, Type IFCWALL
        /// and Arguments equal to the text inside the outer parentheses. Any other token throws
        /// with its character offset.
        /// </summary>
        static void ParseEntities(string data, IfcStepModel model)
        {
            int position = 0;
            while (position < data.Length)
            {
                SkipSpaceAndComments(data, ref position);
                if (position >= data.Length) break;
                if (data[position] != '#')
                    throw new Exception("Unexpected token in IFC DATA section near character " + position.ToString(CultureInfo.InvariantCulture) + " in " + Path.GetFileName(model.SourcePath) + ".");
                position++;
                int idStart = position;
                while (position < data.Length && char.IsDigit(data[position])) position++;
                if (position == idStart) throw new Exception("Malformed IFC entity id.");
                long id;
                // NumberStyles.None accepts digits only. A run of digits too large for a long
                // fails to parse and is reported as out of range.
                if (!long.TryParse(data.Substring(idStart, position - idStart), NumberStyles.None, CultureInfo.InvariantCulture, out id))
                    throw new Exception("IFC entity id is out of range.");
                SkipSpaceAndComments(data, ref position);
                if (position >= data.Length || data[position] != '=') throw new Exception("Expected '=' after IFC entity #" + id.ToString(CultureInfo.InvariantCulture) + ".");
                position++;
                SkipSpaceAndComments(data, ref position);
                int typeStart = position;
                while (position < data.Length && (char.IsLetterOrDigit(data[position]) || data[position] == '_')) position++;
                if (position == typeStart) throw new Exception("Missing IFC entity type for #" + id.ToString(CultureInfo.InvariantCulture) + ".");
                string type = data.Substring(typeStart, position - typeStart).ToUpperInvariant();
                SkipSpaceAndComments(data, ref position);
                if (position >= data.Length || data[position] != '(') throw new Exception("Expected '(' for " + type + " #" + id.ToString(CultureInfo.InvariantCulture) + ".");
                int open = position;
                // The closing parenthesis is found with strings and comments skipped, so "(')')"
                // is a single argument list.
                int close = FindMatchingParen(data, open);
                if (close < 0) throw new Exception("Unclosed argument list for " + type + " #" + id.ToString(CultureInfo.InvariantCulture) + ".");
                string args = data.Substring(open + 1, close - open - 1);
                position = close + 1;
                SkipSpaceAndComments(data, ref position);
                if (position >= data.Length || data[position] != ';') throw new Exception("Expected ';' after " + type + " #" + id.ToString(CultureInfo.InvariantCulture) + ".");
                position++;
                model.Entities.Add(new IfcStepEntity { Id = id, Type = type, Arguments = args });
            }
        }

        /// <summary>
        /// Returns the index of the parenthesis that closes the one at open, counting nested pairs
        /// outside strings and comments. It returns -1 when the text ends first. For "(a,(b))" with
        /// open 0 the result is 6.
        /// </summary>
        static int FindMatchingParen(string text, int open)
        {
            int depth = 0;
            bool inString = false;
            bool inComment = false;
            for (int i = open; i < text.Length; i++)
            {
                char c = text[i];
                if (!inString && !inComment && i + 1 < text.Length && c == '/' && text[i + 1] == '*')
                {
                    inComment = true;
                    i++;
                    continue;
                }
                if (inComment)
                {
                    if (i + 1 < text.Length && c == '*' && text[i + 1] == '/')
                    {
                        inComment = false;
                        i++;
                    }
                    continue;
                }
                if (c == '\'')
                {
                    if (inString && i + 1 < text.Length && text[i + 1] == '\'') { i++; continue; }
                    inString = !inString;
                    continue;
                }
                if (inString) continue;
                if (c == '(') depth++;
                else if (c == ')')
                {
                    depth--;
                    if (depth == 0) return i;
                    if (depth < 0) return -1;
                }
            }
            return -1;
        }

        static void SkipSpaceAndComments(string text, ref int i)
        {
            while (i < text.Length)
            {
                if (char.IsWhiteSpace(text[i])) { i++; continue; }
                if (i + 1 < text.Length && text[i] == '/' && text[i + 1] == '*')
                {
                    i += 2;
                    int close = text.IndexOf("*/", i, StringComparison.Ordinal);
                    if (close < 0) throw new Exception("Unclosed STEP comment.");
                    i = close + 2;
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Finds token case-insensitively at or after start, ignoring matches inside quoted strings
        /// and block comments. For example, searching for DATA; in "'DATA;' DATA;" returns the
        /// second occurrence. It returns -1 when nothing matches.
        /// </summary>
        static int FindTokenOutside(string text, string token, int start)
        {
            bool inString = false;
            bool inComment = false;
            for (int i = Math.Max(0, start); i <= text.Length - token.Length; i++)
            {
                char c = text[i];
                if (!inString && !inComment && i + 1 < text.Length && c == '/' && text[i + 1] == '*')
                {
                    inComment = true;
                    i++;
                    continue;
                }
                if (inComment)
                {
                    if (i + 1 < text.Length && c == '*' && text[i + 1] == '/')
                    {
                        inComment = false;
                        i++;
                    }
                    continue;
                }
                if (c == '\'')
                {
                    if (inString && i + 1 < text.Length && text[i + 1] == '\'') { i++; continue; }
                    inString = !inString;
                    continue;
                }
                if (inString) continue;
                if (string.Compare(text, i, token, 0, token.Length, true, CultureInfo.InvariantCulture) == 0) return i;
            }
            return -1;
        }

        /// <summary>
        /// A culture-invariant, case-insensitive search. Unlike FindTokenOutside, it does not skip
        /// quoted text or comments.
        /// </summary>
        static int IndexOfIgnoreCase(string text, string value)
        {
            return CultureInfo.InvariantCulture.CompareInfo.IndexOf(text, value, CompareOptions.IgnoreCase);
        }

        /// <summary>
        /// Side effect: this stores the resolved scale in model.MetresPerUnit, and the unit checks
        /// in Merge read it from there. Known scales within 1e-12 get short labels. Any other
        /// positive scale is labelled by value, e.g. 1000 becomes "custom(1000m)".
        /// </summary>
        static string DetectUnits(IfcStepModel model)
        {
            double metresPerUnit = DetectMetresPerUnit(model);
            model.MetresPerUnit = metresPerUnit;
            if (double.IsNaN(metresPerUnit) || metresPerUnit <= 0) return "unknown";
            if (Math.Abs(metresPerUnit - 1.0) < 1e-12) return "m";
            if (Math.Abs(metresPerUnit - 0.001) < 1e-12) return "mm";
            if (Math.Abs(metresPerUnit - 0.01) < 1e-12) return "cm";
            if (Math.Abs(metresPerUnit - 0.1) < 1e-12) return "dm";
            if (Math.Abs(metresPerUnit - 0.3048) < 1e-12) return "ft";
            if (Math.Abs(metresPerUnit - 0.0254) < 1e-12) return "in";
            return "custom(" + metresPerUnit.ToString("0.###############", CultureInfo.InvariantCulture) + "m)";
        }

        /// <summary>
        /// Georeferenced is derived entirely from the signature, so a model counts as georeferenced
        /// exactly when at least one map conversion or a site with latitude or longitude yields a
        /// signature entry.
        /// </summary>
        static void RefreshGeoreferenceState(IfcStepModel model)
        {
            model.GeoreferenceSignature = BuildGeoreferenceSignature(model);
            model.Georeferenced = !string.IsNullOrEmpty(model.GeoreferenceSignature);
        }

        /// <summary>
        /// Produces a canonical spelling so equal values written differently compare equal. Numbers
        /// are reformatted ("100." and "1.E2" both become "100"), strings are re-quoted with their
        /// escapes restored, and anything else is trimmed and upper-cased. An unset or blank token
        /// becomes "$".
        /// </summary>
        static string NormalizeStepToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return "$";
            string t = token.Trim();
            if (t == "$" || t == "*") return t;
            double num;
            if (TryParseMeasureValue(t, out num) && !double.IsNaN(num) && !double.IsInfinity(num))
                return FormatReal(num);
            string text;
            if (TryParseStepString(t, out text)) return "'" + text.Replace("'", "''") + "'";
            return t.ToUpperInvariant();
        }

        /// <summary>
        /// Describes a CRS by its attribute values, replacing each reference by what it stands for
        /// rather than by its id. A reference that resolves to a length unit becomes UNIT=scale,
        /// and any other reference becomes REF=type. This keeps the signature identical after
        /// renumbering.
        /// </summary>
        static string ProjectedCrsSignature(IfcStepModel model, long crsId)
        {
            IfcStepEntity crs;
            if (!model.ById.TryGetValue(crsId, out crs) || (crs.Type != "IFCPROJECTEDCRS" && crs.Type != "IFCGEOGRAPHICCRS"))
                throw new Exception("Georeference target CRS #" + crsId.ToString(CultureInfo.InvariantCulture) + " is missing or unsupported.");
            var args = SplitArguments(crs.Arguments);
            var parts = new List<string>();
            for (int i = 0; i < args.Count; i++)
            {
                long refId;
                if (TryParseReference(args[i], out refId))
                {
                    IfcStepEntity referenced;
                    if (!model.ById.TryGetValue(refId, out referenced))
                        throw new Exception("Georeference CRS references missing entity #" + refId.ToString(CultureInfo.InvariantCulture) + ".");
                    double unitScale = ResolveUnitScale(model, refId, new HashSet<long>());
                    // For example, #8=IFCPROJECTEDCRS('TEST_CRS',$,$,$,$,$,#6), with #6 an SI
                    // metre, yields IFCPROJECTEDCRS('TEST_CRS',$,$,$,$,$,UNIT=1).
                    parts.Add(!double.IsNaN(unitScale) && unitScale > 0 ? "UNIT=" + FormatReal(unitScale) : "REF=" + referenced.Type);
                }
                else parts.Add(NormalizeStepToken(args[i]));
            }
            return crs.Type + "(" + string.Join(",", parts.ToArray()) + ")";
        }

        /// <summary>
        /// Builds an id-free text fingerprint of how the model is placed on the earth, so two
        /// models can be compared with an ordinal string test. Map conversions take priority. Site
        /// latitude and longitude are used only when there are none, and null means no
        /// georeference.
        /// </summary>
        static string BuildGeoreferenceSignature(IfcStepModel model)
        {
            if (model.Entities.Any(e => e.Type == "IFCRIGIDOPERATION"))
                throw new Exception("IFCRIGIDOPERATION georeferencing is not yet supported by the safe merge engine. Re-export using a common IfcMapConversion coordinate operation before merge.");
            var signatures = new List<string>();
            // Argument 0 must be the geometric context being converted and argument 1 the target
            // CRS. Both are references, so they enter the signature only through the checked
            // context type and the CRS description.
            foreach (var op in model.Entities.Where(e => e.Type == "IFCMAPCONVERSION" || e.Type == "IFCMAPCONVERSIONSCALED"))
            {
                var args = SplitArguments(op.Arguments);
                if (args.Count < 8) throw new Exception(op.Type + " #" + op.Id.ToString(CultureInfo.InvariantCulture) + " is malformed.");
                long sourceId;
                if (!TryParseReference(args[0], out sourceId) || !model.ById.ContainsKey(sourceId))
                    throw new Exception(op.Type + " #" + op.Id.ToString(CultureInfo.InvariantCulture) + " has an invalid SourceCRS.");
                string sourceType = model.ById[sourceId].Type;
                if (sourceType != "IFCGEOMETRICREPRESENTATIONCONTEXT" && sourceType != "IFCGEOMETRICREPRESENTATIONSUBCONTEXT")
                    throw new Exception(op.Type + " #" + op.Id.ToString(CultureInfo.InvariantCulture) + " SourceCRS must reference a geometric representation context.");
                long targetId;
                if (!TryParseReference(args[1], out targetId)) throw new Exception(op.Type + " #" + op.Id.ToString(CultureInfo.InvariantCulture) + " has an invalid TargetCRS.");
                var operation = new List<string>();
                // All remaining attributes must be numbers or unset. For a plain map conversion
                // these are the eastings, northings, height, axis abscissa, axis ordinate and
                // scale. The scaled variant's extra attributes are included the same way.
                for (int i = 2; i < args.Count; i++)
                {
                    if (args[i] == "$" || args[i] == "*") operation.Add(args[i]);
                    else
                    {
                        double value;
                        if (!TryParseMeasureValue(args[i], out value) || double.IsNaN(value) || double.IsInfinity(value))
                            throw new Exception(op.Type + " #" + op.Id.ToString(CultureInfo.InvariantCulture) + " contains a non-finite or non-numeric coordinate-operation value.");
                        operation.Add(FormatReal(value));
                    }
                }
                // The self-test model, for example, yields
                // MAP:IFCPROJECTEDCRS('TEST_CRS',$,$,$,$,$,UNIT=1):100,200,3,1,0,1.
                signatures.Add("MAP:" + ProjectedCrsSignature(model, targetId) + ":" + string.Join(",", operation.ToArray()));
            }
            if (signatures.Count == 0)
            {
                foreach (var site in model.OfType("IFCSITE"))
                {
                    var a = SplitArguments(site.Arguments);
                    if (a.Count < 12) continue;
                    // Indexes 9, 10 and 11 are RefLatitude, RefLongitude and RefElevation in the
                    // IfcSite attribute order. A site with fewer than 12 attributes is skipped.
                    string latToken = a[9].Trim();
                    string lonToken = a[10].Trim();
                    string elevToken = a[11].Trim();
                    // A site counts as georeferenced if either latitude or longitude is set. The
                    // elevation alone does not make it so.
                    bool definedGeo = (!(latToken == "$" || latToken == "*") || !(lonToken == "$" || lonToken == "*"));
                    if (!definedGeo) continue;
                    string lat = NormalizeStepToken(latToken);
                    string lon = NormalizeStepToken(lonToken);
                    string elev = NormalizeStepToken(elevToken);
                    signatures.Add("SITE:" + lat + ":" + lon + ":" + elev);
                }
            }
            if (signatures.Count == 0) return null;
            // Sorting and removing duplicates makes the signature independent of entity order and
            // of repeated identical definitions. For example, two sites with the same values
            // produce a single SITE entry.
            signatures.Sort(StringComparer.Ordinal);
            return string.Join("|", signatures.Distinct(StringComparer.Ordinal).ToArray());
        }

        /// <summary>
        /// Follows IFCPROJECT argument 8 (UnitsInContext) to an IFCUNITASSIGNMENT and looks for
        /// length units among its listed units. It returns the metres-per-unit scale only when
        /// exactly one length unit is present and resolvable. Any missing link, dangling unit or
        /// second length unit yields NaN.
        /// </summary>
        static double DetectMetresPerUnit(IfcStepModel model)
        {
            var project = model.OfType("IFCPROJECT").FirstOrDefault();
            if (project == null) return double.NaN;
            var projectArgs = SplitArguments(project.Arguments);
            if (projectArgs.Count < 9) return double.NaN;
            long unitAssignmentId;
            if (!TryParseReference(projectArgs[8], out unitAssignmentId)) return double.NaN;
            IfcStepEntity assignment;
            if (!model.ById.TryGetValue(unitAssignmentId, out assignment) || assignment.Type != "IFCUNITASSIGNMENT") return double.NaN;
            var assignmentArgs = SplitArguments(assignment.Arguments);
            if (assignmentArgs.Count != 1) return double.NaN;
            // The assignment's single argument is an aggregate such as (#6,#7,#9). Every reference
            // in it is checked, not only the length units.
            var unitIds = ParseAggregateReferences(assignmentArgs[0]);
            double selected = double.NaN;
            int lengthUnitCount = 0;
            foreach (var unitId in unitIds)
            {
                IfcStepEntity unit;
                // A listed unit that cannot be found makes the whole result NaN, even if a valid
                // length unit appears elsewhere in the list.
                if (!model.ById.TryGetValue(unitId, out unit)) return double.NaN;
                var unitArgs = SplitArguments(unit.Arguments);
                if ((unit.Type == "IFCSIUNIT" || unit.Type == "IFCCONVERSIONBASEDUNIT" || unit.Type == "IFCCONVERSIONBASEDUNITWITHOFFSET") && unitArgs.Count >= 2 && unitArgs[1].IndexOf("LENGTHUNIT", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    lengthUnitCount++;
                    double scale = ResolveUnitScale(model, unitId, new HashSet<long>());
                    if (double.IsNaN(scale) || scale <= 0) return double.NaN;
                    selected = scale;
                }
            }
            return lengthUnitCount == 1 ? selected : double.NaN;
        }

        /// <summary>
        /// Returns metres per unit for an SI length unit, or recurses through a conversion-based
        /// unit's measure to its base unit. The seen set stops reference cycles: a unit visited
        /// twice yields NaN instead of recursing forever.
        /// </summary>
        static double ResolveUnitScale(IfcStepModel model, long unitId, HashSet<long> seen)
        {
            if (seen.Contains(unitId)) return double.NaN;
            seen.Add(unitId);
            IfcStepEntity unit;
            if (!model.ById.TryGetValue(unitId, out unit)) return double.NaN;
            var args = SplitArguments(unit.Arguments);
            // Prefix and name are detected by substring over the whole upper-cased argument text.
            // The prefixed checks must come before the plain METRE check, because ".METRE." also
            // appears in every prefixed metre, e.g. (*,.LENGTHUNIT.,.MILLI.,.METRE.) gives 0.001.
            string upperArgs = unit.Arguments.ToUpperInvariant();
            if (unit.Type == "IFCSIUNIT")
            {
                if (args.Count < 4 || args[1].IndexOf("LENGTHUNIT", StringComparison.OrdinalIgnoreCase) < 0) return double.NaN;
                if (upperArgs.Contains(".MILLI.") && upperArgs.Contains(".METRE.")) return 0.001;
                if (upperArgs.Contains(".CENTI.") && upperArgs.Contains(".METRE.")) return 0.01;
                if (upperArgs.Contains(".DECI.") && upperArgs.Contains(".METRE.")) return 0.1;
                if (upperArgs.Contains(".KILO.") && upperArgs.Contains(".METRE.")) return 1000.0;
                if (upperArgs.Contains(".METRE.")) return 1.0;
                return double.NaN;
            }
            // The last argument of a conversion-based unit is read as an IFCMEASUREWITHUNIT whose
            // value is the factor and whose unit is the base.
            if (unit.Type == "IFCCONVERSIONBASEDUNIT")
            {
                if (args.Count < 4 || args[1].IndexOf("LENGTHUNIT", StringComparison.OrdinalIgnoreCase) < 0) return double.NaN;
                long measureId;
                if (!TryParseReference(args[args.Count - 1], out measureId)) return double.NaN;
                IfcStepEntity measure;
                if (!model.ById.TryGetValue(measureId, out measure) || measure.Type != "IFCMEASUREWITHUNIT") return double.NaN;
                var measureArgs = SplitArguments(measure.Arguments);
                if (measureArgs.Count < 2) return double.NaN;
                double factor;
                if (!TryParseMeasureValue(measureArgs[0], out factor)) return double.NaN;
                long baseId;
                if (!TryParseReference(measureArgs[1], out baseId)) return double.NaN;
                double baseScale = ResolveUnitScale(model, baseId, seen);
                // For example, a foot defined as IFCLENGTHMEASURE(0.3048) of an SI metre gives
                // 0.3048 × 1 = 0.3048, which DetectUnits labels "ft".
                if (!double.IsNaN(baseScale)) return factor * baseScale;
            }
            return double.NaN;
        }

        static bool TryParseMeasureValue(string token, out double value)
        {
            value = double.NaN;
            if (string.IsNullOrWhiteSpace(token)) return false;
            string t = token.Trim();
            int open = t.IndexOf('(');
            int close = t.LastIndexOf(')');
            // Typed values such as IFCLENGTHMEASURE(2.5) are unwrapped to their inner number
            // before parsing. A quoted string such as 'NAD83(2011)' is text and is not unwrapped.
            if (open >= 0 && close > open && t[0] != '\'') t = t.Substring(open + 1, close - open - 1).Trim();
            return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Gives every entity of source a new consecutive id taken from nextId, in list order, and
        /// rewrites all references to match. The returned model is a separate copy with its own
        /// index, so the parsed source is left unchanged.
        /// </summary>
        static IfcStepModel RemapToFreshIds(IfcStepModel source, ref long nextId)
        {
            var map = new Dictionary<long, long>();
            // If a source lists the same id twice, the second assignment overwrites the first, and
            // both entities end up with the id assigned last.
            foreach (var e in source.Entities) map[e.Id] = nextId++;
            var outModel = new IfcStepModel { SourcePath = source.SourcePath, Schema = source.Schema, Units = source.Units, MetresPerUnit = source.MetresPerUnit, Georeferenced = source.Georeferenced, GeoreferenceSignature = source.GeoreferenceSignature };
            foreach (var e in source.Entities)
            {
                long mappedId = map[e.Id];
                var mapped = new IfcStepEntity
                {
                    Id = mappedId,
                    Type = e.Type,
                    Arguments = RewriteReferences(e.Arguments, delegate(long oldId)
                    {
                        long newId;
                        // References to ids not in the map are kept as they are. Merge has already
                        // rejected unresolved references through ValidateSourceGraph, so this case
                        // does not arise there.
                        return map.TryGetValue(oldId, out newId) ? newId : oldId;
                    })
                };
                outModel.Entities.Add(mapped);
                outModel.ById[mapped.Id] = mapped;
            }
            return outModel;
        }

        static string RewriteReferences(string text, Func<long, long> map)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var sb = new StringBuilder(text.Length + 32);
            bool inString = false;
            bool inComment = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (!inString && !inComment && i + 1 < text.Length && c == '/' && text[i + 1] == '*')
                {
                    inComment = true;
                    sb.Append("/*");
                    i++;
                    continue;
                }
                if (inComment)
                {
                    sb.Append(c);
                    if (i + 1 < text.Length && c == '*' && text[i + 1] == '/')
                    {
                        sb.Append('/');
                        i++;
                        inComment = false;
                    }
                    continue;
                }
                if (c == '\'')
                {
                    sb.Append(c);
                    if (inString && i + 1 < text.Length && text[i + 1] == '\'') { sb.Append('\''); i++; continue; }
                    inString = !inString;
                    continue;
                }
                // A '#' not followed by a digit is copied as an ordinary character.
                if (!inString && c == '#')
                {
                    int j = i + 1;
                    while (j < text.Length && char.IsDigit(text[j])) j++;
                    if (j > i + 1)
                    {
                        long oldId;
                        if (!long.TryParse(text.Substring(i + 1, j - i - 1), NumberStyles.None, CultureInfo.InvariantCulture, out oldId))
                            throw new Exception("Invalid IFC reference.");
                        long newId = map(oldId);
                        sb.Append('#').Append(newId.ToString(CultureInfo.InvariantCulture));
                        // Moves i to the last digit consumed, so the loop's increment resumes
                        // after the reference.
                        i = j - 1;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Yields each referenced id in text order, using the same string and comment rules as
        /// RewriteReferences. It is lazy, so the text is scanned only as far as the caller
        /// iterates. A digit run too long for a long is skipped silently here.
        /// </summary>
        static IEnumerable<long> EnumerateReferences(string text)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            bool inString = false;
            bool inComment = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (!inString && !inComment && i + 1 < text.Length && c == '/' && text[i + 1] == '*')
                {
                    inComment = true;
                    i++;
                    continue;
                }
                if (inComment)
                {
                    if (i + 1 < text.Length && c == '*' && text[i + 1] == '/')
                    {
                        inComment = false;
                        i++;
                    }
                    continue;
                }
                if (c == '\'')
                {
                    if (inString && i + 1 < text.Length && text[i + 1] == '\'') { i++; continue; }
                    inString = !inString;
                    continue;
                }
                if (!inString && c == '#')
                {
                    int j = i + 1;
                    while (j < text.Length && char.IsDigit(text[j])) j++;
                    if (j > i + 1)
                    {
                        long id;
                        if (long.TryParse(text.Substring(i + 1, j - i - 1), NumberStyles.None, CultureInfo.InvariantCulture, out id)) yield return id;
                        i = j - 1;
                    }
                }
            }
        }

        /// <summary>
        /// Checks a single parsed source before it may be merged. All references must resolve, the
        /// critical entities must have the expected shape, placement chains must be acyclic,
        /// GlobalIds must be unique, there must be exactly one project, and its contexts and unit
        /// assignment must be valid. The project count must be checked before
        /// ValidateProjectContexts, which calls Single() on the project list.
        /// </summary>
        static void ValidateSourceGraph(IfcStepModel model)
        {
            model.RebuildIndex();
            foreach (var e in model.Entities)
            {
                foreach (var r in EnumerateReferences(e.Arguments))
                    if (!model.ById.ContainsKey(r))
                        throw new Exception(Path.GetFileName(model.SourcePath) + " contains unresolved IFC reference #" + r.ToString(CultureInfo.InvariantCulture) + " from entity #" + e.Id.ToString(CultureInfo.InvariantCulture) + ".");
            }
            ValidateCriticalSchema(model);
            ValidateLocalPlacementChains(model);
            ValidateGuidUniqueness(model);
            int projects = model.OfType("IFCPROJECT").Count();
            if (projects != 1) throw new Exception(Path.GetFileName(model.SourcePath) + " must contain exactly one IFCPROJECT; found " + projects.ToString(CultureInfo.InvariantCulture) + ".");
            ValidateProjectContexts(model);
        }

        /// <summary>
        /// Runs the same family of checks as ValidateSourceGraph on a whole federated model, plus a
        /// check that spatial elements use local placements. Missing references are collected
        /// rather than thrown at the first one.
        /// </summary>
        static void ValidateMergedGraph(IfcStepModel model)
        {
            model.RebuildIndex();
            int projects = model.OfType("IFCPROJECT").Count();
            if (projects != 1) throw new Exception("Merged IFC validation failed: expected exactly one IFCPROJECT, found " + projects.ToString(CultureInfo.InvariantCulture) + ".");
            // SortedSet keeps the report deterministic and free of duplicates, so the message
            // lists the ten lowest missing ids.
            var missing = new SortedSet<long>();
            foreach (var e in model.Entities)
            {
                foreach (var r in EnumerateReferences(e.Arguments))
                    if (!model.ById.ContainsKey(r)) missing.Add(r);
            }
            if (missing.Count > 0)
                throw new Exception("Merged IFC contains unresolved references. First missing IDs: " + string.Join(", ", missing.Take(10).Select(x => "#" + x.ToString(CultureInfo.InvariantCulture)).ToArray()));
            ValidateCriticalSchema(model);
            ValidateLocalPlacementChains(model);
            ValidateSpatialPlacements(model);
            ValidateGuidUniqueness(model);
            ValidateProjectContexts(model);
        }

        static bool IsIfc2x3(string schema)
        {
            return !string.IsNullOrWhiteSpace(schema) && schema.StartsWith("IFC2X3", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A prefix test, so IFC4, IFC4X3 and any other name starting with IFC4 all count as this
        /// family.
        /// </summary>
        static bool IsIfc4Family(string schema)
        {
            return !string.IsNullOrWhiteSpace(schema) && schema.StartsWith("IFC4", StringComparison.OrdinalIgnoreCase);
        }

        static void RequireArgCount(IfcStepEntity e, List<string> args, int expected)
        {
            if (args.Count != expected)
                throw new Exception(e.Type + " #" + e.Id.ToString(CultureInfo.InvariantCulture) + " has " + args.Count.ToString(CultureInfo.InvariantCulture) + " arguments; expected " + expected.ToString(CultureInfo.InvariantCulture) + ".");
        }

        /// <summary>
        /// Checks the attribute counts and reference targets of a fixed set of entity types that
        /// the merge reads by position. Entities of any other type are not checked.
        /// </summary>
        static void ValidateCriticalSchema(IfcStepModel model)
        {
            if (!IsIfc2x3(model.Schema) && !IsIfc4Family(model.Schema))
                throw new Exception("Unsupported IFC schema for schema-aware merge: " + model.Schema + ". Supported families are IFC2X3 and IFC4/IFC4X3.");

            // SplitArguments runs on every entity, so a file's shape errors in these types are all
            // reported here before any merge work starts.
            foreach (var e in model.Entities)
            {
                var args = SplitArguments(e.Arguments);
                if (e.Type == "IFCPROJECT") { RequireArgCount(e, args, 9); continue; }
                if (e.Type == "IFCLOCALPLACEMENT")
                {
                    RequireArgCount(e, args, 2);
                    long relativeId;
                    if (!TryParseReference(args[1], out relativeId))
                        throw new Exception("IFCLOCALPLACEMENT #" + e.Id.ToString(CultureInfo.InvariantCulture) + " has invalid RelativePlacement.");
                    IfcStepEntity relative;
                    if (!model.ById.TryGetValue(relativeId, out relative) || (relative.Type != "IFCAXIS2PLACEMENT3D" && relative.Type != "IFCAXIS2PLACEMENT2D"))
                        throw new Exception("IFCLOCALPLACEMENT #" + e.Id.ToString(CultureInfo.InvariantCulture) + " RelativePlacement must reference IFCAXIS2PLACEMENT2D/3D.");
                    continue;
                }
                if (e.Type == "IFCAXIS2PLACEMENT3D")
                {
                    RequireArgCount(e, args, 3);
                    long locationId;
                    if (!TryParseReference(args[0], out locationId) || !model.ById.ContainsKey(locationId) || model.ById[locationId].Type != "IFCCARTESIANPOINT")
                        throw new Exception("IFCAXIS2PLACEMENT3D #" + e.Id.ToString(CultureInfo.InvariantCulture) + " Location must reference IFCCARTESIANPOINT.");
                    // Axis and RefDirection are optional; an unset value means the default axis.
                    // When present, each must resolve to an IFCDIRECTION.
                    for (int i = 1; i <= 2; i++)
                    {
                        if (args[i] == "$" || args[i] == "*") continue;
                        long dirId;
                        if (!TryParseReference(args[i], out dirId) || !model.ById.ContainsKey(dirId) || model.ById[dirId].Type != "IFCDIRECTION")
                            throw new Exception("IFCAXIS2PLACEMENT3D #" + e.Id.ToString(CultureInfo.InvariantCulture) + " axis/ref direction must reference IFCDIRECTION.");
                    }
                    continue;
                }
                if (e.Type == "IFCCARTESIANPOINT" || e.Type == "IFCDIRECTION")
                {
                    RequireArgCount(e, args, 1);
                    string coordToken = args[0].Trim();
                    // The single attribute must be one parenthesised list of 2 or 3 finite
                    // numbers. "(0,0)" is the shortest accepted form at 5 characters. The
                    // self-test's (((0.,0.,0.))) splits into one nested element and is rejected by
                    // the dimension check.
                    if (coordToken.Length < 5 || coordToken[0] != '(' || coordToken[coordToken.Length - 1] != ')')
                        throw new Exception(e.Type + " #" + e.Id.ToString(CultureInfo.InvariantCulture) + " must contain exactly one numeric aggregate attribute.");
                    var vals = SplitArguments(coordToken.Substring(1, coordToken.Length - 2));
                    if (vals.Count < 2 || vals.Count > 3) throw new Exception(e.Type + " #" + e.Id.ToString(CultureInfo.InvariantCulture) + " coordinate/direction dimension must be 2 or 3.");
                    foreach (var v in vals)
                    {
                        double d;
                        if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) || double.IsNaN(d) || double.IsInfinity(d))
                            throw new Exception(e.Type + " #" + e.Id.ToString(CultureInfo.InvariantCulture) + " contains a non-finite numeric value.");
                    }
                    continue;
                }
                if (e.Type == "IFCUNITASSIGNMENT") { RequireArgCount(e, args, 1); continue; }
                if (e.Type == "IFCSIUNIT") { RequireArgCount(e, args, 4); continue; }
                if (e.Type == "IFCRELAGGREGATES") { RequireArgCount(e, args, 6); continue; }
                if (e.Type == "IFCGEOMETRICREPRESENTATIONCONTEXT") { RequireArgCount(e, args, 6); continue; }
            }
        }

        /// <summary>
        /// The visited set is shared across all roots, so each placement's chain is walked only
        /// once. A fresh stack is used for each starting placement.
        /// </summary>
        static void ValidateLocalPlacementChains(IfcStepModel model)
        {
            var visited = new HashSet<long>();
            foreach (var lp in model.OfType("IFCLOCALPLACEMENT"))
                ValidateLocalPlacementChain(model, lp.Id, new HashSet<long>(), visited);
        }

        /// <summary>
        /// Depth-first walk up the PlacementRelTo chain. stack holds the placements on the current
        /// path and finds cycles, for example #8 relative to #9 and #9 relative to #8. complete
        /// holds placements already proven to reach a root. Recursion depth equals the chain
        /// length.
        /// </summary>
        static void ValidateLocalPlacementChain(IfcStepModel model, long placementId, HashSet<long> stack, HashSet<long> complete)
        {
            // A placement already proven acyclic can end the walk early. This keeps the total work
            // linear in the number of placements.
            if (complete.Contains(placementId)) return;
            if (!stack.Add(placementId))
                throw new Exception("Cyclic IFCLOCALPLACEMENT chain detected at #" + placementId.ToString(CultureInfo.InvariantCulture) + ".");
            IfcStepEntity lp;
            if (!model.ById.TryGetValue(placementId, out lp) || lp.Type != "IFCLOCALPLACEMENT")
                throw new Exception("Expected IFCLOCALPLACEMENT #" + placementId.ToString(CultureInfo.InvariantCulture) + ".");
            var args = SplitArguments(lp.Arguments);
            if (args.Count != 2)
                throw new Exception("Malformed IFCLOCALPLACEMENT #" + placementId.ToString(CultureInfo.InvariantCulture) + ".");
            long parentId;
            if (TryParseReference(args[0], out parentId))
            {
                IfcStepEntity parent;
                if (!model.ById.TryGetValue(parentId, out parent) || parent.Type != "IFCLOCALPLACEMENT")
                    throw new Exception("IFCLOCALPLACEMENT #" + placementId.ToString(CultureInfo.InvariantCulture) + " PlacementRelTo must reference IFCLOCALPLACEMENT or be unset.");
                ValidateLocalPlacementChain(model, parentId, stack, complete);
            }
            else if (args[0].Trim() != "$" && args[0].Trim() != "*")
                throw new Exception("IFCLOCALPLACEMENT #" + placementId.ToString(CultureInfo.InvariantCulture) + " has an invalid PlacementRelTo value.");
            // The placement is moved from the current path to the proven set only after its whole
            // parent chain has been checked.
            stack.Remove(placementId);
            complete.Add(placementId);
        }

        /// <summary>
        /// Index 5 is ObjectPlacement for these spatial types. An unset placement or one with too
        /// few attributes is skipped, but a placement that resolves to any other type throws.
        /// </summary>
        static void ValidateSpatialPlacements(IfcStepModel model)
        {
            foreach (var e in model.Entities)
            {
                if (e.Type != "IFCSITE" && e.Type != "IFCBUILDING" && e.Type != "IFCBUILDINGSTOREY" && e.Type != "IFCSPACE") continue;
                var args = SplitArguments(e.Arguments);
                long placementId;
                if (args.Count < 6 || !TryParseReference(args[5], out placementId)) continue;
                IfcStepEntity placement;
                if (!model.ById.TryGetValue(placementId, out placement) || placement.Type != "IFCLOCALPLACEMENT")
                    throw new Exception(e.Type + " #" + e.Id.ToString(CultureInfo.InvariantCulture) + " references a non-IFCLOCALPLACEMENT placement.");
            }
        }

        /// <summary>
        /// Requires exactly one IFCPROJECT, with at least one geometric context in argument 7 and
        /// an IFCUNITASSIGNMENT in argument 8. Callers must have checked the project count first,
        /// or Single() throws a generic error.
        /// </summary>
        static void ValidateProjectContexts(IfcStepModel model)
        {
            var projects = model.OfType("IFCPROJECT").ToList();
            var args = SplitArguments(projects.Single().Arguments);
            if (args.Count < 9) throw new Exception("IFCPROJECT is malformed: expected at least 9 attributes.");
            var ctxIds = ParseAggregateReferences(args[7]);
            if (ctxIds.Count == 0) throw new Exception("IFCPROJECT must reference at least one representation context.");
            foreach (var ctxId in ctxIds)
            {
                IfcStepEntity ctx;
                if (!model.ById.TryGetValue(ctxId, out ctx)) throw new Exception("IFCPROJECT references missing representation context #" + ctxId.ToString(CultureInfo.InvariantCulture) + ".");
                if (ctx.Type != "IFCGEOMETRICREPRESENTATIONCONTEXT" && ctx.Type != "IFCGEOMETRICREPRESENTATIONSUBCONTEXT")
                    throw new Exception("IFCPROJECT representation context #" + ctxId.ToString(CultureInfo.InvariantCulture) + " has unsupported type " + ctx.Type + ".");
            }
            long unitId;
            IfcStepEntity unit;
            if (!TryParseReference(args[8], out unitId) || !model.ById.TryGetValue(unitId, out unit) || unit.Type != "IFCUNITASSIGNMENT")
                throw new Exception("IFCPROJECT must reference a valid IFCUNITASSIGNMENT.");
        }

        /// <summary>
        /// Decides by shape whether an entity carries an IFC GlobalId. The first attribute must be
        /// a 22-character string over the IFC GUID alphabet, and the second must be unset or an
        /// IFCOWNERHISTORY reference. For example, IFCPERSON($,'Panel #999',...) does not qualify.
        /// </summary>
        static bool IsIfcRootEntity(IfcStepModel model, IfcStepEntity e, List<string> args)
        {
            if (args.Count < 2) return false;
            string guid;
            if (!TryParseStepString(args[0], out guid) || !LooksLikeIfcGuid(guid)) return false;
            string ownerToken = args[1].Trim();
            if (ownerToken == "$" || ownerToken == "*") return true;
            long ownerId;
            IfcStepEntity owner;
            return TryParseReference(ownerToken, out ownerId) && model.ById.TryGetValue(ownerId, out owner) && owner.Type == "IFCOWNERHISTORY";
        }

        /// <summary>
        /// Rejects any GlobalId used by two root-like entities. In Merge this also runs over the
        /// combined graph, so two sources sharing a GlobalId block the federation. The secondary
        /// projects have been removed by then, so their GlobalIds are not compared.
        /// </summary>
        static void ValidateGuidUniqueness(IfcStepModel model)
        {
            // Ordinal comparison keeps case significant, since the GUID alphabet uses upper- and
            // lower-case letters as different digits.
            var seen = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var e in model.Entities)
            {
                var args = SplitArguments(e.Arguments);
                string guid;
                if (!IsIfcRootEntity(model, e, args) || !TryParseStepString(args[0], out guid)) continue;
                long prior;
                if (seen.TryGetValue(guid, out prior))
                    throw new Exception("Duplicate IFC GlobalId '" + guid + "' detected on entities #" + prior.ToString(CultureInfo.InvariantCulture) + " and #" + e.Id.ToString(CultureInfo.InvariantCulture) + ".");
                seen[guid] = e.Id;
            }
        }

        /// <summary>
        /// Accepts exactly 22 characters drawn from the 64-symbol alphabet below. Only the form is
        /// checked; the encoded value is not.
        /// </summary>
        static bool LooksLikeIfcGuid(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length != 22) return false;
            string alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
            foreach (char c in value)
            {
                if (alphabet.IndexOf(c) < 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Succeeds only for a token wrapped in single quotes, and returns its contents with each
        /// doubled quote reduced to one. For example, 'it''s' becomes it's. Unset values like $ or
        /// references return false.
        /// </summary>
        static bool TryParseStepString(string token, out string value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(token)) return false;
            var trimmed = token.Trim();
            if (trimmed.Length < 2 || trimmed[0] != '\'' || trimmed[trimmed.Length - 1] != '\'') return false;
            var sb = new StringBuilder();
            for (int i = 1; i < trimmed.Length - 1; i++)
            {
                if (trimmed[i] == '\'' && i + 1 < trimmed.Length - 1 && trimmed[i + 1] == '\'')
                {
                    sb.Append('\'');
                    i++;
                }
                else sb.Append(trimmed[i]);
            }
            value = sb.ToString();
            return true;
        }

        /// <summary>
        /// Rewrites every reference to oldId in the model. The entity that holds oldId itself is
        /// skipped, since Merge removes it right after.
        /// </summary>
        static void RedirectReference(IfcStepModel model, long oldId, long newId)
        {
            foreach (var e in model.Entities)
            {
                if (e.Id == oldId) continue;
                e.Arguments = RewriteReferences(e.Arguments, id => id == oldId ? newId : id);
            }
        }

        /// <summary>
        /// Replaces the primary project's RepresentationContexts (argument 7) with the union of
        /// both lists, primary first. For example, (#4) and (#12) become (#4,#12). The primary's
        /// arguments are rebuilt from SplitArguments output, so surrounding whitespace in its other
        /// attributes is trimmed.
        /// </summary>
        static void MergeProjectRepresentationContexts(IfcStepEntity primary, IfcStepEntity secondary)
        {
            var pArgs = SplitArguments(primary.Arguments);
            var sArgs = SplitArguments(secondary.Arguments);
            if (pArgs.Count < 9 || sArgs.Count < 9) throw new Exception("Malformed IFCPROJECT encountered while merging contexts.");
            var primaryCtx = ParseAggregateReferences(pArgs[7]);
            var secondaryCtx = ParseAggregateReferences(sArgs[7]);
            foreach (var id in secondaryCtx) if (!primaryCtx.Contains(id)) primaryCtx.Add(id);
            pArgs[7] = "(" + string.Join(",", primaryCtx.Select(x => "#" + x.ToString(CultureInfo.InvariantCulture)).ToArray()) + ")";
            primary.Arguments = string.Join(",", pArgs.ToArray());
        }

        /// <summary>
        /// Returns every reference found in the token in order. An unset value such as $ yields an
        /// empty list rather than an error.
        /// </summary>
        static List<long> ParseAggregateReferences(string token)
        {
            var refs = new List<long>();
            if (string.IsNullOrWhiteSpace(token)) return refs;
            foreach (var id in EnumerateReferences(token)) refs.Add(id);
            return refs;
        }

        /// <summary>
        /// Parses "(a,b,...)" into finite doubles and throws on anything else, including a missing
        /// parenthesis, text or an infinite value.
        /// </summary>
        static double[] ParseNumericAggregate(string token)
        {
            var t = token.Trim();
            if (t.Length < 2 || t[0] != '(' || t[t.Length - 1] != ')') throw new Exception("Expected numeric aggregate.");
            var vals = SplitArguments(t.Substring(1, t.Length - 2));
            var nums = new double[vals.Count];
            for (int i = 0; i < vals.Count; i++)
            {
                if (!double.TryParse(vals[i], NumberStyles.Float, CultureInfo.InvariantCulture, out nums[i]) || double.IsNaN(nums[i]) || double.IsInfinity(nums[i]))
                    throw new Exception("Invalid numeric aggregate value.");
            }
            return nums;
        }

        static double[] ReadPoint(IfcStepModel model, long id)
        {
            IfcStepEntity p;
            if (!model.ById.TryGetValue(id, out p) || p.Type != "IFCCARTESIANPOINT") throw new Exception("Expected IFCCARTESIANPOINT #" + id.ToString(CultureInfo.InvariantCulture) + ".");
            var args = SplitArguments(p.Arguments);
            if (args.Count != 1) throw new Exception("Malformed IFCCARTESIANPOINT.");
            var c = ParseNumericAggregate(args[0]);
            // Missing components are padded with 0, so a 2D point (x,y) is read as (x,y,0).
            return new double[] { c.Length > 0 ? c[0] : 0, c.Length > 1 ? c[1] : 0, c.Length > 2 ? c[2] : 0 };
        }

        /// <summary>
        /// An unset token returns fallback, so callers supply the IFC default direction. The same
        /// 2D-to-3D padding as ReadPoint applies.
        /// </summary>
        static double[] ReadDirection(IfcStepModel model, string token, double[] fallback)
        {
            if (token == "$" || token == "*") return fallback;
            long id;
            if (!TryParseReference(token, out id)) throw new Exception("Expected IFCDIRECTION reference.");
            IfcStepEntity d;
            if (!model.ById.TryGetValue(id, out d) || d.Type != "IFCDIRECTION") throw new Exception("Expected IFCDIRECTION #" + id.ToString(CultureInfo.InvariantCulture) + ".");
            var args = SplitArguments(d.Arguments);
            if (args.Count != 1) throw new Exception("Malformed IFCDIRECTION.");
            var c = ParseNumericAggregate(args[0]);
            return new double[] { c.Length > 0 ? c[0] : 0, c.Length > 1 ? c[1] : 0, c.Length > 2 ? c[2] : 0 };
        }

        static double Length3(double[] v) { return Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]); }
        /// <summary>
        /// Directions shorter than 1e-12 cannot be normalised and throw. This also rejects a
        /// RefDirection that is parallel to the Axis once its parallel component is removed.
        /// </summary>
        static double[] Normalize3(double[] v)
        {
            double len = Length3(v);
            if (len < 1e-12) throw new Exception("Zero-length IFC direction.");
            return new double[] { v[0] / len, v[1] / len, v[2] / len };
        }
        static double Dot3(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
        static double[] Cross3(double[] a, double[] b)
        {
            return new double[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }

        /// <summary>
        /// A 4 × 4 row-major matrix where V[r * 4 + c] is row r, column c. Columns 0-2 hold the x,
        /// y and z axes and column 3 holds the translation.
        /// </summary>
        struct M4
        {
            public double[] V;
            public static M4 Identity() { var m = new M4 { V = new double[16] }; m.V[0] = m.V[5] = m.V[10] = m.V[15] = 1; return m; }
            public static M4 Multiply(M4 a, M4 b)
            {
                var r = new M4 { V = new double[16] };
                for (int r0 = 0; r0 < 4; r0++) for (int c = 0; c < 4; c++) for (int k = 0; k < 4; k++) r.V[r0 * 4 + c] += a.V[r0 * 4 + k] * b.V[k * 4 + c];
                return r;
            }
        }

        /// <summary>
        /// Builds the matrix of an IFCAXIS2PLACEMENT3D. The z axis defaults to (0,0,1) and the
        /// reference direction to (1,0,0). The reference direction is made orthogonal to z to give
        /// x, and y = z × x, which yields a right-handed orthonormal frame.
        /// </summary>
        static M4 AxisPlacementMatrix(IfcStepModel model, long axisId)
        {
            IfcStepEntity ap;
            if (!model.ById.TryGetValue(axisId, out ap) || ap.Type != "IFCAXIS2PLACEMENT3D")
                throw new Exception("Only IFCAXIS2PLACEMENT3D is supported for spatial placement transforms.");
            var args = SplitArguments(ap.Arguments);
            if (args.Count != 3) throw new Exception("Malformed IFCAXIS2PLACEMENT3D.");
            long pid;
            if (!TryParseReference(args[0], out pid)) throw new Exception("Invalid axis placement location.");
            var loc = ReadPoint(model, pid);
            var axis = Normalize3(ReadDirection(model, args[1], new double[] { 0, 0, 1 }));
            var refDir = ReadDirection(model, args[2], new double[] { 1, 0, 0 });
            // Gram-Schmidt step: subtracting d × axis removes the part of refDir along the axis.
            // For example, refDir (1,0,1) with axis (0,0,1) gives x = (1,0,0).
            double d = Dot3(refDir, axis);
            var x = Normalize3(new double[] { refDir[0] - d * axis[0], refDir[1] - d * axis[1], refDir[2] - d * axis[2] });
            var y = Normalize3(Cross3(axis, x));
            var m = M4.Identity();
            m.V[0] = x[0]; m.V[1] = y[0]; m.V[2] = axis[0]; m.V[3] = loc[0];
            m.V[4] = x[1]; m.V[5] = y[1]; m.V[6] = axis[1]; m.V[7] = loc[1];
            m.V[8] = x[2]; m.V[9] = y[2]; m.V[10] = axis[2]; m.V[11] = loc[2];
            return m;
        }

        static M4 LocalPlacementWorldMatrix(IfcStepModel model, long placementId, HashSet<long> stack)
        {
            if (!stack.Add(placementId)) throw new Exception("Cyclic IFCLOCALPLACEMENT chain detected.");
            IfcStepEntity lp;
            if (!model.ById.TryGetValue(placementId, out lp) || lp.Type != "IFCLOCALPLACEMENT") throw new Exception("Expected IFCLOCALPLACEMENT #" + placementId.ToString(CultureInfo.InvariantCulture) + ".");
            var args = SplitArguments(lp.Arguments);
            if (args.Count != 2) throw new Exception("Malformed IFCLOCALPLACEMENT.");
            long relId;
            if (!TryParseReference(args[1], out relId)) throw new Exception("Invalid IFCLOCALPLACEMENT RelativePlacement.");
            M4 local = AxisPlacementMatrix(model, relId);
            M4 parent = M4.Identity();
            long parentId;
            if (TryParseReference(args[0], out parentId))
                parent = LocalPlacementWorldMatrix(model, parentId, stack);
            stack.Remove(placementId);
            return M4.Multiply(parent, local);
        }

        /// <summary>
        /// Converts a transform given in metres and degrees into a matrix in the model's own length
        /// unit. The translation is divided by metres per unit; for example, X = 1 m in a
        /// millimetre model becomes 1000.
        /// </summary>
        static M4 TransformMatrix(ModelTransform tr, double metresPerUnit)
        {
            if (double.IsNaN(metresPerUnit) || double.IsInfinity(metresPerUnit) || metresPerUnit <= 0)
                throw new Exception("Cannot apply placement transform without a valid IFC length-unit scale.");
            double xx, xy, xz, zx, zy, zz;
            // Only the rotated x and z axes are needed; y is rebuilt as z × x, so the frame stays
            // orthonormal even with rounding error.
            EulerAxes(tr.Rx, tr.Ry, tr.Rz, out xx, out xy, out xz, out zx, out zy, out zz);
            double[] xDir = Normalize3(new double[] { xx, xy, xz });
            double[] zDir = Normalize3(new double[] { zx, zy, zz });
            double[] yDir = Normalize3(Cross3(zDir, xDir));
            M4 m = M4.Identity();
            m.V[0] = xDir[0]; m.V[1] = yDir[0]; m.V[2] = zDir[0]; m.V[3] = tr.X / metresPerUnit;
            m.V[4] = xDir[1]; m.V[5] = yDir[1]; m.V[6] = zDir[1]; m.V[7] = tr.Y / metresPerUnit;
            m.V[8] = xDir[2]; m.V[9] = yDir[2]; m.V[10] = zDir[2]; m.V[11] = tr.Z / metresPerUnit;
            return m;
        }

        /// <summary>
        /// Writes the matrix back as IFC entities: a point from column 3, an Axis from column 2 and
        /// a RefDirection from column 0. It then adds an IFCAXIS2PLACEMENT3D referencing them in
        /// Location, Axis, RefDirection order, and returns the placement's id.
        /// </summary>
        static long AddAxisPlacementFromMatrix(IfcStepModel model, ref long nextId, M4 m)
        {
            long locationId = model.AddEntity(ref nextId, "IFCCARTESIANPOINT", "(" + FormatReal(m.V[3]) + "," + FormatReal(m.V[7]) + "," + FormatReal(m.V[11]) + ")").Id;
            long zId = model.AddEntity(ref nextId, "IFCDIRECTION", "(" + FormatReal(m.V[2]) + "," + FormatReal(m.V[6]) + "," + FormatReal(m.V[10]) + ")").Id;
            long xId = model.AddEntity(ref nextId, "IFCDIRECTION", "(" + FormatReal(m.V[0]) + "," + FormatReal(m.V[4]) + "," + FormatReal(m.V[8]) + ")").Id;
            return model.AddEntity(ref nextId, "IFCAXIS2PLACEMENT3D", "#" + locationId.ToString(CultureInfo.InvariantCulture) + ",#" + zId.ToString(CultureInfo.InvariantCulture) + ",#" + xId.ToString(CultureInfo.InvariantCulture)).Id;
        }

        /// <summary>
        /// Checks only products listed in IFCRELCONTAINEDINSPATIALSTRUCTURE RelatedElements
        /// (argument 4). A product that has a Representation (argument 6) must have an
        /// ObjectPlacement (argument 5) that is an IFCLOCALPLACEMENT. Otherwise the placement
        /// wrapper would move everything except that product's geometry. Unknown ids and products
        /// without a representation are skipped.
        /// </summary>
        static void ValidateTransformableContainedProducts(IfcStepModel model, string sourceName)
        {
            foreach (var rel in model.OfType("IFCRELCONTAINEDINSPATIALSTRUCTURE"))
            {
                var args = SplitArguments(rel.Arguments);
                if (args.Count < 6) continue;
                foreach (var productId in ParseAggregateReferences(args[4]))
                {
                    IfcStepEntity product;
                    if (!model.ById.TryGetValue(productId, out product)) continue;
                    var pArgs = SplitArguments(product.Arguments);
                    long representationId;
                    if (pArgs.Count < 7 || !TryParseReference(pArgs[6], out representationId)) continue;
                    long placementId;
                    if (!TryParseReference(pArgs[5], out placementId))
                        throw new Exception("Cannot align " + sourceName + ": represented product #" + productId.ToString(CultureInfo.InvariantCulture) + " has no local object placement. Whole-model rigid placement would be incomplete.");
                    IfcStepEntity placement;
                    if (!model.ById.TryGetValue(placementId, out placement) || placement.Type != "IFCLOCALPLACEMENT")
                        throw new Exception("Cannot align " + sourceName + ": represented product #" + productId.ToString(CultureInfo.InvariantCulture) + " does not use IFCLOCALPLACEMENT.");
                }
            }
        }

        /// <summary>
        /// Moves a whole source rigidly by adding one new root IFCLOCALPLACEMENT that carries the
        /// transform. Every former root placement is then re-parented under it. Nested placements
        /// follow automatically because their chains now pass through the wrapper.
        /// </summary>
        static void ApplyProjectTransform(IfcStepModel model, long projectId, ModelTransform tr, ref long nextId, string sourceName)
        {
            ValidateTransformableContainedProducts(model, sourceName);
            var top = new List<IfcStepEntity>();
            // ToList takes a snapshot before AddEntity grows the model, so the wrapper placement
            // created below is never collected as a root itself.
            foreach (var lp in model.OfType("IFCLOCALPLACEMENT").ToList())
            {
                var args = SplitArguments(lp.Arguments);
                if (args.Count != 2) throw new Exception("Malformed IFCLOCALPLACEMENT #" + lp.Id.ToString(CultureInfo.InvariantCulture) + ".");
                string parentToken = args[0].Trim();
                if (parentToken == "$" || parentToken == "*")
                {
                    long axisId;
                    IfcStepEntity axis;
                    if (!TryParseReference(args[1], out axisId) || !model.ById.TryGetValue(axisId, out axis) || axis.Type != "IFCAXIS2PLACEMENT3D")
                        throw new Exception("Cannot align " + sourceName + ": top-level IFCLOCALPLACEMENT #" + lp.Id.ToString(CultureInfo.InvariantCulture) + " is not 3D. Arbitrary 3D model transforms are blocked for 2D/unsupported placement roots.");
                    top.Add(lp);
                }
            }
            // A source without any root placement would be unaffected by the wrapper, so the
            // transform is refused instead of silently doing nothing.
            if (top.Count == 0) throw new Exception("Cannot align " + sourceName + ": no top-level IFCLOCALPLACEMENT was found.");

            var transform = TransformMatrix(tr, model.MetresPerUnit);
            long wrapperAxis = AddAxisPlacementFromMatrix(model, ref nextId, transform);
            // The wrapper's PlacementRelTo is unset, so it becomes the only root. In the
            // self-test, two roots #10 and #11 both end up pointing at this one placement.
            long wrapperPlacement = model.AddEntity(ref nextId, "IFCLOCALPLACEMENT", "$,#" + wrapperAxis.ToString(CultureInfo.InvariantCulture)).Id;
            foreach (var lp in top)
            {
                var args = SplitArguments(lp.Arguments);
                args[0] = "#" + wrapperPlacement.ToString(CultureInfo.InvariantCulture);
                lp.Arguments = string.Join(",", args.ToArray());
            }
            if (projectId <= 0) throw new Exception("Cannot align " + sourceName + ": invalid IFCPROJECT reference.");
        }

        /// <summary>
        /// Accepts only a single "#digits" token after trimming, e.g. " #42 " gives 42. Aggregates,
        /// unset values and strings return false with id 0.
        /// </summary>
        static bool TryParseReference(string token, out long id)
        {
            id = 0;
            if (string.IsNullOrWhiteSpace(token)) return false;
            var t = token.Trim();
            if (t.Length < 2 || t[0] != '#') return false;
            return long.TryParse(t.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out id);
        }

        /// <summary>
        /// Splits a STEP argument list at top-level commas only. Commas inside nested parentheses,
        /// quoted strings or comments stay within their argument, and each part is trimmed. Strings
        /// and comments are kept verbatim. For example, "#1,(2.,3.),'a,b'" gives three items.
        /// </summary>
        static List<string> SplitArguments(string text)
        {
            var list = new List<string>();
            var sb = new StringBuilder();
            int depth = 0;
            bool inString = false;
            bool inComment = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (!inString && !inComment && i + 1 < text.Length && c == '/' && text[i + 1] == '*')
                {
                    inComment = true;
                    sb.Append("/*");
                    i++;
                    continue;
                }
                if (inComment)
                {
                    sb.Append(c);
                    if (i + 1 < text.Length && c == '*' && text[i + 1] == '/')
                    {
                        sb.Append('/');
                        i++;
                        inComment = false;
                    }
                    continue;
                }
                if (c == '\'')
                {
                    sb.Append(c);
                    if (inString && i + 1 < text.Length && text[i + 1] == '\'') { sb.Append('\''); i++; continue; }
                    inString = !inString;
                    continue;
                }
                if (!inString)
                {
                    if (c == '(') depth++;
                    else if (c == ')') depth--;
                    else if (c == ',' && depth == 0)
                    {
                        list.Add(sb.ToString().Trim());
                        sb.Length = 0;
                        continue;
                    }
                }
                sb.Append(c);
            }
            // The last argument is added after the loop, so an empty text returns a list with one
            // empty string rather than an empty list.
            list.Add(sb.ToString().Trim());
            return list;
        }

        /// <summary>
        /// Values smaller than 1e-12 in magnitude are written as 0, which removes rounding noise
        /// and negative zero from computed coordinates. At most 15 decimals are printed and
        /// trailing zeros are dropped, e.g. 0.30480 prints as 0.3048 and 100.0 as 100.
        /// </summary>
        static string FormatReal(double value)
        {
            if (Math.Abs(value) < 1e-12) value = 0;
            return value.ToString("0.###############", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the rotated x axis (first three outputs) and z axis (last three) of a rotation
        /// applied as Rz · Ry · Rx to the unit vectors. For example, Rz = 90 alone gives x =
        /// (0,1,0) and z = (0,0,1), which the self-test checks.
        /// </summary>
        static void EulerAxes(double rxDeg, double ryDeg, double rzDeg, out double xx, out double xy, out double xz, out double zx, out double zy, out double zz)
        {
            double rx = rxDeg * Math.PI / 180, ry = ryDeg * Math.PI / 180, rz = rzDeg * Math.PI / 180;
            double cx = Math.Cos(rx), sx = Math.Sin(rx), cy = Math.Cos(ry), sy = Math.Sin(ry), cz = Math.Cos(rz), sz = Math.Sin(rz);
            xx = cz * cy; xy = sz * cy; xz = -sy;
            zx = cz * sy * cx + sz * sx; zy = sz * sy * cx - cz * sx; zz = cy * cx;
        }

        /// <summary>
        /// Writes a complete ISO-10303-21 text with CRLF line endings. The header uses the model's
        /// schema, and entities are written in ascending id order, so output order does not depend
        /// on merge order.
        /// </summary>
        static string SerializeMergedFile(IfcStepModel model, string outputPath, List<string> sourceNames)
        {
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            string outFile = Path.GetFileName(outputPath).Replace("'", "''");
            string description = "/* IFC Merge source files: " + string.Join(" | ", sourceNames).Replace("*/", "") + " */";
            var sb = new StringBuilder();
            sb.Append("ISO-10303-21;\r\n");
            sb.Append("HEADER;\r\n");
            sb.Append("FILE_DESCRIPTION(('Merged IFC federation - schema-aware entity graph'),'2;1');\r\n");
            sb.Append("FILE_NAME('" + outFile + "','" + now + "',('IFC Merge'),('IFC Merge'),'2.1','IFC Merge','');\r\n");
            sb.Append("FILE_SCHEMA(('" + model.Schema.Replace("'", "''") + "'));\r\nENDSEC;\r\nDATA;\r\n");
            sb.Append(description + "\r\n");
            foreach (var e in model.Entities.OrderBy(x => x.Id))
            {
                sb.Append(e.ToString() + "\r\n");
            }
            sb.Append("ENDSEC;\r\nEND-ISO-10303-21;\r\n");
            return sb.ToString();
        }

        static void EnsureSelfTest()
        {
            // After one successful run the tests are skipped for the life of the process.
            if (selfTested) return;
            // Internal self-test runs automatically and throws on parser failure.
            ValidateSourceGraph(ParseText(
                "ISO-10303-21;\n" +
                "HEADER;\n" +
                "FILE_SCHEMA(('IFC4'));\n" +
                "ENDSEC;\n" +
                "DATA;\n" +
                "#1=IFCPERSON($,'Panel #999', $,$,$,$,$,$);\n" +
                "/* comment #777 */\n" +
                "#2=IFCOWNERHISTORY(#1,$,$,.ADDED.,$,$,$,0);\n" +
                "#3=IFCPROJECT('0123456789ABCDEFGHIJKL',#2,'X',$,$,$,$,(#4),#5);\n" +
                "#4=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#6,$);\n" +
                "#5=IFCUNITASSIGNMENT((#7));\n" +
                "#6=IFCAXIS2PLACEMENT3D(#8,$,$);\n" +
                "#7=IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.);\n" +
                "#8=IFCCARTESIANPOINT((0.,0.,0.));\n" +
                "ENDSEC;\nEND-ISO-10303-21;", "internal-self-test.ifc"));

            // Reference rewrite must not touch comments/strings.
            string rewritten = RewriteReferences("'literal #123',#2,/* #456 */#3", delegate(long id) { return id + 10; });
            // Checks that references inside quoted text and comments are preserved, while real
            // references are shifted by the delegate.
            if (rewritten != "'literal #123',#12,/* #456 */#13") throw new Exception("Internal IFC STEP reference parser self-test failed.");

            // A millimetre model used to check unit detection and the metre-to-model-unit
            // conversion of transforms.
            IfcStepModel unitModel = ParseText(
                "ISO-10303-21;\nHEADER;\nFILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n" +
                "#1=IFCOWNERHISTORY($,$,$,.ADDED.,$,$,$,0);\n#2=IFCPROJECT('0123456789ABCDEFGHIJKL',#1,'X',$,$,$,$,(#3),#4);\n#3=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#5,$);\n#4=IFCUNITASSIGNMENT((#6));\n#5=IFCAXIS2PLACEMENT3D(#7,$,$);\n#6=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);\n#7=IFCCARTESIANPOINT((0.,0.,0.));\nENDSEC;\nEND-ISO-10303-21;", "internal-mm-self-test.ifc");
            ValidateSourceGraph(unitModel);
            if (unitModel.Units != "mm") throw new Exception("Internal IFC unit-assignment self-test failed.");
            // With 0.001 metres per unit, (1, -2, 0.25) m must become (1000, -2000, 250). Rz = 90
            // must turn the x axis onto +Y, so V[0] is 0 and V[4] is 1.
            M4 unitTransform = TransformMatrix(new ModelTransform { X = 1.0, Y = -2.0, Z = 0.25, Rz = 90 }, unitModel.MetresPerUnit);
            if (Math.Abs(unitTransform.V[3] - 1000) > 1e-9 || Math.Abs(unitTransform.V[7] + 2000) > 1e-9 || Math.Abs(unitTransform.V[11] - 250) > 1e-9)
                throw new Exception("Internal viewer-metre to IFC-unit transform self-test failed.");
            if (Math.Abs(unitTransform.V[0]) > 1e-9 || Math.Abs(unitTransform.V[4] - 1) > 1e-9)
                throw new Exception("Internal placement rotation self-test failed.");

            // Two root placements share axis #9, which lets the test confirm that both are
            // re-parented to the same wrapper.
            IfcStepModel placementModel = ParseText(
                "ISO-10303-21;\nHEADER;\nFILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n" +
                "#1=IFCOWNERHISTORY($,$,$,.ADDED.,$,$,$,0);\n" +
                "#2=IFCPROJECT('3123456789ABCDEFGHIJKL',#1,'X',$,$,$,$,(#3),#4);\n" +
                "#3=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#5,$);\n" +
                "#4=IFCUNITASSIGNMENT((#6));\n" +
                "#5=IFCAXIS2PLACEMENT3D(#7,$,$);\n" +
                "#6=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);\n" +
                "#7=IFCCARTESIANPOINT((0.,0.,0.));\n" +
                "#8=IFCCARTESIANPOINT((10.,0.,0.));\n" +
                "#9=IFCAXIS2PLACEMENT3D(#8,$,$);\n" +
                "#10=IFCLOCALPLACEMENT($,#9);\n" +
                "#11=IFCLOCALPLACEMENT($,#9);\n" +
                "ENDSEC;\nEND-ISO-10303-21;", "internal-placement-transform-self-test.ifc");
            ValidateSourceGraph(placementModel);
            // New entities start after the highest existing id, here 12, the same way Merge's
            // shared counter avoids collisions.
            long nextId = placementModel.Entities.Max(e => e.Id) + 1;
            ApplyProjectTransform(placementModel, 2, new ModelTransform { X = 1.0 }, ref nextId, "internal-placement-transform-self-test.ifc");
            string w1 = SplitArguments(placementModel.ById[10].Arguments)[0];
            string w2 = SplitArguments(placementModel.ById[11].Arguments)[0];
            if (w1 == "$" || w1 == "*" || w1 != w2) throw new Exception("Internal whole-model placement-wrapper self-test failed.");
            long wrapPlacementId;
            if (!TryParseReference(w1, out wrapPlacementId)) throw new Exception("Internal placement-wrapper reference self-test failed.");
            long wrapAxisId;
            if (!TryParseReference(SplitArguments(placementModel.ById[wrapPlacementId].Arguments)[1], out wrapAxisId)) throw new Exception("Internal placement-wrapper axis self-test failed.");
            // A 1 m X shift in a millimetre model must appear as 1000 in the wrapper axis
            // placement's location.
            if (Math.Abs(AxisPlacementMatrix(placementModel, wrapAxisId).V[3] - 1000.0) > 1e-9) throw new Exception("Internal placement-wrapper unit conversion self-test failed.");

            // This model has a point wrapped in an extra pair of parentheses, which the shape
            // check must reject. Any exception counts as the expected rejection.
            bool schemaRejected = false;
            try
            {
                ValidateSourceGraph(ParseText(
                    "ISO-10303-21;\nHEADER;\nFILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n" +
                    "#1=IFCOWNERHISTORY($,$,$,.ADDED.,$,$,$,0);\n#2=IFCPROJECT('0123456789ABCDEFGHIJKL',#1,'X',$,$,$,$,(#3),#4);\n#3=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#5,$);\n#4=IFCUNITASSIGNMENT((#6));\n#5=IFCAXIS2PLACEMENT3D(#7,$,$);\n#6=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);\n#7=IFCCARTESIANPOINT((0.,0.,0.));\nENDSEC;\nEND-ISO-10303-21;".Replace("#7=IFCCARTESIANPOINT((0.,0.,0.));", "#7=IFCCARTESIANPOINT(((0.,0.,0.)));"),
                    "internal-malformed-self-test.ifc"));
            }
            catch { schemaRejected = true; }
            if (!schemaRejected) throw new Exception("Internal IFC schema-shape self-test failed.");
            // Placements #8 and #9 refer to each other, so the chain check must find the cycle.
            bool cycleRejected = false;
            try
            {
                ValidateSourceGraph(ParseText(
                    "ISO-10303-21;\nHEADER;\nFILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n#1=IFCOWNERHISTORY($,$,$,.ADDED.,$,$,$,0);\n#2=IFCPROJECT('1123456789ABCDEFGHIJKL',#1,'X',$,$,$,$,(#3),#4);\n#3=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#5,$);\n#4=IFCUNITASSIGNMENT((#6));\n#5=IFCAXIS2PLACEMENT3D(#7,$,$);\n#6=IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.);\n#7=IFCCARTESIANPOINT((0.,0.,0.));\n#8=IFCLOCALPLACEMENT(#9,#5);\n#9=IFCLOCALPLACEMENT(#8,#5);\nENDSEC;\nEND-ISO-10303-21;",
                    "internal-cycle-self-test.ifc"));
            }
            catch { cycleRejected = true; }
            if (!cycleRejected) throw new Exception("Internal IFC local-placement cycle self-test failed.");

            // A model with a map conversion to a projected CRS, which must produce a non-empty
            // georeference signature.
            IfcStepModel geoModel = ParseText(
                "ISO-10303-21;\nHEADER;\nFILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n" +
                "#1=IFCOWNERHISTORY($,$,$,.ADDED.,$,$,$,0);\n" +
                "#2=IFCPROJECT('2123456789ABCDEFGHIJKL',#1,'X',$,$,$,$,(#3),#4);\n" +
                "#3=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#5,$);\n" +
                "#4=IFCUNITASSIGNMENT((#6));\n" +
                "#5=IFCAXIS2PLACEMENT3D(#7,$,$);\n" +
                "#6=IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.);\n" +
                "#7=IFCCARTESIANPOINT((0.,0.,0.));\n" +
                "#8=IFCPROJECTEDCRS('TEST_CRS',$,$,$,$,$,#6);\n" +
                "#9=IFCMAPCONVERSION(#3,#8,100.,200.,3.,1.,0.,1.);\n" +
                "ENDSEC;\nEND-ISO-10303-21;", "internal-geo-self-test.ifc");
            ValidateSourceGraph(geoModel);
            if (!geoModel.Georeferenced || string.IsNullOrWhiteSpace(geoModel.GeoreferenceSignature)) throw new Exception("Internal IFC georeference self-test failed.");

            // This is reached only when every check above has passed without throwing.
            selfTested = true;
        }
    }
}
