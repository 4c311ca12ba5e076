using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using GamePatcher.Manifest.Models;
using GamePatcher.Runtime.Progress;
using ZstdSharp;

namespace GamePatcher.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 that serves a temporary folder, plus helpers that publish a
    /// game into it in the manifest and bundle format.
    /// </summary>
    public sealed class TestCdn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Root { get; } = Directory.CreateTempSubdirectory("gp-cdn-").FullName;
        public string BaseUrl { get; }
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public TestCdn()
        {
            // Port 0 lets the system pick a free port. The probe is stopped so HttpListener can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";
            // HttpListener prefixes must end with '/'.
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                // The leading '/' is trimmed so Path.Combine treats the path as relative. Requests
                // are recorded as names like "bundles/0.bundle".
                var relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
                Requests.Enqueue(relative);
                var path = Path.Combine(Root, relative);
                if (File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    // An empty file is sent with Content-Length 0, which is the empty-body case
                    // the downloader test needs.
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// Writes dir/bundles/0.bundle, dir/manifest.bin and dir/manifest.version for the given
        /// files, each made of text chunks; equal chunks are stored once.
        /// </summary>
        public static PatchManifest Publish(string dir, int version, params (string Path, string[] Chunks)[] files)
        {
            var manifest = new PatchManifest();
            manifest.Header.Version = version;
            // Maps a chunk hash to its index, so equal chunks are stored once. "shared-" in two
            // files gives one frame.
            var chunkByHash = new Dictionary<string, int>();
            using var bundle = new MemoryStream();
            using var compressor = new Compressor();
            foreach (var (path, chunks) in files)
            {
                var file = new FileEntry { RelativePath = path };
                foreach (var bytes in chunks.Select(Encoding.UTF8.GetBytes))
                {
                    var hash = Sha256(bytes);
                    if (!chunkByHash.TryGetValue(hash, out var index))
                    {
                        // Each chunk is its own zstd frame. Offset is where the frame starts in
                        // the bundle, CompressedSize is the frame length, and Size is the
                        // uncompressed length.
                        var frame = compressor.Wrap(bytes).ToArray();
                        index = manifest.Chunks.Count;
                        // Every chunk goes into the single bundle written below.
                        manifest.Chunks.Add(new ChunkEntry { Hash = hash, Offset = bundle.Position, CompressedSize = frame.Length, Size = bytes.Length });
                        chunkByHash[hash] = index;
                        bundle.Write(frame);
                    }
                    file.ChunkIndices.Add(index);
                    // File size is the sum of the uncompressed chunk lengths.
                    file.Size += bytes.Length;
                }
                // The file hash covers the concatenated chunks, which is what reconstruction
                // produces.
                file.FileHash = Sha256(Encoding.UTF8.GetBytes(string.Concat(chunks)));
                manifest.Files.Add(file);
            }
            manifest.Bundles.Add(new BundleEntry { Name = "bundles/0.bundle", Size = bundle.Length });
            Directory.CreateDirectory(Path.Combine(dir, "bundles"));
            File.WriteAllBytes(Path.Combine(dir, "bundles", "0.bundle"), bundle.ToArray());
            WriteManifest(dir, manifest);
            // manifest.version holds the version as plain text.
            File.WriteAllText(Path.Combine(dir, "manifest.version"), version.ToString());
            return manifest;
        }

        /// <summary>Writes dir/manifest.bin with BinaryWriter in the manifest format.</summary>
        public static void WriteManifest(string dir, PatchManifest manifest)
        {
            // Field order must match ManifestReader.Read: magic, then version and the file, chunk
            // and bundle counts, then bundles, chunks and files.
            using var writer = new BinaryWriter(File.Create(Path.Combine(dir, "manifest.bin")));
            writer.Write(Encoding.ASCII.GetBytes("GPMF"));
            writer.Write(manifest.Header.Version);
            writer.Write(manifest.Files.Count);
            writer.Write(manifest.Chunks.Count);
            writer.Write(manifest.Bundles.Count);
            foreach (var bundle in manifest.Bundles)
            {
                writer.Write(bundle.Name);
                writer.Write(bundle.Size);
            }
            foreach (var chunk in manifest.Chunks)
            {
                writer.Write(chunk.Hash);
                writer.Write(chunk.BundleIndex);
                writer.Write(chunk.Offset);
                writer.Write(chunk.CompressedSize);
                writer.Write(chunk.Size);
            }
            foreach (var file in manifest.Files)
            {
                writer.Write(file.RelativePath);
                writer.Write(file.Size);
                writer.Write(file.FileHash);
                writer.Write(file.ChunkIndices.Count);
                // Each index is written with Write(int), after its count.
                file.ChunkIndices.ForEach(writer.Write);
            }
        }

        /// <summary>
        /// Lowercase hex, the same form that ReconstructionPipeline compares against.
        /// </summary>
        public static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

        public void Dispose()
        {
            _listener.Close();
            Directory.Delete(Root, recursive: true);
        }
    }

    /// <summary>Collects what the code reports.</summary>
    public sealed class RecordingProgress : IProgressReporter
    {
        public ConcurrentQueue<string> Logs { get; } = new ConcurrentQueue<string>();

        public void ReportStage(string stage) { }
        public void ReportProgress(string operation, long current, long total) { }
        public void ReportTotalProgress(long current, long total) { }
        public void ReportLog(string message) => Logs.Enqueue(message);
    }
}
