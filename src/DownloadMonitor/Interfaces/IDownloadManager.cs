/*
 * Two entry points start a session, one from an already parsed VersionInfo and one by fetching a
 * manifest from a URL, and both hand back the DownloadSession once the pipeline ends. While a run
 * is active, events report stage changes, per-stage file counts and byte progress. PauseAsync,
 * ResumeAsync and CancelAsync act on that run, and GetProgress reads a progress snapshot of the
 * current session or of the one with the given id.
 */
using GameLauncherCore.DownloadMonitor.Models;

namespace GameLauncherCore.DownloadMonitor.Interfaces;

/// <summary>
/// Runs the whole pipeline for one game: analysis, planning, download and processing,
/// finalization and verification.
/// </summary>
public interface IDownloadManager
{
    event EventHandler<DownloadMonitorProgress>? ProgressChanged;
    event EventHandler<DownloadStage>? StageChanged;
    event EventHandler<FileProgress>? CurrentDownloadFileChanged;
    event EventHandler<FileProgress>? CurrentProcessingFileChanged;
    event EventHandler<(int analyzed, int total)>? FilesAnalyzedCountChanged;
    event EventHandler<(int downloaded, int total)>? FilesDownloadedCountChanged;
    event EventHandler<(int processed, int total)>? FilesProcessedCountChanged;
    event EventHandler<DownloadSession>? DownloadCompleted;
    /// <summary>
    /// DownloadManager raises this with the same exception object that the start call throws.
    /// </summary>
    event EventHandler<Exception>? DownloadFailed;

    DownloadSession? CurrentSession { get; }
    bool IsDownloadActive { get; }
    bool IsPaused { get; }

    Task<DownloadSession> StartDownloadFromVersionInfoAsync(
        string gameId,
        string gameName,
        string installDirectory,
        VersionInfo versionInfo,
        CancellationToken cancellationToken = default);

    Task<DownloadSession> StartDownloadAsync(
        string gameId,
        string gameName,
        string localManifestPath,
        string remoteManifestUrl,
        CancellationToken cancellationToken = default);

    Task PauseAsync();
    Task ResumeAsync();
    Task CancelAsync();
    DownloadMonitorProgress? GetProgress();
    DownloadMonitorProgress? GetProgress(Guid sessionId);
}
