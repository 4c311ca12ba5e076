using GamePatcher.Launcher.ViewModels;
using GamePatcher.Runtime.Progress;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace GamePatcher.Launcher.Progress
{
    /// <summary>
    /// Bridges engine callbacks from worker threads to the view model; every update is queued to
    /// the dispatcher without waiting, so workers never block on the UI.
    /// </summary>
    public class WpfProgressReporter : IProgressReporter
    {
        private readonly MainViewModel _viewModel;
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Captures a trailing parenthesised suffix, e.g. "file.bin (2.1 MB/s)" gives the text
        /// "file.bin" and the speed "2.1 MB/s".
        /// </summary>
        private static readonly Regex SpeedSuffixRegex = new Regex(@"\s*\(([^)]+)\)\s*$", RegexOptions.Compiled);

        public WpfProgressReporter(MainViewModel viewModel, Dispatcher dispatcher)
        {
            _viewModel = viewModel;
            _dispatcher = dispatcher;
        }

        public void ReportStage(string stage)
        {
            _dispatcher.BeginInvoke(() =>
            {
                _viewModel.CurrentStage = stage;
                _viewModel.CurrentOperationText = stage;
                _viewModel.CurrentOperationSpeed = "";
            });
        }

        public void ReportProgress(string operation, long current, long total)
        {
            _dispatcher.BeginInvoke(() =>
            {
                // A total of zero or less gives 0% instead of dividing by zero; e.g. 25 of 200
                // gives 12.5.
                var pct = total > 0 ? (double)current / total * 100 : 0;
                _viewModel.CurrentProgress = pct;

                var match = SpeedSuffixRegex.Match(operation ?? "");
                if (match.Success)
                {
                    _viewModel.CurrentOperationText = operation!.Substring(0, match.Index).Trim();
                    _viewModel.CurrentOperationSpeed = match.Groups[1].Value.Trim();
                }
                else
                {
                    _viewModel.CurrentOperationText = operation ?? "";
                    _viewModel.CurrentOperationSpeed = "";
                }
            });
        }

        public void ReportTotalProgress(long current, long total)
        {
            _dispatcher.BeginInvoke(() =>
            {
                var pct = total > 0 ? (double)current / total * 100 : 0;
                _viewModel.TotalProgress = pct;
            });
        }

        public void ReportLog(string message)
        {
            _dispatcher.BeginInvoke(() =>
            {
                _viewModel.AddLog(message);
            });
        }
    }
}
