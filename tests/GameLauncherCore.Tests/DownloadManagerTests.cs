/*
 * Runs DownloadManager end to end against a TestGame, which provides an install folder, a
 * manifest, and a local server that serves files from its Www folder and records requests. The
 * tests cover a fresh install, a manifest fetched over HTTP, a rerun that downloads nothing, a
 * one-file update, pause and resume, cancelling, and failures from a missing or changed file on
 * the server. Slow chunk serving and WaitUntil make sure pause and cancel land while bytes are
 * still arriving.
 */
using System.Xml.Serialization;
using GameLauncherCore.DownloadMonitor.Models;
using GameLauncherCore.DownloadMonitor.Services;

namespace GameLauncherCore.Tests;

public class DownloadManagerTests
{
    [Fact]
    public async Task FreshInstallFromVersionInfoFetchesBundleAndSingleFilesAndVerifies()
    {
        using var game = new TestGame();
        var manager = new DownloadManager();
        var stages = new List<DownloadStage>();
        var downloaded = new List<(int downloaded, int total)>();
        // The lists are locked in case events are raised from several threads at once.
        manager.StageChanged += (_, stage) => { lock (stages) stages.Add(stage); };
        manager.FilesDownloadedCountChanged += (_, count) => { lock (downloaded) downloaded.Add(count); };

        var session = await manager.StartDownloadFromVersionInfoAsync("game", "Game", game.Install, game.Manifest);

        Assert.Equal(DownloadStage.Completed, session.CurrentStage);
        // Distinct allows a stage to be reported more than once, but each stage must first appear
        // in exactly this pipeline order.
        Assert.Equal(
            [DownloadStage.Analyzing, DownloadStage.Planning, DownloadStage.Downloading, DownloadStage.Processing,
             DownloadStage.Finalizing, DownloadStage.Verifying, DownloadStage.Completed],
            stages.Distinct());
        game.AssertInstalled();
        // The test manifest yields one smart bundle and two direct files, three downloads in all,
        // which is the (3, 3) checked below.
        Assert.Single(session.Plan.SmartBundles);
        Assert.Equal(2, session.Plan.DirectFiles.Count);
        // The name follows PatchUtils.SetVersion's "{projectName}_version.txt" pattern, with
        // project name App and the manifest's version.
        Assert.Equal("1.2.3", File.ReadAllText(Path.Combine(game.Install, "App_version.txt")));
        Assert.True(File.Exists(Path.Combine(game.Install, ".bundle_installed")));
        // The downloads staging folder is gone once the session completes.
        Assert.False(Directory.Exists(session.DownloadsDirectory));
        // MaxBy takes the highest count reported rather than the last one, so events that arrive
        // out of order cannot break the check.
        Assert.Equal((3, 3), downloaded.MaxBy(d => d.downloaded));
        Assert.Empty(session.FailedFiles);
    }

    [Fact]
    public async Task StartDownloadAsyncInstallsFromServedManifestAndRejectsOtherText()
    {
        using var game = new TestGame();
        using (var stream = File.Create(Path.Combine(game.Www, "manifest.xml")))
            new XmlSerializer(typeof(VersionInfo)).Serialize(stream, game.Manifest);
        File.WriteAllText(Path.Combine(game.Www, "other.xml"), "<html><body>not a manifest</body></html>");
        var manager = new DownloadManager();
        var stages = new List<DownloadStage>();
        manager.StageChanged += (_, stage) => stages.Add(stage);

        // Served text that is not a manifest makes the start call throw before any session is
        // created or any stage is reported.
        await Assert.ThrowsAsync<Exception>(() => manager.StartDownloadAsync(
            "game", "Game", Path.Combine(game.Install, "manifest.xml"), game.Server.BaseUrl + "other.xml"));
        Assert.Null(manager.CurrentSession);
        Assert.Empty(stages);

        var session = await manager.StartDownloadAsync(
            "game", "Game", Path.Combine(game.Install, "manifest.xml"), game.Server.BaseUrl + "manifest.xml");

        Assert.Equal(DownloadStage.Completed, session.CurrentStage);
        Assert.Equal(game.Install, session.InstallDirectory);
        game.AssertInstalled();
    }

    [Fact]
    public async Task SecondRunDownloadsNothingAndAnUpdateFetchesOnlyTheChangedFile()
    {
        using var game = new TestGame();
        var manager = new DownloadManager();
        await manager.StartDownloadFromVersionInfoAsync("game", "Game", game.Install, game.Manifest);
        var versionFile = Path.Combine(game.Install, "App_version.txt");
        // The version file is deleted so the check below shows that even a run with nothing to
        // download writes it again.
        File.Delete(versionFile);
        // Requests are cleared so that only requests from the runs below are counted.
        game.Server.Requests.Clear();

        var upToDate = await manager.StartDownloadFromVersionInfoAsync("game", "Game", game.Install, game.Manifest);

        Assert.Equal(DownloadStage.Completed, upToDate.CurrentStage);
        // Every file already matches, so the plan is empty and the server sees no request.
        Assert.Equal(0, upToDate.Plan.TotalFilesToDownload);
        Assert.Empty(game.Server.Requests);
        Assert.Equal("1.2.3", File.ReadAllText(versionFile));

        // Editing one installed file by hand makes only that entry stale, so the update fetches
        // just its compressed .lzdat from RepairPatch.
        File.WriteAllText(Path.Combine(game.Install, "docs", "readme.txt"), "Changed by hand.");
        var update = await manager.StartDownloadFromVersionInfoAsync("game", "Game", game.Install, game.Manifest);

        Assert.Equal(DownloadStage.Completed, update.CurrentStage);
        Assert.True(update.Plan.IsUpdate);
        Assert.Equal(["RepairPatch/docs/readme.txt.lzdat"], game.Server.Requests);
        game.AssertInstalled();
    }

