/*
 * Tests the checksum cache's hit and miss rules, how download errors are sorted into retry or
 * mirror switch, and manifest data. The cache tests save, reload, prune and corrupt a cache file.
 * The classifier tests map exception types and HTTP statuses to outcomes. The manifest tests check
 * entries built from real files, which must agree with the analyzer, the verifier and PatchUtils,
 * and a manifest round trip through XmlSerializer, including defaults for omitted attributes and a
 * null result for other text.
 */
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using GameLauncherCore.DownloadMonitor.Models;
using GameLauncherCore.DownloadMonitor.Services;

namespace GameLauncherCore.Tests;

/// <summary>
/// ChecksumCache, MirrorEligibilityClassifier, and manifests made from files and read from XML.
/// </summary>
public class CacheAndManifestTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own temporary folder, and
    /// Dispose deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("glc-").FullName;

    [Fact]
    public async Task ChecksumCacheRoundTripHitsOnlyOnSameSizeAndTime()
    {
        var file = new FileInfo(TestGame.WriteFile(Path.Combine(_dir, "Data", "A.pak"), [1, 2, 3]));
        var cachePath = Path.Combine(_dir, "cache", ChecksumCache.CACHE_FILENAME);
        var cache = new ChecksumCache();
        cache.UpdateEntry("Data/A.pak", file, "abc123");
        cache.UpdateEntry("gone.pak", file, "def456");
        await cache.SaveAsync(cachePath);

        var loaded = await ChecksumCache.LoadAsync(cachePath);

        // The lookup uses "data/a.pak" after storing "Data/A.pak", so keys match without regard to
        // case; a hit also needs the file's size and last write time to be unchanged.
        Assert.True(loaded.TryGetValidHash("data/a.pak", file, out var hash));
        Assert.Equal("abc123", hash);
        // Moving only the write time by one second is enough to turn a hit into a miss.
        file.LastWriteTimeUtc = file.LastWriteTimeUtc.AddSeconds(1);
        Assert.False(loaded.TryGetValidHash("Data/A.pak", file, out _));
        File.WriteAllBytes(file.FullName, [1, 2, 3, 4]);
        file.LastWriteTimeUtc = file.LastWriteTimeUtc.AddSeconds(-1);
        // The file now has 4 bytes instead of 3. A fresh FileInfo is used because a FileInfo keeps
        // the attributes it already read, so the new length shows up only in a new one.
        Assert.False(loaded.TryGetValidHash("Data/A.pak", new FileInfo(file.FullName), out _));
        // The three lookups above gave one hit and two misses.
        Assert.Equal((1, 2), (loaded.CacheHits, loaded.CacheMisses));

        // Only "Data/A.pak" is kept, so the "gone.pak" entry is removed.
        loaded.PruneStaleEntries(["Data/A.pak"]);
        Assert.Equal(["Data/A.pak"], loaded.Entries.Keys);

        // A corrupt cache file loads as an empty cache instead of throwing.
        File.WriteAllText(cachePath, "{ not json");
        Assert.Empty((await ChecksumCache.LoadAsync(cachePath)).Entries);
    }

    [Fact]
    public void ClassifierSwitchesMirrorsOnlyForNetworkFailuresAndEligibleStatuses()
    {
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // The helper passes an uncancelled token, so only the exception decides the outcome.
        MirrorAttemptOutcome Classify(Exception ex) => MirrorEligibilityClassifier.Classify(ex, CancellationToken.None);
        MirrorAttemptOutcome Status(int code) => Classify(new HttpRequestException("", null, (HttpStatusCode)code));

        // A TaskCanceledException counts as the user cancelling only when the given token is
        // cancelled; with an uncancelled token it is mirror-eligible.
        Assert.Equal(MirrorAttemptOutcome.UserCancelled, MirrorEligibilityClassifier.Classify(new TaskCanceledException(), cancelled.Token));
        Assert.Equal(MirrorAttemptOutcome.MirrorEligible, Classify(new TaskCanceledException()));
        // An IOException retries the same URL, while socket errors and an HttpRequestException
        // without a status move to another mirror.
        Assert.Equal(MirrorAttemptOutcome.RetrySameUrl, Classify(new IOException()));
        Assert.Equal(MirrorAttemptOutcome.MirrorEligible, Classify(new SocketException()));
        Assert.Equal(MirrorAttemptOutcome.MirrorEligible, Classify(new HttpRequestException("no response")));
        Assert.All(new[] { 404, 500, 503, 403, 451, 408 }, code => Assert.Equal(MirrorAttemptOutcome.MirrorEligible, Status(code)));
        // Status 401 and 429 stay on the same URL; the other statuses tested switch mirrors.
        Assert.All(new[] { 401, 429 }, code => Assert.Equal(MirrorAttemptOutcome.RetrySameUrl, Status(code)));
    }

    [Fact]
    public async Task EntriesMadeFromFilesAreUpToDateAndVerified()
    {
        var installed = TestGame.WriteFile(Path.Combine(_dir, "data", "level.pak"), TestGame.RandomBytes(5000, 3));
        var bundleFile = new FileInfo(TestGame.WriteFile(Path.Combine(_dir, "core.zip"), TestGame.RandomBytes(700, 4)));
        // Entries built from a real file record its size and hash, so the analyzer finds nothing
        // to update and the verifier passes.
        var manifest = new VersionInfo { Files = [new VersionItem("data/level.pak", new FileInfo(installed), calculateMD5: true)] };
        var patch = new InstallerPatch(bundleFile, CompressionFormat.GZIP, calculateMD5: true);
        var bundle = new SmartBundleInfo("core", 1, bundleFile, 5000, CompressionFormat.LZMA);
        var verifier = new FileVerifier();

        Assert.Empty(await new FileAnalyzer().AnalyzeFilesAsync(manifest, _dir));
        Assert.True((await verifier.VerifyFilesAsync(manifest.Files, _dir)).IsSuccess);
        Assert.Equal(PatchUtils.Md5Hash(new FileInfo(installed)), manifest.Files[0].Md5Hash);
        // The patch and the bundle info are built from the same file, so the size and xxHash64
        // they record both verify against it.
        Assert.True(await verifier.VerifyFileAsync(bundleFile.FullName, patch.PatchSize, patch.PatchXxHash64));
        Assert.True(await verifier.VerifyFileAsync(bundleFile.FullName, bundle.CompressedSize, bundle.XxHash64));
        // An empty xxHash64 makes MatchesSignature fall back to the MD5 the patch recorded.
        Assert.True(PatchUtils.MatchesSignature(bundleFile, patch.PatchSize, patch.PatchMd5Hash, ""));
    }

    [Fact]
    public void ManifestReadsBackFromXmlWithDefaultsAndOtherTextGivesNull()
    {
        var written = new VersionInfo
        {
            Name = "Game",
            Version = "2.0",
            BaseDownloadURL = "http://127.0.0.1/",
            CompressionFormat = CompressionFormat.NONE,
            Files = [new VersionItem("a.txt", "", 3) { XxHash64 = "ff", BundleId = "core" }],
            SmartBundles = [new SmartBundleInfo { BundleId = "core", CompressedSize = 9 }],
        };
        var xml = new StringWriter();
        new XmlSerializer(typeof(VersionInfo)).Serialize(xml, written);

        var read = PatchUtils.DeserializeXMLToVersionInfo(xml.ToString())!;
        // This manifest leaves out most attributes, to check the values filled in when they are
        // missing.
        var sparse = PatchUtils.DeserializeXMLToVersionInfo(
            "<VersionInfo Name=\"G\"><Files><VersionItem Path=\"b.txt\" /></Files><SmartBundles><SmartBundleInfo /></SmartBundles></VersionInfo>")!;

        Assert.Equal(("Game", "2.0", CompressionFormat.NONE), (read.Name, read.Version, read.CompressionFormat));
        Assert.Equal(("a.txt", 3L, "ff", "core"), (read.Files[0].Path, read.Files[0].FileSize, read.Files[0].XxHash64, read.Files[0].BundleId));
        Assert.Equal(9, read.SmartBundles![0].CompressedSize);
        Assert.Null(sparse.AppName);
        Assert.Null(sparse.IgnoredPathsRegex);
        // A missing CompressionFormat reads as LZMA, missing hashes as empty strings, and an entry
        // without a BundleId is not in a bundle.
        Assert.Equal(CompressionFormat.LZMA, sparse.CompressionFormat);
        Assert.Equal(("", "", false), (sparse.Files[0].XxHash64, sparse.Files[0].Md5Hash, sparse.Files[0].IsInBundle));
        Assert.Equal(CompressionFormat.LZMA, sparse.SmartBundles![0].CompressionFormat);
        // Well-formed XML with another root, and text that is not XML at all, both give null
        // instead of an exception.
        Assert.Null(PatchUtils.DeserializeXMLToVersionInfo("<html>not a manifest</html>"));
        Assert.Null(PatchUtils.DeserializeXMLToVersionInfo("plain text"));
    }

    /// <summary>
    /// The recursive delete removes everything the test wrote under the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);
}
