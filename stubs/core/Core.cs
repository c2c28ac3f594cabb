// Stand-in for the installer engine's core (an Inno Setup-built installer), which cannot be had
// here. It has no UI: it installs the placeholder application files it carries into /DIR, logs
// each one to /LOG as the engine does, and records the install in the per-user Uninstall key.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Syvonex.Setup.Core
{
    public static class Core
    {
        private static string Meta(string key)
        {
            foreach (AssemblyMetadataAttribute a in typeof(Core).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
                if (a.Key == key) return a.Value;
            return "";
        }

        // Takes /NAME=value, with the value's quotes removed. Switches without a value change
        // nothing here, since there is no UI to silence.
        private static string Value(string[] args, string name)
        {
            string value = null;
            foreach (string argument in args)
                if (argument.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                    value = argument.Substring(name.Length + 1).Trim('"');
            return value;
        }

        public static int Main(string[] args)
        {
            string appId = Meta("AppId");
            string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + appId + "_is1";
            string dir = Value(args, "/DIR");
            if (string.IsNullOrEmpty(dir))
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(uninstallKey))
                    dir = k == null ? null : (k.GetValue("InstallLocation") as string ?? "").TrimEnd('\\');
            }
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Syvonex");
            string logPath = Value(args, "/LOG");
            StreamWriter log = null;
            try
            {
                if (!string.IsNullOrEmpty(logPath))
                {
                    log = new StreamWriter(new FileStream(logPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete), new UTF8Encoding(false));
                    log.AutoFlush = true;
                    // The log gets only this Tasks line, one Dest filename line per file and any
                    // error line, far fewer entries than an Inno Setup log holds.
                    log.WriteLine("Tasks: " + Value(args, "/MERGETASKS"));
                }
                dir = Path.GetFullPath(dir);
                Directory.CreateDirectory(dir);
                Assembly asm = typeof(Core).Assembly;
                foreach (string name in asm.GetManifestResourceNames())
                {
                    if (!name.StartsWith("app/", StringComparison.Ordinal)) continue;
                    string dest = Path.Combine(dir, name.Substring(4));
                    using (Stream source = asm.GetManifestResourceStream(name))
                    using (FileStream target = new FileStream(dest, FileMode.Create, FileAccess.Write))
                        source.CopyTo(target);
                    if (log != null) log.WriteLine("Dest filename: " + dest);
                    Thread.Sleep(200);
                }
                // Only InstallLocation and DisplayVersion are written, whereas Inno Setup also
                // records values such as DisplayName and UninstallString and places an uninstaller
                // in the install folder, which this stub does not.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(uninstallKey))
                {
                    k.SetValue("InstallLocation", dir + "\\");
                    k.SetValue("DisplayVersion", Meta("AppVersion"));
                }
                return 0;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                if (log != null) log.WriteLine("Error: " + error.Message);
                return 4;
            }
            finally
            {
                if (log != null) log.Dispose();
            }
        }
    }
}
