using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GamePatcher.Runtime.Downloading;
using GamePatcher.Runtime.Reconstruction;
using GamePatcher.Runtime.Progress;
using GamePatcher.Launcher.Config;
using GamePatcher.Manifest.Models;

namespace GamePatcher.Launcher.Engine
{
    /// <summary>
    /// Runs the game update and the integrity repair; both throw OperationCanceledException when ct
    /// is cancelled and return true when they complete.
    /// </summary>
    public class LauncherEngine
    {
        private readonly IProgressReporter _progress;

        public LauncherEngine(IProgressReporter progress)
        {
            _progress = progress;
        }

        /// <summary>
        /// The version file is tried first so an unchanged version can skip downloading the full
        /// manifest; a missing or empty version file always leads to the full download.
        /// </summary>
        public async Task<bool> CheckAndUpdateAsync(CancellationToken ct = default)
        {
            var gameDir = LauncherConfig.GetGameDir();
            var stagingDir = LauncherConfig.GetStagingDir();
            var localManifestPath = LauncherConfig.GetLocalManifestPath();
            var gameCdnBaseUrl = LauncherConfig.GetGameCdnBaseUrl();

            Directory.CreateDirectory(gameDir);
            Directory.CreateDirectory(stagingDir);

            _progress.ReportStage("Verificando atualizações");
            _progress.ReportLog("Baixando manifest...");

            var tempManifestPath = Path.Combine(stagingDir, "manifest_remote.bin");
            var tempVersionPath = Path.Combine(stagingDir, "manifest_remote.version");
            string? remoteVersionString = null;

            using (var downloader = new BundleDownloader(gameCdnBaseUrl, stagingDir))
            {
                try
                {
                    await downloader.DownloadFileAsync("manifest.version", tempVersionPath, _progress, ct, showLogMessages: true).ConfigureAwait(false);
                    if (File.Exists(tempVersionPath))
                        remoteVersionString = File.ReadAllText(tempVersionPath).Trim();
                }
                catch
                {
                    remoteVersionString = null; // Servidor pode não ter manifest.version
                }

                string? localVersionString = null;
                var localVersionPath = LauncherConfig.GetLocalManifestVersionPath();
                if (File.Exists(localVersionPath))
                {
                    localVersionString = File.ReadAllText(localVersionPath).Trim();
                }

                // The skip applies only when the remote version is non-empty, matches the local
                // one, and a local manifest exists.
                if (!string.IsNullOrEmpty(remoteVersionString) && remoteVersionString == localVersionString && File.Exists(localManifestPath))
                {
                    // Both manifests are loaded from the local file, so this comparison checks the
                    // local manifest against itself.
                    var remoteManifest = UpdateChecker.LoadLocalManifest(localManifestPath)!;
                    var localManifest  = UpdateChecker.LoadLocalManifest(localManifestPath)!;

                    try { if (File.Exists(tempVersionPath)) File.Delete(tempVersionPath); } catch { }
                    if (!UpdateChecker.NeedsUpdate(remoteManifest, localManifest))
                    {
                        _progress.ReportTotalProgress(100, 100);
                        _progress.ReportStage("Atualizado");
                        _progress.ReportLog("O jogo já está atualizado.");

                        CleanupStaging(stagingDir, tempManifestPath);
                        return true;
                    }
                }

                await downloader.DownloadFileAsync("manifest.bin", tempManifestPath, _progress, ct, showLogMessages: true).ConfigureAwait(false);
            }

            var downloadedManifest = UpdateChecker.LoadManifestFromFile(tempManifestPath);
            var installedManifest  = UpdateChecker.LoadLocalManifest(localManifestPath);

            if (!UpdateChecker.NeedsUpdate(downloadedManifest, installedManifest))
            {
                _progress.ReportTotalProgress(100, 100);
                _progress.ReportStage("Atualizado");
                _progress.ReportLog("O jogo já está atualizado.");

                try { if (File.Exists(tempVersionPath)) File.Delete(tempVersionPath); } catch { }
                CleanupStaging(stagingDir, tempManifestPath);
                return true;
            }

            _progress.ReportLog("Atualização disponível, iniciando download...");

            var pipeline = new ReconstructionPipeline();
            // The pipeline runs on the thread pool to keep the UI responsive, and ct also stops it
            // from starting if cancellation is already requested.
            await Task.Run(async () =>
                await pipeline.RunAsync(downloadedManifest, installedManifest, gameDir, stagingDir, gameCdnBaseUrl, _progress, ct).ConfigureAwait(false), ct).ConfigureAwait(true);

            _progress.ReportStage("Gravando manifest...");
            _progress.ReportLog("Gravando manifest...");
            // The manifest is saved only after the pipeline succeeds, so a failed or cancelled
            // update leaves the old manifest and the next run compares again.
            File.Copy(tempManifestPath, localManifestPath, overwrite: true);

            // Persiste a versão do manifesto aplicado para permitir skip de comparação
            if (remoteVersionString != null)
            {
                try { File.WriteAllText(LauncherConfig.GetLocalManifestVersionPath(), remoteVersionString); } catch { }
            }

            try { if (File.Exists(tempVersionPath)) File.Delete(tempVersionPath); } catch { }
            CleanupStaging(stagingDir, tempManifestPath);

            _progress.ReportStage("Pronto para jogar");
            _progress.ReportLog("Atualização concluída!");
            return true;
        }

