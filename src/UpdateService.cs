/*
 * Keeps a local client folder in line with a file manifest on a download host. RunAsync installs
 * the client from a zip package when its executable is missing, then fetches the manifest and
 * hashes local files against it. It deletes unlisted, unprotected files and downloads missing or
 * changed ones with bounded parallelism. Progress uses one 0–100 scale split into bands: package
 * download 1–25, unpacking 27, manifest 30, comparison 34–40 and file downloads 40–100. Events
 * fire on whichever thread does the work, including pool threads.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace SolviFen;

// ---------- Model manifestu hostu ----------
public sealed class Manifest
{
    [JsonProperty("generated")] public string? Generated { get; set; }
    [JsonProperty("count")]     public int Count { get; set; }
    [JsonProperty("files")]     public List<ManifestEntry> Files { get; set; } = new();
}

public sealed class ManifestEntry
{
    /// <summary>
    /// File is relative to the client folder. Hash is compared case-insensitively with
    /// ComputeHash's hex digest.
    /// </summary>
    [JsonProperty("file")] public string File { get; set; } = "";
    [JsonProperty("hash")] public string Hash { get; set; } = "";
    [JsonProperty("size")] public long   Size { get; set; }
}

public sealed class UpdateService
{
    public sealed class Progress
    {
        public string? Phase      { get; set; }
        public int Percent        { get; set; }
        public int FilesDone      { get; set; }
        public int FilesTotal     { get; set; }
        public string? CurrentFile { get; set; }
    }

    public event Action<Progress>? OnProgress;
    public event Action<string>?   OnLog;

    private readonly HttpClient _http;

    public UpdateService()
    {
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SolviFen/2.0");
    }

    private void Log(string msg)      => OnLog?.Invoke(msg);
    private void Report(Progress p)   => OnProgress?.Invoke(p);

    /// <summary>
    /// Returns true when the client can be started. Cancellation yields false; any other exception
    /// yields whether the executable exists, so an installed client still launches after a failed
    /// update.
    /// </summary>
    public async Task<bool> RunAsync(CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(LauncherConfig.AppDirectory);

            if (!ClientInstalled())
            {
                Report(new Progress { Phase = "Pierwsze uruchomienie - pobieranie klienta...", Percent = 1 });
                Log("Brak klienta. Pobieram pelny pakiet z hosta...");
                if (!await BootstrapAsync(ct))
                {
                    Log("Nie udalo sie pobrac pakietu klienta.");
                    return false;
                }
            }

            Report(new Progress { Phase = "Sprawdzanie aktualizacji...", Percent = 30 });
            Log("Pobieram manifest...");
            var manifest = await FetchManifestAsync(ct);
            // A failed fetch, or JSON that yields no object or no file list, leaves the current
            // files untouched.
            if (manifest == null || manifest.Files == null)
            {
                Log("Nie udalo sie odczytac manifestu. Uruchamiam z obecnymi plikami.");
                return ClientInstalled();
            }

            Log($"Manifest: {manifest.Files.Count} plikow (wygenerowano {manifest.Generated}).");

            Report(new Progress { Phase = "Porownywanie plikow...", Percent = 34 });
            // Hashing runs on a pool thread so the awaiting UI thread stays free; the token passed
            // to Task.Run only prevents the work from starting.
            var toDownload = await Task.Run(() => Diff(manifest, ct), ct);

            // Removal runs after the comparison and before any download, so it sees only files
            // already on disk. Leftover ".part" files are not in the manifest, so they are
            // removed.
            int removed = LauncherConfig.RemoveUnknownFiles ? await Task.Run(() => RemoveUnknown(manifest, ct), ct) : 0;
            if (removed > 0) Log($"Usunieto {removed} nieautoryzowanych plikow.");

            if (toDownload.Count == 0)
            {
                Log("Wszystkie pliki aktualne.");
                Report(new Progress { Phase = "Gotowe", Percent = 100 });
                return true;
            }

            Log($"{toDownload.Count} plik(ow) do pobrania.");
            // Per-file failures are logged inside DownloadAllAsync and still lead to a true
            // result; only cancellation or another exception leaves early.
            await DownloadAllAsync(toDownload, ct);

            Report(new Progress { Phase = "Aktualizacja zakonczona", Percent = 100 });
            Log("Aktualizacja zakonczona.");
            return true;
        }
        catch (OperationCanceledException)
        {
            Log("Aktualizacja anulowana.");
            return false;
        }
        catch (Exception ex)
        {
            Log("Blad aktualizacji: " + ex.Message);
            return ClientInstalled();
        }
    }

    private static bool ClientInstalled() => File.Exists(LauncherConfig.ClientExePath);

    /// <summary>
    /// Streams the package to a temporary zip beside the launcher and unpacks it into the client
    /// folder. It succeeds only if the executable exists afterwards. Every exception, cancellation
    /// included, is logged and returned as false, and the temporary zip is deleted in every
    /// outcome.
    /// </summary>
    private async Task<bool> BootstrapAsync(CancellationToken ct)
    {
        string clientFolder = LauncherConfig.ClientFolderPath;
        Directory.CreateDirectory(clientFolder);
        string tmpZip = Path.Combine(LauncherConfig.AppDirectory, "_dramevan_bootstrap.zip");

        try
        {
            using (var resp = await _http.GetAsync(LauncherConfig.BootstrapZipUrl, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                long? total = resp.Content.Headers.ContentLength;
                using (var src = await resp.Content.ReadAsStreamAsync(ct))
                using (var dst = new FileStream(tmpZip, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long readTotal = 0;
                    int read;
                    while ((read = await src.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                    {
                        await dst.WriteAsync(buffer, 0, read, ct);
                        readTotal += read;
                        if (total.HasValue && total.Value > 0)
                        {
                            // Fills the first quarter of the bar: 40 MB of 160 MB gives 6, clamped
                            // to 1..25. Without Content-Length nothing is reported.
                            int pct = (int)(readTotal * 25.0 / total.Value);
                            Report(new Progress { Phase = "Pobieranie klienta...", Percent = Math.Clamp(pct, 1, 25), CurrentFile = $"{readTotal / 1048576} MB" });
                        }
                    }
                }
            }

            Report(new Progress { Phase = "Rozpakowywanie klienta...", Percent = 27 });
            Log("Rozpakowuje pakiet...");
            ExtractZipFlat(tmpZip, clientFolder);

            if (!ClientInstalled())
            {
                Log("Pakiet rozpakowany, ale nie znaleziono otclient.exe. Sprawdz strukture zipa.");
                return false;
            }
            Log("Klient zainstalowany.");
            return true;
        }
        catch (Exception ex)
        {
            Log("Bootstrap nieudany: " + ex.Message);
            return false;
        }
        finally
        {
            try { if (File.Exists(tmpZip)) File.Delete(tmpZip); } catch { }
        }
    }

    /// <summary>
    /// Extracts each file entry and drops a top-level folder shared by all entries. Entries
    /// resolving outside destDir are skipped, and existing files are overwritten.
    /// </summary>
    private static void ExtractZipFlat(string zipPath, string destDir)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        string? common = DetectCommonRoot(archive);

        foreach (var entry in archive.Entries)
        {
            if (string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith("/"))
                continue;

            string rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            // With common root "client\", the entry "client\data\a.png" becomes "data\a.png".
            if (common != null && rel.StartsWith(common, StringComparison.OrdinalIgnoreCase))
                rel = rel.Substring(common.Length);

            if (string.IsNullOrWhiteSpace(rel))
                continue;

            string? full = ResolveInside(destDir, rel);
            if (full == null)
                continue;

            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            entry.ExtractToFile(full, overwrite: true);
        }
    }

    /// <summary>
    /// Returns the full path of rel under baseDir, or null when ".." segments or a rooted rel lead
    /// outside it. For example "..\x.dll" gives null, and so does rel resolving to baseDir itself.
    /// </summary>
    private static string? ResolveInside(string baseDir, string rel)
    {
        string root = Path.GetFullPath(baseDir);
        // The separator is appended so that a sibling such as "Dramevan2" does not pass the prefix
        // test for "Dramevan".
        string rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, rel));
        return full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>
    /// Returns the first segment with its trailing separator when every entry shares it, such as
    /// "client/". An entry with no folder, an entry starting with a slash, a differing head or an
    /// empty archive gives null. The result is converted to the local separator to match rel in
    /// ExtractZipFlat.
    /// </summary>
    private static string? DetectCommonRoot(ZipArchive archive)
    {
        string? root = null;
        foreach (var e in archive.Entries)
        {
            string n = e.FullName.Replace('\\', '/');
            int slash = n.IndexOf('/');
            if (slash <= 0) return null;
            string head = n.Substring(0, slash + 1);
            if (root == null) root = head;
            else if (!string.Equals(root, head, StringComparison.OrdinalIgnoreCase)) return null;
        }
        return root == null ? null : root.Replace('/', Path.DirectorySeparatorChar);
    }

    private async Task<Manifest?> FetchManifestAsync(CancellationToken ct)
    {
        try
        {
            // The Unix time makes the URL change every second, so a cache keyed on the URL won't
            // return an older manifest.
            string url = LauncherConfig.ManifestUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string json = await _http.GetStringAsync(url, ct);
            return JsonConvert.DeserializeObject<Manifest>(json);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log("Pobieranie manifestu nieudane: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Collects entries whose file is missing or whose hash differs; entries resolving outside the
    /// client folder are never queued. Every existing listed file is hashed in full.
    /// </summary>
    private List<ManifestEntry> Diff(Manifest manifest, CancellationToken ct)
    {
        var toDownload = new List<ManifestEntry>();
        int done = 0;
        int total = manifest.Files.Count;
        foreach (var entry in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            string? full = ResolveInside(LauncherConfig.ClientFolderPath, entry.File);
            bool needs;
            if (full == null)
                needs = false;
            else if (!File.Exists(full))
                needs = true;
            else
                needs = !string.Equals(ComputeHash(full), entry.Hash, StringComparison.OrdinalIgnoreCase);
            if (needs) toDownload.Add(entry);

            done++;
            // Reports every 50 files and at the last one. With 120 files, the 50th gives 34 +
            // (int)2.5 = 36. An empty list never reaches the division.
            if (done % 50 == 0 || done == total)
                Report(new Progress { Phase = "Porownywanie plikow...", Percent = 34 + (int)(done * 6.0 / total), FilesDone = done, FilesTotal = total });
        }
        return toDownload;
    }

    /// <summary>
    /// Deletes files that are neither listed nor protected and logs each deletion or failure. It
    /// then prunes empty folders and returns the count deleted.
    /// </summary>
    private int RemoveUnknown(Manifest manifest, CancellationToken ct)
    {
        string root = LauncherConfig.ClientFolderPath;
        if (!Directory.Exists(root)) return 0;

        // Both sides pass through NormaliseRel and compare case-insensitively, so "data/Map.otbm"
        // matches "data\map.otbm" on disk.
        var expected = new HashSet<string>(manifest.Files.Select(f => NormaliseRel(f.File)),
                                            StringComparer.OrdinalIgnoreCase);
        int removed = 0;
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            string rel = NormaliseRel(Path.GetRelativePath(root, file));
            if (expected.Contains(rel)) continue;
            if (IsProtected(rel)) continue;

            try
            {
                File.Delete(file);
                removed++;
                Log("Usunieto obcy plik: " + rel);
            }
            catch (Exception ex)
            {
                Log($"Nie mozna usunac {rel}: {ex.Message}");
            }
        }
        CleanupEmptyDirs(root);
        return removed;
    }

    private static string NormaliseRel(string rel) =>
        rel.Replace('/', '\\').TrimStart('\\');

    /// <summary>
    /// Entries ending in a separator cover everything below that folder, so "screenshots/" protects
    /// "screenshots\a.png". Other entries match one path exactly, so "config.otml" protects only
    /// the file at the folder root.
    /// </summary>
    private static bool IsProtected(string rel)
    {
        foreach (var p in LauncherConfig.ProtectedRelativePaths)
        {
            string pn = NormaliseRel(p);
            if (pn.EndsWith("\\"))
            {
                if (rel.StartsWith(pn, StringComparison.OrdinalIgnoreCase)) return true;
            }
            else if (string.Equals(rel, pn, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static void CleanupEmptyDirs(string root)
    {
        try
        {
            // Longest paths come first, so children are handled before parents. Once "a\b" is
            // deleted, "a" can be found empty later in the same pass. Errors are ignored.
            foreach (var dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories)
                                         .OrderByDescending(d => d.Length))
            {
                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    try { Directory.Delete(dir); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Starts one task per file, but at most ParallelDownloads download at once. A file's failure
    /// is collected and logged without stopping the others, while cancellation surfaces through
    /// Task.WhenAll.
    /// </summary>
    private async Task DownloadAllAsync(List<ManifestEntry> files, CancellationToken ct)
    {
        int total = files.Count;
        int done = 0;
        var failures = new ConcurrentBag<string>();
        using var throttler = new SemaphoreSlim(LauncherConfig.ParallelDownloads);

        var tasks = files.Select(async entry =>
        {
            // The wait sits before the try, so a wait cancelled before acquiring a slot never
            // reaches the Release.
            await throttler.WaitAsync(ct);
            try
            {
                await DownloadOneAsync(entry, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                failures.Add(entry.File + ": " + ex.Message);
                Log("BLAD " + entry.File + ": " + ex.Message);
            }
            finally
            {
                // Tasks finish concurrently, hence the atomic counter. With 8 files, the third
                // completion reports 40 + (int)22.5 = 62.
                int d = Interlocked.Increment(ref done);
                Report(new Progress { Phase = "Pobieranie aktualizacji...", Percent = 40 + (int)(d * 60.0 / total), FilesDone = d, FilesTotal = total, CurrentFile = entry.File });
                throttler.Release();
            }
        });
        await Task.WhenAll(tasks);
        if (!failures.IsEmpty)
            Log($"{failures.Count} plik(ow) nie pobrano.");
    }

    /// <summary>
    /// Streams into destPath plus ".part" and checks the finished file's hash against the manifest
    /// before replacing the destination. An HTTP error, a mismatch or cancellation therefore leaves
    /// the current file in place. Throws for a path outside the client folder.
    /// </summary>
    private async Task DownloadOneAsync(ManifestEntry entry, CancellationToken ct)
    {
        string url = LauncherConfig.FileUrl(entry.File);
        string destPath = ResolveInside(LauncherConfig.ClientFolderPath, entry.File)
                          ?? throw new InvalidOperationException("sciezka poza folderem klienta");
        string tempPath = destPath + ".part";

        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);

        using (var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            using var src = await resp.Content.ReadAsStreamAsync(ct);
            using var dst = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);
            await src.CopyToAsync(dst, 81920, ct);
        }

        // The hash is taken after the using block, once the stream is closed and fully written.
        if (!string.Equals(ComputeHash(tempPath), entry.Hash, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(tempPath); } catch { }
            throw new InvalidOperationException("niezgodnosc hash po pobraniu");
        }

        // File.Move without overwrite fails when the target exists, so the old file is deleted
        // first.
        if (File.Exists(destPath)) File.Delete(destPath);
        File.Move(tempPath, destPath);
    }

    /// <summary>
    /// Returns the SHA-256 as uppercase hex. Callers compare it case-insensitively, so a lowercase
    /// manifest hash still matches.
    /// </summary>
    public static string ComputeHash(string fullPath)
    {
        using var sha = SHA256.Create();
        using var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(sha.ComputeHash(fs));
    }
}
