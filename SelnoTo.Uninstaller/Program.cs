/*
 * Removes an installation in two phases. In a normal run it asks the user to confirm, copies its
 * own executable to a uniquely named file in the temp folder, and starts that copy with
 * "--cleanup" and the install directory, then exits. The copy waits, checks the path, and deletes
 * the shortcuts, the per-user Uninstall registry entry and the install directory. It then reports
 * the outcome in a message box and tries to delete itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SelnoTo.Uninstaller
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Cleanup mode runs only when at least two arguments are given, and args[1] is the
            // install directory passed in by the first phase.
            if (args.Length >= 2 && args[0] == "--cleanup")
            {
                Cleanup(args[1]);
                return;
            }

            var result = MessageBox.Show(
                "Deseja remover o ZALNERIO deste computador?",
                "Desinstalar ZALNERIO",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                return;
            }

            // BaseDirectory normally ends with a separator. Trimming it stops the quoted argument
            // from ending in a backslash, which would escape the closing quote when the command
            // line is parsed.
            var installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // The copy runs from the temp folder so that the install directory holding this
            // executable can be deleted.
            var cleanupCopy = Path.Combine(Path.GetTempPath(), "ZalnerioUninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(Application.ExecutablePath, cleanupCopy, true);
            var psi = new ProcessStartInfo
            {
                FileName = cleanupCopy,
                Arguments = "--cleanup \"" + installDir + "\"",
                UseShellExecute = true
            };
            Process.Start(psi);
        }

        private static void Cleanup(string installDir)
        {
            // The pause gives the first-phase process time to exit and release its files before
            // deletion starts.
            Thread.Sleep(1200);
            try
            {
                var full = Path.GetFullPath(installDir);
                var localRoot = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                // Deletes nothing unless the path lies under LocalApplicationData and contains
                // ZALNERIO, in any case.
                if (!full.StartsWith(localRoot, StringComparison.OrdinalIgnoreCase)
                    || full.IndexOf("ZALNERIO", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    throw new InvalidOperationException("Diretorio de instalacao invalido.");
                }

                DeleteShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ZALNERIO.lnk");
                DeleteShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Path.Combine("ZALNERIO", "ZALNERIO.lnk"));
                var programMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ZALNERIO");
                if (Directory.Exists(programMenu))
                {
                    Directory.Delete(programMenu, true);
                }

                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
                {
                    if (key != null)
                    {
                        // Passing false means no exception is thrown when the entry is absent.
                        key.DeleteSubKeyTree("ZALNERIO", false);
                    }
                }

                if (Directory.Exists(full))
                {
                    Directory.Delete(full, true);
                }

                MessageBox.Show("ZALNERIO removido com sucesso.", "ZALNERIO", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nao foi possivel concluir a desinstalacao: " + ex.Message, "ZALNERIO", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Any failure to delete this running copy, such as the file being locked, is swallowed
            // so the process still ends quietly.
            try
            {
                File.Delete(Application.ExecutablePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes root combined with relative if it exists, and a missing file is not an error.
        /// </summary>
        private static void DeleteShortcut(string root, string relative)
        {
            var path = Path.Combine(root, relative);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
