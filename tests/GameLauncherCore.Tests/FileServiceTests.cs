/*
 * Tests FileAnalyzer, FileVerifier and FileProcessor on small files written into a per-test
 * temporary folder. The files are often rewritten after their manifest entries are made, so
 * entries and contents differ in chosen ways: a shorter file gives a size mismatch, while
 * same-length different text gives a hash mismatch. The processor tests build zip, tar, LZMA and
 * gzip archives in memory and check the extracted or decompressed contents byte for byte.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using GameLauncherCore.DownloadMonitor.Models;
using GameLauncherCore.DownloadMonitor.Services;

namespace GameLauncherCore.Tests;

/// <summary>
/// FileAnalyzer, FileVerifier and FileProcessor on files the tests write into a temporary folder.
/// </summary>
public class FileServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("glc-").FullName;

    /// <summary>
    /// The write helper returns the full path of the written file.
    /// </summary>
    private string Write(string relativePath, string text) =>
        TestGame.WriteFile(Path.Combine(_dir, relativePath), Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Item snapshots the file as it is now, so any later Write to the same path makes the entry
    /// stale.
    /// </summary>
    private VersionItem Item(string relativePath) =>
        new(relativePath, new FileInfo(Path.Combine(_dir, relativePath)));

    [Fact]
    public async Task AnalyzeDownloadedFilesListsTruncatedAlteredAndMissingFiles()
    {
        var items = new List<VersionItem>();
        foreach (var name in new[] { "intact", "truncated", "altered", "missing" })
        {
            var item = new VersionItem(name, Write(name, "original"), 0);
            // The entry is made from "original", then OnCompressed records the size and hash of
            // "compressed " + name, written over the same path; that compressed file is what the
            // analyzer expects to find.
            item.OnCompressed(new FileInfo(Write(name, "compressed " + name)));
            items.Add(item);
        }
        // "compressed trunc" is 16 bytes against the recorded 20, a size mismatch. "compressed
        // ALTERED" keeps all 18 bytes but changes the hash.
        File.WriteAllText(Path.Combine(_dir, "truncated"), "compressed trunc");
        File.WriteAllText(Path.Combine(_dir, "altered"), "compressed ALTERED");
        File.Delete(Path.Combine(_dir, "missing"));

        var redownload = await new FileAnalyzer().AnalyzeDownloadedFilesAsync(items, _dir);

        // The result is sorted so the check does not depend on the order the analyzer returns
        // entries in.
        Assert.Equal(["altered", "missing", "truncated"], redownload.Select(i => i.Path).Order());
    }

    [Fact]
    public async Task AnalyzeFilesChecksIgnoredPathsForExistenceOnlyAndMd5OnlyEntriesByMd5()
    {
        Write("config/user.ini", "edited by the user");
        Write("md5/same.txt", "same");
        Write("md5/changed.txt", "abcd");
        var ignored = Item("config/user.ini");
        // The recorded size of 1 does not match the real file, but paths under ^config/ are only
        // checked for existence, so this entry is not listed; config/missing.ini is absent, so it
        // is listed.
        ignored.FileSize = 1;
        var same = new VersionItem("md5/same.txt", new FileInfo(Path.Combine(_dir, "md5/same.txt")), calculateMD5: true) { XxHash64 = "" };
        // Blanking XxHash64 leaves only MD5 to compare. "abcd" becomes "abce", still 4 bytes, so
        // only the MD5 check catches the change.
        var changed = new VersionItem("md5/changed.txt", new FileInfo(Path.Combine(_dir, "md5/changed.txt")), calculateMD5: true) { XxHash64 = "" };
        Write("md5/changed.txt", "abce");
        var manifest = new VersionInfo
        {
            IgnoredPathsRegex = "^config/",
            Files = [ignored, new VersionItem("config/missing.ini", "", 5), same, changed],
        };

        var update = await new FileAnalyzer().AnalyzeFilesAsync(manifest, _dir);

        Assert.Equal(["config/missing.ini", "md5/changed.txt"], update.Select(i => i.Path).Order());
    }

    [Fact]
    public async Task VerifierReportsEachKindOfFailure()
    {
        var good = Item(Path.GetFileName(Write("good.bin", "good")));
        // missing.bin borrows good.bin's 4-byte size and hash but has no file on disk, so it fails
        // with FileNotFound.
        var missing = new VersionItem("missing.bin", "", 4) { XxHash64 = good.XxHash64 };
        var shorter = Item(Path.GetFileName(Write("short.bin", "short")));
        // "short" (5 bytes) becomes "shor" (4), a size mismatch, while "changed" and "CHANGED" are
        // both 7 bytes, a checksum mismatch.
        Write("short.bin", "shor");
        var changed = Item(Path.GetFileName(Write("changed.bin", "changed")));
        Write("changed.bin", "CHANGED");
        var verifier = new FileVerifier();

        var result = await verifier.VerifyFilesAsync([good, missing, shorter, changed], _dir);

        Assert.Equal(4, result.TotalFilesVerified);
        Assert.Equal(1, result.FilesPassedCount);
        Assert.Equal(
            [("changed.bin", VerificationFailureReason.ChecksumMismatch), ("missing.bin", VerificationFailureReason.FileNotFound),
             ("short.bin", VerificationFailureReason.SizeMismatch)],
            result.FailedFiles.Select(f => (f.FilePath, f.Reason)).Order());
        // An upper-case expected hash still passes, because the comparison ignores case.
        Assert.True(await verifier.VerifyFileAsync(Path.Combine(_dir, "good.bin"), 4, good.XxHash64.ToUpperInvariant()));
        Assert.False(await verifier.VerifyFileAsync(Path.Combine(_dir, "missing.bin"), 4, good.XxHash64));
        // An expected size of 5 against the real 4 bytes fails regardless of the hash.
        Assert.False(await verifier.VerifyFileAsync(Path.Combine(_dir, "good.bin"), 5, good.XxHash64));
        Assert.False(await verifier.VerifyFileAsync(Path.Combine(_dir, "changed.bin"), 7, changed.XxHash64));
    }

    [Fact]
    public async Task ExtractBundleHandlesZipAndTarCompressedEachWay()
    {
        Write("tree/data/a.txt", "file a");
        Write("tree/b.txt", "file b");
        ZipFile.CreateFromDirectory(Path.Combine(_dir, "tree"), Path.Combine(_dir, "bundle.zip"));
        TarFile.CreateFromDirectory(Path.Combine(_dir, "tree"), Path.Combine(_dir, "bundle.tar"), false);
        var tar = File.ReadAllBytes(Path.Combine(_dir, "bundle.tar"));
        File.WriteAllBytes(Path.Combine(_dir, "bundle.tar.lzma"), TestGame.Lzma(tar));
        File.WriteAllBytes(Path.Combine(_dir, "bundle.tar.gz"), Gzip(tar));
        var processor = new FileProcessor();

        // The zip is passed with LZMA and still extracts, so zip bundles do not depend on the
        // format argument; the plain tar uses NONE.
        foreach (var (bundle, format) in new[] { ("bundle.zip", CompressionFormat.LZMA), ("bundle.tar.lzma", CompressionFormat.LZMA),
                                                 ("bundle.tar.gz", CompressionFormat.GZIP), ("bundle.tar", CompressionFormat.NONE) })
        {
            var target = Path.Combine(_dir, "out-" + bundle);
            Assert.True(await processor.ExtractBundleAsync(Path.Combine(_dir, bundle), target, format));
            Assert.Equal("file a", File.ReadAllText(Path.Combine(target, "data", "a.txt")));
            Assert.Equal("file b", File.ReadAllText(Path.Combine(target, "b.txt")));
            // Each bundle file is deleted after it is extracted.
            Assert.False(File.Exists(Path.Combine(_dir, bundle)));
        }
    }

    [Fact]
    public async Task DecompressFileHandlesLzmaAndGzip()
    {
        // The text is 22 characters repeated 500 times, 11,000 bytes in all.
        var original = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("some text to compress ", 500)));
        File.WriteAllBytes(Path.Combine(_dir, "file.lzma"), TestGame.Lzma(original));
        File.WriteAllBytes(Path.Combine(_dir, "file.gz"), Gzip(original));
        var processor = new FileProcessor();

        // The out folder does not exist beforehand, so DecompressFileAsync creates the target's
        // parent folder.
        Assert.True(await processor.DecompressFileAsync(Path.Combine(_dir, "file.lzma"), Path.Combine(_dir, "out", "lzma.txt"), CompressionFormat.LZMA));
        Assert.True(await processor.DecompressFileAsync(Path.Combine(_dir, "file.gz"), Path.Combine(_dir, "out", "gz.txt"), CompressionFormat.GZIP));

        Assert.Equal(original, File.ReadAllBytes(Path.Combine(_dir, "out", "lzma.txt")));
        Assert.Equal(original, File.ReadAllBytes(Path.Combine(_dir, "out", "gz.txt")));
    }

    [Fact]
    public async Task ProcessAllHandlesEveryTaskOfAPlanWhoseDownloadsAreComplete()
    {
        var downloads = Path.Combine(_dir, "downloads");
        var install = Path.Combine(_dir, "install");
        // The nonzero CompressedFileSize marks packed.txt as compressed, so its LZMA download is
        // decompressed to the 11-byte "packed text"; plain.txt has none and is copied as its 5
        // bytes.
        var packed = new VersionItem("packed.txt", "", 11) { CompressedFileSize = 1 };
        var plain = new VersionItem("sub/plain.txt", "", 5);
        var plan = new DownloadPlan
        {
            InstallDirectory = install,
            DirectFiles = [.. new[] { packed, plain }.Select(i => DirectFileInfo.FromVersionItem(i, "http://127.0.0.1/", downloads, install))],
        };
        // Builds the plan's download and processing tasks, with LZMA as the format for compressed
        // files.
        plan.CreateTasks(CompressionFormat.LZMA);
        TestGame.WriteFile(Path.Combine(downloads, "packed.txt"), TestGame.Lzma(Encoding.UTF8.GetBytes("packed text")));
        TestGame.WriteFile(Path.Combine(downloads, "sub", "plain.txt"), Encoding.UTF8.GetBytes("plain"));
        // The files were written straight into the downloads folder, so their download tasks are
        // marked Completed to make the processing tasks ready to run.
        plan.DownloadTasks.ForEach(t => t.Status = DownloadTaskStatus.Completed);

        await new FileProcessor().ProcessAllAsync(plan);

        Assert.All(plan.ProcessingTasks, t => Assert.Equal(ProcessingTaskStatus.Completed, t.Status));
        Assert.Equal("packed text", File.ReadAllText(Path.Combine(install, "packed.txt")));
        Assert.Equal("plain", File.ReadAllText(Path.Combine(install, "sub", "plain.txt")));
    }

    private static byte[] Gzip(byte[] data)
    {
        // ToArray is called after the GZipStream is disposed, so the gzip footer is already
        // written; MemoryStream.ToArray still works on a closed stream.
        var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest))
            gzip.Write(data);
        return output.ToArray();
    }

    /// <summary>
    /// The recursive delete removes every file and folder the test created.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);
}
