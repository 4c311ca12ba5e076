using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GamePatcher.Launcher.ViewModels
{
    /// <summary>
    /// Bound view state; setters must run on the UI thread, which WpfProgressReporter ensures by
    /// dispatching its updates.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        private string _currentStage = "Inicializando...";
        private double _totalProgress;
        private double _currentProgress;
        private string _totalProgressMessage = "Progresso total";
        private string _totalProgressPercent = "0%";
        private string _currentOperationText = "";
        private string _currentProgressPercent = "0%";
        private string _currentOperationSpeed = "";
        private bool _canPlay;
        private bool _isUpdating;

        public ObservableCollection<string> LogMessages { get; } = new ObservableCollection<string>();

        public event PropertyChangedEventHandler? PropertyChanged;

        public string CurrentStage
        {
            get => _currentStage;
            set
            {
                _currentStage = value;
                OnPropertyChanged();
            }
        }

        public double TotalProgress
        {
            get => _totalProgress;
            set
            {
                _totalProgress = value;
                OnPropertyChanged();
                // Keeps the percent text in step with the bar, e.g. 42.6 becomes "43%".
                TotalProgressPercent = string.Format("{0:F0}%", value);
            }
        }

        public double CurrentProgress
        {
            get => _currentProgress;
            set
            {
                _currentProgress = value;
                OnPropertyChanged();
                // Same rounding as total progress: F0 rounds to a whole number, so 99.6 already
                // shows "100%".
                CurrentProgressPercent = string.Format("{0:F0}%", value);
            }
        }

        public string TotalProgressMessage
        {
            get => _totalProgressMessage;
            set
            {
                _totalProgressMessage = value;
                OnPropertyChanged();
            }
        }

        public string TotalProgressPercent
        {
            get => _totalProgressPercent;
            set
            {
                _totalProgressPercent = value;
                OnPropertyChanged();
            }
        }

        public string CurrentOperationText
        {
            get => _currentOperationText;
            set
            {
                _currentOperationText = value;
                OnPropertyChanged();
            }
        }

        public string CurrentProgressPercent
        {
            get => _currentProgressPercent;
            set
            {
                _currentProgressPercent = value;
                OnPropertyChanged();
            }
        }

        public string CurrentOperationSpeed
        {
            get => _currentOperationSpeed;
            set
            {
                _currentOperationSpeed = value;
                OnPropertyChanged();
            }
        }

        public bool CanPlay
        {
            get => _canPlay;
            set
            {
                _canPlay = value;
                OnPropertyChanged();
            }
        }

        public bool IsUpdating
        {
            get => _isUpdating;
            set
            {
                _isUpdating = value;
                OnPropertyChanged();
                // CanVerifyIntegrity is derived from _isUpdating, so it gets its own change
                // notification whenever this flag changes.
                OnPropertyChanged("CanVerifyIntegrity");
            }
        }

        public bool CanVerifyIntegrity => !_isUpdating;

        /// <summary>
        /// The log is capped at 500 entries; each add past the cap drops the oldest one, so memory
        /// stays bounded on long runs.
        /// </summary>
        public void AddLog(string message)
        {
            LogMessages.Add(message);
            if (LogMessages.Count > 500)
                LogMessages.RemoveAt(0);
        }

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
