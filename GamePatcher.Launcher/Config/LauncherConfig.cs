using System;
using System.IO;

namespace GamePatcher.Launcher.Config
{
    /// <summary>
    /// Classe estática que define as configurações ajustáveis do launcher.
    /// </summary>
    public static class LauncherConfig
    {
        /// <summary>
        /// URL base do CDN: a variável de ambiente GAMEPATCHER_CDN_BASE_URL, ou a de produção.
        /// </summary>
        public static string CDN_BASE_URL => Environment.GetEnvironmentVariable("GAMEPATCHER_CDN_BASE_URL") ?? "https://update.example";

        /// <summary>
        /// Caminho base do payload do jogo no CDN.
        /// </summary>
        public const string CDN_GAME_PATH = "current";

        /// <summary>
        /// Caminho base do Launcher no CDN.
        /// </summary>
        public const string CDN_LAUNCHER_PATH = "launcher";

        /// <summary>
        /// Arquivo de versão do Launcher no CDN.
        /// </summary>
        public const string LauncherVersionUrl = "version.txt";

        /// <summary>
        /// Arquivo executável do Launcher no CDN.
        /// </summary>
        public const string LauncherPackageUrl = "Launcher.exe";

        /// <summary>
        /// Nome do arquivo executável do Launcher atual.
        /// </summary>
        public const string LauncherExeName = "Launcher.exe";

        /// <summary>
        /// Nome do arquivo executável do Updater.
        /// </summary>
        public const string UpdaterExeName = "Updater.exe";

        /// <summary>
        /// Nome do arquivo executável baixado antes do Updater trocar.
        /// </summary>
        public const string LauncherNewFileName = "Launcher.new.exe";

        /// <summary>
        /// Número máximo de downloads simultâneos.
        /// </summary>
        public const int MaxConcurrentDownloads = 6;

        /// <summary>
        /// Número máximo de extrações BSD/LZ4/GZip simultâneas.
        /// </summary>
        public const int MaxExtractionConcurrency = 8;

        /// <summary>
        /// Número máximo de reconstruções simultâneas.
        /// </summary>
        public const int MaxReconstructionConcurrency = 4;

        /// <summary>
        /// Número máximo de verificações simultâneas.
        /// </summary>
        public const int MaxVerificationConcurrency = 4;

        /// <summary>
        /// Verificar integridade após atualização.
        /// </summary>
        public const bool RunIntegrityVerificationAfterUpdate = false;

        /// <summary>
        /// Manter cache dos bundles baixados para downloads futuros.
        /// </summary>
        public const bool KeepBundleCache = false;

        /// <summary>
        /// Obtém a URL base completa do jogo no CDN.
        /// </summary>
        public static string GetGameCdnBaseUrl()
        {
            string baseUrl = CDN_BASE_URL.TrimEnd('/');
            string path = CDN_GAME_PATH.TrimStart('/');
            // An empty path yields the bare base URL without a trailing slash.
            return string.IsNullOrEmpty(path) ? baseUrl : $"{baseUrl}/{path}";
        }

        /// <summary>
        /// Obtém a URL base completa do Launcher no CDN.
        /// </summary>
        public static string GetLauncherCdnBaseUrl()
        {
            string baseUrl = CDN_BASE_URL.TrimEnd('/');
            string path = CDN_LAUNCHER_PATH.TrimStart('/');
            return string.IsNullOrEmpty(path) ? baseUrl : $"{baseUrl}/{path}";
        }

        /// <summary>
        /// Obtém o caminho da pasta do jogo.
        /// </summary>
        public static string GetGameDir() => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game");

        /// <summary>
        /// Obtém o caminho da pasta de staging.
        /// </summary>
        public static string GetStagingDir() => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "staging");

        /// <summary>
        /// Obtém o caminho do manifest local.
        /// Padrão: manifest.bin
        /// </summary>
        public static string GetLocalManifestPath() => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "manifest.bin");

        /// <summary>
        /// Obtém o caminho do arquivo de versão local.
        /// Padrão: manifest.version
        /// </summary>
        public static string GetLocalManifestVersionPath() => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "manifest.version");

        /// <summary>
        /// Obtém o diretório base da aplicação.
        /// </summary>
        public static string GetBaseDirectory() => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Obtém o caminho do executável Launcher.exe atual.
        /// </summary>
        public static string GetCurrentLauncherPath() => Path.Combine(GetBaseDirectory(), LauncherExeName);

        /// <summary>
        /// Obtém o caminho do executável Updater.exe.
        /// </summary>
        public static string GetUpdaterPath() => Path.Combine(GetBaseDirectory(), UpdaterExeName);

        /// <summary>
        /// Obtém o caminho onde o novo Launcher.exe será baixado primeiro.
        /// </summary>
        public static string GetLauncherNewPath() => Path.Combine(GetStagingDir(), LauncherNewFileName);

        /// <summary>
        /// Obtém a versão do assembly atual do Launcher.
        /// </summary>
        public static string GetAssemblyVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
        }
    }
}
