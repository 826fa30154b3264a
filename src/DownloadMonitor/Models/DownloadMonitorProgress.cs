/*
 * Holds a snapshot of one session's progress: byte and file counters for the download and
 * processing phases, their percentages, speed and time estimates. Callers set the raw counters,
 * then call UpdateAllProgress so each phase percentage is recomputed before the weighted overall
 * figure that reads them. Clone returns a separate instance whose values stay fixed while the
 * original keeps changing.
 */
namespace GameLauncherCore.DownloadMonitor.Models;

public class DownloadMonitorProgress
{
    public Guid SessionId { get; set; }
    public string GameId { get; set; } = string.Empty;
    public string GameName { get; set; } = string.Empty;
    public DownloadStage CurrentStage { get; set; }
    public string StatusMessage { get; set; } = string.Empty;

    /// <summary>
    /// Only set by CalculateOverallProgress; changing counters does not update it until that method
    /// runs.
    /// </summary>
    public double OverallProgressPercentage { get; set; }

    public double DownloadProgressPercentage { get; set; }
    public long BytesDownloaded { get; set; }
    public long TotalBytesToDownload { get; set; }
    public int FilesDownloaded { get; set; }
    public int TotalFilesToDownload { get; set; }
    /// <summary>
    /// Treated as bytes per second by CalculateEstimatedTimeRemaining, which divides remaining
    /// bytes by it.
    /// </summary>
    public double DownloadSpeed { get; set; }
    public string CurrentDownloadFileName { get; set; } = string.Empty;

    public double ProcessingProgressPercentage { get; set; }
    public long BytesProcessed { get; set; }
    public long TotalBytesToProcess { get; set; }
    public int FilesProcessed { get; set; }
    public int TotalFilesToProcess { get; set; }
    public string CurrentProcessingFileName { get; set; } = string.Empty;

    public int FilesAnalyzed { get; set; }
    public int TotalFilesToAnalyze { get; set; }

    public TimeSpan ElapsedTime { get; set; }
    public TimeSpan EstimatedTimeRemaining { get; set; }

    public void CalculateOverallProgress()
    {
        // Download counts for 70% and processing for 30%: download 50% and processing 20% give 35
        // + 6 = 41%.
        OverallProgressPercentage = (DownloadProgressPercentage * 0.7) + (ProcessingProgressPercentage * 0.3);
    }

    public void CalculateDownloadProgress()
    {
        // A zero total leaves the previous percentage unchanged instead of dividing by zero; 250
        // of 1000 bytes gives 25.0.
        if (TotalBytesToDownload > 0)
        {
            DownloadProgressPercentage = (BytesDownloaded * 100.0) / TotalBytesToDownload;
        }
    }

    public void CalculateProcessingProgress()
    {
        // Same rule as the download phase: no total means the old percentage stays.
        if (TotalBytesToProcess > 0)
        {
            ProcessingProgressPercentage = (BytesProcessed * 100.0) / TotalBytesToProcess;
        }
    }

    /// <summary>
    /// Order matters, because the overall figure reads both phase percentages, so they must be
    /// fresh first.
    /// </summary>
    public void UpdateAllProgress()
    {
        CalculateDownloadProgress();
        CalculateProcessingProgress();
        CalculateOverallProgress();
    }

    public void CalculateEstimatedTimeRemaining()
    {
        // 600 MB left at 10 MB per second gives 60 seconds; a zero or negative speed yields
        // TimeSpan.MaxValue instead.
        if (DownloadSpeed > 0)
        {
            var remainingBytes = TotalBytesToDownload - BytesDownloaded;
            var secondsRemaining = remainingBytes / DownloadSpeed;
            EstimatedTimeRemaining = TimeSpan.FromSeconds(secondsRemaining);
        }
        else
        {
            EstimatedTimeRemaining = TimeSpan.MaxValue;
        }
    }

    /// <summary>
    /// Copies every property into a new instance, so a listener holding the copy is unaffected by
    /// later updates.
    /// </summary>
    public DownloadMonitorProgress Clone()
    {
        return new DownloadMonitorProgress
        {
            SessionId = SessionId,
            GameId = GameId,
            GameName = GameName,
            CurrentStage = CurrentStage,
            StatusMessage = StatusMessage,
            OverallProgressPercentage = OverallProgressPercentage,
            DownloadProgressPercentage = DownloadProgressPercentage,
            BytesDownloaded = BytesDownloaded,
            TotalBytesToDownload = TotalBytesToDownload,
            FilesDownloaded = FilesDownloaded,
            TotalFilesToDownload = TotalFilesToDownload,
            DownloadSpeed = DownloadSpeed,
            ProcessingProgressPercentage = ProcessingProgressPercentage,
            BytesProcessed = BytesProcessed,
            TotalBytesToProcess = TotalBytesToProcess,
            FilesProcessed = FilesProcessed,
            TotalFilesToProcess = TotalFilesToProcess,
            CurrentDownloadFileName = CurrentDownloadFileName,
            CurrentProcessingFileName = CurrentProcessingFileName,
            ElapsedTime = ElapsedTime,
            EstimatedTimeRemaining = EstimatedTimeRemaining,
            FilesAnalyzed = FilesAnalyzed,
            TotalFilesToAnalyze = TotalFilesToAnalyze
        };
    }
}
