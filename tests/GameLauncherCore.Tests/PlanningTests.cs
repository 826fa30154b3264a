/*
 * These tests check how the download planner splits changed files between whole-bundle downloads
 * and single-file downloads, how it rejects paths outside the install folder, and when it prefers
 * bundles at all. They also check how a plan orders its download and processing tasks and how the
 * segmenter groups manifest files. The helpers build synthetic manifests in memory. Each test
 * instance gets its own temporary folder, which Dispose removes.
 */
using GameLauncherCore.DownloadMonitor.Models;
using GameLauncherCore.DownloadMonitor.Services;

namespace GameLauncherCore.Tests;

/// <summary>
/// DownloadPlanner, DownloadPlan.CreateTasks and FileSegmenter.
/// </summary>
public class PlanningTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own folder and never sees
    /// another test's marker files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("glc-").FullName;
    private readonly DownloadPlanner _planner = new();

    /// <summary>
    /// Builds count items named "{bundleId}/f0", "{bundleId}/f1" and so on, each 10 bytes and each
    /// tagged with bundleId, so the tests can take subsets of one bundle's files.
    /// </summary>
    private static List<VersionItem> Files(string bundleId, int count) =>
        [.. Enumerable.Range(0, count).Select(i => new VersionItem($"{bundleId}/f{i}", "", 10) { BundleId = bundleId })];

    /// <summary>
    /// Every listed bundle gets CompressedSize 100, and the base URL is the one the expected
    /// download URLs below are built from.
    /// </summary>
    private static VersionInfo Manifest(List<VersionItem> files, params string[] bundleIds) => new()
    {
        Name = "Game",
        BaseDownloadURL = "http://127.0.0.1/",
        Files = files,
        SmartBundles = [.. bundleIds.Select(id => new SmartBundleInfo { BundleId = id, CompressedSize = 100 })],
    };

    [Fact]
    public async Task BundleIsFetchedWholeOverHalfOrOverTwentyFilesElseFileByFile()
    {
        // Three cases cover both paths to a whole bundle and the fallback: 2 of 3 files is over
        // half, and 21 of 50 is under half but over twenty.
        var overHalf = Files("overhalf", 3);
        var overTwenty = Files("overtwenty", 50);
        // 1 of 3 changed meets neither rule, so few/f0 must be fetched alone, as must loose.txt,
        // which belongs to no bundle.
        var few = Files("few", 3);
        var loose = new VersionItem("loose.txt", "", 10);
        var manifest = Manifest([.. overHalf, .. overTwenty, .. few, loose], "overhalf", "overtwenty", "few");
        List<VersionItem> changed = [.. overHalf.Take(2), .. overTwenty.Take(21), few[0], loose];

        var plan = await _planner.CreatePlanAsync(changed, manifest, Path.Combine(_dir, "install"), Path.Combine(_dir, "downloads"));

        Assert.Equal(["overhalf", "overtwenty"], plan.SmartBundles.Select(b => b.BundleId));
        // FileCount counts the changed files of the bundle (2 and 21), not the bundle's total of 3
        // and 50.
        Assert.Equal([2, 21], plan.SmartBundles.Select(b => b.FileCount));
        // Sorted before comparing, because the order of direct files is not what this test checks.
        Assert.Equal(["few/f0", "loose.txt"], plan.DirectFiles.Select(f => f.RelativePath).Order());
        // A direct file's URL is the base, then "RepairPatch/", the relative path and ".lzdat". A
        // bundle's URL is the base, then "SmartBundles/", the bundle id and ".zip".
        Assert.Equal("http://127.0.0.1/RepairPatch/few/f0.lzdat", plan.DirectFiles.Single(f => f.RelativePath == "few/f0").DownloadUrl);
        Assert.Equal("http://127.0.0.1/SmartBundles/overhalf.zip", plan.SmartBundles[0].DownloadUrl);
    }

    [Fact]
    public async Task PathLeavingTheInstallFolderIsRejected()
    {
        // "../x" resolves to a file beside the install folder rather than inside it.
        var escaping = new VersionItem("../x", "", 1);

        await Assert.ThrowsAsync<InvalidDataException>(() => _planner.CreatePlanAsync(
            [escaping], Manifest([escaping]), Path.Combine(_dir, "install"), Path.Combine(_dir, "downloads")));

        // With install folder ".../install/Game", "../game/x" resolves to ".../install/game/x",
        // which differs from the install folder only in letter case. It must still be rejected.
        var sibling = new VersionItem("../game/x", "", 1);
        await Assert.ThrowsAsync<InvalidDataException>(() => _planner.CreatePlanAsync(
            [sibling], Manifest([sibling]), Path.Combine(_dir, "install", "Game"), Path.Combine(_dir, "downloads", "Game")));
    }

    [Fact]
    public void SmartBundlesAreUsedOnFreshInstallMostFilesOrBundledChanges()
    {
        var bundled = Files("b", 1);
        var loose = Enumerable.Range(0, 9).Select(i => new VersionItem($"l{i}", "", 1)).ToList();
        var manifest = Manifest([.. bundled, .. loose], "b");
        // The marker is written only in _dir, so _dir counts as an existing install and the
        // "fresh" subfolder, which has no marker, counts as a new one.
        File.WriteAllText(Path.Combine(_dir, ".bundle_installed"), "");

        // On a fresh install, bundles are used even when only one loose file changed.
        Assert.True(_planner.ShouldUseSmartBundles([loose[0]], manifest, Path.Combine(_dir, "fresh")));
        // In an existing install, 8 of 10 files changed (80%) with none bundled gives false, while
        // 9 of 10 (90%) on the next line gives true. The "most files" threshold therefore lies
        // between them.
        Assert.False(_planner.ShouldUseSmartBundles([.. loose.Take(8)], manifest, _dir));
        Assert.True(_planner.ShouldUseSmartBundles(loose, manifest, _dir));
        // Any changed file that belongs to a bundle is enough on its own.
        Assert.True(_planner.ShouldUseSmartBundles([bundled[0]], manifest, _dir));
        // A manifest with no bundles never uses them, even on a fresh install.
        Assert.False(_planner.ShouldUseSmartBundles(loose, Manifest(loose), Path.Combine(_dir, "fresh")));
    }

    [Fact]
    public void CreateTasksPutsBundlesFirstThenDirectFilesLargestFirst()
    {
        // "large" has the smallest FileSize but a CompressedSize of 900 and is expected first
        // among direct files. Its compressed size therefore counts for the sort, ahead of middle
        // (500) and small (300).
        var plan = new DownloadPlan
        {
            InstallDirectory = _dir,
            SmartBundles = [new BundleInfo { BundleId = "core", BundleSize = 10 }],
            DirectFiles =
            [
                new DirectFileInfo { RelativePath = "small", FileSize = 300 },
                new DirectFileInfo { RelativePath = "large", FileSize = 5, CompressedSize = 900 },
                new DirectFileInfo { RelativePath = "middle", FileSize = 500 },
            ],
        };

        plan.CreateTasks(CompressionFormat.GZIP);

        Assert.Equal(["core", "large", "middle", "small"],
            plan.GetSortedDownloadTasks().Select(t => t.BundleInfo?.BundleId ?? t.DirectFileInfo!.RelativePath));
        // Only the direct file with a CompressedSize becomes a DecompressFile task; the other two
        // are plain copies. The bundle is extracted.
        Assert.Equal(
            [ProcessingTaskType.ExtractBundle, ProcessingTaskType.DecompressFile, ProcessingTaskType.CopyFile, ProcessingTaskType.CopyFile],
            plan.GetSortedDownloadTasks().Select(t => plan.GetProcessingTaskForDownload(t.TaskId)!.TaskType));
        // The format passed to CreateTasks is expected on the second processing task.
        Assert.Equal(CompressionFormat.GZIP, plan.ProcessingTasks[1].CompressionFormat);
    }

    [Fact]
    public void SegmentsAreBundlesFirstThenOnePerImmediateFolder()
    {
        // b.pak is in bundle "core", so it leaves folder "data". Expected sizes: core 3, root "."
        // 1 (game.exe), data/maps 2+4=6, data 5 (d.pak only).
        var manifest = Manifest(
        [
            new VersionItem("game.exe", "", 1),
            new VersionItem("data/maps/a.pak", "", 2),
            new VersionItem("data/b.pak", "", 3) { BundleId = "core" },
            new VersionItem("data/maps/c.pak", "", 4),
            new VersionItem("data/d.pak", "", 5),
        ]);

        var segments = FileSegmenter.CreateSegments(manifest);

        // Directories follow the bundles in the order their first file appears in the manifest:
        // game.exe, then data/maps/a.pak, then data/d.pak. "data/maps" is a separate segment, not
        // part of "data".
        Assert.Equal(
            [("core", SegmentType.Bundle, 3L), (".", SegmentType.Directory, 1L), ("data/maps", SegmentType.Directory, 6L), ("data", SegmentType.Directory, 5L)],
            segments.Select(s => (s.SegmentId.Replace("dir:", ""), s.SegmentType, s.TotalSize)));
        // Directory segment ids carry a "dir:" prefix, which the previous assertion stripped out;
        // the root folder is named ".".
        Assert.Equal("dir:.", segments[1].SegmentId);
    }

    /// <summary>
    /// Recursive delete removes the folder along with any files the planner or test created under
    /// it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);
}
