namespace GameLauncherCore.DownloadMonitor.Models;

/// <summary>
/// Represents the complete plan for downloading a version update
/// </summary>
public class DownloadPlan
{
    public Guid PlanId { get; set; } = Guid.NewGuid();
    public string GameId { get; set; } = string.Empty;
    public string GameName { get; set; } = string.Empty;
    public string InstallDirectory { get; set; } = string.Empty;
    public string DownloadsDirectory { get; set; } = string.Empty;
    public bool IsUpdate { get; set; }

    /// <summary>
    /// Bundles that will be downloaded and extracted
    /// </summary>
    public List<BundleInfo> SmartBundles { get; set; } = [];

    /// <summary>
    /// Individual files that will be downloaded directly
    /// </summary>
    public List<DirectFileInfo> DirectFiles { get; set; } = [];

    /// <summary>
    /// All download tasks in order of priority
    /// </summary>
    public List<DownloadTask> DownloadTasks { get; set; } = [];

    /// <summary>
    /// All processing tasks (decompression, copy, verification)
    /// </summary>
    public List<ProcessingTask> ProcessingTasks { get; set; } = [];

    /// <summary>
    /// Total bytes to download (compressed sizes)
    /// </summary>
    public long TotalDownloadBytes =>
        SmartBundles.Sum(b => b.BundleSize) +
        DirectFiles.Sum(f => f.IsCompressed ? f.CompressedSize : f.FileSize);

    /// <summary>
    /// Total bytes to process (uncompressed sizes)
    /// </summary>
    public long TotalProcessingBytes =>
        SmartBundles.Sum(b => b.TotalUncompressedSize) +
        DirectFiles.Sum(f => f.FileSize);

    /// <summary>
    /// Total number of files to download
    /// </summary>
    public int TotalFilesToDownload => SmartBundles.Count + DirectFiles.Count;

    /// <summary>
    /// Total number of files to process
    /// </summary>
    public int TotalFilesToProcess =>
        SmartBundles.Sum(b => b.FileCount) +
        DirectFiles.Count;

    /// <summary>
    /// Create download tasks from the plan
    /// </summary>
    public void CreateTasks(CompressionFormat compressionFormat)
    {
        // Both lists are rebuilt from scratch. Calling this again discards existing task ids and
        // statuses instead of adding duplicates.
        DownloadTasks.Clear();
        ProcessingTasks.Clear();

        // Create tasks for smart bundles (priority 0)
        var priority = 0;
        // Every bundle gets priority 0, so all bundles sort ahead of every direct file.
        foreach (var bundle in SmartBundles)
        {
            var downloadTask = DownloadTask.FromBundleInfo(bundle, priority);
            DownloadTasks.Add(downloadTask);

            // Create corresponding processing task for extraction
            var processingTask = ProcessingTask.ForBundleExtraction(downloadTask, InstallDirectory);
            ProcessingTasks.Add(processingTask);
        }

        // Create tasks for direct files (priority starting at 1)
        priority = 1;
        // Direct files are ordered largest first by download size and numbered 1, 2, 3 and so on.
        // Example: sizes 300, 900 and 500 get priorities 3, 1 and 2.
        foreach (var file in DirectFiles.OrderByDescending(f => f.CompressedSize > 0 ? f.CompressedSize : f.FileSize))
        {
            var downloadTask = DownloadTask.FromDirectFileInfo(file, priority);
            DownloadTasks.Add(downloadTask);

            // Create corresponding processing task
            ProcessingTask processingTask;
            // The compressionFormat argument applies to every compressed direct file. Bundles take
            // their format from their own BundleInfo.
            if (file.IsCompressed)
            {
                processingTask = ProcessingTask.ForFileDecompression(downloadTask, compressionFormat);
            }
            else
            {
                processingTask = ProcessingTask.ForFileCopy(downloadTask);
            }
            ProcessingTasks.Add(processingTask);

            priority++;
        }
    }

    /// <summary>
    /// Get tasks sorted by priority
    /// </summary>
    public IEnumerable<DownloadTask> GetSortedDownloadTasks()
    {
        // OrderBy is stable, so tasks with equal priority, such as all bundles at 0, keep their
        // list order.
        return DownloadTasks.OrderBy(t => t.Priority);
    }

    /// <summary>
    /// Get the processing task for a download task
    /// </summary>
    public ProcessingTask? GetProcessingTaskForDownload(string downloadTaskId)
    {
        // Download and processing tasks are linked only through DownloadTaskId. This returns null
        // when no processing task carries that id.
        return ProcessingTasks.FirstOrDefault(p => p.DownloadTaskId == downloadTaskId);
    }

    /// <summary>
    /// Get processing tasks that are ready (downloads complete)
    /// </summary>
    public IEnumerable<ProcessingTask> GetReadyProcessingTasks()
    {
        // The completed-id set is captured now. The Where below is deferred, so Pending status is
        // checked when the result is enumerated.
        var completedDownloadIds = DownloadTasks
            .Where(d => d.Status == DownloadTaskStatus.Completed)
            .Select(d => d.TaskId)
            .ToHashSet();

        return ProcessingTasks
            .Where(p => p.Status == ProcessingTaskStatus.Pending &&
                       completedDownloadIds.Contains(p.DownloadTaskId));
    }

    /// <summary>
    /// Get summary of the plan
    /// </summary>
    public string GetSummary()
    {
        // Each line is terminated with "\n" regardless of platform.
        return $"Download Plan for {GameName}:\n" +
               $"  - Smart Bundles: {SmartBundles.Count} ({FormatBytes(SmartBundles.Sum(b => b.BundleSize))})\n" +
               $"  - Direct Files: {DirectFiles.Count} ({FormatBytes(DirectFiles.Sum(f => f.IsCompressed ? f.CompressedSize : f.FileSize))})\n" +
               $"  - Total to Download: {FormatBytes(TotalDownloadBytes)}\n" +
               $"  - Total to Process: {FormatBytes(TotalProcessingBytes)}\n" +
               $"  - Total Files: {TotalFilesToProcess}";
    }

    private static string FormatBytes(long bytes)
    {
        string[] sizes = ["B", "KB", "MB", "GB", "TB"];
        double len = bytes;
        int order = 0;
        // The loop divides by 1024 until the value drops below 1024 or reaches TB. Larger values
        // stay in TB and negative values stay in B. Example: 1,572,864 gives "1.5 MB".
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }
}
