namespace GameLauncherCore.DownloadMonitor.Interfaces;

/// <summary>
/// Minimal sink for mirror attempt telemetry. Implementations must never include secret headers or credentials in URLs.
/// </summary>
public interface IMirrorTelemetrySink
{
    /// <summary>
    /// outcome is free text here; url should be passed already stripped of credentials.
    /// </summary>
    void TrackAttempt(string resourceType, string url, string outcome, long latencyMs);

    /// <summary>
    /// attemptsBefore counts the failed attempts before winningUrl succeeded.
    /// </summary>
    void TrackUsed(string resourceType, string winningUrl, int attemptsBefore, long totalLatencyMs, long bytesDownloaded);
}

/// <summary>
/// No-op sink for headless builds/tests. Success URLs are never persisted by this type.
/// </summary>
public sealed class NoOpMirrorTelemetrySink : IMirrorTelemetrySink
{
    /// <summary>
    /// Stateless, so one shared instance serves every caller.
    /// </summary>
    public static readonly NoOpMirrorTelemetrySink Instance = new();

    public NoOpMirrorTelemetrySink()
    {
    }

    public void TrackAttempt(string resourceType, string url, string outcome, long latencyMs)
    {
    }

    public void TrackUsed(string resourceType, string winningUrl, int attemptsBefore, long totalLatencyMs,
                          long bytesDownloaded)
    {
    }
}
