namespace GameLauncherCore.DownloadMonitor.Models;

/// <summary>
/// Represents a processing task (decompress, move, verify)
/// </summary>
public class ProcessingTask
{
    /// <summary>
    /// TaskId is this task's own id. DownloadTaskId ties it to the download that must complete
    /// first.
    /// </summary>
    public string TaskId { get; set; } = Guid.NewGuid().ToString();
    public string DownloadTaskId { get; set; } = string.Empty;
    public ProcessingTaskType TaskType { get; set; }
    public ProcessingTaskStatus Status { get; set; }
    public string SourcePath { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
    public long TotalSize { get; set; }
    public long BytesProcessed { get; set; }
    public int TotalFiles { get; set; }
    public int FilesProcessed { get; set; }
    public int RetryCount { get; set; }
    public int MaxRetries { get; set; } = 3;
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// The bundle info being processed (if extracting)
    /// </summary>
    public BundleInfo? BundleInfo { get; set; }

    /// <summary>
    /// The direct file info being processed (if decompressing)
    /// </summary>
    public DirectFileInfo? DirectFileInfo { get; set; }

    /// <summary>
    /// Expected checksum for verification
    /// </summary>
    public string? ExpectedChecksum { get; set; }

    /// <summary>
    /// Compression format used
    /// </summary>
    public CompressionFormat CompressionFormat { get; set; }

    /// <summary>
    /// Returns 0 when TotalSize is not positive.
    /// </summary>
    public double ProgressPercentage => TotalSize > 0 ? (BytesProcessed * 100.0 / TotalSize) : 0;

    /// <summary>
    /// Create a processing task for extracting a bundle
    /// </summary>
    public static ProcessingTask ForBundleExtraction(DownloadTask downloadTask, string targetDirectory)
    {
        // Extraction reads the bundle from where its download lands and writes into the install
        // directory. Without BundleInfo, the totals are 0 and the format falls back to LZMA.
        return new ProcessingTask
        {
            DownloadTaskId = downloadTask.TaskId,
            TaskType = ProcessingTaskType.ExtractBundle,
            SourcePath = downloadTask.TargetPath,
            TargetPath = targetDirectory,
            TotalSize = downloadTask.BundleInfo?.TotalUncompressedSize ?? 0,
            TotalFiles = downloadTask.BundleInfo?.FileCount ?? 0,
            BundleInfo = downloadTask.BundleInfo,
            CompressionFormat = downloadTask.BundleInfo?.CompressionFormat ?? CompressionFormat.LZMA
        };
    }

    /// <summary>
    /// Create a processing task for decompressing a file
    /// </summary>
    public static ProcessingTask ForFileDecompression(DownloadTask downloadTask, CompressionFormat format)
    {
        // TotalSize and ExpectedChecksum describe the uncompressed output, whereas the download
        // task checks the compressed file. The format comes from the caller, not from
        // DirectFileInfo.
        return new ProcessingTask
        {
            DownloadTaskId = downloadTask.TaskId,
            TaskType = ProcessingTaskType.DecompressFile,
            SourcePath = downloadTask.TargetPath,
            TargetPath = downloadTask.DirectFileInfo?.TargetPath ?? string.Empty,
            TotalSize = downloadTask.DirectFileInfo?.FileSize ?? 0,
            TotalFiles = 1,
            DirectFileInfo = downloadTask.DirectFileInfo,
            ExpectedChecksum = downloadTask.DirectFileInfo?.Checksum,
            CompressionFormat = format
        };
    }

    /// <summary>
    /// Create a processing task for copying a direct file
    /// </summary>
    public static ProcessingTask ForFileCopy(DownloadTask downloadTask)
    {
        // Size falls back to the download size when DirectFileInfo is missing. CompressionFormat
        // is not set, so it keeps the enum default, LZMA.
        return new ProcessingTask
        {
            DownloadTaskId = downloadTask.TaskId,
            TaskType = ProcessingTaskType.CopyFile,
            SourcePath = downloadTask.TargetPath,
            TargetPath = downloadTask.DirectFileInfo?.TargetPath ?? string.Empty,
            TotalSize = downloadTask.DirectFileInfo?.FileSize ?? downloadTask.Size,
            TotalFiles = 1,
            DirectFileInfo = downloadTask.DirectFileInfo,
            ExpectedChecksum = downloadTask.DirectFileInfo?.Checksum
        };
    }
}
