/*
 * Runs a game install or update as one async pipeline: analysis finds the files that differ, the
 * planner turns them into download and processing tasks, downloads and processing run at the same
 * time, then the downloads folder is removed, the version file is written and the installed files
 * are verified. Each start builds a DownloadSession held in _currentSession. The worker events,
 * wired once in the constructor, write into that session's Progress and are raised again as this
 * class's events, with progress snapshots throttled to one per 50 ms. Starting a run first calls
 * CancelAsync, so a new start cancels the previous run. Success, cancellation and failure each
 * update the session and raise StageChanged before the session is returned or the exception is
 * rethrown.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using GameLauncherCore.DownloadMonitor.Interfaces;
using GameLauncherCore.DownloadMonitor.Models;

namespace GameLauncherCore.DownloadMonitor.Services;

/// <summary>
/// Central orchestration layer for DownloadMonitor.
/// 
/// Pipeline Stages:
/// 1. ANALYSIS - Analyze files and detect changes
/// 2. PLANNING - Create download/processing tasks
/// 3. DOWNLOAD & PROCESSING - Simultaneously download and process
/// 4. FINALIZATION - Cleanup temp files
/// 5. VERIFICATION - Verify installed files
/// </summary>
public class DownloadManager : IDownloadManager
{
    /// <summary>
    /// The stage workers are built once in the constructor with the same logger and reused for
    /// every session this instance runs.
    /// </summary>
    private readonly FileAnalyzer _fileAnalyzer;
    private readonly DownloadPlanner _downloadPlanner;
    private readonly FileDownloader _fileDownloader;
    private readonly FileProcessor _fileProcessor;
    private readonly FileVerifier _fileVerifier;

    /// <summary>
    /// Replaced on each start; the handlers in WireUpEvents dereference it with the null-forgiving
    /// operator, so they assume a start has already happened.
    /// </summary>
    private DownloadSession? _currentSession;
    /// <summary>
    /// Owned by this class: each start creates a new source, and CancelAsync cancels it, disposes
    /// it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;

    // Events
    public event EventHandler<DownloadMonitorProgress>? ProgressChanged;
    /// <summary>
    /// Raised by SetStage, and also directly for Completed, Cancelled, Failed, Paused, and for
    /// Downloading on resume.
    /// </summary>
    public event EventHandler<DownloadStage>? StageChanged;
    public event EventHandler<FileProgress>? CurrentDownloadFileChanged;
    public event EventHandler<FileProgress>? CurrentProcessingFileChanged;
    /// <summary>
    /// Each tuple carries the running count first and the total second.
    /// </summary>
    public event EventHandler<(int analyzed, int total)>? FilesAnalyzedCountChanged;
    public event EventHandler<(int downloaded, int total)>? FilesDownloadedCountChanged;
    public event EventHandler<(int processed, int total)>? FilesProcessedCountChanged;
    /// <summary>
    /// Raised for the already-up-to-date path as well as for a full run; DownloadFailed is raised
    /// only for exceptions other than OperationCanceledException, just before the exception is
    /// rethrown.
    /// </summary>
    public event EventHandler<DownloadSession>? DownloadCompleted;
    public event EventHandler<Exception>? DownloadFailed;

    /// <summary>
    /// Gets the current download session.
    /// </summary>
    public DownloadSession? CurrentSession => _currentSession;

    /// <summary>
    /// Gets whether a download is in progress.
    /// </summary>
    public bool IsDownloadActive => _currentSession != null && 
        _currentSession.CurrentStage != DownloadStage.Completed &&
        _currentSession.CurrentStage != DownloadStage.Failed &&
        _currentSession.CurrentStage != DownloadStage.Cancelled;

    /// <summary>
    /// Gets whether the download is paused.
    /// </summary>
    public bool IsPaused => _currentSession?.IsPaused ?? false;

    private readonly Action<string>? _logger;
    /// <summary>
    /// Serializes the counter and list updates made by the downloader and processor handlers, whose
    /// events can come from tasks running in parallel.
    /// </summary>
    private readonly object _progressLock = new();
    /// <summary>
    /// Starts at MinValue so the first ReportProgress call always passes the 50 ms throttle.
    /// </summary>
    private DateTime _lastProgressReport = DateTime.MinValue;

    /// <summary>
    /// maxConcurrentDownloads only affects the downloader; the processor always gets a parallelism
    /// of 20. Events are wired after all five workers exist, because WireUpEvents subscribes to
    /// each of them.
    /// </summary>
    public DownloadManager(Action<string>? logger = null, int maxConcurrentDownloads = 20)
    {
        _logger = logger;
        _fileAnalyzer = new FileAnalyzer(logger);
        _downloadPlanner = new DownloadPlanner(logger);
        _fileDownloader = new FileDownloader(logger, maxConcurrentDownloads);
        _fileProcessor = new FileProcessor(logger, 20); // More parallel processing
        _fileVerifier = new FileVerifier(logger);

        // Wire up events
        WireUpEvents();
    }

    /// <summary>
    /// Starts the download/verify pipeline from VersionInfo directly.
    /// </summary>
    public async Task<DownloadSession> StartDownloadFromVersionInfoAsync(
        string gameId,
        string gameName,
        string installDirectory,
        VersionInfo versionInfo,
        CancellationToken cancellationToken = default)
    {
        Log($"[DownloadManager] Starting download for {gameName}");

        // Cancel any existing session
        await CancelAsync();

        // Create new cancellation token
        _cancellationTokenSource = new CancellationTokenSource();
        // Cancelling either the caller's token or the source that CancelAsync owns stops every
        // stage. The linked source is disposed when this run ends.
        using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _cancellationTokenSource.Token);
        var linkedToken = linkedTokenSource.Token;

        // Create session. This run and its stages act on this local, so a later start that
        // replaces _currentSession is not touched by this run's stages or its cancel handler.
        var session = _currentSession = new DownloadSession
        {
            GameId = gameId,
            GameName = gameName,
            InstallDirectory = installDirectory,
            VersionInfo = versionInfo,
            DownloadsDirectory = GetDownloadsDirectory(installDirectory, versionInfo.Name),
            TempDirectory = GetTempDirectory(installDirectory, versionInfo.Name)
        };
        session.Start();

        // Every stage runs inside this try. A cancellation through the linked token becomes
        // Cancelled and any other exception becomes Failed, and both are rethrown so the caller
        // sees the same outcome as the events.
        try
        {
            // ===== STAGE 1: ANALYSIS =====
            await ExecuteStage1AnalysisAsync(session, linkedToken);

            // Check if already up to date
            if (session.Plan?.TotalFilesToDownload == 0)
            {
                // Only the download count is checked, so a plan with nothing to download finishes
                // here and skips stages 3 to 5. The version file is still written, and a failure
                // to write it is only logged.
                Log("[DownloadManager] Already up to date!");
                
                // Update version file to ensure it's correct
                try
                {
                    PatchUtils.SetVersion(session.InstallDirectory, "App", session.VersionInfo.Version);
                    Log($"[DownloadManager] Version file created/updated: {session.VersionInfo.Version}");
                }
                catch (Exception ex)
                {
                    Log($"[DownloadManager] Warning: Could not create version file: {ex.Message}");
                }
                
                // Completion follows the same order as the full path below: mark the session,
                // raise StageChanged, then DownloadCompleted with the session.
                session.Complete();
                StageChanged?.Invoke(this, DownloadStage.Completed);
                DownloadCompleted?.Invoke(this, session);
                return session;
            }

            // ===== STAGE 3: DOWNLOAD & PROCESSING =====
            await ExecuteStage3DownloadAndProcessAsync(session, linkedToken);

            // ===== STAGE 4: FINALIZATION =====
            await ExecuteStage4FinalizationAsync(session, linkedToken);

            // ===== STAGE 5: VERIFICATION =====
            await ExecuteStage5VerificationAsync(session, linkedToken);

            // Mark complete
            session.Complete();
            StageChanged?.Invoke(this, DownloadStage.Completed);
            DownloadCompleted?.Invoke(this, session);

            Log($"[DownloadManager] Download completed successfully in {session.Progress.ElapsedTime}");
            return session;
        }
        catch (OperationCanceledException)
        {
            // CancelAsync may already have called Cancel on this session; the run marks it again
            // here because cancellation can also come from the caller's token alone.
            session.Cancel();
            StageChanged?.Invoke(this, DownloadStage.Cancelled);
            Log("[DownloadManager] Download cancelled");
            throw;
        }
        catch (Exception ex)
        {
            // The session keeps only the message, while DownloadFailed receives the whole
            // exception.
            session.Fail(ex.Message);
            StageChanged?.Invoke(this, DownloadStage.Failed);
            DownloadFailed?.Invoke(this, ex);
            Log($"[DownloadManager] Download failed: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Starts the download/verify pipeline from a manifest URL.
    /// Downloads the manifest from the web first, then processes it.
    /// </summary>
    public async Task<DownloadSession> StartDownloadAsync(
        string gameId,
        string gameName,
        string localManifestPath,
        string remoteManifestUrl,
        CancellationToken cancellationToken = default)
    {
        // The local manifest path is neither read nor written here; only its folder is used, as
        // the install directory. For example, "games/x/manifest.xml" gives "games/x", and "." is
        // used only when GetDirectoryName returns null.
        Log($"[DownloadManager] Downloading manifest from {remoteManifestUrl}");

        // Download the manifest as string first
        using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // A network error or the 30 second timeout throws before any session exists, so neither
        // StageChanged nor DownloadFailed is raised for it.
        var manifestContent = await httpClient.GetStringAsync(remoteManifestUrl, cancellationToken);
        
        // Parse directly to VersionInfo using PatchUtils (no file save needed)
        VersionInfo? versionInfo = PatchUtils.DeserializeXMLToVersionInfo(manifestContent);
        
        if (versionInfo == null)
        {
            // A manifest that cannot be parsed also fails before a session is created.
            throw new Exception($"Failed to parse VersionInfo from {remoteManifestUrl}");
        }

        // Use directory from local manifest path as install directory
        var installDirectory = Path.GetDirectoryName(localManifestPath) ?? ".";

        return await StartDownloadFromVersionInfoAsync(
            gameId, gameName, installDirectory, versionInfo, cancellationToken);
    }

    /// <summary>
    /// Pauses the current download.
    /// </summary>
    public async Task PauseAsync()
    {
        Log($"[DownloadManager] ===== PauseAsync() called =====");
        Log($"[DownloadManager] _currentSession is null: {_currentSession == null}");
        Log($"[DownloadManager] IsDownloadActive: {IsDownloadActive}");
        
        // Only a session whose stage is not Completed, Failed or Cancelled can be paused;
        // otherwise the call just logs and returns.
        if (_currentSession == null || !IsDownloadActive)
        {
            Log($"[DownloadManager] Cannot pause: _currentSession is null or download not active");
            return;
        }

        Log($"[DownloadManager] Pausing download...");
        // The session and the downloader are paused, but the processor is not told to pause, so
        // the stage 3 loop keeps starting processing for files that are already downloaded.
        _currentSession.Pause();
        _fileDownloader.Pause();
        // Raised directly rather than through SetStage, so this method does not itself change the
        // stage stored on the session or its progress.
        StageChanged?.Invoke(this, DownloadStage.Paused);
        Log($"[DownloadManager] Pause completed, stage changed to Paused");

        // The work is synchronous; awaiting a completed task only satisfies the async signature.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Resumes a paused download.
    /// </summary>
    public async Task ResumeAsync()
    {
        Log($"[DownloadManager] ===== ResumeAsync() called =====");
        Log($"[DownloadManager] _currentSession is null: {_currentSession == null}");
        if (_currentSession != null)
        {
            Log($"[DownloadManager] _currentSession.IsPaused: {_currentSession.IsPaused}");
            Log($"[DownloadManager] IsDownloadActive: {IsDownloadActive}");
        }
        
        // Resume is gated on IsPaused alone, unlike pause, which checks IsDownloadActive.
        if (_currentSession == null || !_currentSession.IsPaused)
        {
            Log($"[DownloadManager] Cannot resume: _currentSession is null or not paused");
            return;
        }

        Log($"[DownloadManager] Resuming download...");
        _currentSession.Resume();
        _fileDownloader.Resume();
        // Always reports Downloading, even if the stage before the pause was Processing.
        StageChanged?.Invoke(this, DownloadStage.Downloading);
        Log($"[DownloadManager] Resume completed, stage changed to Downloading");

        await Task.CompletedTask;
    }

    /// <summary>
    /// Cancels the current download.
    /// </summary>
    public async Task CancelAsync()
    {
        // With no source, as before any start or after an earlier cancel, the call does nothing,
        // so calling it twice is harmless.
        if (_cancellationTokenSource != null)
        {
            Log("[DownloadManager] Cancelling download...");
            // The token is cancelled first so the stages watching the linked token stop, then the
            // downloader and the session are told. The source is disposed and cleared so the next
            // start builds a fresh one.
            _cancellationTokenSource.Cancel();
            _fileDownloader.Cancel();
            if (_currentSession != null)
            {
                _currentSession.Cancel();
            }
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = null;
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Gets the current download progress.
    /// </summary>
    public DownloadMonitorProgress? GetProgress()
    {
        // Returns null when no session has been started.
        return _currentSession?.GetProgressSnapshot();
    }

    /// <summary>
    /// Gets progress for a specific session.
    /// </summary>
    public DownloadMonitorProgress? GetProgress(Guid sessionId)
    {
        // Only the current session can be queried; any other id, including one from an earlier
        // run, gives null.
        if (_currentSession?.SessionId == sessionId)
        {
            return _currentSession.GetProgressSnapshot();
        }
        return null;
    }

    #region Pipeline Stages

    /// <summary>
    /// Runs both analysis and planning: the analyzer's changed items feed the planner, and the
    /// resulting plan's totals seed the session progress that later handlers count against.
    /// </summary>
    private async Task ExecuteStage1AnalysisAsync(DownloadSession session, CancellationToken cancellationToken)
    {
        Log("[DownloadManager] ===== STAGE 1: ANALYSIS =====");
        SetStage(session, DownloadStage.Analyzing);

        // Analyze files
        var changedItems = await _fileAnalyzer.AnalyzeFilesAsync(
            session.VersionInfo,
            session.InstallDirectory,
            cancellationToken);

        Log($"[DownloadManager] Files needing update: {changedItems.Count}");

        // ===== STAGE 2: PLANNING =====
        Log("[DownloadManager] ===== STAGE 2: PLANNING =====");
        SetStage(session, DownloadStage.Planning);

        // Create download/processing plan
        var plan = await _downloadPlanner.CreatePlanAsync(
            changedItems,
            session.VersionInfo,
            session.InstallDirectory,
            session.DownloadsDirectory,
            cancellationToken);

        // Stored before the totals are copied, because stage 3 and the progress handlers read the
        // plan from the session.
        session.Plan = plan;

        // Update progress totals
        session.Progress.TotalBytesToDownload = plan.TotalDownloadBytes;
        session.Progress.TotalBytesToProcess = plan.TotalProcessingBytes;
        session.Progress.TotalFilesToDownload = plan.TotalFilesToDownload;
        session.Progress.TotalFilesToProcess = plan.TotalFilesToProcess;

        // ALWAYS fire Downloaded(0, total) event so UI header updates
        FilesDownloadedCountChanged?.Invoke(this, (0, plan.TotalFilesToDownload));
        FilesProcessedCountChanged?.Invoke(this, (0, plan.TotalFilesToProcess));

        // May be dropped by the 50 ms throttle if another report was sent just before.
        ReportProgress();
    }

    /// <summary>
    /// Runs two tasks side by side: one downloads the whole plan, the other polls every 50 ms for
    /// processing tasks the plan reports as ready and starts each on its own task. Failures are
    /// found afterwards from the task statuses rather than from exceptions, and any failure turns
    /// into one exception for the whole stage.
    /// </summary>
    private async Task ExecuteStage3DownloadAndProcessAsync(DownloadSession session, CancellationToken cancellationToken)
    {
        Log("[DownloadManager] ===== STAGE 3: DOWNLOAD & PROCESSING =====");
        SetStage(session, DownloadStage.Downloading);

        var plan = session.Plan!;
        // The ready list is read again on every pass, so these ids record which tasks have already
        // been started and keep each one from being started twice.
        var processedTaskIds = new System.Collections.Concurrent.ConcurrentBag<string>();
        var processingTasks = new System.Collections.Concurrent.ConcurrentBag<Task>();

        // Start downloads
        var downloadTask = Task.Run(async () =>
        {
            await _fileDownloader.DownloadAllAsync(plan, cancellationToken);
        }, cancellationToken);

        // Start processing as downloads complete
        var processingTask = Task.Run(async () =>
        {
            // Loop while downloads are running or there are pending processing tasks
            while (!cancellationToken.IsCancellationRequested)
            {
                // Exit if download is complete and no pending tasks
                if (downloadTask.IsCompleted && !plan.GetReadyProcessingTasks().Any())
                {
                    // The loop ends once the downloader has finished and the plan reports no ready
                    // tasks; on cancellation the delay below throws instead.
                    break;
                }

                var readyTasks = plan.GetReadyProcessingTasks()
                    .Where(t => !processedTaskIds.Contains(t.TaskId))
                    .ToList();

                if (readyTasks.Count > 0)
                {
                    // Files already downloaded are processed during a pause, which keeps its stage.
                    if (!session.IsPaused)
                        SetStage(session, DownloadStage.Processing);

                    foreach (var task in readyTasks)
                    {
                        // The status is reset to Pending before the task is handed to the
                        // processor.
                        task.Status = ProcessingTaskStatus.Pending;
                        processedTaskIds.Add(task.TaskId);

                        // Fire-and-forget tracking for proper await
                        var processingTask = Task.Run(async () =>
                        {
                            await _fileProcessor.ProcessAsync(task, cancellationToken);
                        }, cancellationToken);
                        processingTasks.Add(processingTask);
                    }
                }

                // Small delay before checking again
                await Task.Delay(50, cancellationToken);
            }

            // Wait for all tracked processing tasks to complete
            if (processingTasks.Any())
            {
                // If a processing task faulted, WhenAll rethrows its exception, which ends the
                // stage and the run as Failed.
                await Task.WhenAll(processingTasks);
            }

            // Process any remaining tasks that became ready after download completed
            var remainingTasks = plan.GetReadyProcessingTasks()
                .Where(t => !processedTaskIds.Contains(t.TaskId))
                .ToList();
            
            // Picks up tasks that became ready after the last poll; these run concurrently and are
            // awaited here directly instead of being tracked in the bag.
            if (remainingTasks.Any())
            {
                await Task.WhenAll(remainingTasks.Select(async task =>
                {
                    task.Status = ProcessingTaskStatus.Pending;
                    processedTaskIds.Add(task.TaskId);
                    await _fileProcessor.ProcessAsync(task, cancellationToken);
                }));
            }
        }, cancellationToken);

        // Wait for both to complete
        await Task.WhenAll(downloadTask, processingTask);

        // Check if any tasks failed
        var failedDownloads = plan.DownloadTasks.Where(t => t.Status == DownloadTaskStatus.Failed).ToList();
        var failedProcessing = plan.ProcessingTasks.Where(t => t.Status == ProcessingTaskStatus.Failed).ToList();

        // For example, 2 failed downloads and 0 failed processing tasks give "2 download failures,
        // 0 processing failures", which the start method turns into a Failed session.
        if (failedDownloads.Count > 0 || failedProcessing.Count > 0)
        {
            throw new Exception($"Download/processing failed: {failedDownloads.Count} download failures, {failedProcessing.Count} processing failures");
        }
    }

    /// <summary>
    /// Deletes the downloads folder, writes a bundle marker when the plan has smart bundles and
    /// writes the version file. Cleanup and version errors are only logged, but an error writing
    /// the marker is not caught and fails the run.
    /// </summary>
    private async Task ExecuteStage4FinalizationAsync(DownloadSession session, CancellationToken cancellationToken)
    {
        Log("[DownloadManager] ===== STAGE 4: FINALIZATION =====");
        SetStage(session, DownloadStage.Finalizing);

        // Cleanup temp files
        try
        {
            if (Directory.Exists(session.DownloadsDirectory))
            {
                Directory.Delete(session.DownloadsDirectory, true);
                Log("[DownloadManager] Cleaned up downloads directory");
            }
        }
        catch (Exception ex)
        {
            Log($"[DownloadManager] Warning: Could not clean up downloads: {ex.Message}");
        }

        // Create bundle marker
        if (session.Plan?.SmartBundles.Count > 0)
        {
            // The marker holds a UTC timestamp in year-month-day hour:minute:second form.
            await File.WriteAllTextAsync(
                Path.Combine(session.InstallDirectory, ".bundle_installed"),
                $"Installed from Smart Bundles on {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}",
                cancellationToken);
        }

        // Update version
        try
        {
            PatchUtils.SetVersion(session.InstallDirectory, "App", session.VersionInfo.Version);
            Log($"[DownloadManager] Version file created: {session.VersionInfo.Version}");
        }
        catch (Exception ex)
        {
            Log($"[DownloadManager] Warning: Could not create version file: {ex.Message}");
        }

        // Nothing remains to await; this only keeps the async signature.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Each file that fails verification is added to session.FailedFiles with its reason and
    /// expected and actual checksums, and the stage then throws so the run ends as Failed.
    /// </summary>
    private async Task ExecuteStage5VerificationAsync(DownloadSession session, CancellationToken cancellationToken)
    {
        Log("[DownloadManager] ===== STAGE 5: VERIFICATION =====");
        SetStage(session, DownloadStage.Verifying);

        var result = await _fileVerifier.VerifySessionAsync(session, cancellationToken);

        if (!result.IsSuccess)
        {
            Log($"[DownloadManager] Verification failed for {result.FilesFailedCount} files");
            foreach (var failure in result.FailedFiles)
            {
                session.FailedFiles.Add(new FailedFileInfo
                {
                    FilePath = failure.FilePath,
                    ErrorMessage = $"{failure.Reason}: expected {failure.ExpectedChecksum}, got {failure.ActualChecksum}",
                    FailureType = FailureType.VerificationFailed
                });
            }
            throw new Exception($"Verification failed for {result.FilesFailedCount} files");
        }

        Log($"[DownloadManager] Verification passed for {result.FilesPassedCount} files");
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Both the session and its progress are set so that snapshots report the same stage as
    /// StageChanged.
    /// </summary>
    private void SetStage(DownloadSession session, DownloadStage stage)
    {
        session.CurrentStage = stage;
        session.Progress.CurrentStage = stage;
        StageChanged?.Invoke(this, stage);
    }

    /// <summary>
    /// Subscribed once for the life of this instance. Each handler reads _currentSession at the
    /// moment the event fires, not the local session of the run that started the work.
    /// </summary>
    private void WireUpEvents()
    {
        // Analyzer events
        _fileAnalyzer.ProgressChanged += (s, e) =>
        {
            // The analyzer handler updates progress without taking _progressLock.
            _currentSession!.Progress.FilesAnalyzed = e.current;
            _currentSession.Progress.TotalFilesToAnalyze = e.total;
            _currentSession.Progress.StatusMessage = $"Analyzing files... ({e.current}/{e.total})";
            FilesAnalyzedCountChanged?.Invoke(this, (e.current, e.total));
            ReportProgress();
        };

        // Downloader events
        _fileDownloader.DownloadProgressChanged += OnDownloadProgressChanged;

        _fileDownloader.DownloadCompleted += (s, task) =>
        {
            // Completions can come from concurrent downloads; the increment, the list add and the
            // event all sit inside the lock, so the count each event reports is the one just made.
            // ReportProgress is called outside the lock.
            lock (_progressLock)
            {
                _currentSession!.Progress.FilesDownloaded++;
                _currentSession.DownloadedFiles.Add(task.TargetPath);
                FilesDownloadedCountChanged?.Invoke(this,
                    (_currentSession.Progress.FilesDownloaded, _currentSession.Progress.TotalFilesToDownload));
            }
            ReportProgress();
        };

        _fileDownloader.SpeedChanged += (s, speed) =>
        {
            if (_currentSession != null)
            {
                // A single assignment, done without the lock, and skipped when no session exists.
                _currentSession.Progress.DownloadSpeed = speed;
            }
        };

        // Processor events
        _fileProcessor.ProcessingProgressChanged += OnProcessingProgressChanged;

        _fileProcessor.ProcessingCompleted += (s, task) =>
        {
            lock (_progressLock)
            {
                // Adds the task's file count rather than one, because one processing task can
                // cover several files; tasks of 3 and 5 files bring the total to 8.
                _currentSession!.Progress.FilesProcessed += task.FilesProcessed;
                _currentSession.ProcessedFiles.Add(task.TargetPath);
                FilesProcessedCountChanged?.Invoke(this,
                    (_currentSession.Progress.FilesProcessed, _currentSession.Progress.TotalFilesToProcess));
            }
            ReportProgress();
        };

        // Verifier events
        _fileVerifier.ProgressChanged += (s, e) =>
        {
            // Only the status text is updated; verification counts are not stored in progress
            // here.
            _currentSession!.Progress.StatusMessage = $"Verifying files... ({e.current}/{e.total})";
            ReportProgress();
        };
    }

    /// <summary>
    /// Throttles ProgressChanged to one event per 50 ms: after a report at 0 ms, a call at 30 ms is
    /// dropped and one at 60 ms is sent. A dropped call is not retried later.
    /// </summary>
    private void ReportProgress()
    {
        // Throttle progress reporting
        var now = DateTime.UtcNow;
        if ((now - _lastProgressReport).TotalMilliseconds < 50)
            return;

        _lastProgressReport = now;

        var progress = _currentSession?.GetProgressSnapshot();
        if (progress != null)
        {
            ProgressChanged?.Invoke(this, progress);
        }
    }

    private void OnDownloadProgressChanged(object? sender, (string taskId, long bytesCompleted, long totalBytes) e)
    {
        lock (_progressLock)
        {
            // Update overall progress
            var plan = _currentSession?.Plan;
            if (plan != null)
            {
                // The total is summed again over every task instead of adding deltas, so events
                // from parallel tasks cannot be counted twice; tasks at 10 MB and 4 MB give 14 MB.
                // The running total also feeds the speed samples.
                _currentSession!.Progress.BytesDownloaded = plan.DownloadTasks.Sum(t => t.BytesDownloaded);
                _currentSession.RecordBytesForSpeed(_currentSession.Progress.BytesDownloaded);
            }

            // Find current download file
            var task = _currentSession?.Plan?.DownloadTasks.FirstOrDefault(t => t.TaskId == e.taskId);
            // Only an id found in the current plan raises CurrentDownloadFileChanged.
            if (task != null)
            {
                CurrentDownloadFileChanged?.Invoke(this, new FileProgress
                {
                    FileName = Path.GetFileName(task.TargetPath),
                    BytesCompleted = e.bytesCompleted,
                    TotalBytes = e.totalBytes,
                    IsActive = true,
                    OperationType = FileOperationType.Downloading
                });
            }
        }
        ReportProgress();
    }

    private void OnProcessingProgressChanged(object? sender, (string taskId, long bytesCompleted, long totalBytes, int currentFile, int totalFiles) e)
    {
        lock (_progressLock)
        {
            var plan = _currentSession?.Plan;
            if (plan != null)
            {
                // Summed over all processing tasks, the same way as the downloaded bytes.
                _currentSession!.Progress.BytesProcessed = plan.ProcessingTasks.Sum(t => t.BytesProcessed);
            }

            var task = _currentSession?.Plan?.ProcessingTasks.FirstOrDefault(t => t.TaskId == e.taskId);
            if (task != null)
            {
                // An Install task is reported as Installing and any other task type as Merging.
                CurrentProcessingFileChanged?.Invoke(this, new FileProgress
                {
                    FileName = Path.GetFileName(task.SourcePath),
                    BytesCompleted = e.bytesCompleted,
                    TotalBytes = e.totalBytes,
                    IsActive = true,
                    OperationType = task.TaskType == ProcessingTaskType.Install
                        ? FileOperationType.Installing
                        : FileOperationType.Merging
                });
            }
        }
        ReportProgress();
    }

    /// <summary>
    /// Both folders share one hidden parent inside the install directory; stage 4 deletes only the
    /// Downloads folder, not Temp.
    /// </summary>
    private string GetDownloadsDirectory(string installDirectory, string projectName)
    {
        return Path.Combine(installDirectory, ".temp_GameLauncherCoreDownloads", "Downloads");
    }

    private string GetTempDirectory(string installDirectory, string projectName)
    {
        return Path.Combine(installDirectory, ".temp_GameLauncherCoreDownloads", "Temp");
    }

    private void Log(string message)
    {
        // Does nothing when no logger was given.
        _logger?.Invoke(message);
    }

    #endregion
}
