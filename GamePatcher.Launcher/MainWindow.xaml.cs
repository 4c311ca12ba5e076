using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using GamePatcher.Launcher.Engine;
using GamePatcher.Launcher.ViewModels;
using GamePatcher.Launcher.Progress;
using GamePatcher.Launcher.Config;
using GamePatcher.Runtime.Bundles;

namespace GamePatcher.Launcher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once here and bound as DataContext, so every reporter and handler below updates
        /// this same instance.
        /// </summary>
        private readonly MainViewModel _viewModel;
        private CancellationTokenSource? _cts;

        public MainWindow()
        {
            InitializeComponent();

            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // ToString(3) shows major.minor.build only; the fallback is used only when the
            // assembly carries no version.
            VersionTextBlock.Text = version != null ? version.ToString(3) : "1.0.0";

            _viewModel = new MainViewModel();
            DataContext = _viewModel;

            Loaded += OnLoaded;
        }

        /// <summary>
        /// Startup sequence order matters: the Zstd check, then the launcher self-update, then the
        /// game update; each failure returns early so the game update never runs on top of an
        /// unchecked launcher.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            _cts = new CancellationTokenSource();
            _viewModel.IsUpdating = true;
            _viewModel.CanPlay = false;

            // Valida ZstdSharp antes de começar; se falhar, mostra erro e encerra
            try
            {
                // If Zstd is unavailable, nothing later can unpack chunks, so the launcher stops
                // before touching any files and leaves CanPlay false.
                ChunkExtractor.EnsureZstdAvailable();
            }
            catch (Exception ex)
            {
                _viewModel.IsUpdating = false;
                MessageBox.Show(
                    "Não foi possível iniciar o launcher: " + ex.Message,
                    "Erro - ZstdSharp",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            var progress = new WpfProgressReporter(_viewModel, Dispatcher);

            try
            {
                // Verificar se o launcher está desatualizado (via version.txt remoto)
                var updateCheck = await LauncherUpdateService.CheckAndDownloadLauncherUpdateAsync(progress, _cts.Token).ConfigureAwait(true);
                if (!updateCheck.VersionCheckSucceeded)
                {
                    _viewModel.CurrentStage = "Erro na verificação do launcher";
                    _viewModel.AddLog("Erro: " + updateCheck.ErrorMessage);
                    MessageBox.Show(
                        updateCheck.ErrorMessage + "\n\nColoque o arquivo launcher/version.txt no servidor de atualizações ou verifique a conexão.",
                        "Launcher - Versão não verificada",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    _viewModel.IsUpdating = false;
                    return; // Nunca prosseguir para o jogo sem confirmar atualização do launcher
                }
                // A non-empty NewExePath means a newer launcher was already downloaded; an empty
                // one means the current launcher is up to date.
                if (!string.IsNullOrEmpty(updateCheck.NewExePath))
                {
                    var updaterPath = LauncherConfig.GetUpdaterPath();
                    // Without the updater the new exe is only logged and execution falls through,
                    // so the game update still runs on the old launcher.
                    if (!File.Exists(updaterPath))
                    {
                        _viewModel.AddLog("Launcher atualizado baixado; execute Updater.exe manualmente ou reinicie o launcher.");
                    }
                    else
                    {
                        var currentExePath = LauncherConfig.GetCurrentLauncherPath();
                        var pid = Process.GetCurrentProcess().Id;
                        // The updater waits for this process id to exit before replacing the
                        // current exe with the new one, because a running exe cannot be
                        // overwritten.
                        var updaterArgs = $"--wait-pid {pid} --current \"{currentExePath}\" --new \"{updateCheck.NewExePath}\"";
                        Process.Start(new ProcessStartInfo { FileName = updaterPath, Arguments = updaterArgs, UseShellExecute = false, CreateNoWindow = true });
                        _viewModel.AddLog("Atualização do launcher disponível. Reiniciando...");
                        // Shutting down releases the exe file lock that the updater is waiting on.
                        Application.Current.Shutdown();
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _viewModel.AddLog("Verificação de atualização do launcher cancelada.");
                _viewModel.IsUpdating = false;
                return;
            }
            catch (Exception ex)
            {
                _viewModel.CurrentStage = "Erro na verificação do launcher";
                _viewModel.AddLog("Erro: " + ex.Message);
                MessageBox.Show(
                    "Não foi possível verificar a versão do launcher. O processo de atualização do jogo não pode continuar.\n\n" + ex.Message,
                    "Launcher - Erro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                _viewModel.IsUpdating = false;
                return; // Nunca prosseguir para o jogo quando a verificação do launcher falhar
            }

            var engine = new LauncherEngine(progress);

            try
            {
                // CanPlay becomes true only when the update finishes without throwing; any
                // exception leaves it false.
                await engine.CheckAndUpdateAsync(_cts.Token);
                _viewModel.CanPlay = true;
            }
            catch (OperationCanceledException)
            {
                _viewModel.CurrentStage = "Atualização cancelada";
                _viewModel.AddLog("Atualização cancelada pelo usuário.");
            }
            catch (Exception ex)
            {
                // Cancelamento pelo usuário pode surgir como ObjectDisposedException no CTS; tratar como cancelado
                if (ex is ObjectDisposedException || (ex.Message != null && ex.Message.IndexOf("disposed", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    _viewModel.CurrentStage = "Atualização cancelada";
                    _viewModel.AddLog("Atualização cancelada pelo usuário.");
                }
                else
                {
                    var errorMessage = GetErrorMessage(ex);
                    _viewModel.CurrentStage = "Falha na atualização";
                    _viewModel.AddLog($"Erro: {errorMessage}");
                    MessageBox.Show($"Falha na atualização: {errorMessage}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                _viewModel.IsUpdating = false;
            }
        }

        /// <summary>
        /// For an aggregate error, shows the first inner message plus a count, e.g. three inner
        /// errors give "msg (+ 2 more)"; otherwise prefers the direct inner message.
        /// </summary>
        private static string GetErrorMessage(Exception ex)
        {
            if (ex is AggregateException ae && ae.InnerExceptions.Count > 0)
            {
                return ae.InnerExceptions[0].Message + (ae.InnerExceptions.Count > 1 ? $" (+ {ae.InnerExceptions.Count - 1} more)" : "");
            }
            return ex.InnerException?.Message ?? ex.Message;
        }

        private async void VerifyIntegrityButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling and disposing the old source stops any run still holding it, so only the
            // newest operation owns _cts.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            _viewModel.IsUpdating = true;
            _viewModel.CanPlay = false;

            var progress = new WpfProgressReporter(_viewModel, Dispatcher);
            var engine = new LauncherEngine(progress);

            try
            {
                await engine.VerifyIntegrityAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                _viewModel.CurrentStage = "Verificação de integridade cancelada";
                _viewModel.AddLog("Verificação de integridade cancelada pelo usuário.");
            }
            catch (Exception ex)
            {
                if (ex is ObjectDisposedException || (ex.Message != null && ex.Message.IndexOf("disposed", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    _viewModel.CurrentStage = "Verificação de integridade cancelada";
                    _viewModel.AddLog("Verificação de integridade cancelada pelo usuário.");
                }
                else
                {
                    var errorMessage = GetErrorMessage(ex);
                    _viewModel.CurrentStage = "Falha na verificação de integridade";
                    _viewModel.AddLog($"Erro: {errorMessage}");
                    MessageBox.Show($"Falha na verificação de integridade: {errorMessage}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                _viewModel.IsUpdating = false;
                try
                {
                    // After verification, play is enabled by whether the game exe exists, not by
                    // whether the repair succeeded.
                    var exePath = Path.Combine(LauncherConfig.GetGameDir(), "Bin", "x64", "CabalMain.exe");
                    _viewModel.CanPlay = File.Exists(exePath);
                }
                catch
                {
                    _viewModel.CanPlay = false;
                }
            }
        }

        /// <summary>
        /// The settings file is rewritten on every launch, overwriting any local edits; a write
        /// failure is only logged and the launch continues.
        /// </summary>
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            var gameDir = LauncherConfig.GetGameDir();
            var dataDir = Path.Combine(gameDir, "Data");
            var internalTxtPath = Path.Combine(dataDir, "internal.txt");
            try
            {
                Directory.CreateDirectory(dataDir);
                File.WriteAllText(internalTxtPath, "[MD5CHECK]\r\nLANGUAGE_SKIP = 1\r\nALL_FILE_CHECK = 0\r\n\r\n[server]\r\nIP=127.0.0.1\r\nPORT=38101\r\nIP_CHAT=127.0.0.1\r\nIP_PORT=38121\r\nCMK=0\r\n\r\n[security]\r\nuse=0\r\n");
            }
            catch (Exception ex)
            {
                _viewModel.AddLog("Aviso: não foi possível criar internal.txt: " + ex.Message);
            }

            var binDir = Path.Combine(gameDir, "Bin", "x64");
            var exePath = Path.Combine(binDir, "CabalMain.exe");
            if (!File.Exists(exePath))
            {
                _viewModel.AddLog("Erro: CabalMain.exe não encontrado em " + binDir);
                MessageBox.Show("CabalMain.exe não encontrado em Bin\\x64.", "Erro", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c start /B \"\" \"CabalMain.exe\" breaklee",
                    WorkingDirectory = binDir,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(startInfo);
                _viewModel.AddLog("Jogo iniciado.");
                // Environment.Exit ends the process immediately, skipping normal window close, so
                // OnClosed does not run on this path.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                _viewModel.AddLog("Erro ao iniciar o jogo: " + ex.Message);
                MessageBox.Show("Erro ao iniciar o jogo: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is needed because WindowStyle None removes the system title bar, which
            // otherwise lets the user drag the window.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancelling on close stops any running update or verification before the token source
            // is disposed.
            _cts?.Cancel();
            _cts?.Dispose();
            base.OnClosed(e);
        }
    }
}
