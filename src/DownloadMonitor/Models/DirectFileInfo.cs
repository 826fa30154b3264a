/*
 * Describes one file fetched on its own, built from a VersionItem with a download URL, a staging
 * path and an install path that both reuse the item's relative path, plus plain and compressed
 * checksums.
 */
using GameLauncherCore;

namespace GameLauncherCore.DownloadMonitor.Models;

public class DirectFileInfo
{
    public string RelativePath { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string DownloadPath { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public long CompressedSize { get; set; }
    public string Checksum { get; set; } = string.Empty;
    public string CompressedChecksum { get; set; } = string.Empty;
    /// <summary>
    /// Any positive compressed size marks the file as compressed; zero or less means it is stored
    /// as is.
    /// </summary>
    public bool IsCompressed => CompressedSize > 0;
    public bool IsDownloaded { get; set; }
    public bool IsProcessed { get; set; }

    public static DirectFileInfo FromVersionItem(VersionItem item, string baseDownloadUrl, string downloadPath, string targetPath)
    {
        // Without an explicit URL, backslashes become forward slashes and .lzdat is appended under
        // RepairPatch/, so Data\a.pak gives <base>RepairPatch/Data/a.pak.lzdat; the base needs its
        // own trailing slash.
        var downloadUrl = !string.IsNullOrEmpty(item.DownloadURL)
            ? item.DownloadURL
            : $"{baseDownloadUrl}RepairPatch/{item.Path.Replace('\\', '/')}.lzdat";

        return new DirectFileInfo
        {
            RelativePath = item.Path,
            DownloadUrl = downloadUrl,
            DownloadPath = Path.Combine(downloadPath, item.Path),
            TargetPath = Path.Combine(targetPath, item.Path),
            FileSize = item.FileSize,
            CompressedSize = item.CompressedFileSize,
            Checksum = !string.IsNullOrEmpty(item.XxHash64) ? item.XxHash64 : item.Md5Hash,
            CompressedChecksum = !string.IsNullOrEmpty(item.CompressedXxHash64) ? item.CompressedXxHash64 : item.CompressedMd5Hash,
            IsDownloaded = false,
            IsProcessed = false
        };
    }
}
