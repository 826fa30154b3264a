/*
 * Decides which manifest files must be downloaded or downloaded again. AnalyzeFilesAsync compares
 * each manifest entry with the install directory in parallel tasks, using
 * CheckFileNeedsUpdateAsync. AnalyzeDownloadedFilesAsync checks files already in the downloads
 * directory against their compressed size and hashes. Both methods collect results under a lock,
 * count finished items with Interlocked, raise ProgressChanged from worker threads, and log every
 * 100th item and the last.
 */
using System.IO;
using GameLauncherCore.DownloadMonitor.Interfaces;

namespace GameLauncherCore.DownloadMonitor.Services;

public class FileAnalyzer : IFileAnalyzer
{
    private Action<string>? _logger;

    public event EventHandler<(int current, int total)>? ProgressChanged;

    public FileAnalyzer(Action<string>? logger = null)
    {
        _logger = logger;
    }

    public async Task<List<VersionItem>> AnalyzeFilesAsync(
        VersionInfo versionInfo,
        string rootPath,
        CancellationToken cancellationToken = default)
    {
        Log($"[Stage 1] Analyzing {versionInfo.Files.Count} files...");

        var filesToUpdate = new List<VersionItem>();
        var totalFiles = versionInfo.Files.Count;

        // 如果目录不存在或为空，所有文件都需要下载
        if (!Directory.Exists(rootPath))
        {
            Log($"[Stage 1] Directory doesn't exist: {rootPath} - All {totalFiles} files need download");
            ProgressChanged?.Invoke(this, (totalFiles, totalFiles));
            // A copy is returned, so changing the result does not change versionInfo.Files. All
            // hashing is skipped and full progress is reported at once.
            return new List<VersionItem>(versionInfo.Files);
        }

        // Any() stops at the first file found, so a large tree is not listed in full. A tree
        // holding only empty folders still counts as empty.
        var existingFiles = Directory.EnumerateFiles(rootPath, "*", SearchOption.AllDirectories).Any();
        if (!existingFiles)
        {
            Log($"[Stage 1] Directory is empty: {rootPath} - All {totalFiles} files need download");
            ProgressChanged?.Invoke(this, (totalFiles, totalFiles));
            return new List<VersionItem>(versionInfo.Files);
        }

        var lockObject = new object();
        var processedFiles = 0;

        // 使用并行处理来加速文件分析
        var tasks = new List<Task>();
        foreach (var item in versionInfo.Files)
        {
            // Results are added in completion order, not manifest order. If the token is already
            // cancelled, Task.Run yields a cancelled task and Task.WhenAll throws
            // OperationCanceledException.
            tasks.Add(Task.Run(async () =>
            {
                if (cancellationToken.IsCancellationRequested) return;

                var needsUpdate = await CheckFileNeedsUpdateAsync(item, rootPath, versionInfo, cancellationToken);

                // List<T> is not thread-safe, so adds from parallel tasks are serialized here.
                lock (lockObject)
                {
                    if (needsUpdate)
                    {
                        filesToUpdate.Add(item);
                    }
                }

                // Interlocked gives each task a distinct count, so each multiple of 100 and the
                // final count are logged exactly once.
                var processed = Interlocked.Increment(ref processedFiles);
                ProgressChanged?.Invoke(this, (processed, totalFiles));

                if (processed % 100 == 0 || processed == totalFiles)
                {
                    Log($"[Stage 1] Analyzed {processed}/{totalFiles} files");
                }
            }, cancellationToken));
        }

        await Task.WhenAll(tasks);

        Log($"[Stage 1] Analysis complete: {filesToUpdate.Count} files need updating");

        return filesToUpdate;
    }

    /// <summary>
    /// 验证 downloads 目录中已下载的文件是否完整
    /// </summary>
    public async Task<List<VersionItem>> AnalyzeDownloadedFilesAsync(
        List<VersionItem> expectedFiles,
        string downloadsPath,
        CancellationToken cancellationToken = default)
    {
        Log($"[Stage 1] Verifying {expectedFiles.Count} downloaded files...");

        var filesToRedownload = new List<VersionItem>();
        var lockObject = new object();
        var processedFiles = 0;
        var totalFiles = expectedFiles.Count;

        var tasks = new List<Task>();
        foreach (var item in expectedFiles)
        {
            tasks.Add(Task.Run(async () =>
            {
                if (cancellationToken.IsCancellationRequested) return;

                var localFile = new FileInfo(Path.Combine(downloadsPath, item.Path));
                // The file is compared with the entry's compressed size and hashes, since this
                // directory holds the downloaded form. A missing file also means a re-download.
                if (!localFile.Exists || !PatchUtils.MatchesSignature(localFile, item.CompressedFileSize, item.CompressedMd5Hash, item.CompressedXxHash64))
                {
                    lock (lockObject)
                    {
                        filesToRedownload.Add(item);
                    }
                }

                var processed = Interlocked.Increment(ref processedFiles);
                ProgressChanged?.Invoke(this, (processed, totalFiles));

                if (processed % 100 == 0 || processed == totalFiles)
                {
                    Log($"[Stage 1] Verification {processed}/{totalFiles} files");
                }
            }, cancellationToken));
        }

        await Task.WhenAll(tasks);

        Log($"[Stage 1] Download verification complete: {filesToRedownload.Count} files need re-download");

        return filesToRedownload;
    }

    /// <summary>
    /// Checks run in order of cost. An ignored path only needs to exist. Otherwise a missing file
    /// or a length different from FileSize means an update is needed. Only then is the content
    /// hashed, with xxHash64 first and MD5 when it is absent, compared ignoring case. Matching size
    /// with neither hash counts as current.
    /// </summary>
    private async Task<bool> CheckFileNeedsUpdateAsync(
        VersionItem item,
        string rootPath,
        VersionInfo versionInfo,
        CancellationToken cancellationToken)
    {
        var localFilePath = Path.Combine(rootPath, item.Path);
        var localFile = new FileInfo(localFilePath);

        // 检查是否是忽略的路径
        if (versionInfo.IgnoredPathsRegex != null &&
            PatchUtils.PathMatchesPattern(versionInfo.IgnoredPathsRegex, item.Path))
        {
            // 忽略的文件只检查是否存在
            return !localFile.Exists;
        }

        // 文件不存在
        if (!localFile.Exists)
        {
            return true;
        }

        // 文件大小不同
        if (localFile.Length != item.FileSize)
        {
            return true;
        }

        // 优先使用 XxHash64 校验（更快）
        if (!string.IsNullOrEmpty(item.XxHash64))
        {
            // Hashing runs on the thread pool, so the calling task is not held while the whole
            // file is read.
            var localXxHash = await Task.Run(() => PatchUtils.XxHash64(localFile), cancellationToken);
            return !string.Equals(localXxHash, item.XxHash64, StringComparison.OrdinalIgnoreCase);
        }

        // 回退到 MD5
        if (!string.IsNullOrEmpty(item.Md5Hash))
        {
            var localMd5 = await Task.Run(() => PatchUtils.Md5Hash(localFile), cancellationToken);
            return !string.Equals(localMd5, item.Md5Hash, StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    private void Log(string message)
    {
        _logger?.Invoke(message);
    }
}
