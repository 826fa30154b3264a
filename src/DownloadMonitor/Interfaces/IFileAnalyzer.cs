/*
 * Finds the manifest entries that must be fetched, either by checking installed files under
 * rootPath or by checking downloaded files against their compressed size and hash.
 */
namespace GameLauncherCore.DownloadMonitor.Interfaces;

public interface IFileAnalyzer
{
    event EventHandler<(int current, int total)>? ProgressChanged;

    Task<List<VersionItem>> AnalyzeFilesAsync(
        VersionInfo versionInfo,
        string rootPath,
        CancellationToken cancellationToken = default);

    Task<List<VersionItem>> AnalyzeDownloadedFilesAsync(
        List<VersionItem> expectedFiles,
        string downloadsPath,
        CancellationToken cancellationToken = default);
}
