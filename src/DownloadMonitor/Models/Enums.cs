namespace GameLauncherCore.DownloadMonitor.Models;

/// <summary>
/// Pipeline stages in the order DownloadManager runs them, then the end and pause states.
/// </summary>
public enum DownloadStage
{
    Analyzing,
    Planning,
    Downloading,
    Processing,
    Finalizing,
    Verifying,
    Completed,
    Failed,
    Cancelled,
    Paused
}

public enum DownloadTaskType
{
    SmartBundle,
    DirectFile
}

/// <summary>
/// Pending is first, so a task just created is Pending.
/// </summary>
public enum DownloadTaskStatus
{
    Pending,
    Downloading,
    Completed,
    Failed,
    Cancelled
}

public enum ProcessingTaskType
{
    ExtractBundle,
    DecompressFile,
    CopyFile,
    VerifyFile,
    Install
}

/// <summary>
/// Pending is first, so a task just created is Pending and DownloadPlan.GetReadyProcessingTasks
/// takes it.
/// </summary>
public enum ProcessingTaskStatus
{
    Pending,
    Processing,
    Completed,
    Failed
}

public enum FileOperationType
{
    Downloading,
    Installing,
    Merging
}

public enum FailureType
{
    VerificationFailed
}

public enum VerificationFailureReason
{
    FileNotFound,
    SizeMismatch,
    ChecksumMismatch,
    ReadError
}
