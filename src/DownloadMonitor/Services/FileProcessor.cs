/*
 * Turns downloaded artifacts into installed files: each ProcessingTask is dispatched by type to
 * bundle extraction, single-file decompression, a streamed copy or a hash check, with status,
 * counters and events updated on the task. ProcessAllAsync runs a plan's pending tasks
 * concurrently under a semaphore sized by MaxConcurrentProcessing, each through ProcessAsync,
 * which retries thrown failures with a growing delay. Extraction, decompression and copy delete
 * their source once the target is written. ExtractBundleAsync and DecompressFileAsync wrap a
 * one-off task and call the handlers directly, bypassing status updates, retries and the completed
 * and failed events.
 */
using GameLauncherCore.DownloadMonitor.Interfaces;
using GameLauncherCore.DownloadMonitor.Models;
using ICSharpCode.SharpZipLib.Tar;
using System.IO.Compression;

namespace GameLauncherCore.DownloadMonitor.Services;

/// <summary>
/// Primary-constructor arguments seed the optional logger and the default limit of 20 concurrent
/// tasks.
/// </summary>
public class FileProcessor(Action<string>? logger = null, int maxConcurrentProcessing = 20) : IFileProcessor
{
    private readonly Action<string>? _logger = logger;
    /// <summary>
    /// When set, every ProcessAsync call returns false at once; ProcessAllAsync clears it at the
    /// start of each run.
    /// </summary>
    private bool _isCancelled = false;

    /// <summary>
    /// Read when ProcessAllAsync starts, so a change applies from the next run; it must be
    /// positive, since SemaphoreSlim rejects a count of zero or less.
    /// </summary>
    public int MaxConcurrentProcessing { get; set; } = maxConcurrentProcessing;

    /// <summary>
    /// Carries task id, bytes and file counts; decompression raises it once at the end, copying
    /// after every block.
    /// </summary>
    public event EventHandler<(string TaskId, long BytesProcessed, long TotalBytes, int FilesProcessed, int TotalFiles)>? ProcessingProgressChanged;
    public event EventHandler<ProcessingTask>? ProcessingCompleted;
    public event EventHandler<(ProcessingTask Task, Exception Exception)>? ProcessingFailed;

    /// <summary>
    /// Returns true only when the type handler reports success. A false result marks the task
    /// Failed and raises ProcessingFailed with a generic exception, with no retry; only thrown
    /// exceptions are retried.
    /// </summary>
    public async Task<bool> ProcessAsync(ProcessingTask task, CancellationToken cancellationToken = default)
    {
        if (_isCancelled)
        {
            return false;
        }

        try
        {
            // Set before dispatch so observers see the task as running while the handler works.
            task.Status = ProcessingTaskStatus.Processing;
            Log($"[Process] Starting: {task.TaskType} - {Path.GetFileName(task.SourcePath)}");

            // Handlers either return false for a handled failure or throw; an unknown type throws
            // NotSupportedException, which also goes through the retry path below.
            bool success = task.TaskType switch
            {
                ProcessingTaskType.ExtractBundle => await ExtractBundleInternalAsync(task, cancellationToken),
                ProcessingTaskType.DecompressFile => await DecompressFileInternalAsync(task, cancellationToken),
                ProcessingTaskType.CopyFile => await CopyFileInternalAsync(task, cancellationToken),
                ProcessingTaskType.VerifyFile => await VerifyFileInternalAsync(task, cancellationToken),
                _ => throw new NotSupportedException($"Processing type {task.TaskType} not supported")
            };

            if (success)
            {
                task.Status = ProcessingTaskStatus.Completed;
                Log($"[Process] Completed: {Path.GetFileName(task.SourcePath)}");
                ProcessingCompleted?.Invoke(this, task);
            }
            else
            {
                task.Status = ProcessingTaskStatus.Failed;
                ProcessingFailed?.Invoke(this, (task, new Exception("Processing failed")));
            }

            return success;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            task.Status = ProcessingTaskStatus.Failed;
            task.ErrorMessage = ex.Message;
            // RetryCount lives on the task and is never reset here, so MaxRetries caps total
            // attempts: with MaxRetries 3, the first two failures wait 1 s and 2 s, and the third
            // raises ProcessingFailed.
            task.RetryCount++;

            Log($"[Process] Failed: {Path.GetFileName(task.SourcePath)} - {ex.Message}");

            if (task.RetryCount < task.MaxRetries)
            {
                Log($"[Process] Retrying ({task.RetryCount}/{task.MaxRetries})...");
                // The wait honours the token, so cancelling during it throws
                // OperationCanceledException out of this catch block.
                await Task.Delay(1000 * task.RetryCount, cancellationToken);
                return await ProcessAsync(task, cancellationToken);
            }

            ProcessingFailed?.Invoke(this, (task, ex));
            return false;
        }
    }

