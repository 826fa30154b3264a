using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncherCore.DownloadMonitor.Services;

public enum MirrorAttemptOutcome
{
    Success,
    MirrorEligible,
    RetrySameUrl,
    UserCancelled,
}

/// <summary>
/// Classifies download failures for layered mirrors: only network/DNS/TLS-style failures and eligible HTTP statuses
/// lead to a mirror switch, except when the failure is ambiguous (transport/read-side <see cref="IOException"/> that is not <see cref="HttpRequestException"/>).
/// </summary>
public static class MirrorEligibilityClassifier
{
    public static MirrorAttemptOutcome Classify(Exception ex, CancellationToken userCancellationToken)
    {
        // Only cancellation the user requested counts as UserCancelled; a cancellation with the
        // token unset is treated as a timeout below.
        if (ex is OperationCanceledException && userCancellationToken.IsCancellationRequested)
            return MirrorAttemptOutcome.UserCancelled;

        // Generic transport IO during body read is ambiguous - do not treat as definitive mirror absence.
        if (ex is IOException && ex is not HttpRequestException)
            return MirrorAttemptOutcome.RetrySameUrl;

        // Order matters: IOException is checked before HttpRequestException, and a
        // TaskCanceledException only reaches here when the user did not cancel.
        if (ex is SocketException)
            return MirrorAttemptOutcome.MirrorEligible;

        if (ex is TaskCanceledException)
            return MirrorAttemptOutcome.MirrorEligible;

        if (ex is HttpRequestException hre)
        {
            // No status code means the request failed before a response, such as DNS or TLS
            // failure, so another mirror may succeed.
            if (!hre.StatusCode.HasValue)
                return MirrorAttemptOutcome.MirrorEligible;

            var code = (int)hre.StatusCode.Value;
            if (code >= 500)
                return MirrorAttemptOutcome.MirrorEligible;
            if (code == 403)
                return MirrorAttemptOutcome.MirrorEligible;
            if (code == 451)
                return MirrorAttemptOutcome.MirrorEligible;
            if (code == 404)
                return MirrorAttemptOutcome.MirrorEligible;
            if (code == 408)
                return MirrorAttemptOutcome.MirrorEligible;

            // Remaining codes, such as 401 or 429, are retried on the same address rather than
            // switching mirrors.
            return MirrorAttemptOutcome.RetrySameUrl;
        }

        return MirrorAttemptOutcome.RetrySameUrl;
    }
}
