/*
 * Defines the manifest model that XmlSerializer reads and writes: a VersionInfo lists per-file
 * VersionItem entries and optional SmartBundleInfo bundles, and InstallerPatch describes one patch
 * file. Constructors that take a FileInfo read the file through PatchUtils to fill in its size and
 * hashes. They always compute xxHash64, and compute MD5 only when calculateMD5 is true, otherwise
 * leaving an empty string. Parameterless constructors give every non-nullable string an empty
 * value, so objects built by the serializer start without nulls in those fields.
 */
using System.IO;
using System.Xml.Serialization;

namespace GameLauncherCore;

public class VersionInfo
{
    [XmlAttribute] public string Name;
    /// <summary>
    /// Absent from the XML means null; the planner then uses Name.
    /// </summary>
    [XmlAttribute] public string? AppName;
    [XmlAttribute] public string Version;
    /// <summary>
    /// Bundle and single-file URLs are appended to this, so it ends with '/'.
    /// </summary>
    [XmlAttribute] public string BaseDownloadURL;
    [XmlAttribute] public CompressionFormat CompressionFormat;
    /// <summary>
    /// A regular expression over relative paths; files it matches are only checked for existence.
    /// Absent from the XML means null.
    /// </summary>
    [XmlAttribute] public string? IgnoredPathsRegex;
    /// <summary>
    /// Without XmlAttribute these lists serialize as child elements. SmartBundles is not set by the
    /// constructor, so it is null unless assigned.
    /// </summary>
    public List<VersionItem> Files;
    public List<SmartBundleInfo>? SmartBundles;

    public VersionInfo()
    {
        Name = "";
        Version = "";
        BaseDownloadURL = "";
        // A missing CompressionFormat attribute keeps this LZMA default, because the serializer
        // only overwrites fields it finds.
        CompressionFormat = CompressionFormat.LZMA;
        Files = new List<VersionItem>();
    }
}

public class VersionItem
{
    [XmlAttribute] public string Path;
    [XmlAttribute] public long FileSize;
    [XmlAttribute] public string Md5Hash;
    [XmlAttribute] public string XxHash64;
    [XmlAttribute] public long CompressedFileSize;
    [XmlAttribute] public string CompressedMd5Hash;
    [XmlAttribute] public string CompressedXxHash64;
    [XmlAttribute] public string DownloadURL;
    [XmlAttribute] public string BundleId;
    [XmlAttribute] public long BundleOffset;

    /// <summary>
    /// Returns XxHash64 unless it is empty, then falls back to Md5Hash. An entry whose XML carries
    /// only Md5Hash yields MD5, and one built with calculateMD5 false yields xxHash64.
    /// </summary>
    [XmlIgnore]
    public string Hash => string.IsNullOrEmpty(XxHash64) ? Md5Hash : XxHash64;

    /// <summary>
    /// Uses the same fallback rule as Hash, applied to the compressed-form hashes set by
    /// OnCompressed.
    /// </summary>
    [XmlIgnore]
    public string CompressedHash =>
        string.IsNullOrEmpty(CompressedXxHash64) ? CompressedMd5Hash : CompressedXxHash64;

    /// <summary>
    /// BundleId defaults to an empty string in both constructors, so items are outside any bundle
    /// until an id is assigned.
    /// </summary>
    [XmlIgnore]
    public bool IsInBundle => !string.IsNullOrEmpty(BundleId);

    public VersionItem()
    {
        Path = "";
        FileSize = 0;
        Md5Hash = "";
        XxHash64 = "";
        CompressedFileSize = 0;
        CompressedMd5Hash = "";
        CompressedXxHash64 = "";
        DownloadURL = "";
        BundleId = "";
        BundleOffset = 0;
    }

