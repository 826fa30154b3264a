/*
 * Declares shared settings types: the compression format choice, maintenance check outcomes, a
 * read-only view of progress percentages and text, and a listener that receives start, log,
 * progress and file count notices.
 */
using System.IO.Hashing;

namespace GameLauncherCore
{
    public enum CompressionFormat : int
    {
        LZMA,
        GZIP,
        /// <summary>
        /// NONE is set to 9 rather than the next value 2, while LZMA and GZIP take 0 and 1.
        /// </summary>
        NONE = 9
    }

    public enum MaintenanceCheckResult : int
    {
        NoMaintenance = 0,
        Maintenance_AbortApp = 1,
        Maintenance_CanLaunchApp = 2
    }

    public interface IOperationProgress
    {
        float SinglePercentage { get; }
        float OverallPercentage { get; }
        string SingleProgressInfo { get; }
        string SingleProgressNoFileInfo { get; }
        string OverallProgressNoFileInfo { get; }
    }

    public interface IPatchManagerListener
    {
        public bool ReceiveLogs { get; }
        public bool ReceiveProgress { get; }

        void Started();
        void LogReceived(string log);
        void PublishDetailReceived(string detail);
        void ProgressChanged(IOperationProgress progress);
        void OverallProgressChanged(IOperationProgress progress);
        /// <summary>
        /// Reports a count and its total, such as 3 of 10, rather than a percentage.
        /// </summary>
        void FilesDownloadedCountChanged(int filesDownloadedCount, int totalFilesToDownloadCount);
        void FilesProcessedCountChanged(int filesProcessedCount, int totalFilesToProcessCount);
    }
}