    /// <summary>
    /// Failures of single tasks are reported through events and do not stop the others, but a
    /// cancellation exception from any task faults the whole WhenAll.
    /// </summary>
    public async Task ProcessAllAsync(DownloadPlan plan, CancellationToken cancellationToken = default)
    {
        Log($"[Process] Processing {plan.ProcessingTasks.Count} tasks");
        _isCancelled = false;

        // Reset task statuses that should be pending
        foreach (var task in plan.GetReadyProcessingTasks())
        {
            // Only Pending tasks are picked up below, so this reset decides which tasks take part
            // in this pass.
            task.Status = ProcessingTaskStatus.Pending;
        }

        // Process tasks in parallel with concurrency limit, sized from MaxConcurrentProcessing at
        // each run so that a change to the setting takes effect.
        using var processingSemaphore = new SemaphoreSlim(MaxConcurrentProcessing, MaxConcurrentProcessing);
        // The query is lazy: WhenAll enumerates it, starting every lambda at once, and each then
        // queues on the semaphore.
        var processingTasks = plan.ProcessingTasks
            .Where(t => t.Status == ProcessingTaskStatus.Pending)
            .Select(async task =>
            {
                // Waiting honours the token, so a cancelled run stops queued tasks before they
                // reach ProcessAsync.
                await processingSemaphore.WaitAsync(cancellationToken);
                try
                {
                    await ProcessAsync(task, cancellationToken);
                }
                finally
                {
                    // Released in finally so a throwing task still frees its slot for the tasks
                    // still waiting.
                    processingSemaphore.Release();
                }
            });

        await Task.WhenAll(processingTasks);

        Log("[Process] All processing completed");
    }

    /// <summary>
    /// Lets callers extract without a plan; exceptions from the handler reach the caller directly
    /// instead of being retried.
    /// </summary>
    public async Task<bool> ExtractBundleAsync(string bundlePath, string targetDirectory, CompressionFormat format, CancellationToken cancellationToken = default)
    {
        var task = new ProcessingTask
        {
            TaskType = ProcessingTaskType.ExtractBundle,
            SourcePath = bundlePath,
            TargetPath = targetDirectory,
            CompressionFormat = format
        };

        return await ExtractBundleInternalAsync(task, cancellationToken);
    }

    public async Task<bool> DecompressFileAsync(string sourcePath, string targetPath, CompressionFormat format, CancellationToken cancellationToken = default)
    {
        var task = new ProcessingTask
        {
            TaskType = ProcessingTaskType.DecompressFile,
            SourcePath = sourcePath,
            TargetPath = targetPath,
            CompressionFormat = format
        };

        return await DecompressFileInternalAsync(task, cancellationToken);
    }

