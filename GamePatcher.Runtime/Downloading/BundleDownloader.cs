using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GamePatcher.Runtime.Progress;

namespace GamePatcher.Runtime.Downloading
{
    /// <summary>
    /// Downloads files from a CDN base URL through staging/parts, so a destination is only
    /// replaced by a complete download.
    /// </summary>
    public sealed class BundleDownloader : IDisposable
    {
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly string _baseUrl;
        private readonly string _stagingDir;

        /// <summary>
        /// Creates a downloader for files under <paramref name="baseUrl"/>, with its partial
        /// downloads in <paramref name="stagingDir"/>/parts.
        /// </summary>
        public BundleDownloader(string baseUrl, string stagingDir)
        {
            _baseUrl = baseUrl.TrimEnd('/');
            _stagingDir = stagingDir;
        }

        /// <summary>
        /// Downloads baseUrl/relativePath to destinationPath. A status other than success throws
        /// HttpRequestException; with verify, an empty body or one whose size differs from the
        /// Content-Length throws InvalidDataException. A failed or cancelled download leaves its
        /// part file and does not touch the destination.
        /// </summary>
        public async Task DownloadFileAsync(string relativePath, string destinationPath, IProgressReporter progress, CancellationToken ct = default, bool showLogMessages = false, bool verify = false)
        {
            var fileName = Path.GetFileName(destinationPath);
            if (showLogMessages)
                progress.ReportLog($"Baixando {relativePath}...");

            using var response = await _httpClient.GetAsync(_baseUrl + "/" + relativePath.TrimStart('/'), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var contentLength = response.Content.Headers.ContentLength;

            var partsDir = Path.Combine(_stagingDir, "parts");
            Directory.CreateDirectory(partsDir);
            var partPath = Path.Combine(partsDir, fileName + ".part");

            long received = 0;
            var stopwatch = Stopwatch.StartNew();
            using (var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            using (var part = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await part.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    received += read;
                    progress.ReportProgress($"{fileName} ({FormatSpeed(received, stopwatch.Elapsed.TotalSeconds)})", received, contentLength ?? 0);
                }
            }

            if (verify && (received == 0 || (contentLength.HasValue && received != contentLength.Value)))
                throw new InvalidDataException($"Download de {relativePath} incompleto: {received} de {contentLength?.ToString() ?? "?"} bytes.");

            var destinationDir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(destinationDir))
                Directory.CreateDirectory(destinationDir);
            File.Move(partPath, destinationPath, overwrite: true);
        }

        /// <summary>
        /// Formats bytes per second as e.g. "2.1 MB/s" or "512.0 KB/s".
        /// </summary>
        private static string FormatSpeed(long bytes, double seconds)
        {
            var perSecond = seconds > 0 ? bytes / seconds : 0;
            return perSecond >= 1024 * 1024
                ? (perSecond / (1024 * 1024)).ToString("F1", CultureInfo.InvariantCulture) + " MB/s"
                : (perSecond / 1024).ToString("F1", CultureInfo.InvariantCulture) + " KB/s";
        }

        /// <inheritdoc />
        public void Dispose() => _httpClient.Dispose();
    }
}
