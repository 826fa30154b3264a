/*
 * Turns a list of out-of-date manifest entries into a DownloadPlan. CreatePlanAsync first rejects
 * any entry whose path would resolve outside the install or downloads directory. It then asks
 * ShouldUseSmartBundles whether bundle logic applies, and fills the plan either per bundle or file
 * by file. In the bundled path, each bundle with files to update is fetched whole or split into
 * single files according to its own ratio and count. The plan then builds its download tasks from
 * the manifest's compression format.
 */
using System.IO;
using GameLauncherCore.DownloadMonitor.Interfaces;
using GameLauncherCore.DownloadMonitor.Models;

namespace GameLauncherCore.DownloadMonitor.Services;

public class DownloadPlanner : IDownloadPlanner
{
    private Action<string>? _logger;

    public DownloadPlanner(Action<string>? logger = null)
    {
        _logger = logger;
    }

    public async Task<DownloadPlan> CreatePlanAsync(
        List<VersionItem> filesToUpdate,
        VersionInfo versionInfo,
        string installDirectory,
        string downloadsDirectory,
        CancellationToken cancellationToken = default)
    {
        Log($"[Stage 2] Creating download plan for {filesToUpdate.Count} files...");

        foreach (var file in filesToUpdate)
        {
            // This check runs before any plan is built, so one bad path fails the whole call with
            // InvalidDataException and no partial plan is returned. Both roots are tested because
            // each entry's path is passed on with both directories.
            if (!IsWithinDirectory(installDirectory, file.Path) ||
                !IsWithinDirectory(downloadsDirectory, file.Path))
            {
                throw new InvalidDataException($"Manifest path '{file.Path}' resolves outside the target directory.");
            }
        }

        var plan = new DownloadPlan
        {
            GameId = versionInfo.Name,
            GameName = versionInfo.AppName ?? versionInfo.Name,
            InstallDirectory = installDirectory,
            DownloadsDirectory = downloadsDirectory
        };

        // 确定是否使用 Smart Bundles
        var useSmartBundles = ShouldUseSmartBundles(filesToUpdate, versionInfo, installDirectory);
        // IsUpdate is true exactly when the plan is built file by file.
        plan.IsUpdate = !useSmartBundles;

        // ShouldUseSmartBundles already returns false for a null or empty bundle list. Repeating
        // the test here keeps the null-forgiving access inside CreateBundledPlanAsync from ever
        // seeing null.
        if (useSmartBundles && versionInfo.SmartBundles != null && versionInfo.SmartBundles.Count > 0)
        {
            await CreateBundledPlanAsync(plan, filesToUpdate, versionInfo, downloadsDirectory, cancellationToken);
        }
        else
        {
            await CreateDirectFilePlanAsync(plan, filesToUpdate, versionInfo, downloadsDirectory, cancellationToken);
        }

        // This is called only once the plan's direct-file and bundle lists are complete.
        plan.CreateTasks(versionInfo.CompressionFormat);

        Log(plan.GetSummary());

        return plan;
    }

    /// <summary>
    /// Returns true when bundles exist and any one of three tests holds. The first is a fresh
    /// install with no .bundle_installed marker, where fresh means the root is missing or holds ten
    /// or fewer files and folders counted recursively. The second is more than 80% of manifest
    /// files needing update. The third is any file to update lying in a bundle. Example: with 1000
    /// manifest files, 801 to update gives 801 &gt; 800, which is true, while 800 fails that test.
    /// </summary>
    public bool ShouldUseSmartBundles(List<VersionItem> filesToUpdate, VersionInfo versionInfo, string rootPath)
    {
        if (versionInfo.SmartBundles == null || versionInfo.SmartBundles.Count == 0)
        {
            Log("[Stage 2] No Smart Bundles available");
            return false;
        }

        // 全新安装（目录不存在或条目不超过 10 个）
        var isFreshInstall = !Directory.Exists(rootPath) ||
            Directory.GetFileSystemEntries(rootPath, "*", SearchOption.AllDirectories).Length <= 10;

        // 检查本地安装记录
        var hasLocalInstallation = File.Exists(Path.Combine(rootPath, ".bundle_installed"));

        // 如果是全新安装且没有安装记录，全量下载 Bundle
        var forceFullDownload = isFreshInstall && !hasLocalInstallation;

        // 检查是否需要大部分文件（超过80%）
        var needsMostFiles = filesToUpdate.Count > versionInfo.Files.Count * 0.8;

        // 检查是否有文件在 bundle 中
        var filesInBundles = filesToUpdate.Count(f => f.IsInBundle);
        // This test alone makes the result true whenever any bundled file needs updating, so the
        // other two tests only matter when none does.
        var hasFilesInBundles = filesInBundles > 0;

        // 决定是否使用 Bundle
        // 由 CreateBundledPlanAsync 内部决定单个 Bundle 是下载整包还是下载文件。
        // 只要有文件在 Bundle 中，就使用 Bundle 逻辑。
        var useBundles = forceFullDownload || needsMostFiles || hasFilesInBundles;

        Log($"[Stage 2] Smart Bundles decision: {useBundles}");
        Log($"[Stage 2]   - Fresh install: {forceFullDownload}");
        Log($"[Stage 2]   - Needs most files: {needsMostFiles} ({filesToUpdate.Count}/{versionInfo.Files.Count})");
        Log($"[Stage 2]   - Has files in bundles: {hasFilesInBundles} ({filesInBundles} files)");

        return useBundles;
    }

