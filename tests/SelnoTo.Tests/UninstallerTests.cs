/*
 * Tests the uninstaller's cleanup mode by the files it leaves behind. One test puts the install
 * folder under home/.local/share and expects both it and the desktop shortcut removed. The other
 * puts it straight under home and expects both kept. Cleanup prepares the folder, starts the
 * copied uninstaller and waits until the test's condition holds or its time runs out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SelnoTo.Tests
{
    // Runs a temp copy of the uninstaller with --cleanup, as the uninstaller starts itself, in a
    // home folder of its own. Every run ends in a message box, so the process is ended after it.
    public sealed class UninstallerTests : IDisposable
    {
        private readonly string home = Path.Combine(Path.GetTempPath(), "selnoto-home-" + Guid.NewGuid().ToString("N"));
        private readonly string shortcut;

        public UninstallerTests()
        {
            shortcut = Path.Combine(home, "Desktop", "ZALNERIO.lnk");
            Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
            // An empty file is enough, because the tests only check whether it exists.
            File.WriteAllText(shortcut, "");
        }

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        private void Cleanup(string installDir, int seconds, Func<bool> done)
        {
            Directory.CreateDirectory(installDir);
            File.WriteAllText(Path.Combine(installDir, "ZALNERIO.exe"), "client");
            string copy = Path.Combine(home, "ZalnerioUninstall.exe");
            // The copy is taken from the test output folder and runs with home as its working
            // folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelnoToUninstaller.exe"), copy);
            var start = new ProcessStartInfo(copy, "--cleanup \"" + installDir + "\"") { UseShellExecute = false, WorkingDirectory = home };
            // HOME points at home and the XDG variables are dropped, so the child's per-user
            // folders resolve to paths under home.
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (var process = Process.Start(start))
            {
                // done is polled every 100 ms until it holds or time is up, so 30 seconds allows
                // about 300 checks.
                for (var until = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < until; ) Thread.Sleep(100);
                process.Kill();
            }
        }

        [Fact]
        public void CleanupRemovesTheInstallFolderAndShortcut()
        {
            string installDir = Path.Combine(home, ".local", "share", "ZALNERIO");
            Cleanup(installDir, 30, () => !Directory.Exists(installDir));
            Assert.False(Directory.Exists(installDir));
            Assert.False(File.Exists(shortcut));
        }

        [Fact]
        public void CleanupLeavesAFolderOutsideLocalApplicationData()
        {
            string installDir = Path.Combine(home, "ZALNERIO");
            // done never holds, so the full 5 seconds pass before the asserts, giving the
            // uninstaller time to remove anything it would.
            Cleanup(installDir, 5, () => false);
            Assert.True(File.Exists(Path.Combine(installDir, "ZALNERIO.exe")));
            Assert.True(File.Exists(shortcut));
        }
    }
}
