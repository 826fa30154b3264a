using System.IO;
using System.IO.Hashing;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace GameLauncherCore;

/// <summary>
/// Hashes, signature checks, ignored paths, the version file and manifest parsing. Hashes are
/// lowercase hex strings; callers compare them ignoring case.
/// </summary>
public static class PatchUtils
{
    public static string Md5Hash(FileInfo file)
    {
        using var stream = file.OpenRead();
        return Convert.ToHexStringLower(MD5.HashData(stream));
    }

    public static string XxHash64(FileInfo file)
    {
        var hash = new System.IO.Hashing.XxHash64();
        using var stream = file.OpenRead();
        hash.Append(stream);
        return Convert.ToHexStringLower(hash.GetCurrentHash());
    }

    /// <summary>
    /// The size must match; then the xxHash64 value is checked, or MD5 when only that is given.
    /// With neither hash the size alone decides.
    /// </summary>
    public static bool MatchesSignature(FileInfo file, long size, string md5, string xxHash64)
    {
        if (file.Length != size)
            return false;
        if (!string.IsNullOrEmpty(xxHash64))
            return string.Equals(XxHash64(file), xxHash64, StringComparison.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(md5))
            return string.Equals(Md5Hash(file), md5, StringComparison.OrdinalIgnoreCase);
        return true;
    }

    public static bool PathMatchesPattern(string ignoredPathsRegex, string relativePath)
    {
        return Regex.IsMatch(relativePath, ignoredPathsRegex);
    }

    /// <summary>
    /// Writes the version into "{projectName}_version.txt" in rootPath.
    /// </summary>
    public static void SetVersion(string rootPath, string projectName, string version)
    {
        File.WriteAllText(Path.Combine(rootPath, $"{projectName}_version.txt"), version);
    }

    /// <summary>
    /// Returns null when the text is not a VersionInfo document.
    /// </summary>
    public static VersionInfo? DeserializeXMLToVersionInfo(string xml)
    {
        try
        {
            using var reader = new StringReader(xml);
            return (VersionInfo?)new XmlSerializer(typeof(VersionInfo)).Deserialize(reader);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
