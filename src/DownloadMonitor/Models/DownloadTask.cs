namespace GameLauncherCore.DownloadMonitor.Models;

/// <summary>
/// Represents a single download task
/// </summary>
public class DownloadTask
{
    public string TaskId { get; set; } = Guid.NewGuid().ToString();
    public DownloadTaskType TaskType { get; set; }
    public DownloadTaskStatus Status { get; set; }
    public string DownloadUrl { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
    public long Size { get; set; }
    public long BytesDownloaded { get; set; }
    public string Checksum { get; set; } = string.Empty;
    public int RetryCount { get; set; }
    public int MaxRetries { get; set; } = 3;
    /// <summary>
    /// GetSortedDownloadTasks orders ascending, so 0 runs first.
    /// </summary>
    public int Priority { get; set; } = 100; // Lower = higher priority
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Related bundle info (for smart bundles)
    /// </summary>
    public BundleInfo? BundleInfo { get; set; }

    /// <summary>
    /// Related bundled file info (for direct files)
    /// </summary>
    public DirectFileInfo? DirectFileInfo { get; set; }

    /// <summary>
    /// Returns 0 when Size is 0 or negative, which avoids division by zero. Example: 250 of 1,000
    /// bytes gives 25.
    /// </summary>
    public double ProgressPercentage => Size > 0 ? (BytesDownloaded * 100.0 / Size) : 0;

    /// <summary>
    /// Create a DownloadTask from a BundleInfo
    /// </summary>
    public static DownloadTask FromBundleInfo(BundleInfo bundle, int priority = 0)
    {
        // Bundles default to priority 0, ahead of direct files, which default to 100.
        return new DownloadTask
        {
            TaskType = DownloadTaskType.SmartBundle,
            DownloadUrl = bundle.DownloadUrl,
            TargetPath = bundle.LocalPath,
            Size = bundle.BundleSize,
            Checksum = bundle.Checksum,
            BundleInfo = bundle,
            Priority = priority
        };
    }

    /// <summary>
    /// Create a DownloadTask from a DirectFileInfo
    /// </summary>
    public static DownloadTask FromDirectFileInfo(DirectFileInfo file, int priority = 100)
    {
        // Size and Checksum describe the bytes actually downloaded: the compressed form when
        // CompressedSize is positive or CompressedChecksum is set, otherwise the plain file.
        // Example: CompressedSize 0 and FileSize 5,000 give Size 5,000.
        return new DownloadTask
        {
            TaskType = DownloadTaskType.DirectFile,
            DownloadUrl = file.DownloadUrl,
            TargetPath = file.DownloadPath,
            Size = file.CompressedSize > 0 ? file.CompressedSize : file.FileSize,
            Checksum = !string.IsNullOrEmpty(file.CompressedChecksum) ? file.CompressedChecksum : file.Checksum,
            DirectFileInfo = file,
            Priority = priority
        };
    }
}

/// <summary>
/// Tracks progress for a single file download
/// </summary>
public class FileProgress
{
    public string FileName { get; set; } = string.Empty;
    public long BytesCompleted { get; set; }
    public long TotalBytes { get; set; }
    /// <summary>
    /// Gives 0 when TotalBytes is not positive, for the same reason as DownloadTask.
    /// </summary>
    public double ProgressPercentage => TotalBytes > 0 ? (BytesCompleted * 100.0 / TotalBytes) : 0;
    public bool IsActive { get; set; }
    public FileOperationType OperationType { get; set; }
    public string? ErrorMessage { get; set; }
}
