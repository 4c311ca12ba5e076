using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GamePatcher.Manifest.Models;
using GamePatcher.Manifest.Serialization;
using GamePatcher.Runtime.Downloading;
using GamePatcher.Runtime.Reconstruction;
using Xunit;

namespace GamePatcher.Tests
{
    public sealed class RuntimeTests : IDisposable
    {
        private readonly TestCdn _cdn = new TestCdn();
        /// <summary>
        /// Each test gets its own temporary folder, which Dispose deletes.
        /// </summary>
        private readonly string _work = Directory.CreateTempSubdirectory("gp-work-").FullName;
        private readonly RecordingProgress _progress = new RecordingProgress();

        private string GameDir => Path.Combine(_work, "game");
        private string StagingDir => Path.Combine(_work, "staging");

        public void Dispose()
        {
            _cdn.Dispose();
            Directory.Delete(_work, recursive: true);
        }

        [Fact]
        public void ManifestReader_ReadsWrittenManifest_AndRefusesBadMagic()
        {
            // "two" is shared, so there are 2 chunks in one bundle. a.txt uses chunks [0,1] and
            // dir/b.txt uses [1].
            var written = TestCdn.Publish(_cdn.Root, 7, ("a.txt", new[] { "one", "two" }), ("dir/b.txt", new[] { "two" }));

            PatchManifest read;
            using (var stream = File.OpenRead(Path.Combine(_cdn.Root, "manifest.bin")))
                read = ManifestReader.Read(stream);

            Assert.Equal((7, 2, 2, 1), (read.Header.Version, read.Header.FileCount, read.Header.ChunkCount, read.Header.BundleCount));
            Assert.Equal("bundles/0.bundle", read.Bundles[0].Name);
            Assert.Equal(written.Bundles[0].Size, read.Bundles[0].Size);
            Assert.Equal(written.Chunks.Select(c => (c.Hash, c.Offset, c.CompressedSize, c.Size)), read.Chunks.Select(c => (c.Hash, c.Offset, c.CompressedSize, c.Size)));
            Assert.Equal("dir/b.txt", read.Files[1].RelativePath);
            Assert.Equal(written.Files[0].FileHash, read.Files[0].FileHash);
            Assert.Equal(new[] { 0, 1 }, read.Files[0].ChunkIndices);
            Assert.Equal(new[] { 1 }, read.Files[1].ChunkIndices);

            // The magic "GPMX" differs from "GPMF" in its last byte, so reading must throw before
            // the header.
            Assert.Throws<InvalidDataException>(() => ManifestReader.Read(new MemoryStream(new byte[] { (byte)'G', (byte)'P', (byte)'M', (byte)'X', 0, 0, 0, 0 })));
        }

        [Fact]
        public async Task BundleDownloader_RefusesMissingFileAndEmptyBody()
        {
            File.WriteAllBytes(Path.Combine(_cdn.Root, "empty.bin"), Array.Empty<byte>());
            var destination = Path.Combine(_work, "out", "file.bin");
            using var downloader = new BundleDownloader(_cdn.BaseUrl, StagingDir);

            // The server answers 404 for a missing file, and no destination file may be left
            // behind.
            await Assert.ThrowsAsync<HttpRequestException>(() => downloader.DownloadFileAsync("missing.bin", destination, _progress));
            Assert.False(File.Exists(destination));

            // An empty body must be refused when verify is set, again leaving no file.
            await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadFileAsync("empty.bin", destination, _progress, verify: true));
            Assert.False(File.Exists(destination));
        }

        [Fact]
        public async Task RunAsync_BuildsGameFromNothing_WithSharedChunk()
        {
            var manifest = TestCdn.Publish(_cdn.Root, 1, ("a.txt", new[] { "shared-", "alpha" }), ("sub/b.txt", new[] { "shared-", "beta" }));

            await new ReconstructionPipeline().RunAsync(manifest, null, GameDir, StagingDir, _cdn.BaseUrl, _progress, CancellationToken.None);

            Assert.Equal("shared-alpha", File.ReadAllText(Path.Combine(GameDir, "a.txt")));
            Assert.Equal("shared-beta", File.ReadAllText(Path.Combine(GameDir, "sub", "b.txt")));
            // The manifest is passed in directly, so the only request is the single bundle, even
            // though a chunk is shared.
            Assert.Equal(new[] { "bundles/0.bundle" }, _cdn.Requests);
            Assert.False(Directory.Exists(Path.Combine(StagingDir, "bundles")));
            Assert.False(Directory.Exists(Path.Combine(StagingDir, "files")));
        }

        [Fact]
        public async Task RunAsync_ChunkNotMatchingItsHash_ThrowsAndKeepsGameFile()
        {
            var manifest = TestCdn.Publish(_cdn.Root, 1, ("a.txt", new[] { "new content" }));
            // The chunk's stored hash no longer matches its bytes. The run must throw and leave
            // the old game file as it was.
            manifest.Chunks[0].Hash = TestCdn.Sha256(new byte[] { 1, 2, 3 });
            Directory.CreateDirectory(GameDir);
            File.WriteAllText(Path.Combine(GameDir, "a.txt"), "old");

            await Assert.ThrowsAsync<InvalidDataException>(() =>
                new ReconstructionPipeline().RunAsync(manifest, null, GameDir, StagingDir, _cdn.BaseUrl, _progress, CancellationToken.None));

            Assert.Equal("old", File.ReadAllText(Path.Combine(GameDir, "a.txt")));
        }

        [Fact]
        public void GetFilesToRepair_FindsMissingAndChangedFiles()
        {
            var manifest = TestCdn.Publish(_cdn.Root, 1, ("ok.txt", new[] { "fine" }), ("changed.txt", new[] { "abcd" }), ("missing.txt", new[] { "gone" }));
            Directory.CreateDirectory(GameDir);
            File.WriteAllText(Path.Combine(GameDir, "ok.txt"), "fine");
            // "abcX" has the same length as "abcd", so only the hash finds it. missing.txt is
            // never written.
            File.WriteAllText(Path.Combine(GameDir, "changed.txt"), "abcX");

            var repair = ReconstructionPipeline.GetFilesToRepair(manifest, GameDir, _progress, CancellationToken.None);

            Assert.Equal(new[] { "changed.txt", "missing.txt" }, repair.Select(f => f.RelativePath));
        }
    }
}