        /// <summary>
        /// Verificação de integridade: compara os arquivos do jogo com o manifest local
        /// e repara só os danificados.
        /// </summary>
        public async Task<bool> VerifyIntegrityAsync(CancellationToken ct = default)
        {
            var gameDir = LauncherConfig.GetGameDir();
            var stagingDir = LauncherConfig.GetStagingDir();
            var localManifestPath = LauncherConfig.GetLocalManifestPath();
            var gameCdnBaseUrl = LauncherConfig.GetGameCdnBaseUrl();

            Directory.CreateDirectory(gameDir);
            Directory.CreateDirectory(stagingDir);

            _progress.ReportStage("Verificando integridade dos arquivos...");
            _progress.ReportLog("Comparando arquivos com o manifest...");

            var (localManifest, repairList) = await Task.Run<(PatchManifest?, List<FileEntry>?)>(() =>
            {
                var local = UpdateChecker.LoadLocalManifest(localManifestPath);
                // A missing local manifest is reported as "nothing to verify" and still returns
                // true.
                if (local == null)
                    return (null, null);
                var list = ReconstructionPipeline.GetFilesToRepair(local, gameDir, _progress, ct);
                return (local, list);
            }, ct).ConfigureAwait(true);

            if (localManifest == null || repairList == null)
            {
                _progress.ReportStage("Verificação de integridade");
                _progress.ReportLog("Nenhum manifest local encontrado. Execute uma atualização primeiro.");
                CleanupStaging(stagingDir, null);
                return true;
            }

            if (repairList.Count == 0)
            {
                _progress.ReportStage("Integridade verificada com sucesso");
                _progress.ReportLog("Todos os arquivos estão corretos.");
                CleanupStaging(stagingDir, null);
                return true;
            }

            _progress.ReportLog($"Reparando {repairList.Count} arquivo(s)...");

            var pipeline = new ReconstructionPipeline();

            await Task.Run(async () =>
                await pipeline.RunAsync(localManifest, localManifest, gameDir, stagingDir, gameCdnBaseUrl, _progress, ct, repairList: repairList).ConfigureAwait(false), ct).ConfigureAwait(true);

            CleanupStaging(stagingDir, null);

            _progress.ReportStage("Verificação de integridade concluída");
            _progress.ReportLog("Reparação concluída.");
            return true;
        }

        /// <summary>
        /// Best effort cleanup: every error is swallowed. A non-empty "parts" folder keeps the
        /// staging folder, and empty subfolders are pruned before the staging folder is removed.
        /// </summary>
        private void CleanupStaging(string stagingDir, string? tempManifest)
        {
            try
            {
                if (tempManifest != null && File.Exists(tempManifest))
                    File.Delete(tempManifest);

                var tempChunksDir = Path.Combine(stagingDir, "chunks");
                if (Directory.Exists(tempChunksDir))
                    Directory.Delete(tempChunksDir, recursive: true);

                if (!Directory.Exists(stagingDir)) return;

                var partsDir = Path.Combine(stagingDir, "parts");
                var hasChunks = Directory.Exists(Path.Combine(stagingDir, "chunks"));
                var hasParts = Directory.Exists(partsDir) && Directory.GetFileSystemEntries(partsDir).Length > 0;

                if (!hasChunks && !hasParts)
                {
                    foreach (var subDir in Directory.GetDirectories(stagingDir))
                    {
                        try
                        {
                            if (Directory.GetFileSystemEntries(subDir).Length == 0)
                                Directory.Delete(subDir, recursive: false);
                        }
                        catch { }
                    }

                    if (Directory.GetFileSystemEntries(stagingDir).Length == 0)
                        Directory.Delete(stagingDir, recursive: true);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Resultado da verificação/atualização do launcher (version.txt).
    /// </summary>
    public sealed class LauncherUpdateCheckResult
    {
        /// <summary>True se a versão remota pôde ser lida; False em caso de falha de rede/parse.</summary>
        public bool VersionCheckSucceeded { get; set; }
        /// <summary>Mensagem de erro quando VersionCheckSucceeded é False.</summary>
        public string? ErrorMessage { get; set; }
        /// <summary>Caminho do .exe do launcher atualizado baixado em staging (quando existe).</summary>
        public string? NewExePath { get; set; }
    }
}
