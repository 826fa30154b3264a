/*
 * Splits a version's file list into download segments. Bundled files are grouped by BundleId and
 * loose files by the directory part of their path, with all top-level files sharing one root id.
 * Bundle segments come before directory segments, each in order of first appearance.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace GameLauncherCore.DownloadMonitor.Services;

public enum SegmentType
{
    Bundle, // Used for bundled files
    Directory // Grouping by immediate folder for loose files
}

public class FileSegment
{
    public string SegmentId { get; set; } = string.Empty;
    public SegmentType SegmentType { get; set; }
    public List<VersionItem> Files { get; set; } = new();
    public int FileCount => Files.Count;
    /// <summary>
    /// Re-summed on every read, so it follows later edits to Files.
    /// </summary>
    public long TotalSize => Files.Sum(f => f.FileSize);
}

public static class FileSegmenter
{
    private const string ROOT_SEGMENT_ID = "dir:.";

    public static List<FileSegment> CreateSegments(VersionInfo versionInfo)
    {
        var segments = new List<FileSegment>();

        // 1. Group Bundled Files
        var bundledFiles = versionInfo.Files.Where(f => f.IsInBundle).ToList();
        var bundleGroups = bundledFiles.GroupBy(f => f.BundleId);
        
        foreach (var group in bundleGroups)
        {
            segments.Add(new FileSegment
            {
                SegmentId = group.Key,
                SegmentType = SegmentType.Bundle,
                Files = group.ToList()
            });
        }

        // 2. Group Loose Files by IMMEDIATE FOLDER
        var looseFiles = versionInfo.Files.Where(f => !f.IsInBundle).ToList();
        // Keys compare with the default case-sensitive string equality, so "Data/x" and "data/y"
        // land in separate segments.
        var dirGroups = looseFiles.GroupBy(f => GetDirectoryKey(f.Path));

        foreach (var group in dirGroups)
        {
            segments.Add(new FileSegment
            {
                SegmentId = group.Key,
                SegmentType = SegmentType.Directory,
                Files = group.ToList()
            });
        }

        return segments;
    }

    private static string GetDirectoryKey(string filePath)
    {
        string? directoryName = Path.GetDirectoryName(filePath);
        
        if (!string.IsNullOrEmpty(directoryName))
        {
            // The SegmentId matches the exact directory of the file.
            return $"dir:{directoryName}";
        }
        
        // Paths with no directory part, such as "readme.txt", get an empty or null name here and
        // share this single root segment.
        return ROOT_SEGMENT_ID;
    }
}
