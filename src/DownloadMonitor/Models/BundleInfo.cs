/*
 * Describes one downloadable bundle archive and builds it from a SmartBundleInfo manifest entry,
 * picking the download URL, the local zip path and the checksum that later stages use to fetch,
 * check and unpack it.
 */
using GameLauncherCore;

namespace GameLauncherCore.DownloadMonitor.Models;

public class BundleInfo
{
    public string BundleId { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string LocalPath { get; set; } = string.Empty;
    public long BundleSize { get; set; }
    public long TotalUncompressedSize { get; set; }
    public string Checksum { get; set; } = string.Empty;
    public CompressionFormat CompressionFormat { get; set; }
    public List<BundleFileEntry>? FilesInBundle { get; set; }
    /// <summary>
    /// Zero when FilesInBundle is null. FromSmartBundleInfo never fills that list, so a bundle
    /// built there reports zero until a caller assigns it.
    /// </summary>
    public int FileCount => FilesInBundle?.Count ?? 0;
    public bool IsDownloaded { get; set; }
    public bool IsExtracted { get; set; }

    public static BundleInfo FromSmartBundleInfo(SmartBundleInfo smartBundle, string baseDownloadUrl, string downloadPath)
    {
        // An explicit manifest URL wins. Otherwise SmartBundles/<id>.zip is appended with no
        // separator added, so the base must end in a slash: base X/ and id b1 give
        // X/SmartBundles/b1.zip.
        var downloadUrl = !string.IsNullOrEmpty(smartBundle.DownloadURL)
            ? smartBundle.DownloadURL
            : $"{baseDownloadUrl}SmartBundles/{smartBundle.BundleId}.zip";

        // The checksum prefers xxHash64 and falls back to MD5 when that is null or empty; both
        // flags start false so the bundle counts as neither fetched nor unpacked.
        return new BundleInfo
        {
            BundleId = smartBundle.BundleId,
            DownloadUrl = downloadUrl,
            LocalPath = Path.Combine(downloadPath, $"{smartBundle.BundleId}.zip"),
            BundleSize = smartBundle.CompressedSize,
            TotalUncompressedSize = smartBundle.UncompressedSize,
            Checksum = !string.IsNullOrEmpty(smartBundle.XxHash64) ? smartBundle.XxHash64 : smartBundle.Md5Hash,
            CompressionFormat = smartBundle.CompressionFormat,
            IsDownloaded = false,
            IsExtracted = false
        };
    }
}

public class BundleFileEntry
{
    public string RelativePath { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string Checksum { get; set; } = string.Empty;
}
