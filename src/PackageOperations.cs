/*
 * Reads and checks an installer package appended to this executable, then extracts and runs the
 * core setup program embedded in it. Read finds a trailer at the end of the file, made of JSON
 * metadata, its 8-byte length and a 16-byte magic, stopping before any Authenticode certificate
 * table, and returns a PackageInfo with the payload's byte range and SHA-256. ExtractVerified
 * copies that range into a new temp folder while hashing it. RunPassThrough (which calls Read
 * itself) and Install (which takes a PackageInfo the caller already read) both run the extracted
 * core and delete the folder afterwards. Install also polls the core's log through LogTail and
 * turns file entries into ProgressSample values. Separate probes look for an existing install, the
 * WebView2 runtime and shipped executables that are running, and check whether a chosen folder can
 * be used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Syvonex.Setup {

    // ----- Metadata model --------------------------------------------------

    internal sealed class PackageInfo {
        public int FormatVersion;
        public string AppVersion;
        public string AppId;
        /// <summary>
        /// Byte offset of the payload inside the package executable; Read requires it to be
        /// positive and the payload to end at or before the metadata start.
        /// </summary>
        public long PayloadOffset;
        public long PayloadLength;
        /// <summary>
        /// Lowercase hex, 64 characters, compared ordinally with Hex output in ExtractVerified.
        /// </summary>
        public string PayloadSha256;
        /// <summary>
        /// Divisor for Install's percent; when it is 0 no file-based percent is emitted.
        /// </summary>
        public int ExpectedFileCount;
        public string[] Languages;
        public bool TestVariant;
        /// <summary>
        /// Whole deserialized metadata, kept so that keys not mapped to fields stay available.
        /// </summary>
        public Dictionary<string, object> Raw;
    }

    /// <summary>
    /// Carries a message key for the UI in Key; the exception message falls back to the key when no
    /// detail is given.
    /// </summary>
    internal sealed class SetupException : Exception {
        public readonly string Key;
        public SetupException(string key, string detail) : base(detail ?? key) {
            Key = key;
        }
    }

    internal sealed class ProgressSample {
        /// <summary>
        /// Milliseconds since Install started its stopwatch.
        /// </summary>
        public long Ms;
        public int Percent;   // -1 verify, 0..100 files, 100 done
        public int Count;
    }

    internal sealed class InstallOutcome {
        /// <summary>
        /// Stays -1 when the core never ran or never exited, because only a completed run
        /// overwrites it.
        /// </summary>
        public int ExitCode = -1;
        public string LogPath;
        public int LogCount;
        public int FinalFileCount;
        public bool Verified;
        /// <summary>
        /// True once LogTail managed to open the log at least once, even if no file entries were
        /// counted.
        /// </summary>
        public bool LogReadable;
        public List<ProgressSample> Samples = new List<ProgressSample>();
    }

    internal static class PackageOperations {
        /// <summary>
        /// Its ASCII bytes are searched for at the very end of the package, before any certificate
        /// table and any zero padding.
        /// </summary>
        public const string MagicText = "MELORBSETUPv1!!!";   // 16 bytes
        private const string LogMarker = "Dest filename:";    // one line per payload file

        /// <summary>
        /// FindRunningFrom matches these by process name (without .exe) and then by image path.
        /// </summary>
        public static readonly string[] ShippedExes = {
            "syvonex_host.exe", "syvonex_mcp.exe", "syvonex_agent_host.exe",
            "syvonex_plugin_host.exe", "syvonex_plugin_scanner.exe"
        };

        /// <summary>Read the metadata trailer without extracting anything.</summary>
        public static PackageInfo Read(string exePath) {
            // Trailer layout, read backwards from the end: [payload][JSON metadata][8-byte
            // length][16-byte magic][0..7 zero bytes][certificate table, if signed].
            byte[] magic = Encoding.ASCII.GetBytes(MagicText);
            using (FileStream fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                long length = fs.Length;
                // 88 bytes is the smallest file accepted, enough for a 64-byte DOS header plus
                // length and magic; shorter files cannot hold a trailer.
                if (length < 64 + magic.Length + 8)
                    throw new InvalidDataException("no package trailer");
                // A signed file carries its certificate table after the trailer,
                // so the search ends where that table begins. The magic may be
                // followed by up to 7 zero bytes of padding.
                long searchEnd = length;
                long overlay = CertificateTableOffset(fs, length);
                if (overlay > 0) searchEnd = overlay;
                long magicStart = -1;
                if (searchEnd >= 7 + magic.Length + 8) {
                    // Reads the last 23 bytes before searchEnd: the magic plus up to 7 padding
                    // bytes.
                    byte[] tail = ReadAt(fs, searchEnd - (7 + magic.Length), 7 + magic.Length);
                    // Tries 0 to 7 trailing zero bytes in turn. Example: searchEnd 1000 and 3 zero
                    // bytes give a magic match at tail index 4, so magicStart = 1000 - 3 - 16 =
                    // 981.
                    for (int clipped = 0; clipped <= 7 && magicStart < 0; clipped++) {
                        bool stripped = true;
                        for (int i = 0; i < clipped; i++)
                            if (tail[tail.Length - 1 - i] != 0) { stripped = false; break; }
                        // A non-zero byte inside the assumed padding rules out that padding width,
                        // but a narrower one may still match.
                        if (!stripped) continue;
                        int magicInTail = tail.Length - clipped - magic.Length;
                        bool same = true;
                        for (int i = 0; i < magic.Length; i++)
                            if (tail[magicInTail + i] != magic[i]) { same = false; break; }
                        if (same) magicStart = searchEnd - clipped - magic.Length;
                    }
                }
                if (magicStart < 0)
                    throw new InvalidDataException("package magic not found");

                byte[] lenBytes = ReadAt(fs, magicStart - 8, 8);
                // The length is decoded with BitConverter, so in the platform's byte order.
                long metaLen = BitConverter.ToInt64(lenBytes, 0);
                // Continuing the example, magicStart 981 and metaLen 500 give metaStart = 981 - 8
                // - 500 = 473.
                long metaStart = magicStart - 8 - metaLen;
                // The 64 KiB cap also keeps the int cast below safe.
                if (metaLen <= 0 || metaLen > 65536 || metaStart <= 0)
                    throw new InvalidDataException("bad metadata length");

                byte[] json = ReadAt(fs, metaStart, (int)metaLen);
                string text = new UTF8Encoding(false).GetString(json);
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Any required key missing below raises KeyNotFoundException from the dictionary
                // indexer rather than InvalidDataException.
                var dict = ser.Deserialize<Dictionary<string, object>>(text);

                PackageInfo p = new PackageInfo();
                p.Raw = dict;
                p.FormatVersion = Convert.ToInt32(dict["formatVersion"]);
                p.AppVersion = Convert.ToString(dict["appVersion"]);
                p.AppId = Convert.ToString(dict["appId"]);
                p.PayloadOffset = Convert.ToInt64(dict["payloadOffset"]);
                p.PayloadLength = Convert.ToInt64(dict["payloadLength"]);
                // Lowercased so the ordinal comparison with Hex's lowercase output in
                // ExtractVerified ignores case.
                p.PayloadSha256 = Convert.ToString(dict["payloadSha256"]).ToLowerInvariant();
                p.ExpectedFileCount = Convert.ToInt32(dict["expectedFileCount"]);
                // An absent testVariant key means false.
                p.TestVariant = dict.ContainsKey("testVariant") && Convert.ToBoolean(dict["testVariant"]);
                var langs = new List<string>();
                if (dict.ContainsKey("languages"))
                    foreach (object l in (System.Collections.IEnumerable)dict["languages"]) langs.Add(Convert.ToString(l));
                p.Languages = langs.ToArray();

                if (p.FormatVersion != 1)
                    throw new InvalidDataException("unsupported package format " + p.FormatVersion);
                // The payload must lie wholly before the metadata, so a bad offset cannot make
                // ExtractVerified read the trailer or past it.
                if (p.PayloadOffset <= 0 || p.PayloadLength <= 0 || p.PayloadOffset + p.PayloadLength > metaStart)
                    throw new InvalidDataException("payload range outside the file");
                if (p.PayloadSha256.Length != 64)
                    throw new InvalidDataException("bad payload hash");
                if (string.IsNullOrEmpty(p.AppId) || string.IsNullOrEmpty(p.AppVersion))
                    throw new InvalidDataException("missing app identity");
                return p;
            }
        }

        /// <summary>Where the Authenticode overlay begins (= end of the PE image),
        /// or -1 if the file has no certificate table.</summary>
        private static long CertificateTableOffset(FileStream fs, long length) {
            // Walks the PE headers to data directory entry 4, the certificate table, whose offset
            // is a file offset rather than an RVA. Any short read becomes -1 through the
            // EndOfStreamException catch.
            try {
                byte[] dos = ReadAt(fs, 0, 64);
                if (dos[0] != 'M' || dos[1] != 'Z') return -1;
                // e_lfanew, at offset 60 of the DOS header, points to the "PE\0\0" signature; the
                // COFF header (20 bytes) follows, so the optional header starts at e_lfanew + 24.
                long e_lfanew = BitConverter.ToInt32(dos, 60);
                if (e_lfanew <= 0 || e_lfanew + 24 + 2 > length) return -1;
                byte[] pe = ReadAt(fs, e_lfanew, 26);
                if (pe[0] != 'P' || pe[1] != 'E' || pe[2] != 0 || pe[3] != 0) return -1;
                int magic = BitConverter.ToUInt16(pe, 24);
                // 0x20B (PE32+) places the data directories 112 bytes into the optional header and
                // 0x10B (PE32) places them 96 bytes in; any other magic stops the search.
                long dir = magic == 0x20B ? e_lfanew + 24 + 112 : (magic == 0x10B ? e_lfanew + 24 + 96 : -1);
                if (dir < 0 || dir + 40 > length) return -1;
                // NumberOfRvaAndSizes sits in the 4 bytes just before the directories; fewer than
                // 5 entries means there is no certificate entry.
                long dirCount = BitConverter.ToUInt32(ReadAt(fs, dir - 4, 4), 0);
                if (dirCount < 5) return -1;
                // Each directory entry is 8 bytes, so entry 4 begins 32 bytes in: a 4-byte offset
                // and then a 4-byte size.
                byte[] cert = ReadAt(fs, dir + 32, 8);
                long off = BitConverter.ToUInt32(cert, 0), size = BitConverter.ToUInt32(cert, 4);
                if (off <= 0 || size <= 0 || off + size > length) return -1;
                return off;
            } catch (EndOfStreamException) { return -1; }
        }

        /// <summary>
        /// Loops because one FileStream.Read may return fewer bytes than asked; reaching the end of
        /// the file early throws EndOfStreamException, which callers treat as a missing structure.
        /// </summary>
        private static byte[] ReadAt(FileStream fs, long offset, int count) {
            byte[] buf = new byte[count];
            fs.Seek(offset, SeekOrigin.Begin);
            int got = 0;
            while (got < count) {
                int n = fs.Read(buf, got, count - got);
                if (n <= 0) throw new EndOfStreamException();
                got += n;
            }
            return buf;
        }

        /// <summary>Create a fresh, randomly named working directory under the
        /// temp folder.</summary>
        public static string CreatePrivateTempDir() {
            // 16 random bytes become 32 hex characters in the folder name.
            byte[] rnd = new byte[16];
            using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider()) r.GetBytes(rnd);
            StringBuilder sb = new StringBuilder("syvonex-setup-");
            foreach (byte b in rnd) sb.Append(b.ToString("x2"));
            string dir = Path.Combine(Path.GetTempPath(), sb.ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Copy the payload to destFile while hashing it; when the hash
        /// does not match, delete the file and throw.</summary>
        public static void ExtractVerified(string exePath, PackageInfo p, string destFile) {
            using (FileStream fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                fs.Seek(p.PayloadOffset, SeekOrigin.Begin);
                string gotHash;
                // CreateNew makes extraction fail with IOException if the destination already
                // exists instead of overwriting it.
                using (FileStream outfs = new FileStream(destFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (SHA256 sha = SHA256.Create()) {
                    byte[] buf = new byte[256 * 1024];
                    long left = p.PayloadLength;
                    while (left > 0) {
                        // Asks for at most 256 KiB at a time. The count is limited by the bytes
                        // left, so the last read never goes past the payload into the metadata.
                        int want = (int)Math.Min(buf.Length, left);
                        int n = fs.Read(buf, 0, want);
                        if (n <= 0) throw new InvalidDataException("payload ended early");
                        // Hashing and writing happen in the same pass, so the file on disk is
                        // complete before the hash is known and is only deleted afterwards on
                        // mismatch.
                        sha.TransformBlock(buf, 0, n, null, 0);
                        outfs.Write(buf, 0, n);
                        left -= n;
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    gotHash = Hex(sha.Hash);
                }
                if (!string.Equals(gotHash, p.PayloadSha256, StringComparison.Ordinal)) {
                    // A delete that fails with IOException is ignored so that the mismatch
                    // exception below still reaches the caller.
                    try { File.Delete(destFile); } catch (IOException) {}
                    throw new InvalidDataException("payload SHA-256 mismatch: expected "
                        + p.PayloadSha256 + ", got " + gotHash);
                }
            }
        }

        /// <summary>
        /// Lowercase two-digit hex per byte, in input order.
        /// </summary>
        public static string Hex(byte[] bytes) {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Tries up to 10 times, 200 ms apart (about 2 seconds in all), for files still locked
        /// after the core exits. After the tenth failure it returns without throwing, and a null or
        /// empty path is ignored.
        /// </summary>
        public static void DeleteTree(string dir) {
            if (string.IsNullOrEmpty(dir)) return;
            for (int attempt = 0; attempt < 10; attempt++) {
                try {
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                    return;
                } catch (IOException) {
                    System.Threading.Thread.Sleep(200);
                } catch (UnauthorizedAccessException) {
                    System.Threading.Thread.Sleep(200);
                }
            }
        }

        /// <summary>Command line for the extracted core: very silent, no message
        /// boxes, no restart, with the target folder, desktop icon task,
        /// language and log file.</summary>
        public static string BuildCoreArguments(string dir, bool desktopIcon, string innoLang, string logPath) {
            // Quotes are removed from the folder because it is wrapped in quotes, and a trailing
            // backslash is dropped because one before the closing quote would escape it under the
            // usual Windows argument parsing. Example: C:\Apps\Syvonex\ becomes
            // /DIR="C:\Apps\Syvonex".
            return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCLOSEAPPLICATIONS"
                + " /DIR=\"" + dir.Replace("\"", "").TrimEnd('\\') + "\""
                + " /MERGETASKS=\"" + (desktopIcon ? "desktopicon" : "!desktopicon") + "\""
                + " /LANG=" + innoLang
                + " /LOG=\"" + logPath + "\"";
        }

        /// <summary>
        /// Includes the time to the second and the process id, so separate setup processes write
        /// separate logs.
        /// </summary>
        public static string DefaultLogPath() {
            return Path.Combine(Path.GetTempPath(),
                "Syvonex-Setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
                + "-" + Process.GetCurrentProcess().Id + ".log");
        }

        // ----- pass-through: show the core's own verbatim UI ------------------

        public static int RunPassThrough(string exePath, string rawArguments) {
            // Read runs before the try, so a bad package throws without creating a temp folder.
            PackageInfo p = Read(exePath);
            string dir = null;
            try {
                dir = CreatePrivateTempDir();
                string core = Path.Combine(dir, "syvonex-setup-core.exe");
                ExtractVerified(exePath, p, core);
                ProcessStartInfo psi = new ProcessStartInfo(core, rawArguments);
                psi.UseShellExecute = false;
                // The core starts with its own window (CreateNoWindow is not set) and the raw
                // arguments, so it shows its own UI; its exit code is returned unchanged.
                psi.WorkingDirectory = dir;
                using (Process proc = Process.Start(psi)) {
                    proc.WaitForExit();
                    return proc.ExitCode;
                }
            } finally {
                // Runs on every path. If CreatePrivateTempDir threw, dir is still null and
                // DeleteTree returns at once.
                DeleteTree(dir);
            }
        }

        // ----- verified install with progress samples -------------------------

        /// <summary>Extract the verified core, run it with our arguments, and
        /// turn the file entries it writes to its /LOG file into progress
        /// samples while it runs.</summary>
        public static InstallOutcome Install(string exePath, PackageInfo p, string targetDir,
                bool desktopIcon, string innoLang, ProgressHandler report) {
            InstallOutcome outcome = new InstallOutcome();
            outcome.LogPath = DefaultLogPath();
            Stopwatch clock = Stopwatch.StartNew();
            // Starts at -2 so that the first emit with percent -1 is recorded.
            int lastPercent = -2;
            // Records a sample only when the percent changes, but forwards every call to report,
            // so report sees repeats that Samples leaves out.
            Action<string, int, int> emit = delegate(string stage, int percent, int count) {
                if (percent != lastPercent) {
                    lastPercent = percent;
                    outcome.Samples.Add(new ProgressSample { Ms = clock.ElapsedMilliseconds, Percent = percent, Count = count });
                }
                if (report != null) report(stage, percent, count);
            };

            string dir = null;
            try {
                emit("verify", -1, 0);
                try {
                    dir = CreatePrivateTempDir();
                    string core = Path.Combine(dir, "syvonex-setup-core.exe");
                    ExtractVerified(exePath, p, core);
                    outcome.Verified = true;

                    string args = BuildCoreArguments(targetDir, desktopIcon, innoLang, outcome.LogPath);
                    // Same percent as the verify stage, so this changes the stage reported but
                    // adds no sample.
                    emit("files", -1, 0);
                    ProcessStartInfo psi = new ProcessStartInfo(core, args);
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    psi.WorkingDirectory = dir;

                    // The log path was decided above and passed in /LOG, so the tail can watch the
                    // file before the core has created it.
                    LogTail tail = new LogTail(outcome.LogPath);
                    using (Process proc = Process.Start(psi)) {
                        int shownPercent = 0;
                        bool exited;
                        do {
                            // Checks the log about every 120 ms while the core runs.
                            exited = proc.WaitForExit(120);
                            tail.Poll();
                            if (tail.Count > 0 && p.ExpectedFileCount > 0) {
                                // Capped at 99 until the exit code is known. Example: 250 log
                                // entries of 400 expected files give 250 * 100 / 400 = 62.
                                int pct = (int)Math.Min(99L, tail.Count * 100L / p.ExpectedFileCount);
                                if (pct < shownPercent) pct = shownPercent;   // never move backwards
                                shownPercent = pct;
                                emit(pct >= 99 ? "finish" : "files", pct, tail.Count);
                            }
                        } while (!exited);
                        // The parameterless wait after the timed one lets the process's
                        // asynchronous output handling finish before ExitCode is read.
                        proc.WaitForExit();
                        outcome.ExitCode = proc.ExitCode;
                    }
                    // A last poll picks up lines written between the final timed wait and exit.
                    tail.Poll();
                    outcome.LogCount = tail.Count;
                    outcome.LogReadable = tail.EverRead;
                    // 100 is reached only on exit code 0; on a non-zero code the last sample stays
                    // at 99 or below.
                    if (outcome.ExitCode == 0)
                        emit("finish", 100, tail.Count);
                } catch (InvalidDataException) {
                    // Hash mismatches and short payloads pass through unchanged instead of being
                    // mapped to a disk error key.
                    throw;
                } catch (IOException ioe) {
                    throw new SetupException("err_disk", ioe.Message);
                } catch (UnauthorizedAccessException uae) {
                    throw new SetupException("err_disk", uae.Message);
                } catch (System.ComponentModel.Win32Exception w) {
                    // Raised by Process.Start when the extracted core cannot be launched.
                    throw new SetupException("err_cannot_run", w.Message);
                }
            } finally {
                DeleteTree(dir);
            }
            // Counted after the temp folder is removed and whatever the exit code was, so it shows
            // what actually ended up in the target folder.
            outcome.FinalFileCount = CountFiles(targetDir);
            return outcome;
        }

        public static string ExitCodeKey(int code) {
            // Codes 1 to 8 each get their own key, for example 5 gives err_code_5; 0, negatives
            // and larger codes share err_code_other.
            if (code >= 1 && code <= 8) return "err_code_" + code;
            return "err_code_other";
        }

        public static int CountFiles(string dir) {
            try {
                // Counts files in all subfolders; a missing folder or an IO or access error
                // returns 0 rather than throwing.
                return Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length : 0;
            } catch (IOException) { return 0; }
            catch (UnauthorizedAccessException) { return 0; }
        }

        // ----- environment probes ---------------------------------------------

        public sealed class Existing {
            public string Dir;
            /// <summary>
            /// Taken from DisplayVersion; null when that value is missing or not a string.
            /// </summary>
            public string Version;
        }

        /// <summary>Look up an existing per-user install through its uninstall
        /// registry entry; the recorded folder must still exist.</summary>
        public static Existing FindExisting(string appId) {
            try {
                // Only the current user's hive is searched, under the uninstall key named after
                // appId plus "_is1".
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + appId + "_is1")) {
                    if (k == null) return null;
                    string dir = k.GetValue("InstallLocation") as string;
                    if (string.IsNullOrWhiteSpace(dir)) return null;
                    // Trailing backslashes are removed so Dir matches the form ValidateFolder
                    // returns.
                    dir = dir.TrimEnd('\\');
                    if (!Directory.Exists(dir)) return null;
                    Existing found = new Existing();
                    found.Dir = dir;
                    found.Version = k.GetValue("DisplayVersion") as string;
                    return found;
                }
            } catch (Exception) { return null; }
        }

        // WebView2 Evergreen runtime client id.
        private const string WebView2 = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        public static bool HasWebView2() {
            // Checks both registry views under LocalMachine and then the per-user key; the first
            // hit ends the search.
            return Probe(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\" + WebView2)
                || Probe(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + WebView2)
                || Probe(Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + WebView2);
        }

        private static bool Probe(Microsoft.Win32.RegistryKey root, string path) {
            try {
                using (Microsoft.Win32.RegistryKey k = root.OpenSubKey(path)) {
                    string pv = k == null ? null : k.GetValue("pv") as string;
                    return !string.IsNullOrEmpty(pv) && pv != "0.0.0.0";
                }
            } catch (Exception) { return false; }
        }

        /// <summary>A shipped .exe running out of the given folder, matched by
        /// its full image path. Returns that EXE's file name, or null.</summary>
        public static string FindRunningFrom(string dir) {
            string prefix;
            // The trailing backslash keeps C:\App from matching an image under C:\App2.
            try { prefix = Path.GetFullPath(dir).TrimEnd('\\') + "\\"; } catch (Exception) { return null; }
            foreach (string exe in ShippedExes) {
                string name = Path.GetFileNameWithoutExtension(exe);
                Process[] procs;
                try { procs = Process.GetProcessesByName(name); } catch (Exception) { continue; }
                foreach (Process p in procs) {
                    try {
                        string image = null;
                        // Reading MainModule can throw for processes this one may not inspect;
                        // those are skipped.
                        try { image = p.MainModule.FileName; } catch (Exception) { continue; }
                        if (image != null && image.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            return exe;
                    } finally { p.Dispose(); }
                }
            }
            // Null means no shipped executable was found running from the folder.
            return null;
        }

        // ----- directory validation -------------------------------------------

        /// <summary>Validate a user-chosen install directory. Returns the
        /// normalized path or throws SetupException with a discriminated
        /// message key.</summary>
        public static string ValidateFolder(string raw, bool isExistingInstall) {
            if (string.IsNullOrWhiteSpace(raw)) throw new SetupException("err_folder_empty", null);
            string full;
            try {
                // Outer whitespace and then quotes are removed. Example: "  \"D:\\Apps\\X\"  "
                // becomes D:\Apps\X.
                string t = raw.Trim().Trim('"');
                // UNC paths are reported with the network key before the drive-letter check would
                // reject them as invalid.
                if (t.StartsWith(@"\\", StringComparison.Ordinal))
                    throw new SetupException("err_folder_network", t);
                // Only drive-letter paths pass: a rooted path of at least three characters with a
                // colon second.
                if (!Path.IsPathRooted(t) || t.Length < 3 || t[1] != ':')
                    throw new SetupException("err_folder_invalid", t);
                if (t.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                    throw new SetupException("err_folder_invalid", t);
                full = Path.GetFullPath(t);
            } catch (SetupException) { throw; }
            catch (Exception) { throw new SetupException("err_folder_invalid", raw); }

            string drive = Path.GetPathRoot(full);
            string trimmed = full.TrimEnd('\\');
            // A drive root such as C:\ is rejected; C:\Apps trims to C:\Apps, which differs from
            // C:, so it passes.
            if (string.Equals(trimmed, drive.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new SetupException("err_folder_root", full);

            DriveInfo di;
            try {
                di = new DriveInfo(drive);
                // Network, CD-ROM and drives with no root directory all give the network key.
                if (di.DriveType == DriveType.Network || di.DriveType == DriveType.NoRootDirectory
                        || di.DriveType == DriveType.CDRom)
                    throw new SetupException("err_folder_network", full);
            } catch (SetupException) { throw; }
            catch (Exception) { throw new SetupException("err_folder_invalid", full); }

            full = full.TrimEnd('\\');
            if (Directory.Exists(full)) {
                // Even a single hidden or system entry makes the folder count as non-empty.
                bool empty = Directory.GetFileSystemEntries(full).Length == 0;
                bool hasOurs = File.Exists(Path.Combine(full, "syvonex_host.exe"));
                // An existing folder must be empty or already hold syvonex_host.exe, so an earlier
                // install can be reused.
                if (!empty && !hasOurs)
                    throw new SetupException("err_folder_nonempty", full);
            }
            // Writable: the nearest existing ancestor must accept a create+delete
            // of a probe file.
            string ancestor = full;
            // Climbs toward the root until a folder exists. Example: with only D:\Apps present,
            // D:\Apps\New\Sub probes in D:\Apps; reaching an empty parent throws
            // err_folder_invalid.
            while (!Directory.Exists(ancestor)) {
                string up = Path.GetDirectoryName(ancestor);
                if (string.IsNullOrEmpty(up)) throw new SetupException("err_folder_invalid", full);
                ancestor = up;
            }
            string probe = Path.Combine(ancestor, ".syvonex-write-test-" + Guid.NewGuid().ToString("N"));
            try {
                // DeleteOnClose removes the probe when the stream is disposed, so a successful
                // check leaves nothing behind; any exception counts as not writable.
                using (FileStream fs = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) {}
            } catch (Exception) { throw new SetupException("err_folder_write", full); }
            return full;
        }
    }

    // Core log progress: poll the file being written, count "Dest filename:"
    // occurrences from where we last looked (byte-position polling).
    internal sealed class LogTail {
        private const string Marker = "Dest filename:";
        private readonly string _path;
        /// <summary>
        /// Byte offset of the next unread byte in the log; it only grows.
        /// </summary>
        private long _pos;
        public int Count;
        public bool EverRead;
        /// <summary>
        /// Text after the last newline read so far. It is held back so a marker split across two
        /// polls is counted once, when its line is complete.
        /// </summary>
        private string _carry = "";
        public LogTail(string path) { _path = path; }
        public void Poll() {
            try {
                // Shared read, write and delete let the core keep appending while the file is open
                // here.
                using (FileStream fs = new FileStream(_path, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete)) {
                    long length = fs.Length;
                    // Nothing new was written; opening the file still counts as readable.
                    if (length <= _pos) { EverRead = true; return; }
                    fs.Seek(_pos, SeekOrigin.Begin);
                    // At most 4 MiB per poll; the rest is read on later polls because _pos
                    // advances only by what was read.
                    int want = (int)Math.Min(length - _pos, 4L * 1024 * 1024);
                    byte[] buf = new byte[want];
                    int n = fs.Read(buf, 0, want);
                    _pos += n;
                    EverRead = true;
                    // Code page 28591 maps each byte to one character, so no byte sequence is cut
                    // or lost at a buffer boundary and the ASCII marker is always found.
                    string text = _carry + Encoding.GetEncoding(28591).GetString(buf, 0, n);
                    int cut = text.LastIndexOf('\n');
                    // No complete line yet; everything waits in _carry for the next poll.
                    if (cut < 0) { _carry = text; return; }
                    string consumed = text.Substring(0, cut + 1);
                    _carry = text.Substring(cut + 1);
                    int idx = 0;
                    // Every occurrence in the complete lines is counted, even several on one line.
                    while ((idx = consumed.IndexOf(Marker, idx, StringComparison.Ordinal)) >= 0) {
                        Count++;
                        idx += Marker.Length;
                    }
                }
            } catch (FileNotFoundException) {
                // The core has not created its log yet — the expected first tick.
            } catch (DirectoryNotFoundException) {
                // Same: the log's folder is not there yet.
            } catch (IOException) {
                // Transient sharing conflict while the core appends — retry next tick.
            } catch (UnauthorizedAccessException) {
                // Access denied for a moment — retry next tick.
            }
        }
    }
}
