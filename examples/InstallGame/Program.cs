// Installs or updates a game from a manifest URL into a folder with GameLauncherCore.
// Usage: dotnet run --project examples/InstallGame -- <manifest URL> <install folder>
using GameLauncherCore.DownloadMonitor.Models;
using GameLauncherCore.DownloadMonitor.Services;

// Exactly two arguments are required. Any other count prints the usage line and exits with code 2,
// which keeps it apart from code 1, used below for a failed or cancelled run.
if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: InstallGame <manifest URL> <install folder>");
    return 2;
}

var manager = new DownloadManager(Console.WriteLine);
manager.StageChanged += (_, stage) => Console.WriteLine($"Stage: {stage}");
manager.FilesDownloadedCountChanged += (_, e) => Console.WriteLine($"Downloaded {e.downloaded}/{e.total}");
manager.FilesProcessedCountChanged += (_, e) => Console.WriteLine($"Processed {e.processed}/{e.total}");
Console.CancelKeyPress += (_, e) =>
{
    // Setting Cancel keeps the process alive after Ctrl+C so CancelAsync can stop the run; the
    // awaited start call then ends with an OperationCanceledException, handled in the catch.
    e.Cancel = true;
    _ = manager.CancelAsync();
};

// The manifest is kept as manifest.xml inside the full install path, and the session's install
// folder is the folder that holds it.
var localManifestPath = Path.Combine(Path.GetFullPath(args[1]), "manifest.xml");
try
{
    PrintResult(await manager.StartDownloadAsync("game", "Game", localManifestPath, args[0]));
    return 0;
}
catch (Exception ex)
{
    Console.WriteLine(ex is OperationCanceledException ? "Cancelled." : $"Failed: {ex.Message}");
    // CurrentSession is null when the failure comes before a session exists, such as when the
    // fetched text is not a manifest.
    if (manager.CurrentSession is { } session)
    {
        foreach (var failed in session.FailedFiles)
            Console.WriteLine($"  {failed.FilePath}: {failed.ErrorMessage}");
        PrintResult(session);
    }
    return 1;
}

static void PrintResult(DownloadSession session)
{
    var progress = session.Progress;
    Console.WriteLine($"Final stage: {session.CurrentStage}; " +
        $"downloaded {progress.FilesDownloaded}/{progress.TotalFilesToDownload}, " +
        $"processed {progress.FilesProcessed}/{progress.TotalFilesToProcess}");
}
