/*
 * Checks a remote JSON manifest for a newer release, asks the user, and downloads, verifies and
 * optionally launches the installer; the same namespace also holds a small in-memory model of IFC
 * STEP entities. The update path runs CheckAsync or CheckNowAsync into CheckCoreAsync. That method
 * throttles by a timestamp file, fetches and hand-parses the manifest, checks the URL host, RSA
 * signature and hash format, compares versions and honours a skipped-version file. It then shows a
 * dialog whose result either starts DownloadVerifiedUpdateAsync or records the skip. State between
 * runs lives in two small text files under the per-user local application data folder.
 * IfcStepModel keeps a list and an id dictionary that must agree, so edits go through AddEntity
 * and Remove, or RebuildIndex after bulk changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IFCMerge
{
    internal static class UpdateNotifier
    {
        private const string VersionUrl = "https://privato.com/updates/ifc-merge.json";
        private const string ProductName = "IFC Merge";
        private const string CurrentVersion = "3.65";
        /// <summary>
        /// .NET XML form of the RSA public key; used only by VerifyManifestSignature, so manifests
        /// must be signed with the matching private key.
        /// </summary>
        private const string UpdateManifestPublicKeyXml = "<RSAKeyValue><Modulus>v49LKr/WGd98FvCtVKJmmmjvIz3cC45fN+etTud0FbST0HQsSPAJ4ybrrBz1T1kUMMlyh64gjZk1Qt/9nYA/WPNCMM1/kvQGf0c6Ob3n05c9eS6e+OoXRZ6mNMIvqe7k48MYh/DXpBUpRmLKji/ryZp1bySVMTNDr2+xudsNErybdVtzguovDEEVAQcwmxRwSKah6z0geYZw/fhTkZn0eszEOcKMCOT91ahzw6uMezLtjeM89ZwoASXJTZzVbPpxSa3oUvNpMN/B8unu/JLFMmnsTmcYsb+e71oD88JD+6JEB0POHWrc+ZKZ+ZB6ZeNim03lbDt1ePnFDP7ptYpNnQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Per-user folder for the throttle and skip files; CheckCoreAsync creates it before
        /// anything reads or writes there.
        /// </summary>
        private static string StateDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PrivaTo",
                    ProductName);
            }
        }

        private static string LastCheckPath { get { return Path.Combine(StateDirectory, "update-last-check.txt"); } }
        private static string SkippedVersionPath { get { return Path.Combine(StateDirectory, "update-skipped-version.txt"); } }

        /// <summary>
        /// Background check: honours the 24-hour throttle and any skipped version, and shows
        /// nothing unless a newer verified version exists.
        /// </summary>
        public static async Task CheckAsync(IWin32Window owner)
        {
            await CheckCoreAsync(owner, false, false);
        }

        /// <summary>
        /// Manual check: bypasses the throttle and the skip file, and reports every outcome,
        /// including failures, in a message box.
        /// </summary>
        public static async Task CheckNowAsync(IWin32Window owner)
        {
            await CheckCoreAsync(owner, true, true);
        }

        /// <summary>
        /// Every exception is caught here, so neither public entry point throws to its caller;
        /// showStatus alone decides whether failures are reported.
        /// </summary>
        private static async Task CheckCoreAsync(IWin32Window owner, bool force, bool showStatus)
        {
            try
            {
                // Created first so that WriteLastCheckNow and the skip write later in this method
                // have a folder to write into.
                Directory.CreateDirectory(StateDirectory);
                if (!force && !ShouldCheckToday()) return;
                UpdateInfo info = await FetchAsync();
                if (info == null || string.IsNullOrWhiteSpace(info.Version))
                {
                    if (showStatus) MessageBox.Show(owner, "IFC Merge could not retrieve update information securely.\r\n\r\nCheck your internet connection and try again.", ProductName + " - Updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // These checks run before the version comparison, so a manifest with a bad host,
                // signature or hash is rejected whatever version it claims.
                if (!IsAllowedUpdateUri(info.DownloadUrl, out _) || !VerifyManifestSignature(info) || !IsValidSha256(info.Sha256))
                {
                    if (showStatus) MessageBox.Show(owner, "The update information could not be verified securely. No update was installed.", ProductName + " - Updates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Version current;
                Version latest;
                if (!Version.TryParse(CurrentVersion, out current) || !Version.TryParse(info.Version.Trim(), out latest))
                {
                    if (showStatus) MessageBox.Show(owner, "The published update version is invalid. No update was installed.", ProductName + " - Updates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The timestamp is written only after a manifest passes every check and its
                // version parses, so a failed fetch leaves the next start free to retry.
                WriteLastCheckNow();
                // Version compares numerically per component: "3.65" is major 3, minor 65, so a
                // manifest version "3.7" (minor 7) counts as older and no prompt appears.
                if (latest <= current)
                {
                    if (showStatus) MessageBox.Show(owner, "You are using the latest version of " + ProductName + ".\r\n\r\nInstalled version: " + CurrentVersion, ProductName + " - Updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string skipped = ReadTextSafe(SkippedVersionPath);
                // The skip file holds the exact trimmed manifest string, so skipping "3.66" does
                // not suppress a later manifest that says "3.66.0".
                if (!force && string.Equals(skipped, info.Version.Trim(), StringComparison.OrdinalIgnoreCase)) return;

                using (Form dlg = BuildPrompt(info))
                {
                    // Yes comes from the download button and Ignore from the skip button; Cancel
                    // (remind later, Esc or closing) does nothing, so the prompt returns after the
                    // next throttle window.
                    DialogResult result = owner == null ? dlg.ShowDialog() : dlg.ShowDialog(owner);
                    if (result == DialogResult.Yes)
                        await DownloadVerifiedUpdateAsync(owner, info);
                    else if (result == DialogResult.Ignore)
                        File.WriteAllText(SkippedVersionPath, info.Version.Trim());
                }
            }
            catch
            {
                // The message box sits in its own try so that a failure while showing it cannot
                // escape the outer catch.
                if (showStatus)
                {
                    try { MessageBox.Show(owner, "IFC Merge could not complete the update check. No update was installed.", ProductName + " - Updates", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns true when the file is missing, unreadable or unparsable, so a damaged timestamp
        /// leads to a check rather than to silence. Example: last check 10:00 UTC, now 09:59 UTC
        /// next day gives 23h59m, so no check.
        /// </summary>
        private static bool ShouldCheckToday()
        {
            try
            {
                if (!File.Exists(LastCheckPath)) return true;
                DateTime lastCheck;
                // RoundtripKind keeps the UTC kind that the "o" format wrote, so ToUniversalTime
                // below leaves the value unshifted.
                if (!DateTime.TryParse(File.ReadAllText(LastCheckPath).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out lastCheck)) return true;
                return DateTime.UtcNow - lastCheck.ToUniversalTime() >= TimeSpan.FromHours(24);
            }
            catch { return true; }
        }

        private static void WriteLastCheckNow()
        {
            try { File.WriteAllText(LastCheckPath, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)); }
            catch { }
        }

        private static string ReadTextSafe(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Returns null on any network or parse failure; CheckCoreAsync treats null as "could not
        /// retrieve" without knowing which step failed.
        /// </summary>
        private static async Task<UpdateInfo> FetchAsync()
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "IFC-Merge/" + CurrentVersion;
                    wc.Encoding = Encoding.UTF8;
                    string json = await wc.DownloadStringTaskAsync(new Uri(VersionUrl));
                    if (string.IsNullOrWhiteSpace(json)) return null;
                    return ParseJson(json);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Only version is required; absent fields become empty strings, which then fail the URI,
        /// signature or hash checks downstream.
        /// </summary>
        private static UpdateInfo ParseJson(string json)
        {
            try
            {
                string version = ExtractJsonString(json, "version");
                string url = ExtractJsonString(json, "downloadUrl");
                string notes = ExtractJsonString(json, "notes");
                string sha = ExtractJsonString(json, "sha256");
                string sig = ExtractJsonString(json, "signature");
                if (string.IsNullOrWhiteSpace(version)) return null;
                return new UpdateInfo { Version = version.Trim(), DownloadUrl = url == null ? string.Empty : url.Trim(), Notes = notes == null ? string.Empty : notes.Trim(), Sha256 = sha == null ? string.Empty : sha.Trim(), Signature = sig == null ? string.Empty : sig.Trim() };
            }
            catch { return null; }
        }

        /// <summary>
        /// Minimal scanner rather than a JSON parser: it finds the first case-insensitive
        /// occurrence of the quoted key anywhere in the text, then reads the first quoted string
        /// after the next colon. Returns null if the key, colon, opening quote or closing quote is
        /// absent.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            if (json == null) return null;
            string quotedKey = "\"" + key + "\"";
            int keyIndex = json.IndexOf(quotedKey, StringComparison.OrdinalIgnoreCase);
            if (keyIndex < 0) return null;
            int colon = json.IndexOf(':', keyIndex + quotedKey.Length);
            if (colon < 0) return null;
            int start = json.IndexOf('"', colon + 1);
            if (start < 0) return null;

            StringBuilder sb = new StringBuilder();
            bool escape = false;
            for (int i = start + 1; i < json.Length; i++)
            {
                char ch = json[i];
                if (escape)
                {
                    if (ch == 'n') sb.Append('\n');
                    else if (ch == 'r') sb.Append('\r');
                    else if (ch == 't') sb.Append('\t');
                    else if (ch == 'b') sb.Append('\b');
                    else if (ch == 'f') sb.Append('\f');
                    else if (ch == 'u' && i + 4 < json.Length) { sb.Append((char)Convert.ToInt32(json.Substring(i + 1, 4), 16)); i += 4; }
                    else sb.Append(ch);
                    escape = false;
                    continue;
                }
                if (ch == '\\') { escape = true; continue; }
                // An unescaped quote ends the value; running off the end of the text without one
                // yields null below.
                if (ch == '"') return sb.ToString();
                sb.Append(ch);
            }
            return null;
        }

        /// <summary>
        /// The caller owns the returned form and disposes it; each button's DialogResult closes the
        /// modal dialog with that value, so no click handlers are needed.
        /// </summary>
        private static Form BuildPrompt(UpdateInfo info)
        {
            Form form = new Form();
            form.Text = "IFC Merge Update";
            form.StartPosition = FormStartPosition.CenterParent;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ShowInTaskbar = false;
            form.Width = 520;
            form.Height = 285;
            form.BackColor = Color.White;
            form.Font = new Font("Segoe UI", 10f);

            Label title = new Label();
            title.Text = "New IFC Merge update available";
            title.Font = new Font("Segoe UI Semibold", 14f);
            title.AutoSize = true;
            title.Left = 24;
            title.Top = 22;

            Label version = new Label();
            version.Text = "Current version: " + CurrentVersion + "     Latest version: " + info.Version;
            version.AutoSize = true;
            version.Left = 24;
            version.Top = 62;

            Label notes = new Label();
            notes.Left = 24;
            notes.Top = 92;
            notes.Width = 455;
            notes.Height = 58;
            notes.AutoEllipsis = true;
            // Notes are the signed manifest text, shown as plain label text and trimmed with an
            // ellipsis if longer than the fixed box.
            notes.Text = string.IsNullOrWhiteSpace(info.Notes) ? "A newer version is available from PrivaTo." : info.Notes;

            Button yes = new Button();
            yes.Text = "Download Update";
            yes.Width = 130;
            yes.Height = 34;
            yes.Left = 24;
            yes.Top = 178;
            yes.DialogResult = DialogResult.Yes;

            Button later = new Button();
            later.Text = "Remind Me Later";
            later.Width = 130;
            later.Height = 34;
            later.Left = 164;
            later.Top = 178;
            later.DialogResult = DialogResult.Cancel;

            Button skip = new Button();
            skip.Text = "Skip This Version";
            skip.Width = 130;
            skip.Height = 34;
            skip.Left = 304;
            skip.Top = 178;
            skip.DialogResult = DialogResult.Ignore;

            // Enter maps to download and Esc to remind later, matching the Yes and Cancel branches
            // in CheckCoreAsync.
            form.AcceptButton = yes;
            form.CancelButton = later;
            form.Controls.Add(title);
            form.Controls.Add(version);
            form.Controls.Add(notes);
            form.Controls.Add(yes);
            form.Controls.Add(later);
            form.Controls.Add(skip);
            return form;
        }

        /// <summary>
        /// The signed payload is version, URL, hash and notes joined by "\n", using the values
        /// after ParseJson trimmed them, so the signer must sign trimmed fields in exactly this
        /// order. The signature is base64; RSACryptoServiceProvider.VerifyHash checks PKCS#1 v1.5
        /// over the SHA-256 digest. Bad base64 or any other exception yields false.
        /// </summary>
        private static bool VerifyManifestSignature(UpdateInfo info)
        {
            try
            {
                if (info == null || string.IsNullOrWhiteSpace(info.Signature)) return false;
                string canonical = info.Version + "\n" + info.DownloadUrl + "\n" + info.Sha256 + "\n" + (info.Notes ?? string.Empty);
                byte[] payload = Encoding.UTF8.GetBytes(canonical);
                byte[] signature = Convert.FromBase64String(info.Signature);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key out of the machine's persistent key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(UpdateManifestPublicKeyXml);
                    using (SHA256 sha = SHA256.Create())
                    {
                        return rsa.VerifyHash(sha.ComputeHash(payload), CryptoConfig.MapNameToOID("SHA256"), signature);
                    }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Accepts only an absolute HTTPS URL whose host is the fixed domain or one of its
        /// subdomains. The leading dot in the suffix test means a host that merely contains the
        /// domain as a prefix fails, and an http URL fails on the scheme. The parsed Uri is
        /// returned only on success.
        /// </summary>
        private static bool IsAllowedUpdateUri(string url, out Uri uri)
        {
            uri = null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri parsed)) return false;
            if (parsed.Scheme != Uri.UriSchemeHttps) return false;
            if (!string.Equals(parsed.Host, "privato.com", StringComparison.OrdinalIgnoreCase) &&
                !parsed.Host.EndsWith(".privato.com", StringComparison.OrdinalIgnoreCase)) return false;
            uri = parsed;
            return true;
        }

        /// <summary>
        /// Accepts exactly 64 hex digits in either case; the later comparison with FileSha256
        /// ignores case, so uppercase manifests still match.
        /// </summary>
        private static bool IsValidSha256(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length != 64) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                bool hex = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
                if (!hex) return false;
            }
            return true;
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns 32 bytes as 64 lowercase hex characters.
        /// </summary>
        private static string FileSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] bytes = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(bytes.Length * 2);
                foreach (byte b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Interop mirror of the native file-info structure; field order and types must match the
        /// native layout because Marshal.SizeOf fills cbStruct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Interop mirror of the native trust-data structure; pFile is the union member that
        /// dwUnionChoice selects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        /// <summary>
        /// A return of 0 means the signature verified under the given action;
        /// VerifyDownloadedInstallerAuthenticode treats every nonzero code as failure.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// No UI, no revocation checking, file-based input, and no state handle, so nothing needs
        /// closing after the call.
        /// </summary>
        private const uint WtdUiNone = 2;
        private const uint WtdRevokeNone = 0x00000000;
        private const uint WtdChoiceFile = 1;
        private const uint WtdStateActionIgnore = 0x00000000;

        /// <summary>
        /// Two gates must both pass: WinVerifyTrust must return 0, then the signing certificate's
        /// subject must contain a fixed organisation name as a case-insensitive substring.
        /// Unmanaged memory is freed in finally on every path, including early returns.
        /// </summary>
        private static bool VerifyDownloadedInstallerAuthenticode(string path, out string signerSubject)
        {
            signerSubject = string.Empty;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;

            IntPtr unmanagedPath = IntPtr.Zero;
            IntPtr unmanagedFileInfo = IntPtr.Zero;
            try
            {
                // These unmanaged copies must stay valid until WinVerifyTrust returns, which is
                // why they are freed only in finally.
                unmanagedPath = Marshal.StringToCoTaskMemUni(path);
                WinTrustFileInfo fileInfo = new WinTrustFileInfo();
                fileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
                fileInfo.pcwszFilePath = unmanagedPath;
                fileInfo.hFile = IntPtr.Zero;
                fileInfo.pgKnownSubject = IntPtr.Zero;
                unmanagedFileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, unmanagedFileInfo, false);

                WinTrustData trustData = new WinTrustData();
                trustData.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
                trustData.dwUIChoice = WtdUiNone;
                trustData.fdwRevocationChecks = WtdRevokeNone;
                trustData.dwUnionChoice = WtdChoiceFile;
                trustData.pFile = unmanagedFileInfo;
                trustData.dwStateAction = WtdStateActionIgnore;
                trustData.dwProvFlags = 0;
                trustData.dwUIContext = 0;

                Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                uint status = WinVerifyTrust(IntPtr.Zero, action, ref trustData);
                if (status != 0) return false;

                // CreateFromSignedFile reads the signer certificate embedded in the file; a file
                // without one throws and lands in the catch as false.
                using (X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                {
                    signerSubject = cert.Subject ?? string.Empty;
                    return signerSubject.IndexOf("DALNONEX SERVICES", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch
            {
                signerSubject = string.Empty;
                return false;
            }
            finally
            {
                if (unmanagedFileInfo != IntPtr.Zero) Marshal.FreeCoTaskMem(unmanagedFileInfo);
                if (unmanagedPath != IntPtr.Zero) Marshal.FreeCoTaskMem(unmanagedPath);
            }
        }

        /// <summary>
        /// Repeats the manifest checks itself so the download does not depend on its caller having
        /// run them. Each failure shows a message and returns before any file is written.
        /// </summary>
        private static async Task DownloadVerifiedUpdateAsync(IWin32Window owner, UpdateInfo info)
        {
            try
            {
                Uri uri;
                if (!IsAllowedUpdateUri(info.DownloadUrl, out uri))
                {
                    MessageBox.Show(owner, "The update URL is not trusted.", ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!VerifyManifestSignature(info))
                {
                    MessageBox.Show(owner, "The update manifest could not be authenticated. The update was blocked.", ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!IsValidSha256(info.Sha256))
                {
                    // A hash in the wrong format is reported to the user as not yet published
                    // rather than as a verification failure.
                    MessageBox.Show(owner, "The update is available, but its security hash has not been published yet.\r\n\r\nPlease try again later.", ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Slashes become underscores so the version cannot add folder levels to the file
                // name; "3.66/beta" gives "IFC_Merge_Setup_v3.66_beta.exe".
                string safeVersion = info.Version.Replace("/", "_").Replace("\\", "_");
                string folder = Path.Combine(Path.GetTempPath(), "PrivaTo", "IFC Merge Updates");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, "IFC_Merge_Setup_v" + safeVersion + ".exe");
                // The download goes to a ".download" name, and the installer name is written only
                // by the move after both the hash and signer checks pass.
                string temp = file + ".download";
                // Clears a partial file left by an earlier attempt; a failed delete is ignored.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }

                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "IFC-Merge/" + CurrentVersion;
                    await wc.DownloadFileTaskAsync(uri, temp);
                }

                // Case-insensitive because FileSha256 returns lowercase while the manifest may use
                // uppercase.
                if (!string.Equals(FileSha256(temp), info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(temp); } catch { }
                    MessageBox.Show(owner, "The downloaded update failed SHA-256 verification and was deleted.", ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                string signer;
                if (!VerifyDownloadedInstallerAuthenticode(temp, out signer))
                {
                    try { File.Delete(temp); } catch { }
                    MessageBox.Show(owner, "The downloaded update does not have a trusted Microsoft Authenticode signature from DALNONEX SERVICES and was deleted.", ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // File.Move throws if the target exists, so an older copy with the same name is
                // removed first.
                if (File.Exists(file)) File.Delete(file);
                File.Move(temp, file);
                DialogResult result = MessageBox.Show(owner, "The update was downloaded and verified successfully.\r\n\r\nOpen the installer now?", ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (result == DialogResult.Yes)
                    Process.Start(new ProcessStartInfo { FileName = file, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any exception from downloading, hashing, deleting, moving or launching ends
                // here, with its message appended.
                MessageBox.Show(owner, "The update could not be downloaded securely.\r\n\r\n" + ex.Message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// One STEP instance line with its arguments kept as raw text: Id 12, Type "IFCWALL", Arguments
    /// "'a',$" prints as "#12=IFCWALL('a',$);". Clone copies the three fields into a new object.
    /// </summary>
    internal sealed class IfcStepEntity
    {
        public long Id;
        public string Type;
        public string Arguments;
        public IfcStepEntity Clone() { return new IfcStepEntity { Id = Id, Type = Type, Arguments = Arguments }; }
        public override string ToString() { return "#" + Id.ToString(CultureInfo.InvariantCulture) + "=" + Type + "(" + Arguments + ");"; }
    }

    internal sealed class IfcStepModel
    {
        public readonly List<IfcStepEntity> Entities = new List<IfcStepEntity>();
        /// <summary>
        /// Index from entity id to entity; it must mirror Entities, which AddEntity and Remove keep
        /// in step and RebuildIndex restores.
        /// </summary>
        public readonly Dictionary<long, IfcStepEntity> ById = new Dictionary<long, IfcStepEntity>();
        public string SourcePath;
        public string Schema;
        public string Units;
        public double MetresPerUnit;
        public bool Georeferenced;
        public string GeoreferenceSignature;
        /// <summary>
        /// Throws on the first duplicate id, leaving ById holding only the entities before it.
        /// </summary>
        public void RebuildIndex()
        {
            ById.Clear();
            foreach (IfcStepEntity e in Entities)
            {
                if (ById.ContainsKey(e.Id)) throw new Exception("Duplicate IFC entity id #" + e.Id.ToString(CultureInfo.InvariantCulture) + ".");
                ById.Add(e.Id, e);
            }
        }
        /// <summary>
        /// Lazy, case-insensitive filter in list order.
        /// </summary>
        public IEnumerable<IfcStepEntity> OfType(string type) { return Entities.Where(e => string.Equals(e.Type, type, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Type order wins over file order: FirstOfType("A", "B") returns the first A even if a B
        /// appears earlier, and B only when no A exists; null if none match.
        /// </summary>
        public IfcStepEntity FirstOfType(params string[] types)
        {
            foreach (string t in types)
            {
                IfcStepEntity e = Entities.FirstOrDefault(x => string.Equals(x.Type, t, StringComparison.OrdinalIgnoreCase));
                if (e != null) return e;
            }
            return null;
        }
        /// <summary>
        /// nextId is passed by ref so the caller's counter advances by one per call; the type is
        /// stored uppercased. The caller must supply an unused id, since ById is set by assignment
        /// rather than Add.
        /// </summary>
        public IfcStepEntity AddEntity(ref long nextId, string type, string args)
        {
            IfcStepEntity e = new IfcStepEntity { Id = nextId++, Type = type.ToUpperInvariant(), Arguments = args }; Entities.Add(e); ById[e.Id] = e; return e;
        }
        /// <summary>
        /// An unknown id is ignored; removal from the list is a linear search by reference.
        /// </summary>
        public void Remove(long id)
        {
            IfcStepEntity e; if (!ById.TryGetValue(id, out e)) return; Entities.Remove(e); ById.Remove(id);
        }
    }
}
