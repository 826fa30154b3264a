using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncherCore.DownloadMonitor.Models;

/// <summary>
/// Persistent hash cache keyed by relative path.
/// Thread-safe: <see cref="TryGetValidHash"/> and <see cref="UpdateEntry"/> use the instance lock for all Entries access.
/// </summary>
public class ChecksumCache
{
    public const string CACHE_FILENAME = "checksums.json";

    private readonly object _lock = new();

    /// <summary>
    /// Paths differing only in case share one entry, so "Data/A.pak" and "data/a.pak" hit the same
    /// hash. Loading fills this dictionary rather than replacing it, so loaded keys ignore case too.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, CachedFileEntry> Entries { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonIgnore] public int CacheHits { get; private set; }

    [JsonIgnore] public int CacheMisses { get; private set; }

    static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Loads cache from disk. Returns empty cache if file doesn't exist or is corrupted.
    /// </summary>
    public static async Task<ChecksumCache> LoadAsync(
        string cacheFilePath,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(cacheFilePath))
                return new ChecksumCache();

            var json = await File.ReadAllTextAsync(cacheFilePath, cancellationToken);
            if (string.IsNullOrWhiteSpace(json))
                return new ChecksumCache();

            // A JSON null literal deserializes to null, hence the fallback; any parse or read
            // error lands in the catch and also yields an empty cache.
            return JsonSerializer.Deserialize<ChecksumCache>(json, s_jsonOptions)
                   ?? new ChecksumCache();
        }
        catch (Exception)
        {
            return new ChecksumCache();
        }
    }

    /// <summary>
    /// Saves cache to disk atomically (temp file + rename). Non-fatal on I/O errors.
    /// </summary>
    public async Task SaveAsync(string cacheFilePath, CancellationToken cancellationToken = default)
    {
        try
        {
            var dir = Path.GetDirectoryName(cacheFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var tempPath = cacheFilePath + ".tmp";

            Dictionary<string, CachedFileEntry> snapshot;
            // Copy under the lock so serialization and file I/O run without holding it; entries
            // added after this point are not saved in this call.
            lock (_lock)
            {
                snapshot = new Dictionary<string, CachedFileEntry>(Entries, StringComparer.OrdinalIgnoreCase);
            }

            // A fresh instance is serialized so only Entries is written; the counters are
            // JsonIgnore anyway.
            var dto = new ChecksumCache { Entries = snapshot };
            var json = JsonSerializer.Serialize(dto, s_jsonOptions);
            await File.WriteAllTextAsync(tempPath, json, cancellationToken);

            // Writing to ".tmp" first and then overwriting means a crash mid-write leaves the
            // previous cache file intact rather than a truncated one.
            File.Move(tempPath, cacheFilePath, overwrite: true);
        }
        catch (Exception)
        {
            // Non-fatal: next validation will just be a full-hash pass
        }
    }

    /// <summary>
    /// Attempts to find a valid cached hash for the given file.
    /// Cache hit requires: entry exists, FileSize matches, LastModifiedUtc matches.
    /// </summary>
    public bool TryGetValidHash(string relativePath, FileInfo fileInfo, out string hash)
    {
        hash = string.Empty;

        // Counter updates here and below run outside the lock, so concurrent callers may lose
        // increments; the counts are approximate under parallel use.
        if (!fileInfo.Exists)
        {
            CacheMisses++;
            return false;
        }

        lock (_lock)
        {
            // Size and timestamp must both match exactly; touching a file without changing content
            // still forces a rehash. An empty stored hash never counts as a hit.
            if (Entries.TryGetValue(relativePath, out var entry)
                && entry.FileSize == fileInfo.Length
                && entry.LastModifiedUtc == fileInfo.LastWriteTimeUtc
                && !string.IsNullOrEmpty(entry.XxHash64))
            {
                hash = entry.XxHash64;
                CacheHits++;
                return true;
            }
        }

        CacheMisses++;
        return false;
    }

    /// <summary>
    /// Updates or adds a cache entry after computing a fresh hash.
    /// </summary>
    public void UpdateEntry(string relativePath, FileInfo fileInfo, string xxHash64)
    {
        // Empty hashes are dropped so the cache never stores an entry that TryGetValidHash would
        // reject anyway.
        if (string.IsNullOrEmpty(xxHash64))
            return;

        var entry = new CachedFileEntry
        {
            LastModifiedUtc = fileInfo.LastWriteTimeUtc,
            FileSize = fileInfo.Length,
            XxHash64 = xxHash64,
        };

        lock (_lock)
        {
            Entries[relativePath] = entry;
        }
    }

    /// <summary>
    /// Removes entries whose paths are not in the provided set of valid relative paths.
    /// Call after validation to evict stale entries for deleted files.
    /// </summary>
    public void PruneStaleEntries(HashSet<string> validPaths)
    {
        lock (_lock)
        {
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws. Matching uses validPaths' own comparer, not the cache's case-insensitive
            // one.
            var stale = new List<string>();
            foreach (var key in Entries.Keys)
            {
                if (!validPaths.Contains(key))
                    stale.Add(key);
            }

            foreach (var key in stale)
                Entries.Remove(key);
        }
    }

    /// <summary>
    /// Resets hit/miss counters before a new validation pass.
    /// </summary>
    public void ResetStats()
    {
        CacheHits = 0;
        CacheMisses = 0;
    }
}

/// <summary>
/// A single cached file integrity record. Invalidated when <see cref="LastModifiedUtc"/> or <see cref="FileSize"/> changes.
/// </summary>
public class CachedFileEntry
{
    public DateTime LastModifiedUtc { get; set; }
    public long FileSize { get; set; }
    public string XxHash64 { get; set; } = string.Empty;
}
