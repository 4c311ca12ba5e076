namespace GamePatcher.Runtime.Progress
{
    /// <summary>
    /// Receives the progress of the update work; it may be called from any thread.
    /// </summary>
    public interface IProgressReporter
    {
        /// <summary>Reports the phase that is starting, e.g. "Baixando pacotes".</summary>
        void ReportStage(string stage);

        /// <summary>
        /// Reports the progress of the current operation; a trailing "(speed)" in the operation
        /// text is the transfer speed.
        /// </summary>
        void ReportProgress(string operation, long current, long total);

        /// <summary>Reports the progress over all steps of the current phase.</summary>
        void ReportTotalProgress(long current, long total);

        /// <summary>Adds a line to the log.</summary>
        void ReportLog(string message);
    }
}
