/*
 * Downloads a plan's tasks, either one by one or all together up to MaxConcurrentDownloads at
 * once. It raises per-task byte progress, completion, failure and speed events, and Pause, Resume
 * and Cancel act on the running transfers.
 */
using GameLauncherCore.DownloadMonitor.Models;

namespace GameLauncherCore.DownloadMonitor.Interfaces;

public interface IFileDownloader
{
    event EventHandler<(string taskId, long bytesDownloaded, long totalBytes)>? DownloadProgressChanged;
    event EventHandler<DownloadTask>? DownloadCompleted;
    event EventHandler<(DownloadTask task, Exception ex)>? DownloadFailed;
    event EventHandler<double>? SpeedChanged;

    int MaxConcurrentDownloads { get; set; }
    bool IsPaused { get; }

    Task<bool> DownloadAsync(DownloadTask task, CancellationToken cancellationToken = default);
    Task DownloadAllAsync(DownloadPlan plan, CancellationToken cancellationToken = default);
    void Pause();
    void Resume();
    void Cancel();
}
