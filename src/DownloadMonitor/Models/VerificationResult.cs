namespace GameLauncherCore.DownloadMonitor.Models;

/// <summary>
/// Result of post-download file verification
/// </summary>
public class VerificationResult
{
    /// <summary>
    /// Whether verification completed successfully (all files passed)
    /// </summary>
    public bool IsSuccess => FailedFiles.Count == 0;

    /// <summary>
    /// Total number of files verified
    /// </summary>
    public int TotalFilesVerified { get; set; }

    /// <summary>
    /// Number of files that passed verification
    /// </summary>
    public int FilesPassedCount { get; set; }

    /// <summary>
    /// Number of files that failed verification
    /// </summary>
    public int FilesFailedCount => FailedFiles.Count;

    /// <summary>
    /// Total bytes verified
    /// </summary>
    public long TotalBytesVerified { get; set; }

    /// <summary>
    /// Time taken for verification
    /// </summary>
    public TimeSpan VerificationTime { get; set; }

    /// <summary>
    /// List of files that failed verification
    /// </summary>
    public List<VerificationFailure> FailedFiles { get; set; } = [];
}

/// <summary>
/// Details about a file that failed verification
/// </summary>
public class VerificationFailure
{
    /// <summary>
    /// Path to the failed file
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Expected checksum
    /// </summary>
    public string ExpectedChecksum { get; set; } = string.Empty;

    /// <summary>
    /// Actual checksum (if file could be read)
    /// </summary>
    public string ActualChecksum { get; set; } = string.Empty;

    /// <summary>
    /// Expected file size
    /// </summary>
    public long ExpectedSize { get; set; }

    /// <summary>
    /// Actual file size (if file exists)
    /// </summary>
    public long ActualSize { get; set; }

    /// <summary>
    /// Reason for failure
    /// </summary>
    public VerificationFailureReason Reason { get; set; }
}
