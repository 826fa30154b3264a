/*
 * Checks installed files against a version manifest: each entry must exist, have the expected
 * length and, when a hash is listed, match it. VerifySessionAsync hands the session's file list
 * and install directory to VerifyFilesAsync, which checks all files concurrently and gathers
 * failures and counts into one VerificationResult under a lock, raising an event per failure and
 * batched progress events. VerifyFileAsync checks one path against a given size and xxHash64.
 */
using GameLauncherCore.DownloadMonitor.Interfaces;
using GameLauncherCore.DownloadMonitor.Models;
using System.Diagnostics;

namespace GameLauncherCore.DownloadMonitor.Services;

public class FileVerifier(Action<string>? logger = null) : IFileVerifier
{
    private readonly Action<string>? _logger = logger;

    public event EventHandler<(int current, int total)>? ProgressChanged;
    public event EventHandler<VerificationFailure>? FileVerificationFailed;

    public async Task<VerificationResult> VerifySessionAsync(DownloadSession session, CancellationToken cancellationToken = default)
    {
        if (session.VersionInfo == null)
        {
            throw new ArgumentException("Session has no VersionInfo");
        }

        Log($"[Stage 5] Starting verification of {session.VersionInfo.Files.Count} files...");

        return await VerifyFilesAsync(
            session.VersionInfo.Files,
            session.InstallDirectory,
            cancellationToken);
    }

    /// <summary>
    /// Starts a check for every file at once with no concurrency cap. Per-file errors become
    /// failure entries instead of exceptions, so only cancellation escapes, and then no result is
    /// returned.
    /// </summary>
    public async Task<VerificationResult> VerifyFilesAsync(
        IEnumerable<VersionItem> files,
        string rootPath,
        CancellationToken cancellationToken = default)
    {
        var result = new VerificationResult();
        var stopwatch = Stopwatch.StartNew();

        // Materialised once so the total and the enumeration see the same items, even for a lazy
        // sequence.
        var fileList = files.ToList();
        var totalFiles = fileList.Count;
        var verifiedCount = 0;
        // Guards the shared result and counter, since the per-file continuations can finish on
        // different threads.
        var lockObject = new object();

        Log($"[Stage 5] Verifying {totalFiles} files...");

        await Task.WhenAll(fileList.Select(async file =>
        {
            // Checked only before each file starts; once the token is set, later files throw and
            // WhenAll rethrows.
            if (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            var filePath = Path.Combine(rootPath, file.Path);
            var failure = await VerifyFileInternalAsync(filePath, file, cancellationToken);

            lock (lockObject)
            {
                if (failure != null)
                {
                    result.FailedFiles.Add(failure);
                    FileVerificationFailed?.Invoke(this, failure);
                }
                else
                {
                    result.FilesPassedCount++;
                    // Passed bytes use the manifest size, which equals the actual length for any
                    // file that got this far.
                    result.TotalBytesVerified += file.FileSize;
                }

                verifiedCount++;
                result.TotalFilesVerified = verifiedCount;

                // Progress is reported every 100 files and once at the end: 250 files give events
                // at 100, 200 and 250.
                if (verifiedCount % 100 == 0 || verifiedCount == totalFiles)
                {
                    ProgressChanged?.Invoke(this, (verifiedCount, totalFiles));
                    Log($"[Stage 5] Verified {verifiedCount}/{totalFiles} files");
                }
            }
        }));

        stopwatch.Stop();
        // Measures the whole concurrent run, not the sum of per-file times.
        result.VerificationTime = stopwatch.Elapsed;

        Log($"[Stage 5] Verification complete: {result.FilesPassedCount} passed, {result.FilesFailedCount} failed");

        return result;
    }

    /// <summary>
    /// Returns only true or false, not a reason; the size must match exactly and an empty checksum
    /// skips hashing. Only xxHash64 is computed, so an MD5 value passed as expectedChecksum never
    /// matches.
    /// </summary>
    public async Task<bool> VerifyFileAsync(
        string filePath,
        long expectedSize,
        string expectedChecksum,
        CancellationToken cancellationToken = default)
    {
        var fileInfo = new FileInfo(filePath);

        if (!fileInfo.Exists)
        {
            return false;
        }

        if (fileInfo.Length != expectedSize)
        {
            return false;
        }

        if (string.IsNullOrEmpty(expectedChecksum))
        {
            return true;
        }

        var actualChecksum = await Task.Run(() => PatchUtils.XxHash64(fileInfo), cancellationToken);
        return string.Equals(actualChecksum, expectedChecksum, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null on success, or a failure naming the first check that failed in the order
    /// existence, size, hash, so the hash is computed only for files of the right length.
    /// </summary>
    private async Task<VerificationFailure?> VerifyFileInternalAsync(
        string filePath,
        VersionItem expected,
        CancellationToken cancellationToken)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);

            if (!fileInfo.Exists)
            {
                return new VerificationFailure
                {
                    FilePath = expected.Path,
                    Reason = VerificationFailureReason.FileNotFound,
                    ExpectedSize = expected.FileSize,
                    ActualSize = 0
                };
            }

            if (fileInfo.Length != expected.FileSize)
            {
                return new VerificationFailure
                {
                    FilePath = expected.Path,
                    Reason = VerificationFailureReason.SizeMismatch,
                    ExpectedSize = expected.FileSize,
                    ActualSize = fileInfo.Length
                };
            }

            // Verify checksum (prefer XxHash64, fallback to MD5)
            var expectedHash = !string.IsNullOrEmpty(expected.XxHash64) ? expected.XxHash64 : expected.Md5Hash;

            // With neither hash listed, a file that exists with the right size passes.
            if (!string.IsNullOrEmpty(expectedHash))
            {
                // The algorithm follows the expected hash chosen above: MD5 is computed only when
                // no xxHash64 is given.
                var actualHash = await Task.Run(() =>
                    string.IsNullOrEmpty(expected.XxHash64)
                        ? PatchUtils.Md5Hash(fileInfo)
                        : PatchUtils.XxHash64(fileInfo), cancellationToken);

                if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    return new VerificationFailure
                    {
                        FilePath = expected.Path,
                        Reason = VerificationFailureReason.ChecksumMismatch,
                        ExpectedChecksum = expectedHash,
                        ActualChecksum = actualHash,
                        ExpectedSize = expected.FileSize,
                        ActualSize = fileInfo.Length
                    };
                }
            }

            return null; // File verified successfully
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any read error is reported as ReadError with the exception message stored in
            // ActualChecksum; ActualSize is left at its default.
            return new VerificationFailure
            {
                FilePath = expected.Path,
                Reason = VerificationFailureReason.ReadError,
                ExpectedSize = expected.FileSize,
                ActualChecksum = ex.Message
            };
        }
    }

    private void Log(string message)
    {
        _logger?.Invoke(message);
    }
}