    /// <summary>
    /// ZIP files are recognised by extension alone, ignoring case; anything else is unpacked by
    /// CompressionFormat. Success deletes the bundle and returns true, an unsupported format
    /// returns false, and other errors are logged and rethrown.
    /// </summary>
    private async Task<bool> ExtractBundleInternalAsync(ProcessingTask task, CancellationToken cancellationToken)
    {
        Log($"[Process] Extracting bundle: {Path.GetFileName(task.SourcePath)}");

        try
        {
            // Ensure target directory exists
            if (!Directory.Exists(task.TargetPath))
            {
                // Created up front so extraction into a fresh install directory does not fail on a
                // missing folder.
                Directory.CreateDirectory(task.TargetPath);
            }

            // Check if it's a ZIP file (common for patch bundles)
            if (Path.GetExtension(task.SourcePath).ToLowerInvariant() == ".zip")
            {
                // Retry with delays in case file is locked
                int maxRetries = 5;
                // The catch filter retries only sharing or lock violations and only before the
                // last attempt, so a fifth failure or any other IOException propagates.
                for (int attempt = 0; attempt < maxRetries; attempt++)
                {
                    try
                    {
                        await Task.Run(() =>
                        {
                            // Overwriting lets a retry or a later run extract over files written
                            // earlier.
                            ZipFile.ExtractToDirectory(task.SourcePath, task.TargetPath, overwriteFiles: true);
                        }, cancellationToken);
                        break; // Success, exit retry loop
                    }
                    catch (IOException ioEx) when (attempt < maxRetries - 1 && IsFileLocked(ioEx))
                    {
                        int delayMs = (int)Math.Pow(2, attempt) * 100; // 100ms, 200ms, 400ms, 800ms, 1600ms
                        Log($"[Process] File locked, retrying in {delayMs}ms (attempt {attempt + 1}/{maxRetries})");
                        await Task.Delay(delayMs, cancellationToken);
                    }
                }

                // The ZIP path reports the task's totals as done in one step, with no per-file
                // progress and no ProcessingProgressChanged event.
                task.BytesProcessed = task.TotalSize;
                task.FilesProcessed = task.TotalFiles;
            }
            else
            {
                // Legacy tar format handling
                switch (task.CompressionFormat)
                {
                    // GZIP and LZMA archives go to ZipUtils.DecompressFolder; NONE is read below
                    // as a plain tar through SharpZipLib.
                    case CompressionFormat.GZIP:
                    case CompressionFormat.LZMA:
                        await Task.Run(() =>
                        {
                            ZipUtils.DecompressFolder(task.SourcePath, task.TargetPath, task.CompressionFormat);
                        }, cancellationToken);
                        task.BytesProcessed = task.TotalSize;
                        task.FilesProcessed = task.TotalFiles;
                        break;

                    case CompressionFormat.NONE:
                        await Task.Run(() =>
                        {
                            using var inStream = File.OpenRead(task.SourcePath);
                            using var tarArchive = TarArchive.CreateInputTarArchive(inStream);
                            tarArchive.ExtractContents(task.TargetPath);
                        }, cancellationToken);
                        task.BytesProcessed = task.TotalSize;
                        task.FilesProcessed = task.TotalFiles;
                        break;

                    default:
                        Log($"[Process] Unsupported compression format for bundle: {task.CompressionFormat}");
                        // Returns before the cleanup step, so the bundle file stays on disk.
                        return false;
                }
            }

            // Clean up bundle file
            try
            {
                // A failed delete is only logged; the extraction still counts as a success.
                if (File.Exists(task.SourcePath))
                {
                    File.Delete(task.SourcePath);
                    Log($"[Process] Deleted bundle: {Path.GetFileName(task.SourcePath)}");
                }
            }
            catch (Exception cleanupEx)
            {
                Log($"[Process] Warning: Could not delete bundle: {cleanupEx.Message}");
            }

            return true;
        }
        catch (Exception ex)
        {
            Log($"[Process] Bundle extraction failed: {ex.Message}");
            // Rethrown so ProcessAsync records the message and decides on a retry; for the public
            // wrapper the exception reaches the caller.
            throw;
        }
    }

