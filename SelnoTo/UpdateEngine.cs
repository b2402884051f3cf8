/*
 * Reads a JSON update manifest, compares every listed file in the install root against its
 * declared size and SHA-256, and downloads whatever differs into a staging folder inside the root.
 * After every staged file is verified, the files are swapped into place one by one with
 * timestamped backups, and all changes are undone if any step fails. When no installed version is
 * recorded, a single zip package can stand in for the per-file downloads. The launcher's own
 * executable is never overwritten; it is placed beside it for a later restart. Progress goes to an
 * optional IProgress sink, and the installed version is stored in .zalnerio-version.json.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SelnoTo
{
    /// <summary>
    /// The instance owns its HttpClient, so Dispose must be called once updating is finished.
    /// </summary>
    public sealed class UpdateEngine : IDisposable
    {
        private readonly string root;
        private readonly LauncherConfig config;
        private readonly HttpClient http;
        private readonly IProgress<UpdateProgressInfo> progress;

        public UpdateEngine(string installRoot, LauncherConfig launcherConfig, IProgress<UpdateProgressInfo> reporter)
        {
            // The root is stored as an absolute path so that SafePath and the process path check
            // in EnsureClientIsClosed compare against the same form.
            root = Path.GetFullPath(installRoot);
            config = launcherConfig;
            progress = reporter;
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            http = new HttpClient(handler) { Timeout = TimeSpan.FromHours(6) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SelnoTo/1.0");
        }

        /// <summary>
        /// With repair true, every file is hashed even when the recorded version already matches.
        /// The method returns the manifest version and the number of files fetched. It throws on a
        /// bad manifest, a hash mismatch, a running client or cancellation.
        /// </summary>
        public async Task<UpdateResult> CheckAndApplyAsync(bool repair, CancellationToken token)
        {
            Report("Verificando", "Buscando a versao mais recente...", 2, 0, 0);
            var manifestUri = ValidateRemoteUri(config.manifestUrl);
            var json = await http.GetStringAsync(manifestUri).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            var manifest = JsonFile.Parse<UpdateManifest>(json);
            ValidateManifest(manifest);
            var installed = ReadInstalledState();
            // When the recorded version equals the manifest version, the check relies on file size
            // alone and skips hashing. For example, installed "1.2" against manifest "1.2" with
            // repair false hashes nothing, while repair true hashes every file.
            var upToDate = !repair && installed != null && string.Equals(installed.version, manifest.version, StringComparison.OrdinalIgnoreCase);

            var missing = new List<ManifestFile>();
            long checkedFiles = 0;
            foreach (var entry in manifest.files)
            {
                token.ThrowIfCancellationRequested();
                checkedFiles++;
                var local = SafePath(root, entry.path);
                // A file that is absent or has the wrong size counts as missing straight away,
                // without being hashed.
                bool current = File.Exists(local) && new FileInfo(local).Length == entry.size;
                if (current && !upToDate)
                {
                    string hash = await Sha256Async(local, token).ConfigureAwait(false);
                    current = string.Equals(hash, entry.sha256, StringComparison.OrdinalIgnoreCase);
                }
                if (!current) missing.Add(entry);
                // Verification takes up 2–20% of the bar. For example, 5 of 10 files checked gives
                // 2 + 18*5/10 = 11.
                Report("Verificando", "Conferindo " + entry.path, 2 + (int)(18 * checkedFiles / Math.Max(1, manifest.files.Count)), 0, 0);
            }

            // Nothing needs downloading and no listed deletion still exists, so only the version
            // is recorded. The client does not have to be closed in this case.
            if (missing.Count == 0 && (manifest.delete == null || manifest.delete.All(relative => !File.Exists(SafePath(root, relative)))))
            {
                SaveInstalledState(manifest.version);
                Report("Pronto para jogar", "Seu ZALNERIO esta atualizado.", 100, 0, 0);
                return new UpdateResult { Version = manifest.version, DownloadedFiles = 0 };
            }

            // Runs before any staging, so a running client stops the update before anything is
            // downloaded.
            EnsureClientIsClosed(manifest.executable);

            // The finally below covers only the apply phase. If a download fails, this folder
            // stays behind with its .part files, and the next run can resume them.
            var staging = Path.Combine(root, ".zalnerio-staging");
            Directory.CreateDirectory(staging);
            long totalBytes = missing.Sum(f => Math.Max(0L, f.size));
            long bytesDone = 0;
            var staged = new List<Tuple<ManifestFile, string>>();

            // The full package is used only when no install state could be read, something is
            // missing and the manifest offers a package. A repair of an existing install always
            // fetches file by file.
            bool useFullPackage = installed == null && missing.Count > 0 && manifest.fullPackage != null;
            if (useFullPackage)
            {
                var package = manifest.fullPackage;
                var archive = Path.Combine(staging, "zalnerio-client-full.zip");
                // A relative package URL resolves against the manifest address, and the result
                // must still pass the HTTPS rule.
                var uri = new Uri(manifestUri, package.url);
                ValidateRemoteUri(uri.AbsoluteUri);
                // The archive download maps onto 20–75%. For example, half of a 1000-byte package
                // gives 20 + 55*500/1000 = 47.
                await DownloadAsync(uri, archive, package.size, package.sha256, delegate(long current)
                {
                    int pct = 20 + (int)(55 * current / Math.Max(1L, package.size));
                    Report("Baixando o ZALNERIO", "Pacote inicial", pct, current, package.size);
                }, token).ConfigureAwait(false);
                // DownloadAsync uses the hash only to tag partial data and does not check it, so
                // the archive is verified here.
                string archiveHash = await Sha256Async(archive, token).ConfigureAwait(false);
                if (!string.Equals(archiveHash, package.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Falha na verificacao SHA-256 do pacote inicial.");
                Report("Preparando instalacao", "Extraindo os arquivos do cliente...", 78, package.size, package.size);
                // Every manifest file is extracted, not only the missing ones. The extras are
                // removed when staging is deleted.
                ExtractFullPackage(archive, staging, manifest.files, token);
                File.Delete(archive);
                long verifiedFull = 0;
                // Only entries found missing are checked and staged. Local files that already
                // matched are left untouched.
                foreach (var entry in missing)
                {
                    token.ThrowIfCancellationRequested();
                    string file = SafePath(staging, entry.path);
                    if (!File.Exists(file) || new FileInfo(file).Length != entry.size)
                        throw new InvalidDataException("Arquivo ausente no pacote inicial: " + entry.path + ".");
                    string fileHash = await Sha256Async(file, token).ConfigureAwait(false);
                    if (!string.Equals(fileHash, entry.sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Falha na verificacao SHA-256 de " + entry.path + ".");
                    verifiedFull++;
                    Report("Verificando instalacao", entry.path, 78 + (int)(7 * verifiedFull / Math.Max(1, missing.Count)), package.size, package.size);
                    staged.Add(Tuple.Create(entry, file));
                }
                // After the package path, the byte counters reflect the archive size rather than
                // the sum of the file sizes.
                totalBytes = package.size;
                bytesDone = package.size;
            }
            else
            {
                foreach (var entry in missing)
                {
                    token.ThrowIfCancellationRequested();
                    string tmp = SafePath(staging, entry.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                    var uri = ResolveFileUri(manifestUri, manifest.baseUrl, entry);
                    await DownloadAsync(uri, tmp, entry.size, entry.sha256, delegate(long current)
                    {
                        // bytesDone is captured by the closure and holds the declared sizes of
                        // files already finished. For example, 300 finished out of 1000 plus 200
                        // of the current file gives done = 500 and pct = 20 + 65*500/1000 = 52.
                        long done = bytesDone + current;
                        int pct = 20 + (int)(65 * done / Math.Max(1L, totalBytes));
                        Report("Baixando atualizacao", entry.path, pct, done, totalBytes);
                    }, token).ConfigureAwait(false);
                    string hash = await Sha256Async(tmp, token).ConfigureAwait(false);
                    if (!string.Equals(hash, entry.sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Falha na verificacao SHA-256 de " + entry.path + ".");
                    // Adding the declared size rather than the streamed count keeps the running
                    // total consistent with totalBytes.
                    bytesDone += entry.size;
                    staged.Add(Tuple.Create(entry, tmp));
                }
            }

            // Each run gets its own folder named by UTC time. The fixed-width format makes name
            // order match time order, and PruneBackups relies on this.
            string backup = Path.Combine(root, ".zalnerio-backup", DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
            var applied = new List<Tuple<string, string, bool>>(); // target, backup, existed
            bool restartLauncher = false;
            try
            {
                foreach (var item in staged)
                {
                    token.ThrowIfCancellationRequested();
                    var entry = item.Item1;
                    var source = item.Item2;
                    var target = SafePath(root, entry.path);
                    string relative = NormalizeRelative(entry.path);
                    // Only the file name is matched, so an entry of this name in any subfolder
                    // ends up as SelnoTo.next.exe in the root. It is placed there with a hash
                    // sidecar and is not recorded in applied, so rollback leaves it in place.
                    if (string.Equals(Path.GetFileName(target), "SelnoTo.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        string next = Path.Combine(root, "SelnoTo.next.exe");
                        if (File.Exists(next)) File.Delete(next);
                        File.Move(source, next);
                        File.WriteAllText(next + ".sha256", entry.sha256);
                        restartLauncher = true;
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    bool existed = File.Exists(target);
                    // A backup path is computed even for new files. In that case rollback uses the
                    // existed flag to delete the target rather than restore it.
                    string backupFile = SafePath(backup, relative);
                    if (existed)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(backupFile));
                        File.Copy(target, backupFile, true);
                    }
                    ReplaceFile(source, target);
                    applied.Add(Tuple.Create(target, backupFile, existed));
                }
                // Deletions run only after all replacements, and each removed file is backed up
                // first so rollback can bring it back.
                if (manifest.delete != null)
                {
                    foreach (string relative in manifest.delete)
                    {
                        string target = SafePath(root, relative);
                        if (File.Exists(target))
                        {
                            string backupFile = SafePath(backup, relative);
                            Directory.CreateDirectory(Path.GetDirectoryName(backupFile));
                            File.Copy(target, backupFile, true);
                            File.Delete(target);
                            applied.Add(Tuple.Create(target, backupFile, true));
                        }
                    }
                }
            }
            catch
            {
                // Changes are undone newest first. Errors on one item are ignored so that the
                // remaining items are still restored, and then the original exception is rethrown.
                for (int i = applied.Count - 1; i >= 0; i--)
                {
                    var item = applied[i];
                    try
                    {
                        if (item.Item3 && File.Exists(item.Item2)) File.Copy(item.Item2, item.Item1, true);
                        else if (!item.Item3 && File.Exists(item.Item1)) File.Delete(item.Item1);
                    }
                    catch { }
                }
                throw;
            }
            finally
            {
                // Staging is removed whether the apply phase succeeded or failed, and cleanup
                // errors are swallowed so they cannot hide the result.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            }

            // The version is recorded only after every file has been applied, so an interrupted
            // run is detected as outdated next time.
            SaveInstalledState(manifest.version);
            PruneBackups();
            Report("Pronto para jogar", "Atualizacao " + manifest.version + " instalada.", 100, totalBytes, totalBytes);
            return new UpdateResult { Version = manifest.version, DownloadedFiles = missing.Count, LauncherRestartRequired = restartLauncher };
        }

        /// <summary>
        /// Accepts only schema 1 for product ZALNERIO with a version and at least one file. Paths
        /// must be unique after normalization, sizes must be non-negative and hashes must be 64
        /// characters long (only their length is checked). A package, if present, also needs a URL,
        /// a positive size and a 64-character hash.
        /// </summary>
        private static void ValidateManifest(UpdateManifest manifest)
        {
            if (manifest == null || manifest.schema != 1 || !string.Equals(manifest.product, "ZALNERIO", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Manifesto de atualizacao invalido.");
            if (string.IsNullOrWhiteSpace(manifest.version) || manifest.files == null || manifest.files.Count == 0)
                throw new InvalidDataException("Manifesto incompleto.");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in manifest.files)
            {
                string relative = NormalizeRelative(f.path);
                // Comparison is case-insensitive after separators are unified, so "Bin/a.dll" and
                // "bin\a.dll" count as duplicates.
                if (!seen.Add(relative)) throw new InvalidDataException("Arquivo repetido no manifesto: " + relative);
                if (f.size < 0 || string.IsNullOrWhiteSpace(f.sha256) || f.sha256.Length != 64) throw new InvalidDataException("Metadados invalidos para " + relative + ".");
            }
            if (manifest.fullPackage != null && (string.IsNullOrWhiteSpace(manifest.fullPackage.url) || manifest.fullPackage.size <= 0 || string.IsNullOrWhiteSpace(manifest.fullPackage.sha256) || manifest.fullPackage.sha256.Length != 64))
                throw new InvalidDataException("Metadados invalidos para o pacote inicial.");
        }

        /// <summary>
        /// Requires the archive to hold exactly the manifest's file set: unknown or repeated
        /// entries throw, and so does a missing one, caught by the final count. Sizes and hashes
        /// are checked afterwards by the caller.
        /// </summary>
        private static void ExtractFullPackage(string archivePath, string destination, List<ManifestFile> expectedFiles, CancellationToken token)
        {
            var expected = new HashSet<string>(expectedFiles.Select(f => NormalizeRelative(f.path)), StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var stream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, false))
            {
                foreach (var entry in archive.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    // Entries with an empty Name are directory entries and carry no data.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    string relative = NormalizeRelative(entry.FullName);
                    if (!expected.Contains(relative)) throw new InvalidDataException("Arquivo inesperado no pacote inicial: " + relative + ".");
                    if (!seen.Add(relative)) throw new InvalidDataException("Arquivo repetido no pacote inicial: " + relative + ".");
                    string target = SafePath(destination, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // FileMode.Create overwrites any file a previous staging run left at the same
                    // path.
                    using (var input = entry.Open())
                    using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                        input.CopyTo(output);
                }
            }
            if (seen.Count != expected.Count) throw new InvalidDataException("O pacote inicial esta incompleto.");
        }

        private static Uri ValidateRemoteUri(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri))
                throw new InvalidDataException("Endereco de atualizacao invalido.");
            if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
                throw new InvalidDataException("A atualizacao remota exige HTTPS.");
            return uri;
        }

        private static Uri ResolveFileUri(Uri manifestUri, string baseUrl, ManifestFile entry)
        {
            Uri baseUri = string.IsNullOrWhiteSpace(baseUrl) ? new Uri(manifestUri, ".") : new Uri(manifestUri, baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/");
            // An entry's own url takes precedence over its path, and an absolute url replaces the
            // base entirely before validation.
            Uri uri = new Uri(baseUri, string.IsNullOrWhiteSpace(entry.url) ? NormalizeRelative(entry.path) : entry.url);
            return ValidateRemoteUri(uri.AbsoluteUri);
        }

        /// <summary>
        /// Streams into destination.part and reports the cumulative byte count through changed. A
        /// matching partial file is resumed with a Range request, and a complete one is promoted
        /// without any network call. The content hash is not checked here.
        /// </summary>
        private async Task DownloadAsync(Uri uri, string destination, long expectedSize, string expectedSha256, Action<long> changed, CancellationToken token)
        {
            string part = destination + ".part";
            // The expected hash is kept beside the partial data. Data fetched for another version
            // of the file is neither resumed nor promoted, and the download starts over.
            string partHash = part + ".sha256";
            long existing = File.Exists(part) && File.Exists(partHash) && string.Equals(File.ReadAllText(partHash), expectedSha256, StringComparison.OrdinalIgnoreCase) ? new FileInfo(part).Length : 0;
            // A partial longer than the expected size cannot belong to this file and is discarded.
            if (existing > expectedSize) { File.Delete(part); existing = 0; }
            // The size guard means a zero-byte file is always requested rather than promoted from
            // an empty partial.
            if (existing == expectedSize && expectedSize > 0)
            {
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(part, destination);
                changed(existing);
                return;
            }
            // The sidecar is written before any data arrives, so an interrupted transfer can still
            // be matched and resumed on a later run.
            File.WriteAllText(partHash, expectedSha256);
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                if (existing > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existing, null);
                using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    // A 200 response to a range request carries the whole body, so the partial is
                    // dropped and writing starts over with FileMode.Create.
                    if (existing > 0 && response.StatusCode == HttpStatusCode.OK)
                    {
                        File.Delete(part); existing = 0;
                    }
                    response.EnsureSuccessStatusCode();
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new FileStream(part, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true))
                    {
                        // Reporting before the loop shows resumed bytes immediately.
                        byte[] buffer = new byte[128 * 1024]; int n; long done = existing;
                        changed(done);
                        while ((n = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, n, token).ConfigureAwait(false);
                            done += n; changed(done);
                        }
                    }
                }
            }
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(part, destination);
        }

        /// <summary>
        /// Hashes the file in 128 KiB chunks and returns 64 lowercase hex characters. Callers
        /// compare the result case-insensitively.
        /// </summary>
        internal static async Task<string> Sha256Async(string path, CancellationToken token)
        {
            using (var hash = SHA256.Create())
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true))
            {
                byte[] buffer = new byte[128 * 1024]; int n;
                while ((n = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0) hash.TransformBlock(buffer, 0, n, null, 0);
                hash.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private static string NormalizeRelative(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("Caminho vazio no manifesto.");
            // Both slash kinds become the platform separator and leading separators are removed.
            // For example, on Windows "/bin/x.dll" becomes "bin\x.dll". ".." segments are kept
            // here and are caught later by SafePath.
            string normalized = value.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            // Any colon is refused, which blocks drive-qualified paths such as "C:x".
            if (Path.IsPathRooted(normalized) || normalized.IndexOf(':') >= 0) throw new InvalidDataException("Caminho absoluto bloqueado: " + value);
            return normalized;
        }

        private static string SafePath(string basePath, string relative)
        {
            string normalized = NormalizeRelative(relative);
            // The trailing separator stops a sibling such as "C:\Game2" from passing as a child of
            // "C:\Game". For example, "..\Game2\a" resolves to C:\Game2\a, does not start with
            // "C:\Game\" and throws.
            string baseFull = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseFull, normalized));
            if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Caminho fora da instalacao bloqueado: " + relative);
            return full;
        }

        /// <summary>
        /// The staged file is first moved next to the target as .zalnerio-new, then swapped in with
        /// File.Replace. If Replace is unsupported or raises an IOException, the target is deleted
        /// and the file moved instead. A target that does not exist yet is simply moved into place.
        /// </summary>
        private static void ReplaceFile(string staged, string target)
        {
            string next = target + ".zalnerio-new";
            if (File.Exists(next)) File.Delete(next);
            File.Move(staged, next);
            if (!File.Exists(target)) File.Move(next, target);
            else
            {
                try { File.Replace(next, target, null, true); }
                catch (PlatformNotSupportedException) { File.Delete(target); File.Move(next, target); }
                catch (IOException) { File.Delete(target); File.Move(next, target); }
            }
        }

        private void EnsureClientIsClosed(string executable)
        {
            // The manifest's executable takes precedence, with the configured client executable as
            // the fallback.
            string name = Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(executable) ? config.clientExecutable : executable);
            string expected = SafePath(root, string.IsNullOrWhiteSpace(executable) ? config.clientExecutable : executable);
            // Only a process whose main module is exactly this executable inside the root blocks
            // the update; a same-named program elsewhere does not. Processes whose module cannot
            // be read are skipped. The thrown InvalidOperationException is not caught by these
            // handlers and so reaches the caller.
            foreach (Process process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    try
                    {
                        string path = process.MainModule == null ? null : process.MainModule.FileName;
                        if (!string.IsNullOrWhiteSpace(path) && string.Equals(Path.GetFullPath(path), expected, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("Feche o cliente ZALNERIO para concluir a atualizacao.");
                    }
                    catch (Win32Exception) { }
                    catch (NotSupportedException) { }
                }
            }
        }

        private InstalledState ReadInstalledState()
        {
            // A missing or unreadable state file counts as no install, which makes the
            // full-package path possible.
            try { return JsonFile.Read<InstalledState>(Path.Combine(root, ".zalnerio-version.json")); } catch { return null; }
        }

        private void SaveInstalledState(string version)
        {
            // installedAt uses the round-trip "o" format in UTC.
            JsonFile.Write(Path.Combine(root, ".zalnerio-version.json"), new InstalledState
            {
                version = version,
                installedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            });
        }

        private void PruneBackups()
        {
            try
            {
                string backups = Path.Combine(root, ".zalnerio-backup");
                if (!Directory.Exists(backups)) return;
                // Keeps the two newest backup folders. Errors are swallowed so that cleanup cannot
                // fail an update that has already been applied.
                foreach (var dir in new DirectoryInfo(backups).GetDirectories().OrderByDescending(d => d.Name).Skip(2))
                    dir.Delete(true);
            }
            catch { }
        }

        private void Report(string stage, string detail, int percent, long done, long total)
        {
            // The percentage is clamped to 0–100, and nothing is reported when no sink was given.
            if (progress != null) progress.Report(new UpdateProgressInfo
            {
                Stage = stage,
                Detail = detail,
                Percent = Math.Max(0, Math.Min(100, percent)),
                BytesDone = done,
                BytesTotal = total
            });
        }

        /// <summary>
        /// Only the HttpClient needs releasing; its handler is disposed along with it.
        /// </summary>
        public void Dispose() { http.Dispose(); }
    }
}
