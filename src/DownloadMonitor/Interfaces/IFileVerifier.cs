/*
 * Checks files against an expected size and hash: a whole session, manifest entries under a root,
 * or one path. Each failure appears in VerificationResult and through FileVerificationFailed, with
 * a reason such as a missing file, a size mismatch or a checksum mismatch.
 */
using GameLauncherCore.DownloadMonitor.Models;

namespace GameLauncherCore.DownloadMonitor.Interfaces;

public interface IFileVerifier
{
    event EventHandler<(int current, int total)>? ProgressChanged;
    event EventHandler<VerificationFailure>? FileVerificationFailed;

    Task<VerificationResult> VerifySessionAsync(DownloadSession session, CancellationToken cancellationToken = default);

    Task<VerificationResult> VerifyFilesAsync(
        IEnumerable<VersionItem> files,
        string rootPath,
        CancellationToken cancellationToken = default);

    Task<bool> VerifyFileAsync(
        string filePath,
        long expectedSize,
        string expectedChecksum,
        CancellationToken cancellationToken = default);
}
