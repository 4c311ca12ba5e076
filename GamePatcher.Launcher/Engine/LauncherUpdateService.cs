/*
 * Checks the CDN launcher folder for a newer launcher build and, if one exists, downloads it into
 * the staging directory. The steps run in order: read the running assembly's version, download and
 * parse the remote version file, compare the two, then fetch the new executable. Failures inside
 * the try blocks end in an early return rather than an exception.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GamePatcher.Launcher.Config;
using GamePatcher.Runtime.Downloading;
using GamePatcher.Runtime.Progress;

namespace GamePatcher.Launcher.Engine
{
    /// <summary>
    /// Serviço para checagem e download de atualizações do Launcher.
    /// </summary>
    public static class LauncherUpdateService
    {
        /// <summary>
        /// Verifica se há atualização do launcher e, se houver, faz o download.
        /// </summary>
        /// <param name="progress">Reporter de progresso.</param>
        /// <param name="ct">Token de cancelamento.</param>
        /// <returns>Resultado da checagem, indicando se há nova versão e onde está o novo exe.</returns>
        public static async Task<LauncherUpdateCheckResult> CheckAndDownloadLauncherUpdateAsync(
            IProgressReporter progress, CancellationToken ct = default)
        {
            // Starts as failed so that every early return below reports an incomplete version
            // check.
            var result = new LauncherUpdateCheckResult { VersionCheckSucceeded = false };

            string launcherCdnBaseUrl = LauncherConfig.GetLauncherCdnBaseUrl();
            string stagingDir = LauncherConfig.GetStagingDir();

            // Both downloads write into the staging folder, so it must exist first.
            Directory.CreateDirectory(stagingDir);

            Version localVersion;
            try
            {
                localVersion = Assembly.GetExecutingAssembly().GetName().Version;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = $"Não foi possível obter a versão local do launcher: {ex.Message}";
                return result;
            }

            string? remoteVersionString = null;
            string versionTempPath = Path.Combine(stagingDir, "launcher_version.txt");

            try
            {
                progress.ReportStage("Verificando atualização do launcher");
                progress.ReportLog("Baixando versão do launcher...");

                using var verDownloader = new BundleDownloader(launcherCdnBaseUrl, stagingDir);
                // Any exception from this download, including cancellation through ct, is caught
                // below and returns with VersionCheckSucceeded still false.
                await verDownloader.DownloadFileAsync(LauncherConfig.LauncherVersionUrl, versionTempPath, progress, ct, verify: true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Versão remota indisponível: política segura — bloqueia atualização do jogo.
                result.ErrorMessage = $"Não foi possível obter a versão remota do launcher (version.txt inexistente ou indisponível em launcher/). Não é possível prosseguir com a atualização do jogo.";
                progress.ReportLog($"Erro: {result.ErrorMessage}");
                progress.ReportLog($"Detalhe: {ex.Message}");
                return result;
            }

            Version? remoteVersion;
            try
            {
                remoteVersionString = File.ReadAllText(versionTempPath).Trim();

                if (!Version.TryParse(remoteVersionString, out remoteVersion))
                {
                    result.ErrorMessage = $"Versão remota inválida em launcher/version.txt. Não é possível prosseguir.";
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = $"Erro ao ler a versão remota: {ex.Message}";
                return result;
            }
            finally
            {
                // Runs after both the success path and the early returns, deleting the temporary
                // version file; deletion errors are swallowed so they cannot replace the result.
                try
                {
                    if (File.Exists(versionTempPath)) File.Delete(versionTempPath);
                }
                catch { } // Ignora erro de exclusão do arquivo temporário
            }

            // Set before the comparison, so an up-to-date launcher still counts as a successful
            // check with NewExePath unset.
            result.VersionCheckSucceeded = true;

            // Se a versão remota é igual ou menor, não há atualização.
            if (remoteVersion.CompareTo(localVersion) <= 0)
            {
                return result;
            }

            string newExePath = LauncherConfig.GetLauncherNewPath();

            try
            {
                progress.ReportStage("Baixando atualização do launcher");
                progress.ReportLog($"Nova versão {remoteVersion} disponível, baixando...");

                using var exeDownloader = new BundleDownloader(launcherCdnBaseUrl, stagingDir);
                // The new executable goes to the staging path from GetLauncherNewPath, not over
                // the running Launcher.exe.
                await exeDownloader.DownloadFileAsync(LauncherConfig.LauncherPackageUrl, newExePath, progress, ct, verify: true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed or cancelled download removes any partial file and returns with the
                // check marked successful but with no NewExePath and no ErrorMessage, so the
                // failure appears only in the log.
                try
                {
                    if (File.Exists(newExePath)) File.Delete(newExePath);
                }
                catch { } // Ignora erro de exclusão em limpeza final
                progress.ReportLog($"Aviso: atualização do launcher disponível, mas o download falhou: {ex.Message}");
                return result;
            }

            // NewExePath is set only if the file is on disk after the download returns.
            if (File.Exists(newExePath))
            {
                result.NewExePath = newExePath;
            }

            return result;
        }
    }
}
