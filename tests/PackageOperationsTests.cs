/*
 * Unit checks on PackageOperations helpers that need no package: the command line passed to the
 * core installer, exit-code message keys, the log line counter and folder validation.
 */
using System;
using System.IO;
using Xunit;

namespace Syvonex.Setup.Tests
{
    public class PackageOperationsTests
    {
        [Fact]
        public void CoreArgumentsCarryFolderTasksLanguageAndLog()
        {
            // Surrounding quotes and a trailing backslash are dropped from the folder, and the
            // flag either merges the desktop task or negates it with !. The language and the log
            // path follow.
            Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCLOSEAPPLICATIONS /DIR=\"C:\\A b\\Syvonex\""
                + " /MERGETASKS=\"desktopicon\" /LANG=korean /LOG=\"C:\\T\\s.log\"",
                PackageOperations.BuildCoreArguments("\"C:\\A b\\Syvonex\\\"", true, "korean", "C:\\T\\s.log"));
            Assert.Contains(" /MERGETASKS=\"!desktopicon\" ", PackageOperations.BuildCoreArguments("C:\\A", false, "english", "l"));
        }

        [Fact]
        public void ExitCodesMapToKeysThatExist()
        {
            for (int code = -1; code <= 9; code++)
            {
                string key = PackageOperations.ExitCodeKey(code);
                // Codes 1 to 8 each have their own key, anything else falls back to
                // err_code_other, and every key must exist in the Localizer.
                Assert.Equal(code >= 1 && code <= 8 ? "err_code_" + code : "err_code_other", key);
                Assert.Contains(key, Localizer.Keys);
            }
        }

        [Fact]
        public void LogTailCountsWholeLinesOnly()
        {
            string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
            try
            {
                LogTail tail = new LogTail(log);
                tail.Poll();
                Assert.Equal(0, tail.Count);
                Assert.False(tail.EverRead);
                // A line counts only once its newline arrives, so the trailing fragment is held
                // until the rest of it and \r\n are appended. Before the file exists, Poll reads
                // nothing.
                File.WriteAllText(log, "Dest filename: C:\\a\nDest file");
                tail.Poll();
                Assert.Equal(1, tail.Count);
                File.AppendAllText(log, "name: C:\\b");
                tail.Poll();
                Assert.Equal(1, tail.Count);
                File.AppendAllText(log, "\r\n");
                tail.Poll();
                Assert.Equal(2, tail.Count);
                Assert.True(tail.EverRead);
            }
            finally { File.Delete(log); }
        }

        [Theory]
        [InlineData("  ", "err_folder_empty")]
        [InlineData(@"\\server\share\Syvonex", "err_folder_network")]
        [InlineData(@"Apps\Syvonex", "err_folder_invalid")]
        public void FolderErrorsNameTheirKey(string raw, string key)
        {
            Assert.Equal(key, Assert.Throws<SetupException>(() => PackageOperations.ValidateFolder(raw, false)).Key);
        }
    }
}
