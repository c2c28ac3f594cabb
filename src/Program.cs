/*
 * Entry point of a WPF setup executable that reads its own package data from the running
 * assembly's file. Silent switches bypass everything and hand the untouched command line to
 * PackageOperations.RunPassThrough. Otherwise the dash options are parsed, the Localizer language
 * is fixed, and one of four paths runs: a JSON dump of the package metadata, a scripted test
 * install that writes a JSON report, an off-screen PNG render of a chosen window state, or the
 * interactive SetupWindow. Print routes diagnostics to the --out file when one was parsed, else to
 * the console.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Syvonex.Setup
{
    public static class Program
    {
        /// <summary>
        /// A GUI process starts without a console, so Print attaches to the parent process's
        /// console (-1) when no usable standard output handle exists.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int pid);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetStdHandle(int which);

        private static bool Eq(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strips the program name from Environment.CommandLine so the remaining arguments keep
        /// their original quoting. For example, "C:\a b\setup.exe" /SILENT /DIR="x" skips past the
        /// closing quote and yields /SILENT /DIR="x". An unquoted setup.exe /SILENT is cut at the
        /// first space. A quoted name with no closing quote yields an empty string.
        /// </summary>
        private static string RawArguments()
        {
            string command = Environment.CommandLine;
            int start;
            if (command.StartsWith("\"", StringComparison.Ordinal))
            {
                start = command.IndexOf('"', 1);
                start = start < 0 ? command.Length : start + 1;
            }
            else
            {
                start = command.IndexOf(' ');
                if (start < 0) start = command.Length;
            }
            return command.Substring(start).TrimStart();
        }

        /// <summary>
        /// A file target gets the text without a BOM and without a trailing newline. Console output
        /// appends a newline, and any failure while writing to the console is discarded.
        /// </summary>
        private static void Print(string text, string outFile)
        {
            if (outFile != null)
            {
                File.WriteAllText(outFile, text, new UTF8Encoding(false));
                return;
            }
            IntPtr stdout = GetStdHandle(-11);
            // GetStdHandle reports a missing handle as zero and an invalid one as -1. Either case
            // means output has to be attached to the parent console first.
            if (stdout == IntPtr.Zero || stdout == new IntPtr(-1)) AttachConsole(-1);
            try
            {
                Stream stream = Console.OpenStandardOutput();
                byte[] bytes = new UTF8Encoding(false).GetBytes(text + Environment.NewLine);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// WPF requires the main thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            string installerPath = Assembly.GetExecutingAssembly().Location;
            // The silent check runs before option parsing, so /SILENT or /VERYSILENT works in any
            // position. The pass-through's exit code is returned, or 1 if it throws.
            foreach (string argument in args)
                if (Eq(argument, "/VERYSILENT") || Eq(argument, "/SILENT"))
                {
                    try { return PackageOperations.RunPassThrough(installerPath, RawArguments()); }
                    catch (Exception) { return 1; }
                }
            string preview = null; string state = "welcome"; string report = null;
            string testInstall = null, outFile = null, langOption = null; bool uiPreview = false, inspectPackage = false; double scale = 1;
            // Arguments starting with "/" are skipped. Any other unknown token prints usage and
            // exits with 2, as does a value option given last with nothing after it, since for
            // example "--preview" then reaches the final branch. Usage goes to the --out file only
            // if --out was parsed earlier.
            for (int i = 0; i < args.Length; i++)
            {
                string argument = args[i];
                if (argument == "--preview" && i + 1 < args.Length) preview = args[++i];
                else if (argument == "--preview-state" && i + 1 < args.Length) state = args[++i].ToLowerInvariant();
                else if (argument == "--scale" && i + 1 < args.Length && double.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out scale)) i++;
                else if (argument == "--lang" && i + 1 < args.Length) langOption = args[++i];
                else if (argument == "--ui-preview") uiPreview = true;
                else if (argument == "--inspect-package") inspectPackage = true;
                else if (argument == "--out" && i + 1 < args.Length) outFile = args[++i];
                else if (argument == "--test-install" && i + 1 < args.Length) testInstall = args[++i];
                else if (argument == "--report" && i + 1 < args.Length) report = args[++i];
                else if (!argument.StartsWith("/", StringComparison.Ordinal))
                {
                    Print("Usage: setup.exe [--lang zh|en|ko] [--inspect-package [--out file]] [--ui-preview] [--preview png --preview-state state] [--test-install dir --report json]", outFile);
                    return 2;
                }
            }
            // Parse returns a negative value for an unknown name. In that case the run stops
            // instead of falling back to the system language.
            int requestedLanguage = langOption == null ? -1 : Localizer.Parse(langOption);
            if (langOption != null && requestedLanguage < 0) { Print("Unknown --lang value: " + langOption, outFile); return 2; }
            Localizer.Set(requestedLanguage >= 0 ? requestedLanguage : Localizer.FromSystem());
            // Package inspection takes precedence over the preview and test-install options.
            if (inspectPackage)
                try { Print(new JavaScriptSerializer().Serialize(PackageOperations.Read(installerPath).Raw), outFile); return 0; }
                catch (Exception ex) { Print("not a complete package: " + ex.Message, outFile); return 1; }
            // Preview modes never read the package, so the window receives a null Package.
            bool previewMode = preview != null || uiPreview;
            PackageInfo package = null;
            if (!previewMode)
            {
                try { package = PackageOperations.Read(installerPath); }
                catch (Exception) { MessageBox.Show(Localizer.T("err_corrupt"), Localizer.T("win_title"), MessageBoxButton.OK, MessageBoxImage.Warning); return 1; }
                // Test install is reachable only after the package has been read successfully.
                if (testInstall != null) return TestInstall(installerPath, package, testInstall, report);
            }
            else if (!SetupWindow.IsValidState(state))
            {
                Print("Unknown preview state: " + state, outFile);
                return 2;
            }
            else if (preview != null && !Path.IsPathRooted(preview))
            {
                Print("--preview needs an absolute PNG path.", outFile);
                return 2;
            }
            if (preview != null)
            {
                // Software rendering is set before the Application or any window exists.
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            }
            Application app = new Application();
            SetupWindow window = new SetupWindow(new SetupOptions { Package = package, ExePath = installerPath, Preview = previewMode, Snapshot = preview != null });
            if (previewMode) window.SetPreviewState(state);
            // The interactive run always returns 0, whatever happens in the window.
            if (preview == null) { app.Run(window); return 0; }
            try
            {
                window.ShowInTaskbar = false;
                window.Show();
                window.UpdateLayout();
                // Invoking an empty delegate at Render priority drains pending dispatcher work of
                // higher priority, and the second layout pass picks up any changes it made.
                window.Dispatcher.Invoke(DispatcherPriority.Render, new Action(delegate {}));
                window.UpdateLayout();
                // Scale enlarges the pixel size and the DPI together, so the content is scaled
                // rather than cropped. For example, a 480×360 window at scale 1.5 becomes 720×540
                // pixels at 144 DPI.
                int width = (int)Math.Ceiling(window.ActualWidth * scale);
                int height = (int)Math.Ceiling(window.ActualHeight * scale);
                RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
                bitmap.Render(window);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (FileStream output = new FileStream(preview, FileMode.Create, FileAccess.Write, FileShare.None)) encoder.Save(output);
                window.Close();
                return 0;
            }
            catch (Exception error) { Print("preview failed: " + error, outFile); return 1; }
        }

        /// <summary>
        /// Returns 2 without writing a report when the package is not a test variant, no report
        /// path is given, or dir is relative. Otherwise the report is always written, even after an
        /// exception, and 0 is returned only when the installer's exit code is 0.
        /// </summary>
        private static int TestInstall(string exe, PackageInfo package, string dir, string reportPath)
        {
            if (!package.TestVariant || string.IsNullOrEmpty(reportPath) || !Path.IsPathRooted(dir)) return 2;
            Dictionary<string, object> report = new Dictionary<string, object>();
            int exitCode = 1;
            try
            {
                string path = Path.GetFullPath(dir);
                // Checked before installing so the report can show whether an install for this
                // AppId already existed.
                PackageOperations.Existing before = PackageOperations.FindExisting(package.AppId);
                InstallOutcome outcome = PackageOperations.Install(exe, package, path, false, Localizer.InnoName, null);
                report["ok"] = outcome.ExitCode == 0;
                report["exitCode"] = outcome.ExitCode;
                report["installDir"] = path;
                report["logPath"] = outcome.LogPath;
                report["verified"] = outcome.Verified;
                report["expectedFileCount"] = package.ExpectedFileCount;
                report["logFileLines"] = outcome.LogCount;
                report["logReadableWhileRunning"] = outcome.LogReadable;
                report["finalFileCount"] = outcome.FinalFileCount;
                report["existingBefore"] = before != null;
                List<object> samples = new List<object>();
                // Each progress sample becomes an object with ms, percent and logLines keys so the
                // serializer emits it as a JSON object.
                foreach (ProgressSample sample in outcome.Samples) samples.Add(new Dictionary<string, object> { { "ms", sample.Ms }, { "percent", sample.Percent }, { "logLines", sample.Count } });
                report["progressSamples"] = samples;
                exitCode = outcome.ExitCode == 0 ? 0 : 1;
            }
            catch (Exception error) { report["ok"] = false; report["error"] = error.GetType().Name + ": " + error.Message; }
            File.WriteAllText(reportPath, new JavaScriptSerializer().Serialize(report), new UTF8Encoding(false));
            return exitCode;
        }
    }

    /// <summary>
    /// Settings passed to SetupWindow. Package is null in preview modes, and Snapshot is true only
    /// when rendering to a PNG file.
    /// </summary>
    internal sealed class SetupOptions
    {
        public PackageInfo Package;
        public string ExePath;
        public bool Preview;
        public bool Snapshot;
    }
}
