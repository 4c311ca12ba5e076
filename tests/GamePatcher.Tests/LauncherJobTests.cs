using System;
using System.IO;
using System.Threading.Tasks;
using GamePatcher.Launcher.Config;
using GamePatcher.Launcher.Engine;
using GamePatcher.Launcher.ViewModels;
using Xunit;

namespace GamePatcher.Tests
{
    /// <summary>
    /// These tests share the launcher's fixed folders and a process-wide environment variable, so
    /// they must not run in parallel.
    /// </summary>
    [CollectionDefinition("LauncherFolder", DisableParallelization = true)]
    public class LauncherFolderCollection { }

    /// <summary>
    /// Drives the launcher's classes as MainWindow does, against a CDN on 127.0.0.1; they share the
    /// launcher's folder, so each test starts from a clean one.
    /// </summary>
    [Collection("LauncherFolder")]
    public sealed class LauncherJobTests : IDisposable
    {
        private readonly TestCdn _cdn = new TestCdn();

        private string CurrentDir => Path.Combine(_cdn.Root, "current");
        private static string GamePath(string relative) => Path.Combine(LauncherConfig.GetGameDir(), relative);

        /// <summary>
        /// The game and staging folders and both local manifest files are removed, so every test
        /// starts as a fresh install.
        /// </summary>
        public LauncherJobTests()
        {
            foreach (var dir in new[] { LauncherConfig.GetGameDir(), LauncherConfig.GetStagingDir() })
                if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            File.Delete(LauncherConfig.GetLocalManifestPath());
            File.Delete(LauncherConfig.GetLocalManifestVersionPath());
            Directory.CreateDirectory(CurrentDir);
            // Points the launcher at this test's server. Dispose clears the variable again.
            Environment.SetEnvironmentVariable("GAMEPATCHER_CDN_BASE_URL", _cdn.BaseUrl);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("GAMEPATCHER_CDN_BASE_URL", null);
            _cdn.Dispose();
        }

        [Fact]
        public async Task LauncherUpdate_DownloadsNewerLauncher_AndStopsWithoutVersionFile()
        {
            // The launcher folder does not exist yet, so the check must fail and name version.txt.
            var missing = await LauncherUpdateService.CheckAndDownloadLauncherUpdateAsync(new RecordingProgress());
            Assert.False(missing.VersionCheckSucceeded);
            Assert.Contains("version.txt", missing.ErrorMessage);

            var launcherDir = Directory.CreateDirectory(Path.Combine(_cdn.Root, "launcher")).FullName;
            // A version of 99.0.0 is newer than the running launcher, so the executable gets
            // downloaded.
            File.WriteAllText(Path.Combine(launcherDir, "version.txt"), "99.0.0\n");
            File.WriteAllBytes(Path.Combine(launcherDir, "Launcher.exe"), new byte[] { 1, 2, 3, 4 });

            var result = await LauncherUpdateService.CheckAndDownloadLauncherUpdateAsync(new RecordingProgress());

            Assert.True(result.VersionCheckSucceeded);
            Assert.Equal(Path.Combine(LauncherConfig.GetStagingDir(), "Launcher.new.exe"), result.NewExePath);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(result.NewExePath!));
        }

        [Fact]
        public async Task GameUpdate_BuildsFromEmpty_SkipsSameVersion_RebuildsChangedFile()
        {
            TestCdn.Publish(CurrentDir, 1, ("a.txt", new[] { "aaa" }), ("Bin/b.txt", new[] { "bbb" }));

            Assert.True(await new LauncherEngine(new RecordingProgress()).CheckAndUpdateAsync());
            Assert.Equal("aaa", File.ReadAllText(GamePath("a.txt")));
            Assert.Equal("bbb", File.ReadAllText(GamePath("Bin/b.txt")));
            Assert.True(File.Exists(LauncherConfig.GetLocalManifestPath()));
            Assert.Equal("1", File.ReadAllText(LauncherConfig.GetLocalManifestVersionPath()));

            // Requests are cleared so the next assertion only sees the second run. A run with the
            // same version must fetch no bundle.
            _cdn.Requests.Clear();
            var unchanged = new RecordingProgress();
            Assert.True(await new LauncherEngine(unchanged).CheckAndUpdateAsync());
            Assert.Contains("O jogo já está atualizado.", unchanged.Logs);
            Assert.DoesNotContain(_cdn.Requests, request => request.EndsWith(".bundle"));

            // Version 2 changes only b.txt. The (path, hash) of a.txt is unchanged, so it must not
            // be rebuilt.
            TestCdn.Publish(CurrentDir, 2, ("a.txt", new[] { "aaa" }), ("Bin/b.txt", new[] { "bbb", "!" }));
            var changed = new RecordingProgress();
            Assert.True(await new LauncherEngine(changed).CheckAndUpdateAsync());
            Assert.Equal("bbb!", File.ReadAllText(GamePath("Bin/b.txt")));
            Assert.Contains("Atualizado: Bin/b.txt", changed.Logs);
            Assert.DoesNotContain("Atualizado: a.txt", changed.Logs);
        }

        [Fact]
        public async Task VerifyIntegrity_RepairsDamagedFile_AndNeedsLocalManifest()
        {
            var noManifest = new RecordingProgress();
            // Without a local manifest, verification still returns true and only logs.
            Assert.True(await new LauncherEngine(noManifest).VerifyIntegrityAsync());
            Assert.Contains(noManifest.Logs, log => log.StartsWith("Nenhum manifest local encontrado"));

            TestCdn.Publish(CurrentDir, 1, ("a.txt", new[] { "aaa" }), ("b.txt", new[] { "bbb" }));
            await new LauncherEngine(new RecordingProgress()).CheckAndUpdateAsync();
            // "aXa" has the same length as "aaa", so only the hash comparison can find the damage.
            File.WriteAllText(GamePath("a.txt"), "aXa");

            Assert.True(await new LauncherEngine(new RecordingProgress()).VerifyIntegrityAsync());
            Assert.Equal("aaa", File.ReadAllText(GamePath("a.txt")));
        }

        [Fact]
        public void MainViewModel_KeepsLast500Logs_AndFollowsProgress()
        {
            var viewModel = new MainViewModel();
            // 501 entries against a limit of 500 drop the oldest, so the first kept entry is "log
            // 1".
            for (int i = 0; i < 501; i++)
                viewModel.AddLog("log " + i);
            Assert.Equal(500, viewModel.LogMessages.Count);
            Assert.Equal("log 1", viewModel.LogMessages[0]);

            viewModel.TotalProgress = 42.4;
            viewModel.CurrentProgress = 99.6;
            // Percentages are rounded: 42.4 shows as 42% and 99.6 as 100%.
            Assert.Equal("42%", viewModel.TotalProgressPercent);
            Assert.Equal("100%", viewModel.CurrentProgressPercent);
        }
    }
}
