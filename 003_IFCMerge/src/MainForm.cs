/*
 * A WinForms window keeps a list of IFC files, inspects each one, and previews the federation in
 * an embedded WebView2 page served by a LocalViewerServer. The page and the host talk through
 * script calls and string web messages. The host pushes placements, visibility and saved review
 * state; the page sends back alignment edits, visibility changes, readiness and state snapshots.
 * Each source gets an identity built from its full path and a SHA-256 of its content; a merge
 * re-checks that identity while the sources are held open, so the merged output matches what was
 * reviewed. File lists, per-identity placements and viewer state are written atomically under
 * local application data and can be restored at the next start. A virtual QA mode runs host and
 * page checks, writes text and HTML reports, and then closes the form.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Drawing; using System.Globalization; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms; using Microsoft.Web.WebView2.Core; using Microsoft.Web.WebView2.WinForms;
namespace IFCMerge
{
    class MainForm : Form
    {
        /// <summary>
        /// Upper limit, 8 × 1024 × 1024 = 8,388,608 bytes, on saved viewer review state. It is
        /// compared with the UTF-8 byte count when saving and with the file length when restoring.
        /// </summary>
        const int MaxViewerSessionStateBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Once set, every later persistence warning is suppressed for the life of the form, so at
        /// most one such message box ever appears.
        /// </summary>
        bool viewerStateWarningShown;
        /// <summary>
        /// Used as a 0/1 flag through Interlocked.Exchange, so that only one viewer rebuild runs at
        /// a time.
        /// </summary>
        int viewerRecoveryInProgress;
        /// <summary>
        /// Each read creates the per-user folder under local application data if it is missing,
        /// then returns the file that holds the previous session's source paths, one per line.
        /// </summary>
        string SessionStatePath { get { string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrivaTo", "IFC Merge"); Directory.CreateDirectory(d); return Path.Combine(d, "last-session.txt"); } }
        /// <summary>
        /// Shares the folder with the path list and holds the JSON text exported by the viewer's
        /// script.
        /// </summary>
        string SessionViewerStatePath { get { string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrivaTo", "IFC Merge"); Directory.CreateDirectory(d); return Path.Combine(d, "last-session-viewer.json"); } }
        /// <summary>
        /// Shares the folder and holds one pipe-separated placement row per source identity.
        /// </summary>
        string SessionPlacementStatePath { get { string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrivaTo", "IFC Merge"); Directory.CreateDirectory(d); return Path.Combine(d, "last-session-placement.txt"); } }
        /// <summary>
        /// Shows the given message only for the first call on this form. Any exception from
        /// MessageBox is swallowed, so a warning can never break the save or restore path that
        /// called it.
        /// </summary>
        void ShowViewerStatePersistenceWarning(string message)
        {
            if (viewerStateWarningShown) return;
            viewerStateWarningShown = true;
            try { MessageBox.Show(this, message, "IFC Merge - Review State", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
        }
        /// <summary>
        /// Rejects NaN, both infinities and any magnitude above maxAbs; a value exactly equal to
        /// maxAbs passes. Callers use 1e9 for translations and 1e6 for rotations.
        /// </summary>
        static bool IsFinitePlacementValue(double value, double maxAbs) { return !double.IsNaN(value) && !double.IsInfinity(value) && Math.Abs(value) <= maxAbs; }
        /// <summary>
        /// Writes the full content to a uniquely named temp file beside the target and flushes it
        /// to disk, then swaps it into place. An existing target is replaced through File.Replace,
        /// which keeps the previous content as "&lt;path&gt;.bak"; a missing target receives the
        /// temp file by a move. The finally block deletes the temp file whenever an exception
        /// stopped it from being moved.
        /// </summary>
        static void AtomicWriteAllText(string path, string text, Encoding encoding)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            // The 32 hex digits of a new Guid make the temp name unique per call, so concurrent
            // writers of the same target never share a temp file.
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            string backup = path + ".bak";
            try
            {
                // A null text produces a zero-byte file rather than an exception.
                byte[] data = encoding.GetBytes(text ?? string.Empty);
                // CreateNew throws if the temp name already exists instead of truncating it.
                // Flush(true) pushes OS buffers to the disk before the rename, so the replaced
                // file never holds partial data.
                using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { fs.Write(data, 0, data.Length); fs.Flush(true); }
                if (File.Exists(path))
                {
                    // The final argument ignores metadata merge errors. When the platform lacks
                    // File.Replace, the code falls back to deleting the target and moving the temp
                    // file in.
                    try { File.Replace(temp, path, backup, true); }
                    catch (PlatformNotSupportedException) { File.Delete(path); File.Move(temp, path); }
                }
                else File.Move(temp, path);
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
        }
        /// <summary>
        /// Joins the lines with Environment.NewLine and appends one trailing newline only when the
        /// result is non-empty. For example, ["a","b"] becomes "a\r\nb\r\n" on Windows, while an
        /// empty or null sequence gives an empty file.
        /// </summary>
        static void AtomicWriteAllLines(string path, IEnumerable<string> lines, Encoding encoding)
        {
            string text = string.Join(Environment.NewLine, lines ?? Enumerable.Empty<string>());
            if (text.Length > 0) text += Environment.NewLine;
            AtomicWriteAllText(path, text, encoding);
        }
        /// <summary>
        /// Builds one row per path that currently has a viewer identity, as
        /// "sid:&lt;identity&gt;|X|Y|Z|Rx|Ry|Rz". Paths never shown in the viewer produce no row. A
        /// missing transform is saved as a default ModelTransform. Rows are keyed by identity
        /// rather than by path, so a saved placement is reapplied only to the same path with the
        /// same content.
        /// </summary>
        void SavePlacementSessionState(IEnumerable<string> paths)
        {
            var rows = new List<string>();
            foreach (string path in paths)
            {
                ModelTransform t;
                if (!modelTransforms.TryGetValue(path, out t) || t == null) t = new ModelTransform();
                string sid;
                // Each value is written with the round-trip "R" format and the invariant culture.
                // Reloading with double.TryParse therefore gives the identical double, and a comma
                // decimal separator can never clash with the "|" split.
                if (currentViewerSourceIdentities.TryGetValue(path, out sid) && !string.IsNullOrWhiteSpace(sid)) rows.Add(string.Join("|", new[] { "sid:" + sid, t.X.ToString("R", CultureInfo.InvariantCulture), t.Y.ToString("R", CultureInfo.InvariantCulture), t.Z.ToString("R", CultureInfo.InvariantCulture), t.Rx.ToString("R", CultureInfo.InvariantCulture), t.Ry.ToString("R", CultureInfo.InvariantCulture), t.Rz.ToString("R", CultureInfo.InvariantCulture) }));
            }
            AtomicWriteAllLines(SessionPlacementStatePath, rows, new UTF8Encoding(false));
        }
        /// <summary>
        /// Clears staged placements first, so a missing file leaves nothing pending. Only the first
        /// 1000 lines are read. A row is accepted only with exactly seven fields, a "sid:" prefix
        /// in any case, a non-blank identity and six values that parse and pass the range checks;
        /// anything else is skipped silently. If an identity appears twice, the later row wins.
        /// Entries are consumed later by LoadInternalPreview.
        /// </summary>
        void LoadPlacementSessionState()
        {
            pendingPlacementBySourceId.Clear();
            if (!File.Exists(SessionPlacementStatePath)) return;
            foreach (string raw in File.ReadAllLines(SessionPlacementStatePath, Encoding.UTF8).Take(1000))
            {
                // For example, "sid:ab12|1500|0|0|0|0|90" splits into seven parts. It is staged as
                // X=1500, Rz=90 under the identity "ab12".
                string[] p = raw.Split('|');
                if (p.Length == 7 && p[0].StartsWith("sid:", StringComparison.OrdinalIgnoreCase))
                {
                    string sid = p[0].Substring(4).Trim(); if (sid.Length == 0) continue;
                    double x, y, z, rx, ry, rz;
                    if (double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y) && double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z) && double.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out rx) && double.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out ry) && double.TryParse(p[6], NumberStyles.Float, CultureInfo.InvariantCulture, out rz) && IsFinitePlacementValue(x, 1e9) && IsFinitePlacementValue(y, 1e9) && IsFinitePlacementValue(z, 1e9) && IsFinitePlacementValue(rx, 1e6) && IsFinitePlacementValue(ry, 1e6) && IsFinitePlacementValue(rz, 1e6)) pendingPlacementBySourceId[sid] = new ModelTransform { X = x, Y = y, Z = z, Rx = rx, Ry = ry, Rz = rz };
                }
            }
        }
        /// <summary>
        /// Takes the path tags in list order, drops blank entries and files no longer on disk, and
        /// removes case-insensitive duplicates, keeping the first one. It writes the path list and
        /// then the placement rows. Any exception becomes the single persistence warning and never
        /// reaches FormClosing.
        /// </summary>
        void SaveSessionState()
        {
            try
            {
                string[] paths = list.Items.Cast<ListViewItem>().Select(i => i.Tag as string).Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                AtomicWriteAllLines(SessionStatePath, paths, new UTF8Encoding(false)); SavePlacementSessionState(paths);
            }
            catch (Exception ex) { ShowViewerStatePersistenceWarning("Session file list could not be saved.\r\n\r\n" + ex.Message); }
        }
        /// <summary>
        /// Calls the page's exportSessionState() and waits at most 2500 ms for it.
        /// ExecuteScriptAsync returns the result JSON-encoded, so a script null arrives as the text
        /// "null" and nothing is written. A timeout or an oversized result shows a warning and
        /// leaves the previous state file untouched. The returned text is written atomically as-is.
        /// </summary>
        async Task PersistViewerStateBeforeCloseAsync()
        {
            try
            {
                if (webView == null || webView.CoreWebView2 == null) return;
                var exportTask = webView.CoreWebView2.ExecuteScriptAsync("exportSessionState()");
                if (await Task.WhenAny(exportTask, Task.Delay(2500)) != exportTask)
                {
                    ShowViewerStatePersistenceWarning("Viewer review state could not be saved before closing because the viewer did not respond in time.\r\n\r\nYour IFC files are unaffected.");
                    return;
                }
                string state = await exportTask;
                // An empty or null export returns without writing, so the previous session's
                // viewer state file stays on disk.
                if (string.IsNullOrWhiteSpace(state) || state == "null") return;
                if (Encoding.UTF8.GetByteCount(state) > MaxViewerSessionStateBytes)
                {
                    ShowViewerStatePersistenceWarning("Viewer state was not saved because the review data exceeded the 8 MB safety limit.\r\n\r\nYour IFC files are unaffected. Reduce very large review annotations or Saved View data before closing if you need this review state restored next time.");
                    return;
                }
                AtomicWriteAllText(SessionViewerStatePath, state, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                ShowViewerStatePersistenceWarning("Viewer review state could not be saved before closing.\r\n\r\n" + ex.Message);
            }
        }
        /// <summary>
        /// Runs only when no files were given at startup and a saved list exists with at least one
        /// file still on disk. After the user confirms, it stages placements and the viewer state.
        /// pendingViewerSessionSourceCount is set to the number of saved paths, so
        /// SyncViewerPlacementStateAsync imports the state only when the viewer reports that same
        /// count. If AddIfcAsync turns any file away, the counts differ and the state is not
        /// imported.
        /// </summary>
        async Task OfferSessionRestoreAsync(IEnumerable<string> startupFiles)
        {
            try
            {
                if (startupFiles != null && startupFiles.Any()) return;
                if (!File.Exists(SessionStatePath)) return;
                string[] paths = File.ReadAllLines(SessionStatePath).Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                if (paths.Length == 0) return;
                if (MessageBox.Show(this, "Restore the IFC files from your previous session?", "Restore Previous Session", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Placements must be staged before any file is added. LoadInternalPreview consumes
                // them by identity during the refresh at the end.
                LoadPlacementSessionState();
                pendingViewerSessionStateJson = null; pendingViewerSessionSourceCount = paths.Length;
                if (File.Exists(SessionViewerStatePath))
                {
                    var stateInfo = new FileInfo(SessionViewerStatePath);
                    // FileInfo.Length counts bytes on disk, so the same 8,388,608-byte limit as
                    // the save path applies before the file is read into memory.
                    if (stateInfo.Length <= MaxViewerSessionStateBytes) pendingViewerSessionStateJson = File.ReadAllText(SessionViewerStatePath, Encoding.UTF8);
                    else ShowViewerStatePersistenceWarning("Saved viewer review state could not be restored because it exceeded the 8 MB safety limit.\r\n\r\nThe IFC models will still load, but the previous review annotations/state were not restored.");
                }
                // Files are added without a per-file refresh, and then one refresh loads the whole
                // federation. That way identities are hashed and the page is navigated once, not
                // once per file.
                foreach (string p in paths) await AddIfcAsync(p, false);
                await RefreshReviewerFromListAsync();
            }
            catch (Exception ex)
            {
                // Zeroing the expected count stops any staged JSON from matching a later
                // VIEWERREADY report. The state file on disk is not touched.
                pendingViewerSessionSourceCount = 0;
                ShowViewerStatePersistenceWarning("Previous session could not be restored. The saved viewer state has been retained for retry.\r\n\r\n" + ex.Message);
            }
        }
        /// <summary>
        /// Returns false without a message when the file is missing, and false with a warning above
        /// 1 GiB (1,073,741,824 bytes). Above 350 MiB (367,001,600 bytes) the user is asked first.
        /// For example, a 500 MB file asks, and the answer decides. Any exception, such as a
        /// malformed path, returns false.
        /// </summary>
        bool ValidateIfcSizeForLoad(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists) return false;
                if (fi.Length > 1024L * 1024L * 1024L)
                {
                    MessageBox.Show(this, "This IFC is larger than 1 GB and is blocked for safety.", "IFC Merge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                if (fi.Length > 350L * 1024L * 1024L)
                {
                    return MessageBox.Show(this, "This is a very large IFC. Reduced visual quality may be used for smoother review. Continue?", "Large IFC", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes;
                }
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Accepts a URI only when its scheme, host and port all equal those of the server's
        /// BaseUrl. The path and query are ignored, so any page under the local server's origin
        /// matches. An unparsable candidate or base returns false. Both the navigation filter and
        /// the web-message filter use it.
        /// </summary>
        bool IsTrustedViewerUri(string uriText)
        {
            try
            {
                Uri candidate;
                if (!Uri.TryCreate(uriText, UriKind.Absolute, out candidate)) return false;
                Uri current;
                if (!Uri.TryCreate(server.BaseUrl, UriKind.Absolute, out current)) return false;
                return string.Equals(candidate.Scheme, current.Scheme, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(candidate.Host, current.Host, StringComparison.OrdinalIgnoreCase)
                    && candidate.Port == current.Port;
            }
            catch { return false; }
        }
        /// <summary>
        /// Each row's Tag holds the full source path. The sub-items follow the columns: use check,
        /// visibility glyph, file name, units, schema, geo flag and entity count. Audit and refresh
        /// read sub-items 3 to 5 by index.
        /// </summary>
        readonly ListView list = new ListView();
        readonly TextBox output = new TextBox();
        /// <summary>
        /// These buttons are fields so that SetMergeMutationControlsEnabled can switch them off as
        /// a group while a merge runs.
        /// </summary>
        readonly Button merge = new Button(), add = new Button(), remove = new Button(), clear = new Button(), browse = new Button(), audit = new Button();
        readonly CheckBox strictUnits = new CheckBox();
        readonly Label status = new Label();
        /// <summary>
        /// Not readonly because RecreateViewerWebViewAsync replaces the control. The handlers read
        /// this field, so they reach the new instance after a rebuild.
        /// </summary>
        WebView2 webView = new WebView2();
        /// <summary>
        /// Created and started once by the first InitialiseViewer, then reused when the viewer is
        /// rebuilt. It is disposed on the final pass through FormClosing.
        /// </summary>
        LocalViewerServer server;
        string lastMerged;
        /// <summary>
        /// Set by LoadInternalPreview from the units text it receives, with "unknown" used when
        /// that text is blank.
        /// </summary>
        string lastMergedUnits = "unknown";
        readonly string appDir;
        /// <summary>
        /// JSON review state waiting to be imported into the page. It is cleared on a successful
        /// import or by Clear, and kept otherwise so a later VIEWERREADY can retry.
        /// </summary>
        string pendingViewerSessionStateJson;
        int pendingViewerSessionSourceCount;
        /// <summary>
        /// Paths in the order they were sent to the page. Position i is the viewer's source index
        /// in ALIGN messages, setSourceTransform and getSourceTransformArray.
        /// </summary>
        readonly List<string> currentViewerSources = new List<string>();
        /// <summary>
        /// Path to identity as computed when the federation was loaded. A merge compares a fresh
        /// hash against this value.
        /// </summary>
        readonly Dictionary<string, string> currentViewerSourceIdentities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards the fingerprint cache, because ViewerSourceIdentity runs on thread-pool threads
        /// through Task.Run.
        /// </summary>
        readonly object sourceFingerprintCacheLock = new object();
        readonly Dictionary<string, SourceFingerprintCacheEntry> sourceFingerprintCache = new Dictionary<string, SourceFingerprintCacheEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Current placement per path. It is written by ALIGN messages, by restored placements and
        /// by the live read before a merge, and read when pushing placements back to the page.
        /// </summary>
        readonly Dictionary<string, ModelTransform> modelTransforms = new Dictionary<string, ModelTransform>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, ModelTransform> pendingPlacementBySourceId = new Dictionary<string, ModelTransform>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The newest refresh owns this source, and starting another refresh cancels it.
        /// </summary>
        CancellationTokenSource reviewerRefreshCts;
        /// <summary>
        /// Incremented by each refresh and by Clear. A refresh applies its result only if the
        /// counter still holds the value it took.
        /// </summary>
        int reviewerRefreshGeneration;
        /// <summary>
        /// A cache hit needs the length, the last-write time and the sentinel to match the file as
        /// it is now.
        /// </summary>
        sealed class SourceFingerprintCacheEntry
        {
            public long Length;
            public DateTime LastWriteUtc;
            public string Sentinel;
            public string Identity;
        }
        /// <summary>
        /// Resolves the full path, lower-cased as a cache key. With useCache, it first computes a
        /// cheap sentinel and returns the cached identity if length, last-write time and sentinel
        /// all match. Otherwise it hashes the whole file with SHA-256 in 1 MiB blocks, checking
        /// cancellation between blocks, and combines that hash with the key. Without the cache, as
        /// during merge validation, it always hashes the full file and leaves the cache untouched.
        /// A file that no longer exists throws FileNotFoundException.
        /// </summary>
        string ViewerSourceIdentity(string path, CancellationToken cancellationToken, bool useCache)
        {
            // A null path becomes an empty string, which GetFullPath rejects with an exception
            // before any file access.
            string full = Path.GetFullPath(path ?? string.Empty).Trim();
            FileInfo info = new FileInfo(full);
            if (!info.Exists) throw new FileNotFoundException("IFC source is no longer available. Reload the federation.", full);
            // Lower-casing makes paths that differ only in case share one cache entry and one
            // identity, to match the case-insensitive dictionaries.
            string cacheKey = full.ToLowerInvariant();
            // Length and time are captured before hashing, so the stored entry describes the file
            // as it was seen when the hash began.
            long length = info.Length;
            DateTime modified = info.LastWriteTimeUtc;
            string sentinel = null;
            if (useCache)
            {
                // The sentinel is computed outside the lock, so slow disk reads never block
                // another thread's cache lookup.
                sentinel = ComputeSourceSentinel(full, cancellationToken);
                lock (sourceFingerprintCacheLock)
                {
                    SourceFingerprintCacheEntry cached;
                    if (sourceFingerprintCache.TryGetValue(cacheKey, out cached) && cached != null && cached.Length == info.Length && cached.LastWriteUtc == info.LastWriteTimeUtc && string.Equals(cached.Sentinel, sentinel, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(cached.Identity)) return cached.Identity;
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
            string hash;
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] buffer = new byte[1024 * 1024];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    sha256.TransformBlock(buffer, 0, read, null, 0);
                }
                // An empty final block completes the incremental hash after the last chunk. A
                // zero-length file still gets the SHA-256 of empty input.
                sha256.TransformFinalBlock(new byte[0], 0, 0);
                byte[] digest = sha256.Hash;
                StringBuilder sb = new StringBuilder(digest.Length * 2);
                for (int i = 0; i < digest.Length; i++) sb.Append(digest[i].ToString("x2", CultureInfo.InvariantCulture));
                hash = sb.ToString();
            }
            string identity = BuildViewerSourceIdentity(cacheKey, hash);
            if (useCache)
            {
                lock (sourceFingerprintCacheLock)
                {
                    // With useCache the sentinel was already computed, so the fallback call only
                    // runs when it is null.
                    sourceFingerprintCache[cacheKey] = new SourceFingerprintCacheEntry { Length = length, LastWriteUtc = modified, Sentinel = sentinel ?? ComputeSourceSentinel(full, cancellationToken), Identity = identity };
                }
            }
            return identity;
        }
        /// <summary>
        /// Hashes "&lt;lower-cased full path&gt;\n&lt;hex content hash&gt;" with SHA-256 and keeps
        /// the first 12 bytes as 24 lowercase hex characters. The same content at a different path,
        /// or the same path with different content, yields a different identity.
        /// </summary>
        static string BuildViewerSourceIdentity(string canonical, string contentHash)
        {
            string source = canonical + "\n" + contentHash;
            using (SHA256 sha = SHA256.Create()) {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
                StringBuilder sb = new StringBuilder(24);
                for (int i = 0; i < 12; i++) sb.Append(digest[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
        /// <summary>
        /// Hashes up to three 64 KiB windows, at the start, from 32 KiB before the midpoint, and at
        /// the end, then the 8-byte file length, and returns 64 lowercase hex characters. For a
        /// 1,000,000-byte file the offsets are 0, 467,232 and 934,464. For a 10,240-byte file all
        /// three offsets are 0, and Distinct leaves a single read of 10,240 bytes. Bytes outside
        /// the windows do not affect the result, which is why the cache check pairs it with length
        /// and last-write time.
        /// </summary>
        static string ComputeSourceSentinel(string fullPath, CancellationToken cancellationToken)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long length = stream.Length;
                byte[] buffer = new byte[64 * 1024];
                foreach (long offset in new[] { 0L, Math.Max(0L, length / 2L - 32768L), Math.Max(0L, length - buffer.Length) }.Distinct())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    stream.Position = Math.Min(offset, stream.Length);
                    // The count is clamped to what remains after the offset, so the final window
                    // of a short file reads only the bytes that exist.
                    int remaining = (int)Math.Min(buffer.Length, stream.Length - stream.Position);
                    while (remaining > 0)
                    {
                        int read = stream.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                        if (read <= 0) break;
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        remaining -= read;
                    }
                }
                // BitConverter uses the machine's byte order. The value is compared only against
                // sentinels from this same process, so the order stays consistent.
                byte[] len = BitConverter.GetBytes(length);
                sha.TransformBlock(len, 0, len.Length, null, 0);
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
        /// <summary>
        /// Drops blank identities, sorts the rest ordinally so that list order does not matter,
        /// joins them with newlines and keeps the first 16 bytes of the SHA-256 as 32 hex
        /// characters. Reordering the files keeps the same project id, while adding or changing a
        /// source changes it. Any exception yields "default".
        /// </summary>
        static string ViewerProjectIdentityFromSourceIds(IEnumerable<string> sourceIds) {
            try {
                string material = string.Join("\n", (sourceIds ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).OrderBy(x => x, StringComparer.Ordinal).ToArray());
                using (SHA256 sha = SHA256.Create()) {
                    byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(material));
                    StringBuilder sb = new StringBuilder(32);
                    for (int i = 0; i < 16; i++) sb.Append(digest[i].ToString("x2", CultureInfo.InvariantCulture));
                    return sb.ToString();
                }
            } catch { return "default"; }
        }
        /// <summary>
        /// Records startup files as full paths for the QA host checks, picks the QA output folder
        /// (a temp subfolder by default), builds the controls and wires drag-and-drop, closing and
        /// first-show behaviour. The viewer is not started here; that waits for Shown.
        /// </summary>
        public MainForm(IEnumerable<string> startupFiles, bool virtualQaMode, string virtualQaOutputDir)
        {
            this.virtualQaMode = virtualQaMode;
            if (startupFiles != null) virtualQaStartupFiles.AddRange(startupFiles.Where(x => !string.IsNullOrWhiteSpace(x)).Select(Path.GetFullPath));
            this.virtualQaOutputDir = string.IsNullOrWhiteSpace(virtualQaOutputDir) ? Path.Combine(Path.GetTempPath(), "IFC_Merge_Virtual_QA") : Path.GetFullPath(virtualQaOutputDir);
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen;
            appDir = AppDomain.CurrentDomain.BaseDirectory;
            Text = "IFC Merge v3.65";
            MinimumSize = new Size(1120,720); Size = new Size(1280,820); BackColor=Color.FromArgb(243,246,250);
            Font=new Font("Segoe UI",9.5f);
            AllowDrop=true;
            try{var ico=Path.Combine(appDir,"ifc_merge_icon.ico"); if(File.Exists(ico))Icon=new Icon(ico);}catch{}
            BuildUi();
            DragEnter+=OnDragEnter; DragDrop+=OnDragDrop;
            // Normal closes run twice. The first pass cancels the close, saves the file list and
            // placements, awaits the viewer export, marks the state as persisted and posts Close
            // again. The second pass then takes the persisted branch and disposes the server.
            // e.Cancel must be set before the first await, because WinForms reads it when the
            // handler returns at that await. On shutdown or a Task Manager close, only the
            // synchronous save and the dispose run, and the viewer export is skipped.
            FormClosing+=async (sender,e)=>{
                if(e.CloseReason==CloseReason.WindowsShutDown || e.CloseReason==CloseReason.TaskManagerClosing){ try{SaveSessionState();}catch{} try{ if(server!=null)server.Dispose();}catch{} return; }
                // Closing is refused while a merge runs, so the merge never loses its form or its
                // source locks partway through.
                if(mergeInProgress){ e.Cancel=true; MessageBox.Show(this,"An IFC merge is currently running. Please let the merge finish before closing IFC Merge.","IFC Merge",MessageBoxButtons.OK,MessageBoxIcon.Information); return; }
                if(closeStatePersisted){ if(server!=null)server.Dispose(); return; }
                e.Cancel=true;
                // A repeated close request during the awaited save is cancelled and ignored. Only
                // the first request posts the follow-up Close.
                if(closeStateInProgress) return;
                closeStateInProgress=true;
                SaveSessionState();
                await PersistViewerStateBeforeCloseAsync();
                closeStatePersisted=true;
                closeStateInProgress=false;
                BeginInvoke((MethodInvoker)Close);
            };
            // The viewer is started first because adding files and refreshing need the server and
            // CoreWebView2. Startup files are added without per-file refreshes, followed by one
            // refresh. Outside QA mode, session restore runs next; it returns at once when startup
            // files exist. The update check follows after a 1.2 s pause.
            Shown+=async (s,e)=>{await InitialiseViewer();if(startupFiles!=null){foreach(var f in startupFiles)if(!string.IsNullOrWhiteSpace(f))await AddIfcAsync(f,false);if(startupFiles.Any())await RefreshReviewerFromListAsync();}if(!virtualQaMode){await OfferSessionRestoreAsync(startupFiles);await Task.Delay(1200);await UpdateNotifier.CheckAsync(this);}};
        }
        readonly bool virtualQaMode;
        readonly string virtualQaOutputDir;
        /// <summary>
        /// Each row is six strings: ISO timestamp, status, test id, confidence, detail and an
        /// evidence JSON fragment. Both reports are rendered from this list.
        /// </summary>
        readonly List<string[]> virtualQaRows=new List<string[]>();
        readonly List<string> virtualQaStartupFiles=new List<string>();
        /// <summary>
        /// True from the start of MergeClicked until its finally block. FormClosing reads it to
        /// refuse closing.
        /// </summary>
        bool mergeInProgress;
        /// <summary>
        /// Keeps StartVirtualQaAsync to a single run, even though VIEWERREADY arrives after every
        /// page load.
        /// </summary>
        bool virtualQaStarted;
        /// <summary>
        /// A blank value becomes "step". Invalid file-name characters become '_', then each run of
        /// characters other than letters, digits, '_', '.' and '-' collapses to one '_', and the
        /// result is cut to 80 characters. For example, "Section / cut #2" becomes
        /// "Section___cut_2".
        /// </summary>
        static string VirtualQaSafeName(string value)
        {
            string s=string.IsNullOrWhiteSpace(value)?"step":value.Trim(); foreach(char c in Path.GetInvalidFileNameChars()) s=s.Replace(c,'_'); s=System.Text.RegularExpressions.Regex.Replace(s,"[^A-Za-z0-9_.-]+","_"); return s.Length>80?s.Substring(0,80):s;
        }
        /// <summary>
        /// Runs once, in QA mode only, after the page has reported ready. It logs a start row, runs
        /// the host checks, then calls the page's QA runner, which reports back through VQA
        /// messages. If that call throws, a FAIL row is logged and the run finishes at once with 0
        /// passed and 1 failed.
        /// </summary>
        async Task StartVirtualQaAsync()
        {
            if(!virtualQaMode||virtualQaStarted||webView==null||webView.CoreWebView2==null) return;
            virtualQaStarted=true;
            Directory.CreateDirectory(virtualQaOutputDir);
            virtualQaRows.Add(new[]{DateTime.Now.ToString("O",CultureInfo.InvariantCulture),"INFO","startup","HOST","Deep Virtual Human QA v2 started","{}"});
            await RunVirtualQaHostChecksAsync();
            bool startupFailed=false;
            try{await webView.CoreWebView2.ExecuteScriptAsync("(async()=>{if(!window.runVirtualHumanQA)throw new Error('Virtual QA runner is unavailable');return await window.runVirtualHumanQA();})()");}catch(Exception ex){virtualQaRows.Add(new[]{DateTime.Now.ToString("O",CultureInfo.InvariantCulture),"FAIL","startup","HOST",ex.Message,"{}"}); startupFailed=true;}
            if(startupFailed) await FinishVirtualQaAsync(0,1,0,0,0);
        }
        /// <summary>
        /// Writes a PNG of the current viewer into the screenshots subfolder, named from the
        /// sanitised step id. FileMode.Create overwrites an earlier shot with the same name.
        /// Failure adds a WARN row instead of throwing, so QA keeps going.
        /// </summary>
        async Task CaptureVirtualQaScreenshotAsync(string stepId)
        {
            try
            {
                string dir=Path.Combine(virtualQaOutputDir,"screenshots"); Directory.CreateDirectory(dir); string file=Path.Combine(dir,VirtualQaSafeName(stepId)+".png");
                using(var fs=new FileStream(file,FileMode.Create,FileAccess.Write,FileShare.Read)){ await webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,fs); }
            }catch(Exception ex){virtualQaRows.Add(new[]{DateTime.Now.ToString("O",CultureInfo.InvariantCulture),"WARN",stepId,"HOST","Screenshot failed: "+ex.Message,"{}"});}
        }
        async Task HandleVirtualQaMessageAsync(string msg)
        {
            // Messages have the form VQA|TYPE|fields, percent-encoded. In STEP messages, any
            // fields after the sixth are rejoined with "|", so the evidence may itself contain the
            // separator.
            string[] parts=msg.Split('|'); if(parts.Length<3) return;
            string type=parts[1];
            if(string.Equals(type,"STEP",StringComparison.Ordinal) && parts.Length>=6)
            {
                // For example, "VQA|STEP|PASS|measure_distance|PROVEN|ok" has six parts, so the
                // evidence defaults to "{}". Each field is percent-decoded after splitting, so an
                // encoded "%7C" inside a field does not cause an extra split.
                string stepStatus=Uri.UnescapeDataString(parts[2]??""), test=Uri.UnescapeDataString(parts[3]??""), confidence=Uri.UnescapeDataString(parts[4]??""), detail=Uri.UnescapeDataString(parts[5]??""), evidence=parts.Length>=7?Uri.UnescapeDataString(string.Join("|",parts.Skip(6).ToArray())):"{}";
                virtualQaRows.Add(new[]{DateTime.Now.ToString("O",CultureInfo.InvariantCulture),stepStatus,test,confidence,detail,evidence});
            }
            else if(string.Equals(type,"SCREEN",StringComparison.Ordinal) && parts.Length>=3) await CaptureVirtualQaScreenshotAsync(Uri.UnescapeDataString(parts[2]??"screen"));
            else if(string.Equals(type,"DONE",StringComparison.Ordinal) && parts.Length>=7)
            {
                // For example, "VQA|DONE|40|1|2|0|0" finishes with 40 passed, 1 failed, 2 skipped,
                // 0 incomplete and 0 smoke. A count that fails to parse stays 0.
                int p=0,f=0,s=0,inc=0,sm=0; int.TryParse(parts[2],NumberStyles.Integer,CultureInfo.InvariantCulture,out p); int.TryParse(parts[3],NumberStyles.Integer,CultureInfo.InvariantCulture,out f); int.TryParse(parts[4],NumberStyles.Integer,CultureInfo.InvariantCulture,out s); int.TryParse(parts[5],NumberStyles.Integer,CultureInfo.InvariantCulture,out inc); int.TryParse(parts[6],NumberStyles.Integer,CultureInfo.InvariantCulture,out sm);
                await FinishVirtualQaAsync(p,f,s,inc,sm);
            }
        }
        /// <summary>
        /// For each distinct startup file, it inspects the file and checks GlobalId uniqueness off
        /// the UI thread. A duplicate-GlobalId error is logged as a fixture WARN plus a PASS for
        /// the detection. Any other exception from either step reaches the outer catch as a FAIL
        /// for host_ifc_inspect. It then builds two minimal fixtures, merges them with identity
        /// placements, reopens the output and records the working-set memory before and after.
        /// </summary>
        async Task RunVirtualQaHostChecksAsync()
        {
            long startMemory=0; try{startMemory=Process.GetCurrentProcess().WorkingSet64;}catch{}
            foreach(var path in virtualQaStartupFiles.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var info=await Task.Run(()=>Inspect(path));
                    virtualQaRows.Add(new[]{DateTime.Now.ToString("O",CultureInfo.InvariantCulture),"PASS","host_ifc_inspect","PROVEN",Path.GetFileName(path)+" parsed by the independent C# IFC graph engine","{\"schema\":\""+info.Schema+"\",\"units\":\""+info.Units+"\"}"});
                    try
                    {
                        // The exception filter matches on message text. An integrity failure with
                        // any other message is not caught here and is logged by the outer catch.
                        await Task.Run(()=>IfcGraphEngine.ValidateGuidIntegrity(path));
                        virtualQaRows.Add(new[]{DateTime.Now.ToString("O",CultureInfo.InvariantCulture),"PASS","host_fixture_guid_integrity","PROVEN",Path.GetFileName(path)+" has unique IFC GlobalIds","{}"});
                    }
                    catch(Exception ex) when(ex.Message.IndexOf("Duplicate IFC GlobalId",StringComparison.OrdinalIgnoreCase)>=0)
                    {
                        virtualQaRows.Add(new[]{DateTime.Now.ToString("O",CultureInfo.InvariantCulture),"WARN","host_fixture_guid_integrity","PROVEN","Test fixture defect: "+ex.Message,"{}"});
                        virtualQaRows.Add(new[]{DateTime.Now.ToString("O",CultureInfo.InvariantCulture),"PASS","host_duplicate_guid_guard","PROVEN","IFC Merge correctly detects duplicate GlobalIds and fails closed.","{}"});
                    }
                }
                catch(Exception ex){virtualQaRows.Add(new[]{DateTime.Now.ToString("O",CultureInfo.InvariantCulture),"FAIL","host_ifc_inspect","PROVEN",ex.Message,"{}"});}
            }
            string qaA=Path.Combine(virtualQaOutputDir,"VQA_Clean_A.ifc"), qaB=Path.Combine(virtualQaOutputDir,"VQA_Clean_B.ifc"), qaMerged=Path.Combine(virtualQaOutputDir,"VQA_Merged_RoundTrip.ifc");
            try
            {
                Directory.CreateDirectory(virtualQaOutputDir);
                // Each fixture holds a project, a 3D context, a unit assignment with a millimetre
                // length unit and an origin point. The two differ only in the project GlobalId
                // inserted at {0}, so their GlobalIds are distinct and their units agree.
                File.WriteAllText(qaA,string.Format(CultureInfo.InvariantCulture,"ISO-10303-21;\nHEADER;\nFILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n#1=IFCOWNERHISTORY($,$,$,.ADDED.,$,$,$,0);\n#2=IFCPROJECT('{0}',#1,'VQA',$,$,$,$,(#3),#4);\n#3=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#5,$);\n#4=IFCUNITASSIGNMENT((#6));\n#5=IFCAXIS2PLACEMENT3D(#7,$,$);\n#6=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);\n#7=IFCCARTESIANPOINT((0.,0.,0.));\nENDSEC;\nEND-ISO-10303-21;","0123456789ABCDEFGHIJKL"),new UTF8Encoding(false));
                File.WriteAllText(qaB,string.Format(CultureInfo.InvariantCulture,"ISO-10303-21;\nHEADER;\nFILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n#1=IFCOWNERHISTORY($,$,$,.ADDED.,$,$,$,0);\n#2=IFCPROJECT('{0}',#1,'VQA',$,$,$,$,(#3),#4);\n#3=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#5,$);\n#4=IFCUNITASSIGNMENT((#6));\n#5=IFCAXIS2PLACEMENT3D(#7,$,$);\n#6=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);\n#7=IFCCARTESIANPOINT((0.,0.,0.));\nENDSEC;\nEND-ISO-10303-21;","1123456789ABCDEFGHIJKL"),new UTF8Encoding(false));
                var paths=new List<string>{qaA,qaB}; var transforms=new Dictionary<string,ModelTransform>(StringComparer.OrdinalIgnoreCase); foreach(var p in paths)transforms[p]=new ModelTransform();
                var result=await Task.Run(()=>MergeFiles(paths,qaMerged,transforms));
                var info=await Task.Run(()=>Inspect(qaMerged));
                // The round trip counts as a pass only if the output exists, the merge reported at
                // least one entity and a fresh Inspect of the output returns a schema.
                if(!File.Exists(qaMerged)|| result.Entities<=0 || string.IsNullOrWhiteSpace(info.Schema)) throw new Exception("Merged IFC did not survive independent reopen validation.");
                virtualQaRows.Add(new[]{DateTime.Now.ToString("O",CultureInfo.InvariantCulture),"PASS","host_merge_export_reopen","PROVEN","Two clean IFC fixtures merged, exported and reopened by the independent C# graph parser","{\"entities\":"+result.Entities.ToString(CultureInfo.InvariantCulture)+",\"schema\":\""+info.Schema+"\"}"});
            }
            catch(Exception ex){virtualQaRows.Add(new[]{DateTime.Now.ToString("O",CultureInfo.InvariantCulture),"FAIL","host_merge_export_reopen","PROVEN",ex.Message,"{}"});}
            finally{try{if(File.Exists(qaA))File.Delete(qaA);}catch{} try{if(File.Exists(qaB))File.Delete(qaB);}catch{}}
            long afterMemory=0; try{afterMemory=Process.GetCurrentProcess().WorkingSet64;}catch{}
            // Bytes are converted to MiB with one decimal. For example, 314,572,800 bytes is
            // written as 300.0.
            virtualQaRows.Add(new[]{DateTime.Now.ToString("O",CultureInfo.InvariantCulture),"INFO","host_resource_baseline","OBSERVED","Host memory baseline captured","{\"startMb\":"+(startMemory/1048576.0).ToString("0.0",CultureInfo.InvariantCulture)+",\"afterHostChecksMb\":"+(afterMemory/1048576.0).ToString("0.0",CultureInfo.InvariantCulture)+"}"});
        }
        /// <summary>
        /// The failure total is the larger of the page's reported count and the FAIL rows logged so
        /// far, so host-side failures still count when the page reports 0. The status is FAIL when
        /// that total is above zero, INCOMPLETE when incomplete or smoke is non-zero, and PASS
        /// otherwise. For example, failed=0 with two FAIL rows gives "STATUS FAIL ... FAIL 2" and
        /// exit code 31. The finally block posts Close even if writing a report throws.
        /// </summary>
        async Task FinishVirtualQaAsync(int passed,int failed,int skipped,int incomplete=0,int smoke=0)
        {
            try
            {
                Directory.CreateDirectory(virtualQaOutputDir);
                string reportPath=Path.Combine(virtualQaOutputDir,"VIRTUAL_QA_REPORT.txt");
                var report=new StringBuilder();
                report.AppendLine("IFC Merge v3.65 - Deep Virtual Human QA v2");
                report.AppendLine("Generated: "+DateTime.Now.ToString("O",CultureInfo.InvariantCulture));
                int totalFails=Math.Max(failed,virtualQaRows.Count(r=>r.Length>1&&string.Equals(r[1],"FAIL",StringComparison.OrdinalIgnoreCase)));
                string status=totalFails>0?"FAIL":(incomplete>0||smoke>0?"INCOMPLETE":"PASS");
                report.AppendLine(string.Format(CultureInfo.InvariantCulture,"STATUS {0}   PASS {1}   FAIL {2}   SKIP {3}   INCOMPLETE {4}   SMOKE {5}",status,passed,totalFails,skipped,incomplete,smoke));
                report.AppendLine();
                foreach(var row in virtualQaRows) report.AppendLine(string.Join("\t",row));
                File.WriteAllText(reportPath,report.ToString(),new UTF8Encoding(false));
                var htmlPath=Path.Combine(virtualQaOutputDir,"VIRTUAL_QA_REPORT.html");
                var html=new StringBuilder();
                html.Append("<!doctype html><meta charset=\"utf-8\"><title>IFC Merge Virtual QA</title>");
                html.Append("<style>body{font-family:Segoe UI,Arial;margin:28px;color:#17212b}table{border-collapse:collapse;width:100%}th,td{border:1px solid #d6dde5;padding:7px;text-align:left}.PASS{background:#e9f8ee}.FAIL{background:#fdeaea}.SKIP{background:#fff6d8}.INCOMPLETE{background:#ffe8c2}.WARN{background:#fff1df}.summary{font-size:18px;font-weight:700;margin:16px 0}</style>");
                html.Append("<h1>IFC Merge v3.65 — Deep Virtual Human QA v2</h1>");
                html.Append("<div class=\"summary\">STATUS ").Append(status).Append(" &nbsp; PASS ").Append(passed).Append(" &nbsp; FAIL ").Append(totalFails).Append(" &nbsp; SKIP ").Append(skipped).Append(" &nbsp; INCOMPLETE ").Append(incomplete).Append(" &nbsp; SMOKE ").Append(smoke).Append("</div>");
                html.Append("<table><tr><th>Time</th><th>Status</th><th>Test</th><th>Confidence</th><th>Detail</th><th>Evidence</th></tr>");
                // Each row's status becomes its CSS class, so the PASS, FAIL, SKIP, INCOMPLETE and
                // WARN colours apply. Every cell and the class are HTML-encoded.
                foreach(var row in virtualQaRows){string st=row.Length>1?row[1]:"INFO"; html.Append("<tr class=\"").Append(System.Net.WebUtility.HtmlEncode(st)).Append("\">"); foreach(var cell in row) html.Append("<td>").Append(System.Net.WebUtility.HtmlEncode(cell??"")).Append("</td>"); html.Append("</tr>");}
                html.Append("</table><p>Screenshots: <code>screenshots\\</code></p>");
                File.WriteAllText(htmlPath,html.ToString(),new UTF8Encoding(false));
                await CaptureVirtualQaScreenshotAsync("final");
                // Exit code 31 marks any result other than a full pass, and 0 marks a full pass.
                Environment.ExitCode=(totalFails>0||incomplete>0||smoke>0)?31:0;
            }
            finally{BeginInvoke((MethodInvoker)Close);}
        }
        /// <summary>
        /// Builds the header, a split container with the file panel on the left and the WebView2 on
        /// the right, and the status strip. Sizes that depend on panel widths are set here and then
        /// kept current by anchors and the resize handlers below.
        /// </summary>
        void BuildUi()
        {
            var top=new Panel(); mainHeader=top; top.Dock=DockStyle.Top; top.Height=104; top.BackColor=Color.FromArgb(24,59,105); Controls.Add(top);
            var logo=new PictureBox{Location=new Point(18,12),Size=new Size(58,58),SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.Transparent};
            try{var img=Path.Combine(appDir,"ifc_merge_icon.png"); if(File.Exists(img))logo.Image=Image.FromFile(img);}catch{}
            top.Controls.Add(logo);
            var title=new Label{Text="IFC MERGE",ForeColor=Color.White,Font=new Font("Segoe UI Semibold",22f),AutoSize=true,Location=new Point(88,12)}; top.Controls.Add(title);
            var ver=new Label{Text="v3.65",ForeColor=Color.FromArgb(225,235,245),Font=new Font("Segoe UI Semibold",10f),AutoSize=true,Location=new Point(title.Right+10,24)}; top.Controls.Add(ver);
            var sub=new Label{Text="Merge two or more IFC files and preview the merged model locally.",ForeColor=Color.Gainsboro,AutoSize=true,Location=new Point(91,49)}; top.Controls.Add(sub);
            var site=new LinkLabel{Text="privato.com",LinkColor=Color.White,ActiveLinkColor=Color.LightSkyBlue,AutoSize=true,Location=new Point(91,74)}; site.LinkClicked+=(a,b)=>Process.Start("https://privato.com"); top.Controls.Add(site);
            var email=new LinkLabel{Text="hello@privato.com",LinkColor=Color.White,ActiveLinkColor=Color.LightSkyBlue,AutoSize=true,Location=new Point(230,74)}; email.LinkClicked+=(a,b)=>Process.Start("mailto:hello@privato.com"); top.Controls.Add(email);

            var split=new SplitContainer{Dock=DockStyle.Fill,FixedPanel=FixedPanel.None,IsSplitterFixed=false,SplitterWidth=5,Cursor=Cursors.Default,BackColor=Color.Black}; mainSplit=split;
            split.Panel1.BackColor=Color.White; split.Panel2.BackColor=Color.White; split.Panel1.BorderStyle=BorderStyle.FixedSingle; split.Panel2.BorderStyle=BorderStyle.FixedSingle;
            Controls.Add(split);
            split.BringToFront();
            var splitTip=new ToolTip(); splitTip.SetToolTip(split, "Drag the centre divider left or right to resize the panels.");
            // Gives the left panel 20.5% of the width, held between 285 and (width − 700 −
            // splitter). For example, 1920 px gives 393, while 1280 px gives 262, which is raised
            // to 285. Widths below 900 are treated as 900, where the upper bound of 195 is lifted
            // back to 285. The assignment runs only when it leaves room for the splitter.
            Action applySplit=()=>
            {
                try
                {
                    int total=Math.Max(split.ClientSize.Width, 900);
                    int desiredLeft=(int)(total*0.205);
                    int minLeft=285, minRight=700;
                    int maxLeft=Math.Max(minLeft, total-minRight-split.SplitterWidth);
                    if(desiredLeft<minLeft)desiredLeft=minLeft;
                    if(desiredLeft>maxLeft)desiredLeft=maxLeft;
                    if(desiredLeft>0 && desiredLeft < total-split.SplitterWidth) split.SplitterDistance=desiredLeft;
                }catch{}
            };
            split.HandleCreated+=(a,b)=>{try{BeginInvoke(applySplit);}catch{}};
            // This runs on every size change, so a divider position dragged by hand is reset to
            // the computed split the next time the container resizes.
            split.SizeChanged+=(a,b)=>applySplit();
            // The splitter cursor shows when the pointer is within max(4, splitter width + 1)
            // pixels of the divider; 6 px with the 5 px splitter. For example, a divider at 393
            // and a pointer at X=398 give a distance of 5, so VSplit is shown.
            split.MouseMove+=(sender,e)=>
            {
                try
                {
                    int d=split.SplitterDistance;
                    split.Cursor=Math.Abs(e.X-d)<=Math.Max(4,split.SplitterWidth+1)?Cursors.VSplit:Cursors.Default;
                }
                catch{split.Cursor=Cursors.Default;}
            };
            split.MouseLeave+=(a,b)=>split.Cursor=Cursors.Default;
            split.Panel1.Cursor=Cursors.Default; split.Panel2.Cursor=Cursors.Default;
            Control left=split.Panel1, right=split.Panel2;
            // The form, this panel and the list share one pair of drag handlers, so a drop works
            // on any of them.
            var drop=new Panel{Location=new Point(12,12),Size=new Size(left.Width-24,58),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right,BorderStyle=BorderStyle.FixedSingle,AllowDrop=true}; drop.DragEnter+=OnDragEnter; drop.DragDrop+=OnDragDrop; left.Controls.Add(drop);
            var dragTitle=new Label{Text="DROP IFC FILES HERE",Font=new Font("Segoe UI Semibold",12.5f),ForeColor=Color.FromArgb(36,93,160),AutoSize=true,Location=new Point(15,8)}; drop.Controls.Add(dragTitle);
            var dragText=new Label{Text="Drop IFC files here",ForeColor=Color.FromArgb(90,102,114),AutoSize=true,Location=new Point(14,33)}; drop.Controls.Add(dragText);
            add.Text="+ Add IFC"; add.Size=new Size(86,27); add.Anchor=AnchorStyles.Top|AnchorStyles.Right; add.FlatStyle=FlatStyle.Flat; add.BackColor=Color.FromArgb(36,93,160); add.ForeColor=Color.White; add.Click+=AddClicked; drop.Controls.Add(add);
            // Keeps the Add button 12 px from the panel's right edge but never left of x=220, so
            // it does not cover the drop labels on a narrow panel.
            Action positionAddButton=()=>{try{int x=Math.Max(220,drop.ClientSize.Width-add.Width-12); add.Location=new Point(x,14); add.BringToFront();}catch{}};
            drop.Resize+=(s,e)=>positionAddButton();
            drop.HandleCreated+=(s,e)=>{try{BeginInvoke(positionAddButton);}catch{}};
            list.View=View.Details; list.BorderStyle=BorderStyle.FixedSingle; list.CheckBoxes=true; list.FullRowSelect=true; list.HideSelection=false; list.AllowDrop=true; list.Location=new Point(12,78); list.Size=new Size(left.Width-24,292); list.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
            // Schema, Geo and Entities have zero width. They stay as hidden sub-items that
            // AuditClicked reads by index.
            list.Columns.Add("Use",34); list.Columns.Add("\U0001F441",34); list.Columns.Add("IFC file",190); list.Columns.Add("Units",54); list.Columns.Add("Schema", 0); list.Columns.Add("Geo", 0); list.Columns.Add("Entities", 0); list.DragEnter+=OnDragEnter; list.DragDrop+=OnDragDrop;
            // Only a click in column 1 toggles visibility. isVisible is the new state: a row not
            // showing the eye becomes visible again. For example, clicking an eye sets the hidden
            // glyph and sends setSourceVisibility(index,false). The row index is passed as the
            // viewer source index, and any script failure is ignored.
            list.MouseClick+=async (sender,e)=>{
                try {
                    var info = list.HitTest(e.Location);
                    if (info.Item == null || info.SubItem == null) return;
                    int idx = info.Item.SubItems.IndexOf(info.SubItem);
                    if (idx != 1) return;
                    bool isVisible = info.Item.SubItems[1].Text != "\U0001F441";
                    info.Item.SubItems[1].Text = isVisible ? "\U0001F441" : "\u2298";
                    int sidx = info.Item.Index;
                    if (sidx >= 0 && webView.CoreWebView2 != null) {
                        string script = "if(window.setSourceVisibility) window.setSourceVisibility(" + sidx.ToString(CultureInfo.InvariantCulture) + "," + (isVisible ? "true" : "false") + ");";
                        await webView.CoreWebView2.ExecuteScriptAsync(script);
                    }
                } catch { }
            };
            left.Controls.Add(list);
            // Removed rows are dropped from the list only; their modelTransforms entries stay. The
            // refresh is started without being awaited.
            remove.Text="Remove"; remove.Location=new Point(12,380); remove.Size=new Size(62,31); remove.Anchor=AnchorStyles.Bottom|AnchorStyles.Left; remove.Click+=(a,b)=>{foreach(ListViewItem i in list.SelectedItems)list.Items.Remove(i);RefreshReviewerFromListAsync();};left.Controls.Add(remove);
            // Needs exactly one selected row that is not already first. Viewer source indices
            // follow list order, so the move is followed by a refresh that reloads the federation.
            var up=new Button{Text="Move Up",Location=new Point(80,380),Size=new Size(72,31),Anchor=AnchorStyles.Bottom|AnchorStyles.Left}; up.Click+=(a,b)=>{if(list.SelectedItems.Count!=1)return; var it=list.SelectedItems[0]; int i=it.Index; if(i<=0)return; list.Items.RemoveAt(i); list.Items.Insert(i-1,it); it.Selected=true; it.Focused=true; RefreshReviewerFromListAsync();}; left.Controls.Add(up);
            // Mirrors Move Up, stopping at the last row.
            var down=new Button{Text="Move Down",Location=new Point(158,380),Size=new Size(84,31),Anchor=AnchorStyles.Bottom|AnchorStyles.Left}; down.Click+=(a,b)=>{if(list.SelectedItems.Count!=1)return; var it=list.SelectedItems[0]; int i=it.Index; if(i>=list.Items.Count-1)return; list.Items.RemoveAt(i); list.Items.Insert(i+1,it); it.Selected=true; it.Focused=true; RefreshReviewerFromListAsync();}; left.Controls.Add(down);
            // Raising the generation makes any refresh still hashing discard its result. The
            // server's sources and the staged review state are cleared too, so a later VIEWERREADY
            // has nothing to import, and the page returns to its empty home view.
            clear.Text="Clear"; clear.Location=new Point(248,380); clear.Size=new Size(58,31); clear.Anchor=AnchorStyles.Bottom|AnchorStyles.Left; clear.Click+=(a,b)=>{list.Items.Clear();modelTransforms.Clear();Interlocked.Increment(ref reviewerRefreshGeneration);currentViewerSources.Clear();pendingViewerSessionStateJson=null;pendingViewerSessionSourceCount=0;server?.SetSources(new string[0],new string[0]);output.Clear();lastMerged=null;ShowViewerHome();}; left.Controls.Add(clear);
            audit.Text="Preflight Audit"; audit.Location=new Point(12,416); audit.Size=new Size(left.Width-24,31); audit.Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right; audit.Click+=AuditClicked; left.Controls.Add(audit);

            var options=new GroupBox{FlatStyle=FlatStyle.Standard,ForeColor=Color.Black,Text="Merge Options",Location=new Point(12,454),Size=new Size(left.Width-24,62),Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right}; left.Controls.Add(options);
            strictUnits.Text="Same length units required (safety)"; strictUnits.Checked=true; strictUnits.Enabled=false; strictUnits.AutoSize=true; strictUnits.Location=new Point(14,28); options.Controls.Add(strictUnits);
            var note=new Label{Text="Internal viewer only - no installed IFC viewer is launched.",ForeColor=Color.DimGray,AutoSize=true,Location=new Point(175,29)}; options.Controls.Add(note);
            var outLabel=new Label{Text="Output IFC",AutoSize=true,Location=new Point(12,530),Anchor=AnchorStyles.Bottom|AnchorStyles.Left}; left.Controls.Add(outLabel);
            output.Location=new Point(82,526); output.Size=new Size(left.Width-175,27); output.Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right; left.Controls.Add(output);
            browse.Text="Browse"; browse.Location=new Point(left.Width-98,524); browse.Size=new Size(86,31); browse.Anchor=AnchorStyles.Bottom|AnchorStyles.Right; browse.Click+=BrowseClicked; left.Controls.Add(browse);
            merge.Text="MERGE IFC"; merge.Font=new Font("Segoe UI Semibold",12f); merge.Location=new Point(12,565); merge.Size=new Size(left.Width-24,48); merge.Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right; merge.FlatStyle=FlatStyle.Flat; merge.BackColor=Color.FromArgb(18,129,87); merge.ForeColor=Color.White; merge.Click+=MergeClicked; left.Controls.Add(merge);
            var tutorialBottom=new Button{Text="Tutorial",Height=30,Width=88,FlatStyle=FlatStyle.Flat,Margin=new Padding(0,0,6,0)}; tutorialBottom.Click+=(a,b)=>{MessageBox.Show("IFC Merge v3.65 - Quick Tutorial\r\n\r\n1. Add IFC files and run Preflight Audit.\r\n2. Navigate: left-drag Orbit, middle-drag Pan, wheel Zoom.\r\n3. Placement: Move commits on point 2; Align commits on the final point; Rotate uses preview + Apply.\r\n4. Section opens in Pick Face. Click faces to add multiple cuts; left-drag still Orbits. Each cut keeps its own scissors handle.\r\n5. Measure: Distance, Horizontal, Vertical, Shortest H/V, Slope, XYZ, Angle, Chain and Area. Dimensions remain until deleted or cleared.\r\n6. Review with Properties, Compare, Clash, Markups, Saved Views and Snapshots.\r\n7. When the federation is correct, click MERGE IFC.\r\n\r\nTip: active commands have a stronger border. Press Esc to cancel a command.\r\nFull manual: docs\\IFC_Merge_User_Manual.md\r\n\r\nRVT import is not included.","IFC Merge v3.65 - Tutorial",MessageBoxButtons.OK,MessageBoxIcon.Information);};
            // The finally block restores the label and re-enables the button even when the check
            // throws.
            var updatesBottom=new Button{Text="Updates",Height=30,Width=76,FlatStyle=FlatStyle.Flat,Margin=new Padding(0,0,6,0)}; var toolTipUpdatesBottom=new ToolTip(); toolTipUpdatesBottom.SetToolTip(updatesBottom, "Check for Updates"); updatesBottom.Click+=async (a,b)=>{updatesBottom.Enabled=false;string oldText=updatesBottom.Text;updatesBottom.Text="Checking...";try{await UpdateNotifier.CheckNowAsync(this);}finally{updatesBottom.Text=oldText;updatesBottom.Enabled=true;}};
            // When no mail handler can be started, the contact details are shown in a message box
            // instead.
            var contactBottom=new Button{Text="Contact",Height=30,Width=88,FlatStyle=FlatStyle.Flat,Margin=new Padding(0,0,6,0)}; contactBottom.Click+=(a,b)=>{try{Process.Start("mailto:hello@privato.com?subject=IFC%20Merge%20Support");}catch{MessageBox.Show("hello@privato.com\r\nhttps://privato.com","IFC Merge - Contact");}};
            var settingsBottom=new Button{Text="Settings",Height=30,Width=88,FlatStyle=FlatStyle.Flat,Margin=new Padding(0)}; settingsBottom.Click+=(a,b)=>ShowSettingsDialog();
            var utilityRow=new FlowLayoutPanel{FlowDirection=FlowDirection.LeftToRight,WrapContents=false,Location=new Point(12,619),Size=new Size(left.Width-24,34),Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right,Padding=new Padding(0)};
            left.Controls.Add(utilityRow);
            utilityRow.Controls.Add(tutorialBottom);
            utilityRow.Controls.Add(updatesBottom);
            utilityRow.Controls.Add(contactBottom);
            utilityRow.Controls.Add(settingsBottom);
            // Splits the row into four equal buttons, allowing 18 px for three 6 px right margins,
            // with a minimum of 58. For example, a 340 px row gives (340 − 18) / 4 = 80 px each.
            utilityRow.Resize+=(a,b)=>{try{int w=Math.Max(58,(utilityRow.ClientSize.Width-18)/4);tutorialBottom.Width=w;updatesBottom.Width=w;contactBottom.Width=w;settingsBottom.Width=w;}catch{}};

            // The browser control is resized by hand to the right panel's client area, never below
            // 100 × 100.
            webView.Location=new Point(0,0); webView.Size=new Size(right.Width,right.Height); webView.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right; right.Controls.Add(webView);right.Resize+=(a,b)=>{try{webView.Location=new Point(0,0);webView.Size=new Size(Math.Max(100,right.ClientSize.Width),Math.Max(100,right.ClientSize.Height));}catch{}};

            status.Dock=DockStyle.Bottom; status.Height=26; status.Padding=new Padding(8,4,8,2); status.Text="Ready - add two or more IFC files."; status.BackColor=Color.FromArgb(248,249,251); Controls.Add(status); status.BringToFront();
        }
        SplitContainer mainSplit;
        Panel mainHeader;
        bool fullViewerMode;
        int savedSplitterDistance;
        bool closeStatePersisted;
        bool closeStateInProgress;
        /// <summary>
        /// Collapses or restores the file panel; the page asks for this with "UI|FILES".
        /// </summary>
        void ToggleFilePanel()
        {
            if(mainSplit==null)return;
            bool show=mainSplit.Panel1Collapsed;
            mainSplit.Panel1Collapsed=!show;
            status.Text=show?"File panel restored.":"File panel hidden.";
        }
        /// <summary>
        /// Hides the header, status strip and file panel together, and restores them in reverse.
        /// The saved divider distance is reapplied only if it still fits the current width.
        /// </summary>
        void ToggleFullViewer()
        {
            if(mainSplit==null||mainHeader==null)return;
            fullViewerMode=!fullViewerMode;
            if(fullViewerMode)
            {
                try{savedSplitterDistance=mainSplit.SplitterDistance;}catch{}
                mainSplit.Panel1Collapsed=true;
                mainHeader.Visible=false;
                status.Visible=false;
            }
            else
            {
                mainHeader.Visible=true;
                status.Visible=true;
                mainSplit.Panel1Collapsed=false;
                try{if(savedSplitterDistance>0 && savedSplitterDistance<(mainSplit.ClientSize.Width-mainSplit.SplitterWidth))mainSplit.SplitterDistance=savedSplitterDistance;}catch{}
            }
        }
        /// <summary>
        /// Opens Explorer with the last merged file selected, or explains in the status bar that no
        /// merge exists yet.
        /// </summary>
        void OpenSavedFolder()
        {
            if(!string.IsNullOrWhiteSpace(lastMerged) && File.Exists(lastMerged))Process.Start("explorer.exe","/select,\""+lastMerged+"\"");
            else status.Text="Merge an IFC first to enable the saved-folder command.";
        }
        /// <summary>
        /// Only one rebuild runs at a time. The old control is removed and disposed, and a new
        /// WebView2 takes its parent, z-order index, dock and bounds. InitialiseViewer reuses the
        /// running server, and a refresh reloads the current list. A failed InitialiseViewer has
        /// already shown its own message, so the method simply returns; any other exception asks
        /// the user to reopen. The flag is reset in finally.
        /// </summary>
        async Task RecreateViewerWebViewAsync()
        {
            if(Interlocked.Exchange(ref viewerRecoveryInProgress,1)!=0) return;
            try
            {
                var oldParent=webView.Parent;
                int oldIndex=oldParent==null?-1:oldParent.Controls.GetChildIndex(webView);
                var oldDock=webView.Dock;
                var oldBounds=webView.Bounds;
                try { if(oldParent!=null)oldParent.Controls.Remove(webView); } catch {}
                try { webView.Dispose(); } catch {}
                webView=new WebView2();
                webView.Dock=oldDock;
                webView.Bounds=oldBounds;
                if(oldParent!=null){oldParent.Controls.Add(webView);if(oldIndex>=0)oldParent.Controls.SetChildIndex(webView,oldIndex);}
                if(!await InitialiseViewer())return;
                await RefreshReviewerFromListAsync();
                status.Text="3D viewer restarted.";
            }
            catch(Exception)
            {
                MessageBox.Show(this,"The 3D viewer stopped unexpectedly and could not be restarted automatically.\r\n\r\nPlease reopen IFC Merge.","IFC Merge Viewer",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            }
            finally{Interlocked.Exchange(ref viewerRecoveryInProgress,0);}
        }
        /// <summary>
        /// Needs a "viewer" folder beside the executable. The server is started only once, while
        /// the WebView2 core and its handlers are set up for each new control, so a rebuilt viewer
        /// gets fresh handlers. Dev tools, default context menus and the status bar are disabled.
        /// On success the page opens on its home view; any failure shows a message and returns
        /// false.
        /// </summary>
        async Task<bool> InitialiseViewer()
        {
            try
            {
                var root=Path.Combine(appDir,"viewer");
                if(!Directory.Exists(root)) throw new Exception("Viewer assets folder is missing.");
                if(server==null){server=new LocalViewerServer(root);server.Start();}
                await webView.EnsureCoreWebView2Async(null);
                webView.CoreWebView2.Settings.AreDevToolsEnabled=false; webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled=false; webView.CoreWebView2.Settings.IsStatusBarEnabled=false;
                // Render-process exits reload the page. A browser-process exit rebuilds the whole
                // control. Both are posted with BeginInvoke so they run on the UI thread, and the
                // kind is compared by enum name.
                webView.CoreWebView2.ProcessFailed+=(sender,e)=>
                {
                    try
                    {
                        string kind=e.ProcessFailedKind.ToString();
                        if(string.Equals(kind,"RenderProcessExited",StringComparison.OrdinalIgnoreCase) || string.Equals(kind,"FrameRenderProcessExited",StringComparison.OrdinalIgnoreCase))BeginInvoke((Action)(()=>{try{webView.Reload();}catch{}}));
                        else if(string.Equals(kind,"BrowserProcessExited",StringComparison.OrdinalIgnoreCase))BeginInvoke((Action)(async ()=>{await RecreateViewerWebViewAsync();}));
                    }catch(Exception){}
                };
                webView.CoreWebView2.NavigationStarting+=(sender,e)=>
                {
                    // Every navigation outside the local server's scheme, host and port is
                    // cancelled, and so is any navigation while no server exists.
                    if(server==null||string.IsNullOrWhiteSpace(e.Uri)||!IsTrustedViewerUri(e.Uri))e.Cancel=true;
                };
                // Setting Handled without supplying a window means no pop-up opens.
                webView.CoreWebView2.NewWindowRequested+=(sender,e)=>e.Handled=true;
                // After each page load, each row's visibility glyph is pushed to the page by list
                // index, so a reload or a new URL keeps the hidden sources hidden.
                webView.CoreWebView2.NavigationCompleted+=async (a,b)=>{try{var viewerItems=list.Items.Cast<ListViewItem>().ToList();for(int i=0;i<viewerItems.Count;i++){bool isVis=viewerItems[i].SubItems.Count>1 && viewerItems[i].SubItems[1].Text=="\U0001F441";string script="if(window.setSourceVisibility) window.setSourceVisibility("+i.ToString(CultureInfo.InvariantCulture)+","+(isVis?"true":"false")+");";await webView.CoreWebView2.ExecuteScriptAsync(script);}}catch{}};

                // Messages from other origins and empty or non-string messages are dropped. The
                // rest are dispatched by exact value or prefix. Exceptions are swallowed so a
                // malformed message cannot disturb the UI.
                webView.CoreWebView2.WebMessageReceived+=async (sender, e) =>
                {
                    try{
                        if(server==null||string.IsNullOrWhiteSpace(e.Source)||!IsTrustedViewerUri(e.Source))return;
                        string msg = e.TryGetWebMessageAsString();
                        if(string.IsNullOrWhiteSpace(msg))return;
                        if(msg.StartsWith("VQA|",StringComparison.Ordinal))
                        {
                            await HandleVirtualQaMessageAsync(msg);
                            return;
                        }
                        if(string.Equals(msg,"UI|FILES"))
                        {
                            ToggleFilePanel();
                            return;
                        }
                        if(string.Equals(msg,"UI|FULL"))
                        {
                            ToggleFullViewer();
                            return;
                        }
                        if(string.Equals(msg,"UI|FOLDER"))
                        {
                            OpenSavedFolder();
                            return;
                        }
                        // "VIEWERREADY|n" is acted on only when n equals the number of sources
                        // last sent, so a report from an earlier page load is ignored. The
                        // placements and staged review state are then pushed, and QA starts if
                        // enabled.
                        if(msg.StartsWith("VIEWERREADY|",StringComparison.Ordinal))
                        {
                            int reported;
                            if(int.TryParse(msg.Substring("VIEWERREADY|".Length),NumberStyles.Integer,CultureInfo.InvariantCulture,out reported) && reported==currentViewerSources.Count)
                            {
                                await SyncViewerPlacementStateAsync(reported);
                                if(virtualQaMode) await StartVirtualQaAsync();
                            }
                            return;
                        }
                        if(msg.StartsWith("SESSIONSTATE|",StringComparison.Ordinal))
                        {
                            try
                            {
                                // A raw payload above 24 MiB (25,165,824 characters) is dropped
                                // with no warning. After decoding, the usual 8 MiB byte limit
                                // decides between an atomic write and a warning.
                                string payload=msg.Substring("SESSIONSTATE|".Length);
                                if(payload.Length>(24*1024*1024))return; // allow encoded payload headroom; decoded state is capped below
                                string decoded=Uri.UnescapeDataString(payload);
                                if(Encoding.UTF8.GetByteCount(decoded)<=MaxViewerSessionStateBytes)AtomicWriteAllText(SessionViewerStatePath,decoded,new UTF8Encoding(false));
                                else ShowViewerStatePersistenceWarning("Viewer state was not saved because the review data exceeded the 8 MB safety limit.\r\n\r\nYour IFC files are unaffected, but the latest review annotations/state could not be persisted.");
                            }
                            catch(Exception)
                            {
                                ShowViewerStatePersistenceWarning("Viewer review state could not be saved to disk.\r\n\r\nYour IFC files are unaffected, but the latest review annotations/state may not be available after restart.");
                            }
                            return;
                        }
                        // "VIS|i|state" only updates the glyph of list row i; "1" or "true" in any
                        // case means visible. An index outside the list is ignored.
                        if(msg.StartsWith("VIS|",StringComparison.Ordinal))
                        {
                            string[] m=msg.Split('|');
                            int idx;
                            if(m.Length==3 && int.TryParse(m[1],NumberStyles.Integer,CultureInfo.InvariantCulture,out idx) && idx>=0 && idx<list.Items.Count)
                            {
                                bool isVis = m[2]=="1" || string.Equals(m[2],"true",StringComparison.OrdinalIgnoreCase);
                                ListViewItem row=list.Items[idx];
                                if(row.SubItems.Count>1)row.SubItems[1].Text = isVis ? "\U0001F441" : "\u25CB";
                            }
                        }
                        else if(msg.StartsWith("ALIGN|",StringComparison.Ordinal))
                        {
                            // "ALIGN|i|tx|ty|tz|rx|ry|rz" must have exactly eight fields. Any
                            // parse failure, non-finite value, out-of-range value or bad index
                            // ends handling silently. For example, "ALIGN|1|1500|0|0|0|0|90"
                            // stores X=1500, Rz=90 for viewer source 1.
                            string[] m = msg.Split('|');
                            if(m.Length == 8)
                            {
                                int idx; double tx, ty, tz, rx, ry, rz;
                                if(!int.TryParse(m[1],NumberStyles.Integer,CultureInfo.InvariantCulture,out idx)) return;
                                if(!double.TryParse(m[2],NumberStyles.Float,CultureInfo.InvariantCulture,out tx)) return;
                                if(!double.TryParse(m[3],NumberStyles.Float,CultureInfo.InvariantCulture,out ty)) return;
                                if(!double.TryParse(m[4],NumberStyles.Float,CultureInfo.InvariantCulture,out tz)) return;
                                if(!double.TryParse(m[5],NumberStyles.Float,CultureInfo.InvariantCulture,out rx)) return;
                                if(!double.TryParse(m[6],NumberStyles.Float,CultureInfo.InvariantCulture,out ry)) return;
                                if(!double.TryParse(m[7],NumberStyles.Float,CultureInfo.InvariantCulture,out rz)) return;
                                if(double.IsNaN(tx) || double.IsInfinity(tx) || Math.Abs(tx)>1e9) return;
                                if(double.IsNaN(ty) || double.IsInfinity(ty) || Math.Abs(ty)>1e9) return;
                                if(double.IsNaN(tz) || double.IsInfinity(tz) || Math.Abs(tz)>1e9) return;
                                if(double.IsNaN(rx) || double.IsInfinity(rx) || Math.Abs(rx)>1e6) return;
                                if(double.IsNaN(ry) || double.IsInfinity(ry) || Math.Abs(ry)>1e6) return;
                                if(double.IsNaN(rz) || double.IsInfinity(rz) || Math.Abs(rz)>1e6) return;
                                // The index is looked up in currentViewerSources, the order the
                                // page was given, and not in the list, which may have been
                                // reordered since.
                                if(idx<0 || idx>=currentViewerSources.Count) return;
                                string p = currentViewerSources[idx];
                                modelTransforms[p] = new ModelTransform { X=tx, Y=ty, Z=tz, Rx=rx, Ry=ry, Rz=rz };
                                status.Text="Live placement updated for " + Path.GetFileName(p) + ". MERGE IFC will use this placement.";
                            }
                        }
                    }catch{}
                };

                ShowViewerHome(); status.Text="Ready.";return true;
            }
            catch(Exception ex)
            {
                status.Text="Viewer could not start."; MessageBox.Show("The viewer could not start.\r\n\r\n"+ex.Message+"\r\n\r\nThe app does not use or launch your installed IFC viewers.","IFC Merge - Internal Viewer",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return false;
            }
        }
        /// <summary>
        /// Pushes every source's stored placement by viewer index in "R" format, using a default
        /// transform where none exists; the final false is passed to setSourceTransform. Staged
        /// review state is then imported only when its expected source count matches the page's
        /// report. It is cleared only when the import returns true and kept otherwise for a retry.
        /// </summary>
        async Task SyncViewerPlacementStateAsync(int reportedSources)
        {
            if(webView==null || webView.CoreWebView2==null)return;
            if(reportedSources!=currentViewerSources.Count)return;
            for(int i=0;i<currentViewerSources.Count;i++)
            {
                ModelTransform transform;
                if(!modelTransforms.TryGetValue(currentViewerSources[i],out transform) || transform==null)transform=new ModelTransform();
                string command=string.Format(CultureInfo.InvariantCulture,"if(window.setSourceTransform)window.setSourceTransform({0},{1:R},{2:R},{3:R},{4:R},{5:R},{6:R},false);",i,transform.X,transform.Y,transform.Z,transform.Rx,transform.Ry,transform.Rz);
                await webView.CoreWebView2.ExecuteScriptAsync(command);
            }
            if(!string.IsNullOrWhiteSpace(pendingViewerSessionStateJson) && pendingViewerSessionSourceCount==reportedSources)
            {
                // Base64 keeps the script literal free of quotes, backslashes and line breaks, so
                // the JSON cannot end the string early.
                string b64=Convert.ToBase64String(Encoding.UTF8.GetBytes(pendingViewerSessionStateJson));
                string result=await webView.CoreWebView2.ExecuteScriptAsync("importSessionState(JSON.parse(atob('"+b64+"')),false)");
                // ExecuteScriptAsync returns JSON, so a boolean true arrives as the text "true".
                if(string.Equals((result??string.Empty).Trim(),"true",StringComparison.OrdinalIgnoreCase)) { pendingViewerSessionStateJson=null; pendingViewerSessionSourceCount=0; }
                else ShowViewerStatePersistenceWarning("Saved review state could not be restored into the viewer.\r\n\r\nThe pending state has been kept so it can be retried; your IFC files are unaffected.");
            }
        }
        /// <summary>
        /// Loads index.html with no query, which is the page's empty view; it does nothing until
        /// the viewer is ready.
        /// </summary>
        void ShowViewerHome(){if(server==null||webView.CoreWebView2==null)return;webView.Source=new Uri(server.BaseUrl+"index.html");}
        /// <summary>
        /// Registers the model and sources with the server, then rebuilds the path and identity
        /// lists in page order. Any placement saved last session under a matching identity is
        /// applied. It then navigates to index.html with the file, unit, source count, names,
        /// identities, project id, the server's access token and a tick stamp. When the identity
        /// count differs from the path count, it stops before navigating.
        /// </summary>
        void LoadInternalPreview(string modelPath,string units,List<string> sourcePaths,string[] sourceIdentityList)
        {
            if(server==null || webView.CoreWebView2==null){status.Text="Viewer is not ready.";return;}
            if(!string.IsNullOrWhiteSpace(modelPath)) server.SetModel(modelPath,sourceIdentityList!=null && sourceIdentityList.Length>0?sourceIdentityList[0]:null);
            server.SetSources(sourcePaths,sourceIdentityList);
            currentViewerSources.Clear();
            currentViewerSourceIdentities.Clear();
            if(sourcePaths!=null)
            {
                currentViewerSources.AddRange(sourcePaths);
                // Each source's identity is recorded and any placement saved last session under
                // that identity is applied once, then dropped, so a later refresh keeps the live
                // placement. A clone is stored, so later edits never alter the saved entry.
                for(int i=0;i<sourcePaths.Count && i<sourceIdentityList.Length;i++)
                {
                    currentViewerSourceIdentities[sourcePaths[i]]=sourceIdentityList[i];
                    ModelTransform pending;
                    if(pendingPlacementBySourceId.TryGetValue(sourceIdentityList[i],out pending) && pending!=null){ modelTransforms[sourcePaths[i]]=pending.Clone(); pendingPlacementBySourceId.Remove(sourceIdentityList[i]); }
                }
            }
            lastMergedUnits = string.IsNullOrWhiteSpace(units) ? "unknown" : units;
            string u=Uri.EscapeDataString(lastMergedUnits);
            int nSources=sourcePaths==null ? 0 : sourcePaths.Count;
            string names=Uri.EscapeDataString(sourcePaths==null ? "" : string.Join("|", sourcePaths.Select(p=>Path.GetFileName(p)).ToArray()));
            if(sourceIdentityList==null || sourceIdentityList.Length!=nSources){status.Text="Could not prepare stable source identities. Reload the federation.";return;}
            string projectIdentity=ViewerProjectIdentityFromSourceIds(sourceIdentityList);
            string sids=Uri.EscapeDataString(string.Join("|", sourceIdentityList));
            // RefreshReviewerFromListAsync always passes the first path as the model, so
            // "/model.ifc" is chosen there. "/source0.ifc" applies only when no model path is
            // given.
            string file=!string.IsNullOrWhiteSpace(modelPath) ? "/model.ifc" : (nSources>0 ? "/source0.ifc":"");
            // Names are joined with "|" and then escaped. For example, two sources become
            // "names=A.ifc%7CB.ifc&sources=2". The tick value makes each URL unique, so every
            // refresh triggers a fresh navigation.
            string targetUrl=server.BaseUrl+"index.html?file="+Uri.EscapeDataString(file)+"&unit="+u+"&sources="+nSources.ToString(CultureInfo.InvariantCulture)+"&names="+names+"&sids="+sids+"&pid="+Uri.EscapeDataString(projectIdentity)+"&key="+Uri.EscapeDataString(server.AccessToken)+"&t="+DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
            webView.Source=new Uri(targetUrl);
            if(nSources==1)status.Text="1 IFC loaded. Merge is optional.";
            else status.Text=nSources.ToString(CultureInfo.InvariantCulture)+" IFCs loaded. Align/review now; merge when ready.";
        }
        /// <summary>
        /// The newest refresh wins. It swaps in its own cancellation source and cancels and
        /// disposes the previous one. An empty list resets the viewer. Otherwise the units come
        /// from the first row and identities are hashed off the UI thread. After the await, the
        /// result is dropped if it was cancelled, if a newer refresh or Clear has changed the
        /// generation, or if the form is going away. The finally block clears the shared field only
        /// when it still holds this refresh's source.
        /// </summary>
        async Task RefreshReviewerFromListAsync()
        {
            CancellationTokenSource refreshCts = new CancellationTokenSource();
            // The token is taken before the source can be disposed by a newer refresh.
            CancellationToken refreshToken = refreshCts.Token;
            CancellationTokenSource previousRefreshCts = Interlocked.Exchange(ref reviewerRefreshCts, refreshCts);
            if (previousRefreshCts != null) {
                try { previousRefreshCts.Cancel(); } catch { }
                previousRefreshCts.Dispose();
            }
            try
            {
                if(server==null||webView==null||webView.IsDisposed||webView.CoreWebView2==null)return;
                // For example, refresh A takes 5 and refresh B takes 6. When A's hashing ends, 5 ≠
                // 6, so A returns without navigating.
                int generation = Interlocked.Increment(ref reviewerRefreshGeneration);
                var paths = list.Items.Cast<ListViewItem>().Select(i=>(string)i.Tag).ToList();
                if(paths.Count==0)
                {
                    currentViewerSources.Clear();
                    currentViewerSourceIdentities.Clear();
                    server.SetSources(new string[0],new string[0]);
                    ShowViewerHome();
                    status.Text="Ready - add IFC files to review.";
                    return;
                }
                string units = "unknown";
                var first = list.Items.Cast<ListViewItem>().FirstOrDefault();
                if (first != null && first.SubItems.Count > 3) units = first.SubItems[3].Text;
                status.Text = "Preparing secure model identities...";
                // Passing the token to Task.Run skips the work if the refresh is already
                // cancelled. Inside, each file's hashing checks the same token between blocks.
                string[] sourceIdentities = await Task.Run(() => paths.Select(p => ViewerSourceIdentity(p, refreshToken, true)).ToArray(), refreshToken);
                refreshToken.ThrowIfCancellationRequested();
                if(generation!=reviewerRefreshGeneration||IsDisposed||Disposing)return;
                LoadInternalPreview(paths[0],units,paths,sourceIdentities);
            }
            catch(OperationCanceledException) { return; }
            catch (Exception ex) { if (!IsDisposed && !Disposing) { status.Text = "Could not refresh 3D reviewer: " + ex.Message; MessageBox.Show(this, "The IFC federation could not be prepared securely.\r\n\r\n" + ex.Message + "\r\n\r\nReload or re-add the affected IFC source.", "IFC Merge", MessageBoxButtons.OK, MessageBoxIcon.Warning); } }
            finally { if (ReferenceEquals(reviewerRefreshCts, refreshCts)) reviewerRefreshCts = null; refreshCts.Dispose(); }
        }
        /// <summary>
        /// Only file drops get the Copy effect. Any other data keeps the default None, which
        /// refuses the drop.
        /// </summary>
        void OnDragEnter(object sender,DragEventArgs e){if(e.Data.GetDataPresent(DataFormats.FileDrop))e.Effect=DragDropEffects.Copy;}
        /// <summary>
        /// Each dropped path is added without its own refresh, and one refresh follows for the
        /// whole batch. Non-IFC and duplicate paths are filtered out inside AddIfcAsync.
        /// </summary>
        async void OnDragDrop(object sender,DragEventArgs e){var files=e.Data.GetData(DataFormats.FileDrop) as string[];if(files==null)return;foreach(var f in files)await AddIfcAsync(f,false);await RefreshReviewerFromListAsync();}
        async void AddClicked(object sender,EventArgs e)
        {
            using(var d=new OpenFileDialog{Filter="IFC files (*.ifc)|*.ifc",Multiselect=true})
            {
                if(d.ShowDialog(this)!=DialogResult.OK)return;
                foreach(var f in d.FileNames)await AddIfcAsync(f,false);
                await RefreshReviewerFromListAsync();
            }
        }
        /// <summary>
        /// The size gate runs first and may prompt, then existence and the .ifc extension are
        /// checked. Duplicate paths, compared case-insensitively, are skipped except in QA mode.
        /// The file is inspected off the UI thread and appended as a row in column order. An
        /// existing placement for the path is kept, and the default output is "Merged_Model.ifc"
        /// next to the first file added, renumbered if taken.
        /// </summary>
        async Task AddIfcAsync(string path,bool refreshReviewer=true)
        {
            if(!ValidateIfcSizeForLoad(path))return;
            if(!File.Exists(path)||!path.EndsWith(".ifc",StringComparison.OrdinalIgnoreCase))return;
            if(!virtualQaMode)
                foreach(ListViewItem i in list.Items)if(string.Equals((string)i.Tag,path,StringComparison.OrdinalIgnoreCase))return;
            try
            {
                var info=await Task.Run(()=>Inspect(path));
                var item=new ListViewItem("");item.Checked=true; item.SubItems.Add("\U0001F441"); item.SubItems.Add(Path.GetFileName(path));item.SubItems.Add(info.Units);item.SubItems.Add(info.Schema);item.SubItems.Add(info.Geo);item.SubItems.Add(info.Entities.ToString(CultureInfo.InvariantCulture));item.Tag=path;list.Items.Add(item);
                if(!modelTransforms.ContainsKey(path))modelTransforms[path]=new ModelTransform();
                if(string.IsNullOrWhiteSpace(output.Text))output.Text=UniquePath(Path.Combine(Path.GetDirectoryName(path),"Merged_Model.ifc"));
                status.Text="Ready - "+list.Items.Count+" IFC file(s) loaded.";
                if(refreshReviewer)await RefreshReviewerFromListAsync();
            }
            catch(Exception ex){MessageBox.Show("Could not add IFC:\r\n"+path+"\r\n\r\n"+ex.Message,"IFC Merge",MessageBoxButtons.OK,MessageBoxIcon.Error);}
        }
        /// <summary>
        /// No overwrite prompt is needed, because UniquePath turns an existing name into a numbered
        /// one. For example, an existing "Merged_Model.ifc" yields "Merged_Model (1).ifc".
        /// </summary>
        void BrowseClicked(object sender,EventArgs e){using(var d=new SaveFileDialog{Filter="IFC file (*.ifc)|*.ifc",OverwritePrompt=false}){d.FileName=string.IsNullOrWhiteSpace(output.Text)?"Merged_Model.ifc":Path.GetFileName(output.Text);if(d.ShowDialog(this)==DialogResult.OK)output.Text=UniquePath(d.FileName);}}
        /// <summary>
        /// Works on checked rows only. Exactly one row shows the review-mode note, and none shows a
        /// warning. Otherwise it lists distinct schemas, distinct known units and the count of rows
        /// whose Geo column is "Yes", then runs the engine's compatibility check off the UI thread
        /// and appends PASS or the failure message. The button is disabled while the check runs.
        /// </summary>
        async void AuditClicked(object sender,EventArgs e)
        {
            var items=list.Items.Cast<ListViewItem>().Where(i=>i.Checked).ToList();
            if(items.Count==1)
            {
                MessageBox.Show("REVIEW MODE\r\n\r\nOne IFC is loaded and can be reviewed directly.\r\nMeasure, Section, Snapshots, model visibility and Full Reviewer are available.\r\n\r\nAdd a second IFC only when you want alignment/federation/merge.","IFC Reviewer",MessageBoxButtons.OK,MessageBoxIcon.Information);
                return;
            }
            if(items.Count<1)
            {
                MessageBox.Show("Add at least one IFC file first.","Preflight Audit",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return;
            }
            var schemaValues=items.Select(i=>i.SubItems[4].Text).Distinct().ToArray();
            var unitValues=items.Select(i=>i.SubItems[3].Text).Where(s=>s!="unknown").Distinct().ToArray();
            int geo=items.Count(i=>i.SubItems[5].Text=="Yes");
            var paths=items.Select(i=>(string)i.Tag).ToList();
            string result="PRE-FLIGHT AUDIT\r\n\r\nChecked files: "+items.Count+"\r\nSchemas: "+string.Join(", ",schemaValues)+"\r\nLength units: "+(unitValues.Length==0?"unknown":string.Join(", ",unitValues))+"\r\nGeoreferenced files: "+geo+"\r\n\r\n";
            audit.Enabled=false;
            UseWaitCursor=true;
            status.Text="Running pre-flight audit...";
            try
            {
                await Task.Run(()=>IfcGraphEngine.ValidateCompatibility(paths));
                result+="PASS: files are ready for federation merge.\r\n";
                status.Text="Pre-flight audit passed.";
            }
            catch(Exception ex)
            {
                result+="FAIL: "+ex.Message+"\r\n";
                status.Text="Pre-flight audit failed.";
            }
            finally
            {
                audit.Enabled=true;
                UseWaitCursor=false;
            }
            result+="\r\nSource placements are preserved. No external IFC viewer is used.";
            MessageBox.Show(result,"IFC Merge - Preflight Audit",MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
        /// <summary>
        /// Trims the input, makes it a full path and forces the .ifc extension. For example,
        /// "C:\out\Merged.txt" becomes "C:\out\Merged.ifc", and "C:\out\Merged" gains ".ifc". The
        /// folder must already exist; empty or invalid input throws with a user-facing message.
        /// </summary>
        static string NormalizeOutputIfcPath(string value)
        {
            if(string.IsNullOrWhiteSpace(value))throw new Exception("Choose an output IFC file.");
            string path;
            try{path=Path.GetFullPath(value.Trim());}catch{throw new Exception("The output IFC path is invalid.");}
            if(!string.Equals(Path.GetExtension(path),".ifc",StringComparison.OrdinalIgnoreCase))path=Path.ChangeExtension(path,".ifc");
            string dir=Path.GetDirectoryName(path);
            if(string.IsNullOrWhiteSpace(dir)||!Directory.Exists(dir))throw new Exception("The output folder does not exist. Choose a valid output folder.");
            return path;
        }
        /// <summary>
        /// Compares full paths case-insensitively against the viewer's source order. It returns -1
        /// when the path is absent or cannot be resolved. It throws when the path appears more than
        /// once, which QA mode's duplicate adds can produce, because the placement to use would be
        /// ambiguous.
        /// </summary>
        int FindViewerSourceIndex(string path)
        {
            if(string.IsNullOrWhiteSpace(path))return -1;
            string full;
            try{full=Path.GetFullPath(path);}catch{return -1;}
            int found=-1;
            for(int i=0;i<currentViewerSources.Count;i++)
            {
                string candidate;
                try{candidate=Path.GetFullPath(currentViewerSources[i]??string.Empty);}catch{continue;}
                if(string.Equals(candidate,full,StringComparison.OrdinalIgnoreCase))
                {
                    if(found>=0)throw new Exception("The same IFC source is loaded more than once; reload the federation before merge.");
                    found=i;
                }
            }
            return found;
        }
        /// <summary>
        /// Reads each checked source's placement straight from the page instead of trusting
        /// modelTransforms. Each source must be present in the viewer. The script's JSON string is
        /// unwrapped and unescaped and must be a bracketed list of six numbers. For example,
        /// "\"[100,0,0,0,0,90]\"" becomes X=100, Rz=90. Only NaN and infinities are rejected here;
        /// no range limit applies.
        /// </summary>
        async Task<Dictionary<string,ModelTransform>> ReadLiveViewerTransformsAsync(List<string> paths)
        {
            if(webView==null||webView.CoreWebView2==null)throw new Exception("Viewer is not ready; live placement cannot be verified.");
            if(paths==null||paths.Count==0)throw new Exception("No IFC sources are selected for merge.");
            var result=new Dictionary<string,ModelTransform>(StringComparer.OrdinalIgnoreCase);
            for(int i=0;i<paths.Count;i++)
            {
                int viewerIndex=FindViewerSourceIndex(paths[i]);
                if(viewerIndex<0)throw new Exception("Selected source is no longer present in the live viewer: "+Path.GetFileName(paths[i])+". Reload the federation before merge.");
                string response=await webView.CoreWebView2.ExecuteScriptAsync("JSON.stringify(window.getSourceTransformArray("+viewerIndex.ToString(CultureInfo.InvariantCulture)+"))");
                if(string.IsNullOrWhiteSpace(response) || response=="null")throw new Exception("Could not read live placement for "+Path.GetFileName(paths[i])+".");
                string inner=response.Trim();
                if(inner.Length>=2 && inner[0]=='"' && inner[inner.Length-1]=='"')inner=System.Text.RegularExpressions.Regex.Unescape(inner.Substring(1,inner.Length-2));
                inner=inner.Trim();
                if(!inner.StartsWith("[") || !inner.EndsWith("]"))throw new Exception("Invalid live placement response for "+Path.GetFileName(paths[i])+".");
                var parts=inner.Substring(1,inner.Length-2).Split(',');
                if(parts.Length!=6)throw new Exception("Incomplete live placement response for "+Path.GetFileName(paths[i])+".");
                double[] v=new double[6];
                for(int j=0;j<6;j++){if(!double.TryParse(parts[j],NumberStyles.Float,CultureInfo.InvariantCulture,out v[j]) || double.IsNaN(v[j]) || double.IsInfinity(v[j]))throw new Exception("Invalid live placement value for "+Path.GetFileName(paths[i])+".");}
                result[paths[i]]=new ModelTransform{X=v[0],Y=v[1],Z=v[2],Rx=v[3],Ry=v[4],Rz=v[5]};
            }
            return result;
        }
        /// <summary>
        /// Opens every source for reading with read-only sharing, so other processes can still read
        /// but cannot write or delete the files during validation and merge. If any open fails, the
        /// streams already opened are disposed and the exception is rethrown.
        /// </summary>
        List<FileStream> AcquireMergeSourceLocks(List<string> paths)
        {
            var locks = new List<FileStream>();
            try {
                foreach (string path in paths) locks.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
                return locks;
            } catch {
                foreach (FileStream stream in locks) { try { stream.Dispose(); } catch { } }
                throw;
            }
        }
        /// <summary>
        /// Rehashes each source in full, bypassing the cache, and compares the result with the
        /// identity recorded at load. Any change to content or resolved path blocks the merge. The
        /// hashing stream asks only for read access with read sharing, which the held lock handles
        /// allow.
        /// </summary>
        void ValidateSelectedSourcesForMerge(List<string> paths)
        {
            foreach (string path in paths) {
                string expected;
                if (!currentViewerSourceIdentities.TryGetValue(path, out expected) || string.IsNullOrWhiteSpace(expected))
                    throw new Exception("The loaded identity for " + Path.GetFileName(path) + " is unavailable. Reload the federation before merge.");
                string current = ViewerSourceIdentity(path, CancellationToken.None, false);
                if (!string.Equals(expected, current, StringComparison.Ordinal))
                    throw new Exception(Path.GetFileName(path) + " changed on disk after it was loaded. Merge is blocked so the exported IFC cannot differ from the model you reviewed. Reload the federation and review the revised source before merging.");
            }
        }
        /// <summary>
        /// Disables or enables, together, every control that could change the list, the output path
        /// or start another merge.
        /// </summary>
        void SetMergeMutationControlsEnabled(bool enabled)
        {
            add.Enabled=enabled;remove.Enabled=enabled;clear.Enabled=enabled;browse.Enabled=enabled;audit.Enabled=enabled;list.Enabled=enabled;merge.Enabled=enabled;
        }
        /// <summary>
        /// Needs at least two checked files and an output path. It marks the merge as running,
        /// which also blocks closing, and normalises and renumbers the output. The live placements
        /// are read and copied into modelTransforms. The sources are then locked, identities
        /// validated and the merge run off the UI thread while the locks are held. A failure
        /// anywhere shows the message and sets "MERGE FAILED"; the finally block restores the
        /// controls.
        /// </summary>
        async void MergeClicked(object sender,EventArgs e)
        {
            var paths=list.Items.Cast<ListViewItem>().Where(i=>i.Checked).Select(i=>(string)i.Tag).ToList();
            if(paths.Count<2){MessageBox.Show("Check at least two IFC files.","IFC Merge",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            if(string.IsNullOrWhiteSpace(output.Text)){MessageBox.Show("Choose an output IFC file.","IFC Merge",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            mergeInProgress=true;SetMergeMutationControlsEnabled(false);UseWaitCursor=true;status.Text="Merging IFC files...";
            try
            {
                string safe=UniquePath(NormalizeOutputIfcPath(output.Text));
                output.Text=safe;
                var activeTransforms=await ReadLiveViewerTransformsAsync(paths);
                // Clones are stored, so later edits to the stored placements do not alter the
                // dictionary passed to the merge.
                foreach(var kv in activeTransforms)modelTransforms[kv.Key]=kv.Value.Clone();
                MergeResult r;
                using (new MergeSourceLockSet(AcquireMergeSourceLocks(paths)))
                {
                    await Task.Run(()=>ValidateSelectedSourcesForMerge(paths));
                    r=await Task.Run(()=>MergeFiles(paths,safe,activeTransforms));
                }
                lastMerged=r.Output;output.Text=lastMerged;status.Text="Merge completed. Live model placement retained.";
                string reportNote = null;
                // ChangeExtension swaps ".ifc" for ".merge-report.txt", so "C:\out\Model.ifc" gets
                // "C:\out\Model.merge-report.txt". A failed report write only adds a note to the
                // success message.
                try { File.WriteAllText(Path.ChangeExtension(lastMerged,".merge-report.txt"),"IFC Merge\r\nOutput: "+lastMerged+"\r\nSchema: "+r.Schema+"\r\nUnits: "+r.Units+"\r\nEntities: "+r.Entities+"\r\nSources:\r\n - "+string.Join("\r\n - ",r.Sources)+"\r\n\r\nApplied model transforms:\r\n"+string.Join("\r\n",paths.Select(p=>" - "+Path.GetFileName(p)+": "+(activeTransforms.ContainsKey(p)?activeTransforms[p].ToString():"Identity")).ToArray()),new UTF8Encoding(false)); }
                catch(Exception reportEx) { reportNote = "\r\n\r\nNote: the optional merge report could not be written: " + reportEx.Message; }
                if(MessageBox.Show("Merge completed successfully.\r\n\r\n"+lastMerged+"\r\n\r\nYour current viewer placement has been retained." + reportNote + "\r\n\r\nOpen the saved folder?","IFC Merge - Complete",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)
                    try{Process.Start("explorer.exe","/select,\""+lastMerged+"\"");}
                    catch(Exception openEx){MessageBox.Show("The IFC was created successfully, but the folder could not be opened.\r\n\r\n"+openEx.Message,"IFC Merge",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
            }
            catch(Exception ex){status.Text="MERGE FAILED";MessageBox.Show(ex.Message,"IFC Merge - Error",MessageBoxButtons.OK,MessageBoxIcon.Error);}
            finally{mergeInProgress=false;SetMergeMutationControlsEnabled(true);UseWaitCursor=false;}
        }
        /// <summary>
        /// Thin wrappers that forward to IfcGraphEngine, so the background Task.Run calls above use
        /// one name each.
        /// </summary>
        static IfcInfo Inspect(string path){return IfcGraphEngine.Inspect(path);}
        static MergeResult MergeFiles(List<string> paths,string outputPath,Dictionary<string,ModelTransform> transforms){return IfcGraphEngine.Merge(paths,outputPath,transforms);}
        /// <summary>
        /// Returns the path unchanged when nothing exists there. Otherwise it strips a trailing "
        /// (n)" from the base name and tries " (1)", " (2)" and so on until a free name is found.
        /// For example, with "Model.ifc" and "Model (1).ifc" present, both "Model.ifc" and "Model
        /// (1).ifc" lead to "Model (2).ifc".
        /// </summary>
        static string UniquePath(string path)
        {
            if(string.IsNullOrWhiteSpace(path))return path;
            if(!File.Exists(path))return path;
            string dir=Path.GetDirectoryName(path), baseName=Path.GetFileNameWithoutExtension(path), ext=Path.GetExtension(path);
            baseName=System.Text.RegularExpressions.Regex.Replace(baseName," \\(\\d+\\)$","");
            int n=1; string candidate;
            do{candidate=Path.Combine(dir,baseName+" ("+n.ToString()+")"+ext);n++;}while(File.Exists(candidate));
            return candidate;
        }
        /// <summary>
        /// A modal dialog whose buttons drive the page by script. Open clicks the page's display
        /// button, and Reset removes one stored local-storage entry and reloads the page. Both need
        /// a ready viewer and report failures inside the dialog.
        /// </summary>
        void ShowSettingsDialog(){
            using(Form f=new Form()){
                f.Text="IFC Merge - Settings";f.StartPosition=FormStartPosition.CenterParent;f.FormBorderStyle=FormBorderStyle.FixedDialog;f.MaximizeBox=false;f.MinimizeBox=false;f.ClientSize=new Size(430,270);
                Label t=new Label{Text="Display Settings",Left=20,Top=18,Width=360,Font=new Font(Font.FontFamily,11f,FontStyle.Bold)};
                Label l=new Label{Text="Navigation, display and review settings are stored locally on this PC.\r\n\r\nUse Display Settings for Zoom, Orbit, Pan, Sharpness, Exposure, Edges, Shadows and Opacity.",Left=20,Top=52,Width=390,Height=105};
                Button disp=new Button{Text="Open Display Settings",Left=20,Top=175,Width=180,Height=32};
                Button reset=new Button{Text="Reset Display Settings",Left=210,Top=175,Width=180,Height=32};
                Button close=new Button{Text="Close",Left=310,Top=222,Width=80,Height=28};
                disp.Click+=async (a,b)=>{try{if(webView==null||webView.CoreWebView2==null)throw new InvalidOperationException("Viewer is not ready.");await webView.CoreWebView2.ExecuteScriptAsync("document.getElementById('displayBtn').click();");f.Close();}catch(Exception ex){MessageBox.Show(f,"Unable to open Display Settings.\r\n\r\n"+ex.Message,"IFC Merge",MessageBoxButtons.OK,MessageBoxIcon.Warning);}};
                reset.Click+=async (a,b)=>{if(MessageBox.Show(f,"Reset saved display settings to defaults?","IFC Merge",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes){try{if(webView==null||webView.CoreWebView2==null)throw new InvalidOperationException("Viewer is not ready.");await webView.CoreWebView2.ExecuteScriptAsync("localStorage.removeItem('IFCMerge.Display.v360_v358baseline');location.reload();");f.Close();}catch(Exception ex){MessageBox.Show(f,"Unable to reset Display Settings.\r\n\r\n"+ex.Message,"IFC Merge",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}};
                close.Click+=(a,b)=>f.Close();
                f.Controls.AddRange(new Control[]{t,l,disp,reset,close});
                f.ShowDialog(this);
            }
        }
    }
}