    /// <summary>
    /// LZMA goes through ZipUtils, GZIP through a stream copy, and any other format is copied
    /// unchanged; afterwards one progress event marks the single file done and the source is
    /// removed.
    /// </summary>
    private async Task<bool> DecompressFileInternalAsync(ProcessingTask task, CancellationToken cancellationToken)
    {
        Log($"[Process] Decompressing: {Path.GetFileName(task.SourcePath)}");

        try
        {
            // Ensure target directory exists
            var targetDir = Path.GetDirectoryName(task.TargetPath);
            // A bare file name has no directory part, so nothing is created and the path resolves
            // against the current directory.
            if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            // Perform decompression based on format
            switch (task.CompressionFormat)
            {
                case CompressionFormat.LZMA:
                    await Task.Run(() =>
                    {
                        ZipUtils.DecompressFile(task.SourcePath, task.TargetPath, CompressionFormat.LZMA);
                    }, cancellationToken);
                    break;

                case CompressionFormat.GZIP:
                    await DecompressGzipAsync(task.SourcePath, task.TargetPath, cancellationToken);
                    break;

                default:
                    // For uncompressed or unknown formats, just copy
                    File.Copy(task.SourcePath, task.TargetPath, true);
                    break;
            }

            // Counters jump straight to the totals, since no intermediate progress is reported for
            // decompression.
            task.BytesProcessed = task.TotalSize;
            task.FilesProcessed = 1;

            ProcessingProgressChanged?.Invoke(this, (task.TaskId, task.BytesProcessed, task.TotalSize, 1, 1));

            // Clean up source file after successful decompression
            try
            {
                if (File.Exists(task.SourcePath))
                {
                    File.Delete(task.SourcePath);
                }
            }
            catch
            {
                // Ignore cleanup errors
            }

            return true;
        }
        catch (Exception ex)
        {
            Log($"[Process] Decompression failed: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Copies in 80 KiB blocks and raises a progress event after each, carrying the running byte
    /// count against TotalSize; if every read fills the buffer, a 200 KiB file yields events at 80,
    /// 160 and 200 KiB.
    /// </summary>
    private async Task<bool> CopyFileInternalAsync(ProcessingTask task, CancellationToken cancellationToken)
    {
        Log($"[Process] Copying: {Path.GetFileName(task.SourcePath)} -> {Path.GetFileName(task.TargetPath)}");

        try
        {
            // Ensure target directory exists
            var targetDir = Path.GetDirectoryName(task.TargetPath);
            if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            // Copy with progress reporting
            using var sourceStream = new FileStream(task.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
            // FileMode.Create truncates an existing target, FileShare.None keeps other handles out
            // during the copy, and the final true requests asynchronous I/O.
            using var targetStream = new FileStream(task.TargetPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

            var buffer = new byte[81920];
            var bytesCopied = 0L;
            int bytesRead;

            while ((bytesRead = await sourceStream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await targetStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                bytesCopied += bytesRead;

                task.BytesProcessed = bytesCopied;
                ProcessingProgressChanged?.Invoke(this, (task.TaskId, bytesCopied, task.TotalSize, 1, 1));
            }

            // Set only after the loop, so while copying the file count stays at its earlier value.
            task.FilesProcessed = 1;

            // Both files are closed before the source is deleted: Windows refuses to delete an open
            // file.
            sourceStream.Dispose();
            // The using declarations dispose both streams again at scope exit, which does nothing
            // on a FileStream that is already closed.
            targetStream.Dispose();

            // Clean up source file after successful copy
            try
            {
                if (File.Exists(task.SourcePath))
                {
                    File.Delete(task.SourcePath);
                }
            }
            catch
            {
                // Ignore cleanup errors
            }

            return true;
        }
        catch (Exception ex)
        {
            Log($"[Process] Copy failed: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Only existence and xxHash64 are checked here, not the size. A missing file or mismatch sets
    /// ErrorMessage and returns false without throwing, so ProcessAsync fails the task without
    /// retry; an empty expected checksum passes without touching the counters.
    /// </summary>
    private async Task<bool> VerifyFileInternalAsync(ProcessingTask task, CancellationToken cancellationToken)
    {
        Log($"[Process] Verifying: {Path.GetFileName(task.TargetPath)}");

        try
        {
            // Verify file exists
            var fileInfo = new FileInfo(task.TargetPath);
            if (!fileInfo.Exists)
            {
                task.ErrorMessage = "File not found";
                return false;
            }

            if (string.IsNullOrEmpty(task.ExpectedChecksum))
            {
                return true;
            }

            // Verify file checksum
            var actualChecksum = await Task.Run(() => PatchUtils.XxHash64(fileInfo), cancellationToken);

            // Case is ignored so upper- and lower-case hex digests compare equal.
            if (!string.Equals(actualChecksum, task.ExpectedChecksum, StringComparison.OrdinalIgnoreCase))
            {
                task.ErrorMessage = $"Checksum mismatch: expected {task.ExpectedChecksum}, got {actualChecksum}";
                return false;
            }

            task.BytesProcessed = task.TotalSize;
            task.FilesProcessed = 1;

            return true;
        }
        catch (Exception ex)
        {
            Log($"[Process] Verification failed: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Streams decompressed bytes straight into the target in 80 KiB chunks; the target is created
    /// or truncated before any data is read, and all three streams close when the method returns.
    /// </summary>
    private async Task DecompressGzipAsync(string sourcePath, string targetPath, CancellationToken cancellationToken)
    {
        using var sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        using var gzipStream = new GZipStream(sourceStream, CompressionMode.Decompress);
        using var targetStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

        await gzipStream.CopyToAsync(targetStream, 81920, cancellationToken);
    }

    private void Log(string message)
    {
        _logger?.Invoke(message);
    }

    /// <summary>
    /// The low 16 bits of HResult hold the Win32 error code: an HResult of 0x80070020 gives 0x20,
    /// which is 32.
    /// </summary>
    private static bool IsFileLocked(IOException exception)
    {
        int errorCode = exception.HResult & 0xFFFF;
        return errorCode == 32 || errorCode == 33; // ERROR_SHARING_VIOLATION or ERROR_LOCK_VIOLATION
    }
}