    /// <summary>
    /// Bundled files are grouped by BundleId, and a decision is made for each bundle listed in the
    /// manifest. A bundle is fetched whole when more than half of its manifest files, or more than
    /// 20 of them, need updating. Otherwise its files join the direct list. Example: 16 of 30
    /// missing gives 0.533, so BUNDLE. 10 of 30 gives 0.333 with 10 ≤ 20, so INDIVIDUAL. 25 of 100
    /// gives 0.25 but 25 &gt; 20, so BUNDLE.
    /// </summary>
    private Task CreateBundledPlanAsync(
        DownloadPlan plan,
        List<VersionItem> filesToUpdate,
        VersionInfo versionInfo,
        string downloadsDirectory,
        CancellationToken cancellationToken)
    {
        Log("[Stage 2] Creating bundled download plan with per-bundle optimization...");

        // 分离在 Bundle 中的文件和独立文件
        var filesInBundles = filesToUpdate.Where(f => f.IsInBundle).ToList();
        var independentFiles = filesToUpdate.Where(f => !f.IsInBundle).ToList();

        Log($"[Stage 2] Files in bundles: {filesInBundles.Count}");
        Log($"[Stage 2] Individual files: {independentFiles.Count}");

        // 按 Bundle 分组文件
        var bundleGroupedFiles = filesInBundles
            .Where(f => !string.IsNullOrEmpty(f.BundleId))
            .GroupBy(static f => f.BundleId)
            .ToDictionary(static g => g.Key, g => g.ToList());

        // 为每个 Bundle 做智能决策
        var smartFilesToDownload = new List<VersionItem>();

        foreach (var smartBundle in versionInfo.SmartBundles!)
        {
            // A bundle with no file to update is skipped, so it adds nothing to the plan.
            if (!bundleGroupedFiles.TryGetValue(smartBundle.BundleId, out var bundleFilesToUpdate))
                continue;

            // 计算这个 Bundle 中需要更新的文件数量和比例
            var totalFilesInBundle = versionInfo.Files.Count(f => f.BundleId == smartBundle.BundleId);
            var filesToUpdateCount = bundleFilesToUpdate.Count;
            // The ratio's denominator counts the bundle's files across the whole manifest, not
            // only those to update. The zero guard keeps the division defined.
            var updateRatio = totalFilesInBundle > 0 ? (double)filesToUpdateCount / totalFilesInBundle : 0;

            // 使用 Bundle 的情况：
            // 1. 需要更新的文件超过 50%
            // 2. 或者需要更新的文件超过 20 个
            if (updateRatio > 0.5 || filesToUpdateCount > 20)
            {
                // 值得使用 Bundle 下载
                var bundleInfo = BundleInfo.FromSmartBundleInfo(smartBundle, versionInfo.BaseDownloadURL, downloadsDirectory);
                // Only the files that need updating are listed, with xxHash64 as checksum when
                // present and MD5 otherwise.
                bundleInfo.FilesInBundle = bundleFilesToUpdate.Select(f => new BundleFileEntry
                {
                    RelativePath = f.Path,
                    FileSize = f.FileSize,
                    Checksum = !string.IsNullOrEmpty(f.XxHash64) ? f.XxHash64 : f.Md5Hash
                }).ToList();

                plan.SmartBundles.Add(bundleInfo);
                Log($"[Stage 2] Bundle: {smartBundle.BundleId} (missing {filesToUpdateCount}/{totalFilesInBundle} = {updateRatio:P1}) -> BUNDLE");
            }
            else
            {
                // 应该直接下载单个文件
                smartFilesToDownload.AddRange(bundleFilesToUpdate);
                Log($"[Stage 2] Bundle: {smartBundle.BundleId} (missing {filesToUpdateCount}/{totalFilesInBundle} = {updateRatio:P1}) -> INDIVIDUAL");
            }
        }

        // 添加所有独立文件到直接文件列表
        var allDirectFiles = independentFiles.Concat(smartFilesToDownload).ToList();
        // Independent files come first, then files from bundles not worth fetching whole; each
        // becomes one direct download.
        foreach (var file in allDirectFiles)
        {
            var directFileInfo = DirectFileInfo.FromVersionItem(file, versionInfo.BaseDownloadURL, downloadsDirectory, plan.InstallDirectory);
            plan.DirectFiles.Add(directFileInfo);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Used when bundles are off: every file to update becomes one DirectFileInfo, in input order.
    /// </summary>
    private Task CreateDirectFilePlanAsync(
        DownloadPlan plan,
        List<VersionItem> filesToUpdate,
        VersionInfo versionInfo,
        string downloadsDirectory,
        CancellationToken cancellationToken)
    {
        Log("[Stage 2] Creating direct file download plan...");

        foreach (var file in filesToUpdate)
        {
            var directFileInfo = DirectFileInfo.FromVersionItem(
                file,
                versionInfo.BaseDownloadURL,
                downloadsDirectory,
                plan.InstallDirectory);

            plan.DirectFiles.Add(directFileInfo);
        }

        return Task.CompletedTask;
    }

    private void Log(string message)
    {
        _logger?.Invoke(message);
    }

    /// <summary>
    /// Adds a trailing separator before the prefix check so that a sibling such as "game2" does not
    /// pass as being inside "game". An empty base means the current directory. The comparison
    /// keeps case, so a sibling "Game" is not inside "game" where the file system tells them apart.
    /// </summary>
    private static bool IsWithinDirectory(string baseDirectory, string relativePath)
    {
        // Both sides are made absolute, so ".." segments in the manifest path are resolved before
        // comparing. Example: base /games/game and path ../game2/a.pak give /games/game2/a.pak,
        // which does not start with /games/game/ and so fails.
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
        var rootWithSeparator = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // Path.Combine returns a rooted relativePath unchanged, so an absolute manifest path is
        // tested as it stands.
        var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
        return fullPath.StartsWith(rootWithSeparator, StringComparison.Ordinal);
    }

    private static string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len = len / 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }
}
