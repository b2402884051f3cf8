using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace SelnoTo
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // The install folder is the folder of SelnoTo.exe.
            string self = typeof(Program).Assembly.Location;
            string root = Path.GetDirectoryName(self);
            int exitCode;
            try
            {
                if (TakeOverStagedLauncher(self, args, out exitCode)) return exitCode;
                var config = JsonFile.Read<LauncherConfig>(Path.Combine(root, "launcher.json"));
                UpdateResult result;
                using (var engine = new UpdateEngine(root, config, new ConsoleProgress()))
                    result = engine.CheckAndApplyAsync(args.Contains("--repair"), CancellationToken.None).GetAwaiter().GetResult();
                Console.WriteLine("ZALNERIO " + result.Version + ": " + result.DownloadedFiles + " arquivo(s) baixado(s).");
                if (result.LauncherRestartRequired && TakeOverStagedLauncher(self, args, out exitCode)) return exitCode;
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        // The engine stages a new launcher as SelnoTo.next.exe with its expected SHA-256 beside it.
        // It takes SelnoTo.exe's place only when the hash matches, and then runs with the same
        // arguments; the running file is moved aside and removed at a later start.
        private static bool TakeOverStagedLauncher(string self, string[] args, out int exitCode)
        {
            exitCode = 0;
            string root = Path.GetDirectoryName(self);
            string old = Path.Combine(root, "SelnoTo.old.exe");
            string next = Path.Combine(root, "SelnoTo.next.exe");
            string hashFile = next + ".sha256";
            try { if (File.Exists(old)) File.Delete(old); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            if (!File.Exists(next)) return false;
            string expected = File.Exists(hashFile) ? File.ReadAllText(hashFile).Trim() : "";
            if (!string.Equals(UpdateEngine.Sha256Async(next, CancellationToken.None).GetAwaiter().GetResult(), expected, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(next);
                File.Delete(hashFile);
                return false;
            }
            File.Move(self, old);
            File.Move(next, self);
            File.Delete(hashFile);
            using (var process = Process.Start(self, string.Join(" ", args.Select(a => "\"" + a + "\""))))
            {
                process.WaitForExit();
                exitCode = process.ExitCode;
            }
            return true;
        }

        // Progress<T> posts its reports to the thread pool, where they may print out of order.
        private sealed class ConsoleProgress : IProgress<UpdateProgressInfo>
        {
            public void Report(UpdateProgressInfo info)
            {
                Console.WriteLine("{0,3}% {1}: {2}", info.Percent, info.Stage, info.Detail);
            }
        }
    }
}
