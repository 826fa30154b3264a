/*
 * Downloads the tasks of a DownloadPlan over HTTP. DownloadAllAsync resets the shared pause,
 * cancel and speed state, then starts every task in the plan's priority order, with a semaphore
 * allowing at most MaxConcurrentDownloads at once. Each task runs DownloadAsync, which streams the
 * response to disk, honors Pause, Resume and Cancel between reads, and retries failures after a
 * growing delay. Per-task byte counts feed UpdateSpeed, which raises SpeedChanged at most once a
 * second.
 */
using System.Net.Http;
using System.IO;
using GameLauncherCore.DownloadMonitor.Interfaces;
using GameLauncherCore.DownloadMonitor.Models;
using System.Collections.Concurrent;

namespace GameLauncherCore.DownloadMonitor.Services;

public class FileDownloader : IFileDownloader
{
    private readonly HttpClient _httpClient;
    private readonly Action<string>? _logger;
    private CancellationTokenSource? _pauseCts;
    private bool _isPaused;
    private bool _isCancelled;
    private readonly ConcurrentDictionary<string, long> _taskBytesDownloaded = new();
    private long _lastTotalBytes;
    private DateTime _lastSpeedUpdate = DateTime.UtcNow;
    private readonly object _speedLock = new();

    public event EventHandler<(string taskId, long bytesDownloaded, long totalBytes)>? DownloadProgressChanged;
    public event EventHandler<DownloadTask>? DownloadCompleted;
    public event EventHandler<(DownloadTask task, Exception ex)>? DownloadFailed;
    public event EventHandler<double>? SpeedChanged;

    public int MaxConcurrentDownloads { get; set; } = 20;
    public bool IsPaused => _isPaused;

