using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using GamePatcher.Manifest.Models;
using GamePatcher.Runtime.Bundles;
using GamePatcher.Runtime.Downloading;
using GamePatcher.Runtime.Progress;

namespace GamePatcher.Runtime.Reconstruction
{
    /// <summary>
    /// Brings game files to the manifest's content: downloads the bundles that hold their chunks,
    /// extracts the chunks, rebuilds each file in staging, checks it and moves it into the game
    /// folder.
    /// </summary>
    public class ReconstructionPipeline
    {
        /// <summary>
        /// Lists the manifest's files that are missing in gameDir, or have another size or
        /// another SHA-256 there.
        /// </summary>
        public static List<FileEntry> GetFilesToRepair(PatchManifest manifest, string gameDir, IProgressReporter progress, CancellationToken ct)
        {
            var result = new List<FileEntry>();
            for (int i = 0; i < manifest.Files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var file = manifest.Files[i];
                progress.ReportProgress(file.RelativePath, i + 1, manifest.Files.Count);

                // The size check runs first, so a missing file is never opened and a file of the
                // wrong size is not hashed.
                if (IsMissingOrResized(gameDir, file) || HashFile(GetGamePath(gameDir, file)) != file.FileHash)
                    result.Add(file);
            }
            return result;
        }

        /// <summary>
        /// Builds repairList where given, else the remote files that the local manifest does not
        /// hold unchanged or that are missing or of another size in gameDir. A file whose rebuilt
        /// SHA-256 does not match throws InvalidDataException and the game file stays as it was.
        /// </summary>
        public async Task RunAsync(PatchManifest remote, PatchManifest? local, string gameDir, string stagingDir, string cdnBaseUrl, IProgressReporter progress, CancellationToken ct, List<FileEntry>? repairList = null)
        {
            // A local file counts as unchanged only when both its path and its hash equal the
            // remote entry's.
            var localFiles = local?.Files.Select(l => (l.RelativePath, l.FileHash)).ToHashSet();
            // With no local manifest, every remote file is rebuilt. An unchanged entry is rebuilt
            // only if the game file is missing or has a different size. Same-size damage is left
            // to GetFilesToRepair.
            var files = repairList ?? remote.Files.Where(file =>
                localFiles == null
                || !localFiles.Contains((file.RelativePath, file.FileHash))
                || IsMissingOrResized(gameDir, file)).ToList();
            if (files.Count == 0)
                return;

            // Distinct makes a chunk shared by several files get extracted once. For example,
            // files with chunks [0,1] and [1] give chunks 0 and 1.
            var chunkIndices = files.SelectMany(f => f.ChunkIndices).Distinct().ToList();
            var bundleIndices = chunkIndices.Select(c => remote.Chunks[c].BundleIndex).Distinct().ToList();
            // One step per bundle, chunk and file. For example, 1 bundle + 2 chunks + 2 files = 5
            // steps.
            long totalSteps = bundleIndices.Count + chunkIndices.Count + files.Count;
            long step = 0;
            progress.ReportLog($"{files.Count} arquivo(s) a atualizar, {bundleIndices.Count} pacote(s) a baixar.");

            var bundlesDir = Path.Combine(stagingDir, "bundles");
            var chunksDir = Path.Combine(stagingDir, "chunks");
            var filesDir = Path.Combine(stagingDir, "files");
            Directory.CreateDirectory(chunksDir);

            progress.ReportStage("Baixando pacotes");
            var bundlePaths = new Dictionary<int, string>();
            using (var downloader = new BundleDownloader(cdnBaseUrl, stagingDir))
            {
                foreach (var bundleIndex in bundleIndices)
                {
                    ct.ThrowIfCancellationRequested();
                    var bundle = remote.Bundles[bundleIndex];
                    var bundlePath = Path.Combine(bundlesDir, bundle.Name);
                    await downloader.DownloadFileAsync(bundle.Name, bundlePath, progress, ct, showLogMessages: true, verify: true).ConfigureAwait(false);
                    // Every chunk's bundle is in bundleIndices, so the lookup during extraction
                    // always finds a path.
                    bundlePaths[bundleIndex] = bundlePath;
                    progress.ReportTotalProgress(++step, totalSteps);
                }
            }

            progress.ReportStage("Extraindo blocos");
            for (int i = 0; i < chunkIndices.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var chunk = remote.Chunks[chunkIndices[i]];
                progress.ReportProgress(chunk.Hash, i + 1, chunkIndices.Count);
                // Chunks are stored under their hash, which is the name the rebuild step opens.
                ChunkExtractor.ExtractChunk(bundlePaths[chunk.BundleIndex], chunk, Path.Combine(chunksDir, chunk.Hash));
                progress.ReportTotalProgress(++step, totalSteps);
            }

            progress.ReportStage("Reconstruindo arquivos");
            for (int i = 0; i < files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var file = files[i];
                progress.ReportProgress(file.RelativePath, i + 1, files.Count);

                var stagedPath = Path.Combine(filesDir, file.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(stagedPath)!);
                // FileMode.Create truncates a staged file left over from an earlier run.
                using (var output = new FileStream(stagedPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // ChunkIndices order is the file's byte order, so the file is the plain
                    // concatenation of its chunks.
                    foreach (var chunkIndex in file.ChunkIndices)
                    {
                        using var chunkStream = File.OpenRead(Path.Combine(chunksDir, remote.Chunks[chunkIndex].Hash));
                        chunkStream.CopyTo(output);
                    }
                }

                // The hash is checked before the move, so a bad rebuild never replaces the game
                // file. The throw also skips the cleanup below.
                if (HashFile(stagedPath) != file.FileHash)
                    throw new InvalidDataException($"Arquivo {file.RelativePath} reconstruído com hash incorreto.");

                var gamePath = GetGamePath(gameDir, file);
                Directory.CreateDirectory(Path.GetDirectoryName(gamePath)!);
                File.Move(stagedPath, gamePath, overwrite: true);
                progress.ReportLog($"Atualizado: {file.RelativePath}");
                progress.ReportTotalProgress(++step, totalSteps);
            }

            // Staging is cleaned only after every file is moved. The chunks folder is kept.
            if (Directory.Exists(bundlesDir))
                Directory.Delete(bundlesDir, recursive: true);
            if (Directory.Exists(filesDir))
                Directory.Delete(filesDir, recursive: true);
        }

        /// <summary>
        /// Manifest paths use '/'. They are converted to the platform separator before joining.
        /// </summary>
        private static string GetGamePath(string gameDir, FileEntry file) =>
            Path.Combine(gameDir, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));

        private static bool IsMissingOrResized(string gameDir, FileEntry file)
        {
            var info = new FileInfo(GetGamePath(gameDir, file));
            return !info.Exists || info.Length != file.Size;
        }

        private static string HashFile(string path)
        {
            using var stream = File.OpenRead(path);
            // Lowercase hex, so it can be compared as a case-sensitive string with FileHash.
            return Convert.ToHexStringLower(SHA256.HashData(stream));
        }
    }
}
