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
        manager.StageChanged += (_, stage) => { lock (stages) stages.Add(stage); };
        manager.FilesDownloadedCountChanged += (_, count) => { lock (downloaded) downloaded.Add(count); };

        var session = await manager.StartDownloadFromVersionInfoAsync("game", "Game", game.Install, game.Manifest);

        Assert.Equal(DownloadStage.Completed, session.CurrentStage);
        Assert.Equal(
            [DownloadStage.Analyzing, DownloadStage.Planning, DownloadStage.Downloading, DownloadStage.Processing,
             DownloadStage.Finalizing, DownloadStage.Verifying, DownloadStage.Completed],
            stages.Distinct());
        game.AssertInstalled();
        Assert.Single(session.Plan.SmartBundles);
        Assert.Equal(2, session.Plan.DirectFiles.Count);
        Assert.Equal("1.2.3", File.ReadAllText(Path.Combine(game.Install, "App_version.txt")));
        Assert.True(File.Exists(Path.Combine(game.Install, ".bundle_installed")));
        Assert.False(Directory.Exists(session.DownloadsDirectory));
        Assert.Equal((3, 3), downloaded.MaxBy(d => d.downloaded));
        Assert.Empty(session.FailedFiles);
    }
}
