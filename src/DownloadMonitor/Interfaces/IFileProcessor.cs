/*
 * Turns downloaded files into installed ones: ProcessAllAsync runs a plan's processing tasks,
 * extracting bundles and decompressing or copying single files, up to MaxConcurrentProcessing at
 * once. The two single-file methods can also be called directly; the tests show a bundle may be a
 * zip or a compressed tar and is deleted once extracted.
 */
using GameLauncherCore.DownloadMonitor.Models;

namespace GameLauncherCore.DownloadMonitor.Interfaces;

public interface IFileProcessor
{
    event EventHandler<(string TaskId, long BytesProcessed, long TotalBytes, int FilesProcessed, int TotalFiles)>? ProcessingProgressChanged;
    event EventHandler<ProcessingTask>? ProcessingCompleted;
    event EventHandler<(ProcessingTask Task, Exception Exception)>? ProcessingFailed;

    int MaxConcurrentProcessing { get; set; }

    Task<bool> ProcessAsync(ProcessingTask task, CancellationToken cancellationToken = default);
    Task ProcessAllAsync(DownloadPlan plan, CancellationToken cancellationToken = default);
    Task<bool> ExtractBundleAsync(string bundlePath, string targetDirectory, CompressionFormat format, CancellationToken cancellationToken = default);
    Task<bool> DecompressFileAsync(string sourcePath, string targetPath, CompressionFormat format, CancellationToken cancellationToken = default);
}