    /// <summary>
    /// Reads the whole file to hash it, so the cost grows with file size. The Compressed* and
    /// bundle fields stay at their defaults.
    /// </summary>
    public VersionItem(string relativePath, FileInfo item, bool calculateMD5 = false)
    {
        Path = relativePath;
        FileSize = item.Length;
        Md5Hash = calculateMD5 ? PatchUtils.Md5Hash(item) : "";
        XxHash64 = PatchUtils.XxHash64(item);
        CompressedFileSize = 0;
        CompressedMd5Hash = "";
        CompressedXxHash64 = "";
        DownloadURL = "";
        BundleId = "";
        BundleOffset = 0;
    }

    /// <summary>
    /// Sets only the path and size, with both hashes left empty. Hash therefore returns an empty
    /// string until a hash field is filled.
    /// </summary>
    public VersionItem(string relativePath, string fullPath, long fileSize)
    {
        Path = relativePath;
        FileSize = fileSize;
        Md5Hash = "";
        XxHash64 = "";
        CompressedFileSize = 0;
        CompressedMd5Hash = "";
        CompressedXxHash64 = "";
        DownloadURL = "";
        BundleId = "";
        BundleOffset = 0;
    }

    /// <summary>
    /// Records the compressed copy's size and hashes, leaving the uncompressed fields unchanged.
    /// MD5 is cleared to empty when calculateMD5 is false.
    /// </summary>
    public void OnCompressed(FileInfo compressedItem, bool calculateMD5 = false)
    {
        CompressedFileSize = compressedItem.Length;
        CompressedXxHash64 = PatchUtils.XxHash64(compressedItem);
        CompressedMd5Hash = calculateMD5 ? PatchUtils.Md5Hash(compressedItem) : "";
    }
}

public class InstallerPatch
{
    [XmlAttribute] public CompressionFormat CompressionFormat;
    [XmlAttribute] public long PatchSize;
    [XmlAttribute] public string PatchMd5Hash;
    [XmlAttribute] public string PatchXxHash64;
    [XmlAttribute] public string DownloadURL;

    public InstallerPatch()
    {
        CompressionFormat = CompressionFormat.LZMA;
        PatchSize = 0;
        PatchMd5Hash = "";
        PatchXxHash64 = "";
        DownloadURL = "";
    }

    /// <summary>
    /// PatchSize and the hashes describe patchFile as given, and DownloadURL starts empty.
    /// </summary>
    public InstallerPatch(FileInfo patchFile, CompressionFormat format, bool calculateMD5 = false)
    {
        CompressionFormat = format;
        PatchSize = patchFile.Length;
        PatchXxHash64 = PatchUtils.XxHash64(patchFile);
        PatchMd5Hash = calculateMD5 ? PatchUtils.Md5Hash(patchFile) : "";
        DownloadURL = "";
    }
}

public class SmartBundleInfo
{
    [XmlAttribute] public string BundleId;
    [XmlAttribute] public int FileCount;
    [XmlAttribute] public long CompressedSize;
    [XmlAttribute] public long UncompressedSize;
    [XmlAttribute] public string Md5Hash;
    [XmlAttribute] public string XxHash64;
    [XmlAttribute] public CompressionFormat CompressionFormat;
    [XmlAttribute] public string DownloadURL;

    public SmartBundleInfo()
    {
        BundleId = "";
        FileCount = 0;
        CompressedSize = 0;
        UncompressedSize = 0;
        Md5Hash = "";
        XxHash64 = "";
        CompressionFormat = CompressionFormat.LZMA;
        DownloadURL = "";
    }

    /// <summary>
    /// CompressedSize is taken from bundleFile's length, while the uncompressed size and file count
    /// come from the caller because they cannot be derived from the bundle file here.
    /// </summary>
    public SmartBundleInfo(
        string bundleId,
        int fileCount,
        FileInfo bundleFile,
        long uncompressedSize,
        CompressionFormat format,
        bool calculateMD5 = false
    )
    {
        BundleId = bundleId;
        FileCount = fileCount;
        CompressedSize = bundleFile.Length;
        UncompressedSize = uncompressedSize;
        XxHash64 = PatchUtils.XxHash64(bundleFile);
        Md5Hash = calculateMD5 ? PatchUtils.Md5Hash(bundleFile) : "";
        CompressionFormat = format;
        DownloadURL = "";
    }
}