    public FileDownloader(Action<string>? logger = null, int maxConcurrentDownloads = 20)
    {
        _logger = logger;
        MaxConcurrentDownloads = maxConcurrentDownloads;
        // One HttpClient is created per downloader and shared by all its downloads.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(30)
        };
    }

    public async Task<bool> DownloadAsync(DownloadTask task, CancellationToken cancellationToken = default)
    {
        // After Cancel, new attempts and retries return false at once without touching the
        // network.
        if (_isCancelled) return false;

        try
        {
            task.Status = DownloadTaskStatus.Downloading;
            Log($"[Download] Starting: {Path.GetFileName(task.TargetPath)}");

            var directory = Path.GetDirectoryName(task.TargetPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var bytesReceived = 0L;
            var totalBytes = 0L;

            // ResponseHeadersRead returns once headers arrive, so the body is streamed in
            // 81920-byte chunks instead of being buffered in memory.
            using (var response = await _httpClient.GetAsync(
                task.DownloadUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken))
            {
                // A non-success status throws HttpRequestException, which the catch below treats
                // as a failed attempt.
                response.EnsureSuccessStatusCode();

                // 获取总大小
                totalBytes = response.Content.Headers.ContentLength ?? task.Size;

                // Progress totals fall back to task.Size when the server sends no Content-Length.
                using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken))
                using (var fileStream = new FileStream(
                    task.TargetPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 81920,
                    useAsync: true))
                {
                    var buffer = new byte[81920];

                    int bytesRead;
                    var lastProgressReport = DateTime.UtcNow;

                    // Pause is checked after each read, so a paused download holds one unwritten
                    // chunk until it resumes.
                    while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
                    {
                        // 检查是否需要暂停
                        while (_isPaused && !_isCancelled && !cancellationToken.IsCancellationRequested)
                        {
                            // Task.Delay with a cancelled token throws OperationCanceledException,
                            // which the catch filter lets through to the caller.
                            await Task.Delay(100, cancellationToken);
                        }

                        // Cancel leaves the partly written file on disk and marks the task
                        // Cancelled without raising any event.
                        if (_isCancelled || cancellationToken.IsCancellationRequested)
                        {
                            task.Status = DownloadTaskStatus.Cancelled;
                            return false;
                        }

                        await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                        bytesReceived += bytesRead;

                        // 更新任务进度
                        task.BytesDownloaded = bytesReceived;
                        // These per-task totals feed the speed figure. They count every byte
                        // received, so a retry adds to its task's total and never lowers it.
                        _taskBytesDownloaded.AddOrUpdate(task.TaskId, bytesRead, (_, total) => total + bytesRead);

                        // 每100ms报告一次进度
                        if ((DateTime.UtcNow - lastProgressReport).TotalMilliseconds >= 100)
                        {
                            // Progress is throttled to one event per 100 ms per task, and
                            // UpdateSpeed is attempted at those same moments.
                            DownloadProgressChanged?.Invoke(this, (task.TaskId, bytesReceived, totalBytes));
                            UpdateSpeed();
                            lastProgressReport = DateTime.UtcNow;
                        }
                    }

                    await fileStream.FlushAsync(cancellationToken);
                }
            }

            task.Status = DownloadTaskStatus.Completed;
            Log($"[Download] Completed: {Path.GetFileName(task.TargetPath)}");

            // A final progress event reports the last byte count, which the 100 ms throttle may
            // have skipped.
            DownloadProgressChanged?.Invoke(this, (task.TaskId, bytesReceived, totalBytes));
            DownloadCompleted?.Invoke(this, task);

            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every failure other than cancellation raises DownloadFailed on each attempt, then
            // retries while RetryCount is below MaxRetries. The wait is 1 s after the first
            // failure, 2 s after the second, and so on. Example, starting from RetryCount 0 with
            // MaxRetries 3: retries follow after 1 s and 2 s, and the third failure returns false.
            task.Status = DownloadTaskStatus.Failed;
            task.ErrorMessage = ex.Message;
            task.RetryCount++;

            Log($"[Download] Failed: {Path.GetFileName(task.TargetPath)} - {ex.Message}");
            DownloadFailed?.Invoke(this, (task, ex));

            if (task.RetryCount < task.MaxRetries)
            {
                Log($"[Download] Retrying ({task.RetryCount}/{task.MaxRetries})...");
                await Task.Delay(1000 * task.RetryCount, cancellationToken);
                // A retry repeats the request and rewrites the file from the start, since it is
                // opened with FileMode.Create.
                return await DownloadAsync(task, cancellationToken);
            }

            return false;
        }
    }

    public async Task DownloadAllAsync(DownloadPlan plan, CancellationToken cancellationToken = default)
    {
        Log($"[Download] Starting download of {plan.DownloadTasks.Count} items");

        _taskBytesDownloaded.Clear();
        // Flags and counters are reset at the start of each run, so a Cancel from a previous run
        // does not block this one and the first speed is measured from this run's start.
        _isCancelled = false;
        _isPaused = false;
        _lastTotalBytes = 0;
        _lastSpeedUpdate = DateTime.UtcNow;
        // Sized from MaxConcurrentDownloads at each run, so a change to the setting takes effect.
        using var downloadSemaphore = new SemaphoreSlim(MaxConcurrentDownloads, MaxConcurrentDownloads);

        // 按优先级排序任务
        var sortedTasks = plan.GetSortedDownloadTasks().ToList();

        // 并发下载（受信号量限制）
        var downloadTasks = sortedTasks.Select(async task =>
        {
            // A cancelled token makes WaitAsync throw, so queued tasks never start and
            // Task.WhenAll rethrows.
            await downloadSemaphore.WaitAsync(cancellationToken);
            try
            {
                // The bool result is dropped here; outcomes reach callers through task.Status and
                // the events.
                await DownloadAsync(task, cancellationToken);
            }
            finally
            {
                // Released in finally, so a download that throws still frees its slot.
                downloadSemaphore.Release();
            }
        });

        await Task.WhenAll(downloadTasks);

        Log($"[Download] All downloads completed");
    }

    /// <summary>
    /// Pause and Resume only set a flag that running downloads poll between reads.
    /// </summary>
    public void Pause()
    {
        Log("[Download] Pausing downloads...");
        _isPaused = true;
    }

    public void Resume()
    {
        Log("[Download] Resuming downloads...");
        _isPaused = false;
    }

    /// <summary>
    /// Cancel also clears the pause flag, so paused downloads leave their wait loop and stop at the
    /// next check.
    /// </summary>
    public void Cancel()
    {
        Log("[Download] Cancelling downloads...");
        _isCancelled = true;
        _isPaused = false;
    }

    /// <summary>
    /// Speed is the bytes added across all tasks since the last report, divided by the seconds
    /// elapsed. Example: 5,000,000 bytes now against 3,000,000 at the last report, over 2 s, gives
    /// 1,000,000 bytes per second. A call less than a second after the last report does nothing.
    /// </summary>
    private void UpdateSpeed()
    {
        // Parallel downloads call this together, so the baseline is read and moved under a lock.
        lock (_speedLock)
        {
            var now = DateTime.UtcNow;
            var elapsed = (now - _lastSpeedUpdate).TotalSeconds;

            if (elapsed >= 1.0)
            {
                var totalBytes = _taskBytesDownloaded.Values.Sum();

                var speed = (totalBytes - _lastTotalBytes) / elapsed;
                SpeedChanged?.Invoke(this, speed);

                _lastTotalBytes = totalBytes;
                _lastSpeedUpdate = now;
            }
        }
    }

    private void Log(string message)
    {
        _logger?.Invoke(message);
    }
}
