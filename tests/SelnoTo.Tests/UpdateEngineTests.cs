/*
 * Runs the built launcher end to end against a local HTTP server and checks what it downloads,
 * installs, backs up, deletes and prints. Each test writes files and a manifest under server/,
 * starts SelnoTo.exe as a child process, then inspects install/ and the requests that Listen
 * recorded. Install performs a first update and then clears that record, so later asserts see only
 * the run under test. A failed run is expected to exit with 1 and print the engine's message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SelnoTo.Tests
{
    // Each test serves its own update from server/ over HttpListener on 127.0.0.1 and runs
    // SelnoTo.exe from install/, as a user starts it.
    public sealed class UpdateEngineTests : IDisposable
    {
        /// <summary>
        /// server holds what Listen serves, install is the folder the launcher runs from, and url
        /// is the listener's root, ending in a slash.
        /// </summary>
        private readonly string server, install, url;
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Each entry is a request path, plus the Range header after a space when one was sent,
        /// such as "/files/ZALNERIO.exe bytes=9-".
        /// </summary>
        private readonly List<string> requests = new List<string>();

        public UpdateEngineTests()
        {
            string dir = Path.Combine(Path.GetTempPath(), "selnoto-" + Guid.NewGuid().ToString("N"));
            server = Path.Combine(dir, "server");
            install = Path.Combine(dir, "install");
            Directory.CreateDirectory(Path.Combine(server, "files"));
            Directory.CreateDirectory(install);
            // Port 0 makes the system pick a free loopback port, and the probe is stopped so that
            // HttpListener can bind that port for its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            // Listen serves requests in the background for the life of the test, and Dispose ends
            // it.
            Task.Run(Listen);
            // The launcher under test is the assembly that UpdateEngine comes from, copied so that
            // install/ is its folder.
            File.Copy(typeof(UpdateEngine).Assembly.Location, Path.Combine(install, "SelnoTo.exe"));
            JsonFile.Write(Path.Combine(install, "launcher.json"), new LauncherConfig { manifestUrl = url + "manifest.json", clientExecutable = "ZALNERIO.exe" });
        }

        public void Dispose()
        {
            listener.Close();
            // A failed delete is ignored so it cannot fail a test whose asserts have already run.
            try { Directory.Delete(Path.GetDirectoryName(server), true); } catch (IOException) { }
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener in Dispose makes GetContextAsync throw, which ends the
                // loop.
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                string range = context.Request.Headers["Range"];
                // The lock guards the list, since this loop adds entries while the test thread
                // clears it.
                lock (requests) requests.Add(context.Request.Url.AbsolutePath + (range == null ? "" : " " + range));
                string file = Path.Combine(server, context.Request.Url.AbsolutePath.TrimStart('/'));
                // Any path not written under server/ answers 404, which fails that download.
                if (!File.Exists(file)) { context.Response.StatusCode = 404; context.Response.Close(); continue; }
                byte[] body = File.ReadAllBytes(file);
                if (range != null)
                {
                    context.Response.StatusCode = 206;
                    // Only an open-ended range is handled: "bytes=9-" leaves "9" once the prefix
                    // and trailing dash are removed, so the first 9 bytes are skipped and the rest
                    // is sent with 206.
                    body = body.Skip(int.Parse(range.Substring("bytes=".Length).TrimEnd('-'))).ToArray();
                }
                context.Response.Close(body, false);
            }
        }

        private static string Hash(byte[] data)
        {
            // Lowercase hex with no dashes, 64 characters, the form written into manifests and
            // .sha256 files.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        // Writes each path's content under server/files and returns a manifest with their real sizes and hashes.
        private UpdateManifest Manifest(string version, params string[] pathsAndContents)
        {
            // The relative baseUrl makes each listed file come from /files/<path>, which is what
            // the request asserts expect, because no per-file url is set.
            var manifest = new UpdateManifest { schema = 1, product = "ZALNERIO", version = version, baseUrl = "files", executable = "ZALNERIO.exe", files = new List<ManifestFile>() };
            // Arguments alternate path then content, so ("a", "x", "b", "y") lists two files.
            for (int i = 0; i < pathsAndContents.Length; i += 2)
            {
                byte[] data = Encoding.UTF8.GetBytes(pathsAndContents[i + 1]);
                string file = Path.Combine(server, "files", pathsAndContents[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, data);
                manifest.files.Add(new ManifestFile { path = pathsAndContents[i], size = data.Length, sha256 = Hash(data) });
            }
            return manifest;
        }

        private void Serve(UpdateManifest manifest)
        {
            // Write replaces any earlier manifest.json, so a test can serve a new version between
            // runs.
            JsonFile.Write(Path.Combine(server, "manifest.json"), manifest);
        }

        private string Installed(string path)
        {
            return File.ReadAllText(Path.Combine(install, path));
        }

        private string InstalledVersion()
        {
            return JsonFile.Read<InstalledState>(Path.Combine(install, ".zalnerio-version.json")).version;
        }

        private int Run(out string output, string args = "")
        {
            var start = new ProcessStartInfo(Path.Combine(install, "SelnoTo.exe"), args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                // Standard output comes first, then standard error, so a Contains check finds a
                // message from either.
                output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private void Install(UpdateManifest manifest)
        {
            Serve(manifest);
            Assert.Equal(0, Run(out string output));
            lock (requests) requests.Clear();
        }

        [Fact]
        public void FirstInstallComesFromTheFullPackage()
        {
            var manifest = Manifest("1.0", "ZALNERIO.exe", "client 1", "data/world.dat", "world 1");
            // The zip mirrors server/files, so its entries are ZALNERIO.exe and data/world.dat.
            ZipFile.CreateFromDirectory(Path.Combine(server, "files"), Path.Combine(server, "full.zip"));
            byte[] zip = File.ReadAllBytes(Path.Combine(server, "full.zip"));
            manifest.fullPackage = new ManifestFile { url = "full.zip", size = zip.Length, sha256 = Hash(zip) };
            Serve(manifest);

            Assert.Equal(0, Run(out string output));

            Assert.Contains("ZALNERIO 1.0: 2 arquivo(s) baixado(s).", output);
            // Only the manifest and the zip are fetched; both files come out of the package, yet
            // both count as downloaded.
            Assert.Equal(new[] { "/manifest.json", "/full.zip" }, requests.ToArray());
            Assert.Equal("client 1", Installed("ZALNERIO.exe"));
            Assert.Equal("world 1", Installed("data/world.dat"));
            Assert.Equal("1.0", InstalledVersion());
        }

        [Fact]
        public void UpdateReplacesAddsAndDeletesFileByFile()
        {
            Install(Manifest("1.0", "ZALNERIO.exe", "client 1", "data/world.dat", "world 1"));
            var manifest = Manifest("2.0", "ZALNERIO.exe", "client 2", "data/new.dat", "new 2");
            manifest.delete = new List<string> { "data/world.dat" };
            Serve(manifest);

            Assert.Equal(0, Run(out string output));
            Assert.Contains("ZALNERIO 2.0: 2 arquivo(s) baixado(s).", output);
            // Requests follow manifest order, and the deleted file is never fetched.
            Assert.Equal(new[] { "/manifest.json", "/files/ZALNERIO.exe", "/files/data/new.dat" }, requests.ToArray());
            Assert.Equal("client 2", Installed("ZALNERIO.exe"));
            Assert.Equal("new 2", Installed("data/new.dat"));
            Assert.False(File.Exists(Path.Combine(install, "data/world.dat")));
            // Single requires exactly one backed-up copy of the replaced client, and that copy
            // must hold the old content.
            Assert.Equal("client 1", File.ReadAllText(Directory.GetFiles(Path.Combine(install, ".zalnerio-backup"), "ZALNERIO.exe", SearchOption.AllDirectories).Single()));
            Assert.Equal("2.0", InstalledVersion());

            // Once the listed file is gone, the next run has nothing to change.
            Assert.Equal(0, Run(out output));
            Assert.Contains("Seu ZALNERIO esta atualizado.", output);
        }

        [Fact]
        public void RepairReplacesASameSizeFileThatAPlainRunTrusts()
        {
            Install(Manifest("1.0", "ZALNERIO.exe", "client 1"));
            // "client X" is 8 bytes long, the same as "client 1", so only a hash can tell them
            // apart.
            File.WriteAllText(Path.Combine(install, "ZALNERIO.exe"), "client X");

            // A plain run keeps the altered file, and the --repair run then restores the listed
            // content.
            Assert.Equal(0, Run(out string output));
            Assert.Equal("client X", Installed("ZALNERIO.exe"));
            Assert.Equal(0, Run(out output, "--repair"));
            Assert.Equal("client 1", Installed("ZALNERIO.exe"));
        }

        [Fact]
        public void DownloadResumesFromItsPartFile()
        {
            Install(Manifest("1.0", "ZALNERIO.exe", "client 1"));
            var manifest = Manifest("2.0", "ZALNERIO.exe", "client 2, a longer one");
            Serve(manifest);
            Directory.CreateDirectory(Path.Combine(install, ".zalnerio-staging"));
            // The part file holds the first 9 bytes of the 22-byte new client, and its .sha256
            // holds that file's manifest hash.
            File.WriteAllText(Path.Combine(install, ".zalnerio-staging", "ZALNERIO.exe.part"), "client 2,");
            File.WriteAllText(Path.Combine(install, ".zalnerio-staging", "ZALNERIO.exe.part.sha256"), manifest.files[0].sha256);

            Assert.Equal(0, Run(out string output));
            // The resumed download asks only for the bytes from 9 onward, so the server sends the
            // remaining 13.
            Assert.Equal(new[] { "/manifest.json", "/files/ZALNERIO.exe bytes=9-" }, requests.ToArray());
            Assert.Equal("client 2, a longer one", Installed("ZALNERIO.exe"));
        }

        [Fact]
        public void NewLauncherIsStagedThenTakesOver()
        {
            // Appending three bytes to the running launcher changes its size and hash, and the
            // second run in this test shows it still starts as the launcher.
            byte[] launcher = File.ReadAllBytes(Path.Combine(install, "SelnoTo.exe")).Concat(Encoding.UTF8.GetBytes("new")).ToArray();
            var manifest = Manifest("2.0", "ZALNERIO.exe", "client 2");
            File.WriteAllBytes(Path.Combine(server, "files", "SelnoTo.exe"), launcher);
            manifest.files.Add(new ManifestFile { path = "SelnoTo.exe", size = launcher.Length, sha256 = Hash(launcher) });
            Serve(manifest);

            Assert.Equal(0, Run(out string output));

            Assert.Equal(launcher, File.ReadAllBytes(Path.Combine(install, "SelnoTo.exe")));
            Assert.False(File.Exists(Path.Combine(install, "SelnoTo.next.exe")));
            // The new launcher ran at once and found nothing to do.
            Assert.Contains("ZALNERIO 2.0: 2 arquivo(s) baixado(s).", output);
            Assert.Contains("ZALNERIO 2.0: 0 arquivo(s) baixado(s).", output);
            // The old launcher fetches the manifest once, and the new launcher it hands over to
            // fetches it a second time.
            Assert.Equal(2, requests.Count(r => r == "/manifest.json"));
        }

        [Fact]
        public void StagedLauncherWithAWrongHashIsDropped()
        {
            Install(Manifest("1.0", "ZALNERIO.exe", "client 1"));
            byte[] launcher = File.ReadAllBytes(Path.Combine(install, "SelnoTo.exe"));
            // The hash file holds the current launcher's hash, which this text cannot match, so
            // the staged file fails its check.
            File.WriteAllText(Path.Combine(install, "SelnoTo.next.exe"), "not a launcher");
            File.WriteAllText(Path.Combine(install, "SelnoTo.next.exe.sha256"), Hash(launcher));

            Assert.Equal(0, Run(out string output));
            Assert.Equal(launcher, File.ReadAllBytes(Path.Combine(install, "SelnoTo.exe")));
            Assert.False(File.Exists(Path.Combine(install, "SelnoTo.next.exe")));
            Assert.False(File.Exists(Path.Combine(install, "SelnoTo.next.exe.sha256")));
        }

        [Fact]
        public void FileWithAWrongHashFailsTheRunAndRecordsNoVersion()
        {
            Serve(Manifest("1.0", "ZALNERIO.exe", "client 1"));
            // The served file changes after its hash was taken but keeps its 8-byte size, so only
            // the hash check can reject it.
            File.WriteAllText(Path.Combine(server, "files", "ZALNERIO.exe"), "client X");

            Assert.Equal(1, Run(out string output));
            Assert.Contains("Falha na verificacao SHA-256 de ZALNERIO.exe.", output);
            // A failed first install leaves neither a version record nor the client behind.
            Assert.False(File.Exists(Path.Combine(install, ".zalnerio-version.json")));
            Assert.False(File.Exists(Path.Combine(install, "ZALNERIO.exe")));
        }

        [Fact]
        public void PathsOutsideTheInstallAndRemoteHttpAreRefused()
        {
            var manifest = Manifest("1.0", "ZALNERIO.exe", "client 1");
            // A path that climbs out of install/ must be refused.
            manifest.files[0].path = "../ZALNERIO.exe";
            Serve(manifest);
            Assert.Equal(1, Run(out string output));
            Assert.Contains("Caminho fora da instalacao bloqueado", output);

            manifest.files[0].path = "ZALNERIO.exe";
            // A plain-http url for a remote host must be refused, even though the manifest itself
            // arrives over plain http from 127.0.0.1.
            manifest.files[0].url = "http://zalnerio.invalid/ZALNERIO.exe";
            Serve(manifest);
            Assert.Equal(1, Run(out output));
            Assert.Contains("A atualizacao remota exige HTTPS.", output);
            // The server sees only the two manifest fetches, so neither refused file was ever
            // requested.
            Assert.Equal(2, requests.Count);
        }

        [Fact]
        public void FailedApplyIsRolledBack()
        {
            Install(Manifest("1.0", "ZALNERIO.exe", "client 1"));
            // A file where the new file's folder must go stops the apply after ZALNERIO.exe was replaced.
            File.WriteAllText(Path.Combine(install, "data"), "in the way");
            Serve(Manifest("2.0", "ZALNERIO.exe", "client 2", "data/world.dat", "world 2"));

            // The run fails, and both the replaced client and the recorded version are back at
            // 1.0.
            Assert.Equal(1, Run(out string output));
            Assert.Equal("client 1", Installed("ZALNERIO.exe"));
            Assert.Equal("1.0", InstalledVersion());
        }
    }
}
