namespace GameLauncherCore.DownloadMonitor.Models;

/// <summary>
/// Represents an active download session
/// </summary>
public class DownloadSession
{
    public Guid SessionId { get; set; } = Guid.NewGuid();
    public string GameId { get; set; } = string.Empty;
    public string GameName { get; set; } = string.Empty;
    public string InstallDirectory { get; set; } = string.Empty;
    public string DownloadsDirectory { get; set; } = string.Empty;
    public string TempDirectory { get; set; } = string.Empty;
    public VersionInfo VersionInfo { get; set; } = null!;
    public DownloadPlan Plan { get; set; } = null!;
    public DownloadMonitorProgress Progress { get; set; } = new();
    public DownloadStage CurrentStage { get; set; }
    public bool IsPaused { get; set; }
    public bool IsCancelled { get; set; }
    public System.Diagnostics.Stopwatch Stopwatch { get; set; } = new();
    public List<string> DownloadedFiles { get; set; } = [];
    public List<string> ProcessedFiles { get; set; } = [];
    public List<FailedFileInfo> FailedFiles { get; set; } = [];
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Speed history for averaging (last N samples)
    /// </summary>
    public Queue<(DateTime Timestamp, long TotalBytes)> SpeedHistory { get; set; } = new();
    /// <summary>
    /// Ten samples cover up to nine intervals, so the speed is a moving average over roughly the
    /// last nine recorded calls.
    /// </summary>
    private const int MaxSpeedSamples = 10;

    /// <summary>
    /// Start the download session
    /// </summary>
    public void Start()
    {
        // Start copies the session's identity into Progress so that snapshots carry it. Calling
        // Start on a running Stopwatch does nothing.
        Stopwatch.Start();
        Progress.SessionId = SessionId;
        Progress.GameId = GameId;
        Progress.GameName = GameName;
    }

    /// <summary>
    /// Pause the download session
    /// </summary>
    public void Pause()
    {
        IsPaused = true;
        CurrentStage = DownloadStage.Paused;
        // Stopping the Stopwatch keeps paused time out of ElapsedTime. Resume continues from the
        // accumulated value.
        Stopwatch.Stop();
    }

    /// <summary>
    /// Resume the download session
    /// </summary>
    public void Resume()
    {
        IsPaused = false;
        // Resume always returns to Downloading, whatever stage was active before the pause.
        CurrentStage = DownloadStage.Downloading;
        Stopwatch.Start();
    }

    /// <summary>
    /// Cancel the download session
    /// </summary>
    public void Cancel()
    {
        IsCancelled = true;
        CurrentStage = DownloadStage.Cancelled;
        Stopwatch.Stop();
    }

    /// <summary>
    /// Mark the session as completed
    /// </summary>
    public void Complete()
    {
        // Complete and Fail change only the stage. IsPaused and IsCancelled keep their current
        // values.
        CurrentStage = DownloadStage.Completed;
        Stopwatch.Stop();
    }

    /// <summary>
    /// Mark the session as failed
    /// </summary>
    public void Fail(string errorMessage)
    {
        CurrentStage = DownloadStage.Failed;
        ErrorMessage = errorMessage;
        Stopwatch.Stop();
    }

    /// <summary>
    /// Update elapsed time from stopwatch
    /// </summary>
    public void UpdateElapsedTime()
    {
        Progress.ElapsedTime = Stopwatch.Elapsed;
    }

    /// <summary>
    /// Record bytes for speed calculation
    /// </summary>
    public void RecordBytesForSpeed(long totalBytes)
    {
        var now = DateTime.UtcNow;
        // Samples hold cumulative byte totals, not per-call deltas, so only the oldest and newest
        // samples are needed.
        SpeedHistory.Enqueue((now, totalBytes));

        // Keep only recent samples
        while (SpeedHistory.Count > MaxSpeedSamples)
        {
            SpeedHistory.Dequeue();
        }

        // Calculate speed from oldest to newest sample
        if (SpeedHistory.Count >= 2)
        {
            var samples = SpeedHistory.ToArray();
            var oldest = samples[0];
            var newest = samples[^1];

            // Example: the oldest sample is 1,000,000 bytes at 0 s and the newest is 9,000,000
            // bytes at 4 s, so speed is 8,000,000 / 4 = 2,000,000 B/s.
            var timeDiff = (newest.Timestamp - oldest.Timestamp).TotalSeconds;
            var bytesDiff = newest.TotalBytes - oldest.TotalBytes;

            // Two samples with the same timestamp would divide by zero. In that case the previous
            // speed and ETA are kept.
            if (timeDiff > 0)
            {
                Progress.DownloadSpeed = bytesDiff / timeDiff;
                Progress.CalculateEstimatedTimeRemaining();
            }
        }
    }

    /// <summary>
    /// Get a snapshot of current progress for UI
    /// </summary>
    public DownloadMonitorProgress GetProgressSnapshot()
    {
        // Elapsed time and stage must be written into Progress before UpdateAllProgress runs, so
        // the derived values use current data.
        UpdateElapsedTime();
        Progress.CurrentStage = CurrentStage;
        Progress.UpdateAllProgress();
        // The caller gets the result of Clone, not the live Progress instance.
        return Progress.Clone();
    }
}

/// <summary>
/// Information about a failed file download/processing
/// </summary>
public class FailedFileInfo
{
    public string FilePath { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public int RetryCount { get; set; }
    public FailureType FailureType { get; set; }
}