    [Fact]
    public async Task PauseHoldsTheByteCountAndResumeCompletesWithRealProgress()
    {
        using var game = new TestGame();
        // A delay between served chunks keeps the run downloading long enough to pause it partway.
        game.Server.ChunkDelayMs = 15;
        var manager = new DownloadManager();
        var reports = new List<DownloadMonitorProgress>();
        manager.ProgressChanged += (_, progress) => { lock (reports) reports.Add(progress); };

        var run = manager.StartDownloadFromVersionInfoAsync("game", "Game", game.Install, game.Manifest);
        await WaitUntil(() => manager.GetProgress()?.BytesDownloaded > 0);
        await manager.PauseAsync();
        // Progress is read 300 ms after pausing and compared again 400 ms later, so an unchanged
        // byte count shows that nothing was transferred while paused.
        await Task.Delay(300);
        var paused = manager.GetProgress()!;
        await Task.Delay(400);

        Assert.Equal(DownloadStage.Paused, paused.CurrentStage);
        Assert.Equal(paused.BytesDownloaded, manager.GetProgress()!.BytesDownloaded);
        // A count strictly between 0 and the total proves the pause came in the middle of the
        // download.
        Assert.InRange(paused.BytesDownloaded, 1, paused.TotalBytesToDownload - 1);
        Assert.False(run.IsCompleted);

        await manager.ResumeAsync();
        var session = await run;

        Assert.Equal(DownloadStage.Completed, session.CurrentStage);
        game.AssertInstalled();
        var total = session.Plan.TotalDownloadBytes;
        Assert.Equal(total, paused.TotalBytesToDownload);
        // After resuming, BytesDownloaded ends exactly at the plan's total, neither short of it
        // nor above it.
        Assert.Equal(total, session.GetProgressSnapshot().BytesDownloaded);
        Assert.Contains(reports, r => r.BytesDownloaded > 0 && r.TotalBytesToDownload == total);
    }

    [Fact]
    public async Task CancelDuringDownloadEndsCancelled()
    {
        using var game = new TestGame();
        game.Server.ChunkDelayMs = 15;
        var manager = new DownloadManager();

        var run = manager.StartDownloadFromVersionInfoAsync("game", "Game", game.Install, game.Manifest);
        await WaitUntil(() => manager.GetProgress()?.BytesDownloaded > 0);
        // The session is captured before cancelling so it can still be inspected after the run
        // throws.
        var session = manager.CurrentSession!;
        await manager.CancelAsync();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.Equal(DownloadStage.Cancelled, session.CurrentStage);
        // No version file is written because the run was cancelled before finalizing.
        Assert.False(File.Exists(Path.Combine(game.Install, "App_version.txt")));

        var first = manager.StartDownloadFromVersionInfoAsync("game", "Game", game.Install, game.Manifest);
        await WaitUntil(() => manager.GetProgress()?.BytesDownloaded > 0);
        var firstSession = manager.CurrentSession!;
        // Starting a second session while the first is downloading cancels the first. The second
        // one, in another folder, still completes and is not marked cancelled.
        var second = await manager.StartDownloadFromVersionInfoAsync("game", "Game", Path.Combine(game.Root, "other"), game.Manifest);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);
        Assert.Equal(DownloadStage.Cancelled, firstSession.CurrentStage);
        Assert.Equal(DownloadStage.Completed, second.CurrentStage);
        Assert.False(second.IsCancelled);
    }

    [Fact]
    public async Task FileMissingOnServerFailsTheSession()
    {
        using var game = new TestGame();
        // Removing one served file makes its download fail and ends the whole session.
        File.Delete(Path.Combine(game.Www, "RepairPatch", "game.exe.lzdat"));
        var manager = new DownloadManager();
        Exception? raised = null;
        manager.DownloadFailed += (_, ex) => raised = ex;

        var thrown = await Assert.ThrowsAsync<Exception>(
            () => manager.StartDownloadFromVersionInfoAsync("game", "Game", game.Install, game.Manifest));

        // The event, the thrown exception and the session's ErrorMessage all refer to the same
        // failure.
        Assert.Same(thrown, raised);
        Assert.Equal(DownloadStage.Failed, manager.CurrentSession!.CurrentStage);
        Assert.Equal(thrown.Message, manager.CurrentSession.ErrorMessage);
    }

    [Fact]
    public async Task ServedFileThatDoesNotMatchTheManifestFailsVerification()
    {
        using var game = new TestGame();
        // The served file no longer matches the manifest hash, so it downloads fine but fails
        // verification with ChecksumMismatch under its manifest path.
        File.WriteAllText(Path.Combine(game.Www, "RepairPatch", "docs", "readme.txt.lzdat"), "Read me LATER.\n");
        var manager = new DownloadManager();

        await Assert.ThrowsAsync<Exception>(
            () => manager.StartDownloadFromVersionInfoAsync("game", "Game", game.Install, game.Manifest));

        var session = manager.CurrentSession!;
        Assert.Equal(DownloadStage.Failed, session.CurrentStage);
        var failed = Assert.Single(session.FailedFiles);
        Assert.Equal("docs/readme.txt", failed.FilePath);
        Assert.Equal(FailureType.VerificationFailed, failed.FailureType);
        Assert.StartsWith(nameof(VerificationFailureReason.ChecksumMismatch), failed.ErrorMessage);
    }

    /// <summary>
    /// Polls every 10 ms for up to 500 rounds, about five seconds, and then asserts the condition
    /// so a timeout fails the test.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++)
            await Task.Delay(10);
        Assert.True(condition());
    }
}
