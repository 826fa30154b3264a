/*
 * Turns the manifest entries that need updating into a DownloadPlan of smart bundles and direct
 * files, staged in downloadsDirectory before they reach installDirectory.
 */
using GameLauncherCore.DownloadMonitor.Models;

namespace GameLauncherCore.DownloadMonitor.Interfaces;

public interface IDownloadPlanner
{
    Task<DownloadPlan> CreatePlanAsync(
        List<VersionItem> filesToUpdate,
        VersionInfo versionInfo,
        string installDirectory,
        string downloadsDirectory,
        CancellationToken cancellationToken = default);

    bool ShouldUseSmartBundles(List<VersionItem> filesToUpdate, VersionInfo versionInfo, string rootPath);
}
