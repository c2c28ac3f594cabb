/*
 * Runs the packed test-variant setup from PackageFixture through the install paths. A private
 * Program.TestInstall, reached by reflection, writes a JSON report that the tests read back, while
 * PackageOperations.Install and RunPassThrough are called directly to check failure exit codes.
 * HasWebView2 is checked against a per-user registry value. Dispose removes the test's temp folder
 * and the uninstall key, so each test starts with no earlier install.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

namespace Syvonex.Setup.Tests
{
    public class InstallTests : IClassFixture<PackageFixture>, IDisposable
    {
        /// <summary>
        /// Per-user uninstall entry written by the installs; FindExisting and the report's
        /// existingBefore both depend on it.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Syvonex_is1";
        private readonly PackageFixture _pkg;
        private readonly string _temp = PackageFixture.NewTempDir();

        public InstallTests(PackageFixture pkg)
        {
            _pkg = pkg;
        }

        public void Dispose()
        {
            PackageFixture.DeleteKey(UninstallKey);
            Directory.Delete(_temp, true);
        }

        private static int TestInstall(string exe, PackageInfo package, string dir, string report)
        {
            // Program.TestInstall is private and static, so it is invoked by reflection with no
            // target; its int result is the exit code.
            MethodInfo method = typeof(Program).GetMethod("TestInstall", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)method.Invoke(null, new object[] { exe, package, dir, report });
        }

        private static Dictionary<string, object> Report(string path)
        {
            var report = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            // Each report names its run's log file; deleting it here keeps repeated runs from
            // piling up logs in the temp folder.
            File.Delete((string)report["logPath"]);
            return report;
        }

        [Fact]
        public void TestInstallReportsProgressAndFindsTheEarlierInstall()
        {
            string dir = Path.Combine(_temp, "Syvonex"), reportPath = Path.Combine(_temp, "report.json");
            Assert.Equal(0, TestInstall(_pkg.Path, _pkg.Info, dir, reportPath));
            var report = Report(reportPath);
            Assert.True((bool)report["ok"]);
            Assert.True((bool)report["verified"]);
            Assert.False((bool)report["existingBefore"]);
            Assert.Equal(5, report["expectedFileCount"]);
            Assert.Equal(5, report["logFileLines"]);
            Assert.Equal(5, report["finalFileCount"]);
            // progressSamples comes back as a list of dictionaries. Comparing it with a sorted
            // copy checks that the percents never go down, and the next asserts want a value
            // strictly between 0 and 100 and a final 100.
            var percents = ((IEnumerable)report["progressSamples"]).Cast<Dictionary<string, object>>().Select(s => (int)s["percent"]).ToList();
            Assert.Equal(percents.OrderBy(p => p), percents);
            Assert.Contains(percents, p => p > 0 && p < 100);
            Assert.Equal(100, percents.Last());

            // A second run into the same folder must see the first install, and FindExisting must
            // report its folder and the fixture's version.
            Assert.Equal(0, TestInstall(_pkg.Path, _pkg.Info, dir, reportPath));
            Assert.True((bool)Report(reportPath)["existingBefore"]);
            PackageOperations.Existing existing = PackageOperations.FindExisting("Syvonex");
            Assert.Equal(dir, existing.Dir);
            Assert.Equal(PackageFixture.Version, existing.Version);
        }

        [Fact]
        public void TestInstallRefusesWithoutWritingAReport()
        {
            string dir = Path.Combine(_temp, "Syvonex"), reportPath = Path.Combine(_temp, "report.json");
            PackageInfo plain = PackageOperations.Read(_pkg.Path);
            plain.TestVariant = false;
            // Three refusals, each returning 2: a package whose TestVariant flag is cleared, a
            // relative folder, and no report path. None of them may create the report or the
            // install folder.
            Assert.Equal(2, TestInstall(_pkg.Path, plain, dir, reportPath));
            Assert.Equal(2, TestInstall(_pkg.Path, _pkg.Info, "Syvonex", reportPath));
            Assert.Equal(2, TestInstall(_pkg.Path, _pkg.Info, dir, null));
            Assert.False(File.Exists(reportPath));
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void FailedCopyAndDamagedPayloadStopTheInstall()
        {
            string file = Path.Combine(_temp, "file");
            File.WriteAllText(file, "");
            // The target folder sits under a regular file, so it cannot be created; Install must
            // return exit code 4 and its progress must never reach 100.
            InstallOutcome outcome = PackageOperations.Install(_pkg.Path, _pkg.Info, Path.Combine(file, "Syvonex"), false, "english", null);
            File.Delete(outcome.LogPath);
            Assert.Equal(4, outcome.ExitCode);
            Assert.DoesNotContain(outcome.Samples, s => s.Percent == 100);

            byte[] bytes = File.ReadAllBytes(_pkg.Path);
            // One flipped payload byte must make Install throw InvalidDataException. The
            // syvonex-setup-* temp folders must match before and after, so a failed run leaves
            // none behind.
            bytes[_pkg.Info.PayloadOffset + 64] ^= 0xFF;
            string damaged = Path.Combine(_temp, "damaged.exe");
            File.WriteAllBytes(damaged, bytes);
            string[] before = Directory.GetDirectories(Path.GetTempPath(), "syvonex-setup-*");
            Assert.Throws<InvalidDataException>(() => PackageOperations.Install(damaged, PackageOperations.Read(damaged), Path.Combine(_temp, "Syvonex"), false, "english", null));
            Assert.Equal(before, Directory.GetDirectories(Path.GetTempPath(), "syvonex-setup-*"));
        }

        [Fact]
        public void SilentRunHandsTheLineToTheCore()
        {
            string dir = Path.Combine(_temp, "Silent");
            Assert.Equal(0, PackageOperations.RunPassThrough(_pkg.Path, "/VERYSILENT /DIR=\"" + dir + "\""));
            foreach (string exe in PackageOperations.ShippedExes)
                Assert.True(File.Exists(Path.Combine(dir, exe)), exe);
            // Naming an installed exe as a parent folder makes the folder impossible to create,
            // and the pass-through run must return 4.
            string underFile = Path.Combine(dir, PackageOperations.ShippedExes[0], "Syvonex");
            Assert.Equal(4, PackageOperations.RunPassThrough(_pkg.Path, "/SILENT /DIR=\"" + underFile + "\""));
        }

        [Fact]
        public void WebView2CountsOnlyARealVersion()
        {
            const string key = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
            Assert.False(PackageOperations.HasWebView2());
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key))
                    k.SetValue("pv", "0.0.0.0");
                Assert.False(PackageOperations.HasWebView2());
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key))
                    k.SetValue("pv", "120.0.2210.91");
                Assert.True(PackageOperations.HasWebView2());
            }
            finally { PackageFixture.DeleteKey(key); }
        }
    }
}
