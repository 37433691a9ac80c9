// Stand-in for the launcher's download host, which cannot be reached from here. Publish lays a
// client folder out as the host does (the files under otclient/, otclient/manifest.json computed
// from them, and the whole folder as downloads/otclient.zip), and a plain static file server serves
// the result.
// Start: dotnet run --project stubs/DownloadHost -- <client-folder> [http://127.0.0.1:8080/]
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Stubs;

// Publish lays the client out in a fresh temporary folder before the listener starts, so the first
// request already finds every file. After that the main thread only sleeps. A background loop
// hands each request to its own task, which answers with the file's bytes, or with 404 when the
// path is missing or resolves outside the served folder.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: DownloadHost <client-folder> [http://127.0.0.1:8080/]");
    return 1;
}
string served = Directory.CreateTempSubdirectory("DownloadHost").FullName;
DownloadHost.Publish(args[0], served);
string address = args.Length > 1 ? args[1] : "http://127.0.0.1:8080/";
using var host = new DownloadHost(served, address);
Console.WriteLine($"Download host at {address}, serving {served}");
Thread.Sleep(Timeout.Infinite);
return 0;

namespace Stubs
{
    public sealed class DownloadHost : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly string _root;

        /// <summary>Serves the files of servedFolder at address, which ends with a slash.</summary>
        public DownloadHost(string servedFolder, string address)
        {
            _root = Path.GetFullPath(servedFolder);
            _listener.Prefixes.Add(address);
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public static void Publish(string clientFolder, string servedFolder)
        {
            string files = Path.Combine(servedFolder, "otclient");
            string downloads = Path.Combine(servedFolder, "downloads");
            Directory.CreateDirectory(files);
            Directory.CreateDirectory(downloads);

            var entries = new List<object>();
            foreach (string path in Directory.EnumerateFiles(clientFolder, "*", SearchOption.AllDirectories).Order())
            {
                string rel = Path.GetRelativePath(clientFolder, path).Replace('\\', '/');
                string dest = Path.Combine(files, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(path, dest, overwrite: true);
                using var stream = File.OpenRead(path);
                entries.Add(new { file = rel, hash = Convert.ToHexStringLower(SHA256.HashData(stream)), size = stream.Length });
            }
            var manifest = new { generated = DateTime.UtcNow.ToString("u"), count = entries.Count, files = entries };
            File.WriteAllText(Path.Combine(files, "manifest.json"), JsonSerializer.Serialize(manifest));

            string zip = Path.Combine(downloads, "otclient.zip");
            File.Delete(zip);
            ZipFile.CreateFromDirectory(clientFolder, zip, CompressionLevel.Fastest, includeBaseDirectory: true);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            using var response = context.Response;
            string rel = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
            string full = Path.GetFullPath(Path.Combine(_root, rel));
            if (!full.StartsWith(_root + Path.DirectorySeparatorChar) || !File.Exists(full))
            {
                response.StatusCode = 404;
                return;
            }
            using var file = File.OpenRead(full);
            response.ContentLength64 = file.Length;
            file.CopyTo(response.OutputStream);
        }

        public void Dispose() => _listener.Close();
    }
}
