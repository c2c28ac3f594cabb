/*
 * Packs the built setup assembly into setup.exe inside the fixture's own temp folder and fails
 * with the packer's stderr if bash exits nonzero. It parses the result once, so every test in a
 * class shares one PackageInfo. It also hands out fresh temp folders and clears per-user registry
 * keys, and disposal deletes the folder with everything the tests wrote into it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syvonex.Setup.Tests
{
    // A test-variant package of the built setup.exe, made by stubs/pack.sh once per test class.
    public sealed class PackageFixture : IDisposable
    {
        public const string Version = "1.2.3";
        public readonly string Dir = NewTempDir();
        public readonly string Path;
        public readonly string SetupExe = typeof(Localizer).Assembly.Location;
        internal readonly PackageInfo Info;

        public PackageFixture()
        {
            Path = System.IO.Path.Combine(Dir, "setup.exe");
            var psi = new ProcessStartInfo("bash", string.Format("\"{0}\" \"{1}\" \"{2}\" {3} --test-variant", Packer(), SetupExe, Path, Version))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (Process pack = Process.Start(psi))
            {
                // Stderr is read to its end before WaitForExit, so a full pipe cannot stall the
                // packer.
                string errors = pack.StandardError.ReadToEnd();
                pack.WaitForExit();
                Assert.True(pack.ExitCode == 0, errors);
            }
            Info = PackageOperations.Read(Path);
        }

        public static string NewTempDir()
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "syvonex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string Packer([CallerFilePath] string here = "")
        {
            // CallerFilePath gives this source file's path at compile time, so the script is found
            // next to the source tree rather than the build output.
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(here), "..", "stubs", "pack.sh");
        }

        // Deletes a per-user key, then each parent that it leaves empty.
        public static void DeleteKey(string path)
        {
            Registry.CurrentUser.DeleteSubKeyTree(path, false);
            // For A\B\C, the C tree goes first, then A\B and A are deleted in turn while they are
            // empty. The walk stops at a key that is missing or has subkeys or values, and the top
            // segment is never deleted because it contains no backslash.
            for (int cut = path.LastIndexOf('\\'); cut > 0; cut = path.LastIndexOf('\\'))
            {
                path = path.Substring(0, cut);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(path))
                    if (k == null || k.SubKeyCount > 0 || k.ValueCount > 0) return;
                Registry.CurrentUser.DeleteSubKey(path);
            }
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}
