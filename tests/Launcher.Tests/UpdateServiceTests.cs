/*
 * These are end-to-end tests of UpdateService against a live DownloadHost. The constructor
 * rebuilds a three-file source client, publishes it and starts a host on a free loopback port. It
 * also deletes the installed client, so each test begins as a first run unless it calls Install.
 * Tests then change the served files or the installed copy and check the result of RunAsync, the
 * files on disk, and the progress and log events collected by Run.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using SolviFen;
using Stubs;
using Xunit;

// Every test uses the one client folder beside the test assembly.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests;

/// <summary>
/// Runs UpdateService as MainWindow does, against the stand-in download host, which serves a
/// client of three files published afresh for each test.
/// </summary>
public sealed class UpdateServiceTests : IDisposable
{
    private readonly string _work = Directory.CreateTempSubdirectory("LauncherTests").FullName;
    private readonly DownloadHost _host;
    private readonly List<UpdateService.Progress> _progress = new();
    private readonly List<string> _log = new();

    private string Source => Path.Combine(_work, "client");
    private string Served => Path.Combine(_work, "served");
    private static string Client => LauncherConfig.ClientFolderPath;

    public UpdateServiceTests()
    {
        // Client is a fixed path from LauncherConfig, so without this delete a test would see the
        // client a previous test installed.
        if (Directory.Exists(Client)) Directory.Delete(Client, true);
        Write(Source, "otclient.exe", "exe");
        Write(Source, "data/a.dat", "a");
        // The space in this name checks that a name needing URL escaping survives the manifest and
        // the download.
        Write(Source, "data/my map.otbm", "map");
        DownloadHost.Publish(Source, Served);

        // Binding to port 0 lets the OS choose a free port; the probe is stopped so DownloadHost
        // can take that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _host = new DownloadHost(Served, address);
        // CancelDuringDownloadsFails rewrites this same variable partway through a run to send
        // later requests elsewhere.
        Environment.SetEnvironmentVariable("LAUNCHER_HOST", address);
    }

    public void Dispose()
    {
        _host.Dispose();
        Directory.Delete(_work, true);
    }

    private Task<bool> Run(CancellationToken ct = default)
    {
        var updater = new UpdateService();
        // The handlers lock the lists because the events may be raised from threads other than the
        // test's.
        updater.OnProgress += p => { lock (_progress) _progress.Add(p); };
        updater.OnLog += m => { lock (_log) _log.Add(m); };
        return updater.RunAsync(ct);
    }

    private static void Write(string folder, string rel, string text)
    {
        string path = Path.Combine(folder, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static string Installed(string rel) => Path.Combine(Client, rel);

    /// <summary>
    /// Copies the source byte for byte, so the installed client matches the published manifest
    /// exactly, like an up-to-date install.
    /// </summary>
    private void Install()
    {
        foreach (string file in Directory.EnumerateFiles(Source, "*", SearchOption.AllDirectories))
            Write(Client, Path.GetRelativePath(Source, file), File.ReadAllText(file));
    }

    /// <summary>
    /// Swaps only the zip for one whose entries each hold "x". The manifest and the loose files
    /// stay as published, which lets a test feed a malformed archive to a first run.
    /// </summary>
    private void ServeZip(params string[] entries)
    {
        string zip = Path.Combine(Served, "downloads", "otclient.zip");
        File.Delete(zip);
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (string name in entries)
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                writer.Write("x");
    }

    // ---------- First run, update and cleanup ----------

    [Fact]
    public async Task FirstRunInstallsTheClientFromTheZip()
    {
        Assert.True(await Run());

        Assert.Equal("exe", File.ReadAllText(Installed("otclient.exe")));
        Assert.Equal("map", File.ReadAllText(Installed("data/my map.otbm")));
        Assert.False(File.Exists(Path.Combine(LauncherConfig.AppDirectory, "_dramevan_bootstrap.zip")));
        // The last progress report must reach 100, not just any report along the way.
        Assert.Equal(100, _progress.Last().Percent);
    }

    [Fact]
    public async Task UpdateDownloadsOnlyChangedAndMissingFiles()
    {
        Install();
        Write(Client, "data/a.dat", "old");
        File.Delete(Installed("data/my map.otbm"));

        Assert.True(await Run());

        Assert.Equal("a", File.ReadAllText(Installed("data/a.dat")));
        Assert.Equal("map", File.ReadAllText(Installed("data/my map.otbm")));
        // Two files are expected: a.dat, whose content no longer matches its hash, and the deleted
        // map. The unchanged otclient.exe is not counted.
        Assert.Contains("2 plik(ow) do pobrania.", _log);
    }

    [Fact]
    public async Task UnknownFilesAreRemovedButProtectedPathsStay()
    {
        Install();
        Write(Client, "old/stray.txt", "x");
        Write(Client, "data/config.otml", "x");
        Write(Client, "config.otml", "x");
        Write(Client, "logs/today.log", "x");

        Assert.True(await Run());

        Assert.False(Directory.Exists(Installed("old")));
        // Removing data/config.otml while the top-level config.otml stays shows that protection
        // goes by path and not by file name.
        Assert.False(File.Exists(Installed("data/config.otml")));
        Assert.True(File.Exists(Installed("config.otml")));
        Assert.True(File.Exists(Installed("logs/today.log")));
    }

    // ---------- Outcomes ----------

    [Fact]
    public async Task UnreachableHostWithoutClientFails()
    {
        // With the host gone and no client installed, the updater has nothing to fall back on.
        _host.Dispose();

        Assert.False(await Run());
    }

    [Fact]
    public async Task UnreadableManifestFallsBackToTheInstalledClient()
    {
        Install();
        File.WriteAllText(Path.Combine(Served, "otclient", "manifest.json"), "not json");

        // The installed client still counts as a success even though the manifest cannot be
        // parsed.
        Assert.True(await Run());
    }

    [Fact]
    public async Task CancelledRunFails()
    {
        Install();

        // The token is cancelled before the run starts.
        Assert.False(await Run(new CancellationToken(canceled: true)));
    }

    [Fact]
    public async Task CancelDuringDownloadsFails()
    {
        Install();
        File.Delete(Installed("data/a.dat"));
        // Once the files to fetch are known, the host stops answering and the user cancels.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        using var cts = new CancellationTokenSource();
        var updater = new UpdateService();
        updater.OnLog += m =>
        {
            // The handler acts only on the log line that announces how many files will be fetched,
            // which comes after the manifest has been read from the real host.
            if (!m.EndsWith("do pobrania.")) return;
            Environment.SetEnvironmentVariable("LAUNCHER_HOST", $"http://{silent.LocalEndpoint}/");
            // The 200 ms delay lets the download start and hang on the silent listener before
            // cancellation arrives.
            cts.CancelAfter(200);
        };

        Assert.False(await updater.RunAsync(cts.Token));
        silent.Stop();
    }

    // ---------- Faulty host ----------

    [Fact]
    public async Task ZipEntryThatClimbsOutIsNotWritten()
    {
        // The base directory top contains otclient.exe, so the archive is otherwise valid; the
        // second entry resolves two levels above the client folder.
        ServeZip("top/otclient.exe", "top/../../x");

        // The run still succeeds, so a bad entry is skipped rather than failing the whole install.
        Assert.True(await Run());

        Assert.False(File.Exists(Path.GetFullPath(Path.Combine(Client, "../../x"))));
    }

    [Fact]
    public async Task ZipWithoutTheExecutableFails()
    {
        ServeZip("top/data/a.dat");

        Assert.False(await Run());
    }

    [Fact]
    public async Task ManifestPathOutsideTheClientIsNotFetched()
    {
        Install();
        Write(Served, "evil.txt", "x");
        // Because the hash is correct, only the path check can keep this entry from being fetched.
        string hash = UpdateService.ComputeHash(Path.Combine(Served, "evil.txt"));
        File.WriteAllText(Path.Combine(Served, "otclient", "manifest.json"),
                          $$"""{"files": [{"file": "../evil.txt", "hash": "{{hash}}"}]}""");

        Assert.True(await Run());

        Assert.False(File.Exists(Path.Combine(LauncherConfig.AppDirectory, "evil.txt")));
    }

    [Fact]
    public async Task FileNotMatchingItsHashLeavesTheInstalledOne()
    {
        Install();
        Write(Client, "data/a.dat", "old");
        File.Delete(Installed("data/my map.otbm"));
        // The served a.dat is overwritten after Publish, so its content no longer matches the hash
        // in the manifest.
        Write(Served, "otclient/data/a.dat", "tampered");

        Assert.True(await Run());

        Assert.Equal("old", File.ReadAllText(Installed("data/a.dat")));
        // No partial download file may be left behind beside the rejected one.
        Assert.False(File.Exists(Installed("data/a.dat.part")));
        // The map is still installed and the run still succeeds, so one bad file does not stop the
        // other downloads.
        Assert.Equal("map", File.ReadAllText(Installed("data/my map.otbm")));
    }
}
