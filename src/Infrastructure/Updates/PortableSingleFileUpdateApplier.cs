/*
 * Applies a portable update by checking a ZIP package's size and SHA-256, extracting it into a
 * staging folder beside the application folder, and then swapping folders: the current folder is
 * moved to a backup name and staging is moved into its place. ApplyAsync runs CheckRequest and
 * then StageAsync (which calls ExtractAsync), and treats any non-null result from them as the
 * final outcome. Only the root-to-backup move is retried, through TryMoveDirectoryAsync with the
 * injected retry policy, diagnostic writer and contention observer. RecoverAsync runs later: it
 * clears leftover staging and moves the backup back when the root is absent. Both methods derive
 * the staging and backup paths from the root the same way, so they share state only through the
 * file system.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace BusinessAutomationPro.Infrastructure.Updates;

/// <summary>
/// Input for ApplyAsync; the package size and SHA-256 are compared against the actual package
/// bytes. The executable and any additional names must be plain file names that exist at the top
/// level of the extracted package. The limits bound the entry count, the declared and written
/// extraction size, and the free space left on the drive afterwards.
/// </summary>
public sealed record PortableUpdateRequest(
    string ApplicationRoot,
    string UserDataRoot,
    string PackagePath,
    string ExpectedPackageSha256,
    long ExpectedPackageSize,
    string RequiredExecutableName,
    int MaximumEntries = 20000,
    long MaximumExtractedBytes = 2147483648L,
    long MinimumFreeSpaceReserveBytes = 67108864L,
    string? ExpectedProductVersion = null,
    IReadOnlyCollection<string>? AdditionalRequiredFileNames = null);

/// <summary>
/// BackupPath is set on Applied, where the old version is left at the backup path, and on a failed
/// rollback, where the backup is the only copy left.
/// </summary>
public sealed record PortableUpdateResult(PortableUpdateStatus Status, string? FailureCode = null, string? Detail = null,
                                          string? BackupPath = null);

public sealed record PortableUpdateRecoveryResult(PortableUpdateRecoveryStatus Status, string? FailureCode = null,
                                                  string? Detail = null);

/// <summary>
/// Describes one failed or recovered attempt to move a folder. A recovered attempt carries HResult
/// 0 and an empty exception type.
/// </summary>
public sealed record PortableUpdateFileOperationDiagnostic(
    string EventCode,
    string Operation,
    string SourcePath,
    string DestinationPath,
    int Attempt,
    int MaximumAttempts,
    int HResult,
    string ExceptionType);

/// <summary>
/// Linear backoff for locked-folder moves. A policy with N attempts allows N-1 delays, one after
/// each failed attempt except the last.
/// </summary>
public sealed record PortableUpdateDirectoryRetryPolicy
{
    /// <summary>
    /// Worked example: delays of 250, 500, … 2750 ms after attempts 1 to 11 add up to 16.5 s.
    /// Attempts 12 to 47 each wait the 3 s cap, which adds 108 s, so about 124.5 s of waiting
    /// before the 48th attempt, plus any time spent in the observer.
    /// </summary>
    public static PortableUpdateDirectoryRetryPolicy Production { get; } = new(48, TimeSpan.FromMilliseconds(250), TimeSpan.FromSeconds(3));
    private readonly int maximumAttempts;
    private readonly TimeSpan baseDelay;
    private readonly TimeSpan maximumDelay;
    public PortableUpdateDirectoryRetryPolicy(int maximumAttempts, TimeSpan baseDelay, TimeSpan maximumDelay)
    {
        // At least two attempts keeps TryMoveDirectoryAsync's loop finite and guarantees that it
        // retries at least once.
        if (maximumAttempts is < 2 or > 64) throw new ArgumentOutOfRangeException(nameof(maximumAttempts), "Directory retry attempts must be between 2 and 64.");
        if (baseDelay <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(baseDelay));
        if (maximumDelay < baseDelay) throw new ArgumentOutOfRangeException(nameof(maximumDelay), "The maximum delay cannot be shorter than the base delay.");
        if (maximumDelay > TimeSpan.FromSeconds(10)) throw new ArgumentOutOfRangeException(nameof(maximumDelay), "A single directory retry delay cannot exceed ten seconds.");
        this.maximumAttempts = maximumAttempts;
        this.baseDelay = baseDelay;
        this.maximumDelay = maximumDelay;
    }

    public int MaximumAttempts => maximumAttempts;
    public TimeSpan BaseDelay => baseDelay;
    public TimeSpan MaximumDelay => maximumDelay;
    public TimeSpan GetDelay(int failedAttempt)
    {
        // The valid range is 1 to MaximumAttempts-1, because the last failed attempt returns false
        // instead of waiting.
        if (failedAttempt < 1 || failedAttempt >= MaximumAttempts) throw new ArgumentOutOfRangeException(nameof(failedAttempt));
        // The delay is baseDelay times the attempt number, capped at maximumDelay. For example,
        // with 250 ms and a 3 s cap, attempt 5 waits 1250 ms and attempt 20 waits 3000 ms. The
        // double product cannot overflow before Math.Min is applied, and the checked cast guards
        // the conversion back to ticks.
        return TimeSpan.FromTicks(checked((long)Math.Min((double)BaseDelay.Ticks * failedAttempt, MaximumDelay.Ticks)));
    }
}

/// <summary>
/// Swaps the application folder for a verified ZIP package: extracts into the sibling staging
/// folder, moves the root to the sibling backup, then moves staging into the root's place.
/// </summary>
public sealed class PortableSingleFileUpdateApplier
{
    /// <summary>
    /// Appended to the normalized root, so staging and backup sit beside the root in the same
    /// parent folder.
    /// </summary>
    private const string StagingSuffix = ".phase3-staging";
    private const string BackupSuffix = ".phase3-backup";

    private readonly PortableUpdateDirectoryRetryPolicy _retryPolicy;
    private readonly Action<PortableUpdateFileOperationDiagnostic> _writeDiagnostic;
    /// <summary>
    /// Awaited after every failed move with the same diagnostic, before any delay; it receives the
    /// cancellation token, so it can also stop the retries.
    /// </summary>
    private readonly Func<PortableUpdateFileOperationDiagnostic, CancellationToken, ValueTask>
        _observeContentionAsync;

    public PortableSingleFileUpdateApplier(
        PortableUpdateDirectoryRetryPolicy retryPolicy,
        Action<PortableUpdateFileOperationDiagnostic> writeDiagnostic,
        Func<PortableUpdateFileOperationDiagnostic, CancellationToken, ValueTask> observeContentionAsync)
    {
        _retryPolicy = retryPolicy ?? throw new ArgumentNullException(nameof(retryPolicy));
        _writeDiagnostic = writeDiagnostic ?? throw new ArgumentNullException(nameof(writeDiagnostic));
        _observeContentionAsync = observeContentionAsync ??
            throw new ArgumentNullException(nameof(observeContentionAsync));
    }

    /// <summary>
    /// Outcomes: Rejected, InsufficientSpace, Locked or Cancelled leave the root untouched;
    /// RolledBack restores it; Failed leaves it at the backup path. Exceptions of other kinds
    /// propagate once the finally block has run.
    /// </summary>
    public async Task<PortableUpdateResult> ApplyAsync(
        PortableUpdateRequest request,
        Action<PortableUpdateCheckpoint>? checkpointReached,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        string root = ElevatedUpdateProtocol.NormalizeDirectory(request.ApplicationRoot);
        string staging = root + StagingSuffix;
        string backup = root + BackupSuffix;
        try
        {
            // The null-coalescing chain runs StageAsync only when CheckRequest returns null, so a
            // bad request never opens the package.
            PortableUpdateResult? stop = CheckRequest(request, root) ??
                await StageAsync(request, root, staging, checkpointReached, cancellationToken).ConfigureAwait(false);
            if (stop is not null)
            {
                return stop;
            }

            // This is the only retried move, because a locked root can still be reported as Locked
            // with nothing changed.
            if (!await TryMoveDirectoryAsync(
                    root,
                    backup,
                    "CreateBackup",
                    "UPD-APPLY-BACKUP-RETRY",
                    "UPD-APPLY-BACKUP-RECOVERED",
                    "UPD-APPLY-DIRECTORY-LOCKED",
                    cancellationToken).ConfigureAwait(false))
            {
                return new(PortableUpdateStatus.Locked, "UPD-APPLY-DIRECTORY-LOCKED",
                    "The application folder stayed locked; nothing was replaced.");
            }
            checkpointReached?.Invoke(PortableUpdateCheckpoint.BackupCreated);

            // The root is gone from here on, so cancellation is no longer honoured: the new
            // version is activated or the backup is moved back.
            try
            {
                // This move is attempted once, without retry, because the backup must be restored
                // promptly if it fails.
                Directory.Move(staging, root);
            }
            catch (Exception activationException) when (
                activationException is IOException or UnauthorizedAccessException)
            {
                try
                {
                    Directory.Move(backup, root);
                    return new(PortableUpdateStatus.RolledBack, "UPD-APPLY-ACTIVATION-FAILED",
                        activationException.GetType().Name);
                }
                catch (Exception rollbackException) when (
                    rollbackException is IOException or UnauthorizedAccessException)
                {
                    // The backup stays where RecoverAsync looks for it on the next run.
                    return new(PortableUpdateStatus.Failed, "UPD-APPLY-ROLLBACK-FAILED",
                        $"{activationException.GetType().Name}; {rollbackException.GetType().Name}", backup);
                }
            }
            checkpointReached?.Invoke(PortableUpdateCheckpoint.NewVersionActivated);
            return new(PortableUpdateStatus.Applied, BackupPath: backup);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new(PortableUpdateStatus.Cancelled, "UPD-APPLY-CANCELLED",
                "The update was cancelled before the application folder was replaced.");
        }
        finally
        {
            // After a successful activation the staging folder has become the root, so nothing
            // exists at the staging path to delete. After a rejection this removes any partially
            // extracted files.
            TryDeleteDirectory(staging);
        }
    }

    /// <summary>
    /// Meant to run when a previous ApplyAsync may have stopped between the two moves. Only
    /// restoring the backup is retried.
    /// </summary>
    public async Task<PortableUpdateRecoveryResult> RecoverAsync(
        string applicationRoot,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(applicationRoot);
        string root = ElevatedUpdateProtocol.NormalizeDirectory(applicationRoot);
        string backup = root + BackupSuffix;
        // Staging never holds the only copy of a version, so it is discarded unconditionally.
        TryDeleteDirectory(root + StagingSuffix);

        bool rootExists = Directory.Exists(root);
        bool backupExists = Directory.Exists(backup);
        // The existence checks come first because File.GetAttributes throws for a missing path.
        if ((rootExists && IsReparsePoint(root)) || (backupExists && IsReparsePoint(backup)))
        {
            return new(PortableUpdateRecoveryStatus.Rejected, "UPD-RECOVERY-REPARSE-POINT",
                "The application folder or its backup is a reparse point.");
        }
        // An existing root is the activated version, even when the backup beside it was not yet
        // removed.
        if (rootExists)
        {
            return new(backupExists
                ? PortableUpdateRecoveryStatus.PreservedActivatedVersion
                : PortableUpdateRecoveryStatus.NoRecoveryNeeded);
        }
        // With no root and no backup, nothing can be restored.
        if (!backupExists)
        {
            return new(PortableUpdateRecoveryStatus.Failed, "UPD-RECOVERY-NO-VERSION",
                "Neither the application folder nor its backup exists.");
        }

        return await TryMoveDirectoryAsync(
                backup,
                root,
                "RestoreBackup",
                "UPD-RECOVERY-RESTORE-RETRY",
                "UPD-RECOVERY-RESTORE-RECOVERED",
                "UPD-RECOVERY-DIRECTORY-LOCKED",
                cancellationToken).ConfigureAwait(false)
            ? new(PortableUpdateRecoveryStatus.RestoredPreviousVersion)
            : new(PortableUpdateRecoveryStatus.Locked, "UPD-RECOVERY-DIRECTORY-LOCKED",
                "The backup could not be moved back into place.");
    }

    /// <summary>
    /// Returns null when the request may proceed, or a Rejected result otherwise. No files are
    /// changed here.
    /// </summary>
    private static PortableUpdateResult? CheckRequest(PortableUpdateRequest request, string root)
    {
        if (!Directory.Exists(root) || IsReparsePoint(root))
        {
            return Rejected("UPD-APPLY-ROOT", "The application folder is missing or is a reparse point.");
        }
        if (!File.Exists(request.PackagePath) || IsReparsePoint(request.PackagePath))
        {
            return Rejected("UPD-APPLY-PACKAGE-MISSING", "The package is missing or is a reparse point.");
        }
        // GetInvalidFileNameChars includes the directory separators, so a required name cannot
        // point into a subfolder or outside staging.
        if (!GetRequiredFileNames(request).All(IsPlainFileName))
        {
            return Rejected("UPD-APPLY-REQUIRED-NAME", "A required file name is not a plain file name.");
        }

        // The swap moves the whole root, so user data inside it (or a root inside user data) would
        // move with it.
        string userDataRoot = ElevatedUpdateProtocol.NormalizeDirectory(request.UserDataRoot);
        // For example, root C:\App with user data C:\App\Data overlaps, while C:\AppData does not,
        // because the separator is appended before the prefix test.
        if (IsSameOrInside(root, userDataRoot) || IsSameOrInside(userDataRoot, root))
        {
            return Rejected("UPD-APPLY-USER-DATA-OVERLAP",
                "The user-data folder and the application folder contain one another.");
        }
        return null;
    }

    /// <summary>
    /// Returns null once staging holds a complete, checked extraction. Each non-null result leaves
    /// the root untouched; partial staging is deleted by ApplyAsync.
    /// </summary>
    private static async Task<PortableUpdateResult?> StageAsync(
        PortableUpdateRequest request,
        string root,
        string staging,
        Action<PortableUpdateCheckpoint>? checkpointReached,
        CancellationToken cancellationToken)
    {
        // One read-shared handle serves both the hash and the extraction, so the verified bytes
        // are the extracted bytes.
        await using FileStream package = new(
            request.PackagePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The size is compared before hashing, so a package of the wrong length is rejected
        // without reading it.
        if (package.Length != request.ExpectedPackageSize)
        {
            return Rejected("UPD-APPLY-PACKAGE-SIZE", "The package size differs from the manifest.");
        }
        // HashDataAsync reads to the end of the stream, which is why the position is reset before
        // the archive is opened.
        byte[] hash = await SHA256.HashDataAsync(package, cancellationToken).ConfigureAwait(false);
        // Convert.ToHexString emits uppercase, so the ignore-case comparison also accepts a
        // lowercase digest from the manifest.
        if (!string.Equals(Convert.ToHexString(hash), request.ExpectedPackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            return Rejected("UPD-APPLY-PACKAGE-HASH", "The package SHA-256 differs from the manifest.");
        }
        checkpointReached?.Invoke(PortableUpdateCheckpoint.PackageVerified);

        package.Position = 0;
        using ZipArchive archive = new(package, ZipArchiveMode.Read, leaveOpen: true);
        // The entry count and declared sizes are checked from the central directory before
        // anything is written.
        if (archive.Entries.Count > request.MaximumEntries)
        {
            return Rejected("UPD-APPLY-PACKAGE-ENTRIES", "The package has too many entries.");
        }
        long declaredBytes = 0;
        // Example: with a limit of 100, after 60 declared bytes, an entry of 50 fails because 50 >
        // 100-60.
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Written as a subtraction so a forged entry length cannot overflow the sum.
            if (entry.Length > request.MaximumExtractedBytes - declaredBytes)
            {
                return Rejected("UPD-APPLY-PACKAGE-TOO-LARGE", "The package expands past the size limit.");
            }
            declaredBytes += entry.Length;
        }
        // Example: 500 MB free minus 450 MB declared leaves 50 MB, below a 64 MB reserve, so the
        // update reports InsufficientSpace instead of Rejected.
        if (new DriveInfo(root).AvailableFreeSpace - declaredBytes < request.MinimumFreeSpaceReserveBytes)
        {
            return new(PortableUpdateStatus.InsufficientSpace, "UPD-APPLY-DISK-SPACE",
                "The drive lacks room for the extracted package and the free-space reserve.");
        }

        // A staging folder left by an earlier run is removed so that CreateNew in ExtractAsync
        // does not collide with old files. A failure here propagates as an exception.
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, recursive: true);
        }
        Directory.CreateDirectory(staging);
        PortableUpdateResult? extractionFailure = await ExtractAsync(
            archive, staging, request.MaximumExtractedBytes, cancellationToken).ConfigureAwait(false);
        if (extractionFailure is not null)
        {
            return extractionFailure;
        }

        foreach (string name in GetRequiredFileNames(request))
        {
            // Names were checked as plain in CheckRequest, so only the top level of staging is
            // searched.
            if (!File.Exists(Path.Combine(staging, name)))
            {
                return Rejected("UPD-APPLY-REQUIRED-FILE", $"The package lacks {name}.");
            }
        }
        if (request.ExpectedProductVersion is not null)
        {
            // The numeric parts ignore a "+metadata" suffix that the ProductVersion text carries.
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(Path.Combine(staging, request.RequiredExecutableName));
            // The four numeric product parts are compared as one Version, so any single differing
            // part is a mismatch.
            Version packaged = new(info.ProductMajorPart, info.ProductMinorPart, info.ProductBuildPart, info.ProductPrivatePart);
            Version expected = UpdateVersionComparer.Parse(request.ExpectedProductVersion);
            if (packaged != expected)
            {
                return Rejected("UPD-APPLY-PRODUCT-VERSION", $"The package holds version {packaged}, not {expected}.");
            }
        }
        checkpointReached?.Invoke(PortableUpdateCheckpoint.PackageExtracted);
        return null;
    }

    /// <summary>
    /// Writes every entry under staging and returns a Rejected result on the first path or size
    /// violation. The byte count and buffer are shared across all entries.
    /// </summary>
    private static async Task<PortableUpdateResult?> ExtractAsync(
        ZipArchive archive,
        string staging,
        long maximumBytes,
        CancellationToken cancellationToken)
    {
        // The trailing separator makes a sibling folder whose name merely begins with the staging
        // path fail the prefix test.
        string stagingPrefix = staging + Path.DirectorySeparatorChar;
        byte[] buffer = new byte[128 * 1024];
        long writtenBytes = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // GetFullPath resolves ".." segments and rooted entry names before the check, so an
            // entry that climbs out of staging is caught here.
            string destination = Path.GetFullPath(Path.Combine(staging, entry.FullName));
            if (!destination.StartsWith(stagingPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return Rejected("UPD-APPLY-PACKAGE-ENTRY-PATH", "A package entry resolves outside the staging folder.");
            }
            // A directory entry ends with a separator, so its Name is empty.
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using Stream input = entry.Open();
            // With CreateNew, a second entry with the same path throws IOException instead of
            // overwriting the first.
            await using FileStream output = new(
                destination,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                buffer.Length,
                FileOptions.Asynchronous);
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // The declared lengths come from the archive itself, so the bytes really written
                // are held to the same limit.
                writtenBytes += read;
                // The count is cumulative across entries, so the limit applies to the whole
                // package, not to each file.
                if (writtenBytes > maximumBytes)
                {
                    return Rejected("UPD-APPLY-PACKAGE-TOO-LARGE", "The package expands past the size limit.");
                }
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
        }
        return null;
    }

    /// <summary>
    /// Moves a directory, retrying locked-folder failures per the policy. Every failure is written
    /// and observed, the last one under lockedEventCode; false means the attempts ran out.
    /// </summary>
    private async Task<bool> TryMoveDirectoryAsync(
        string source,
        string destination,
        string operation,
        string retryEventCode,
        string recoveredEventCode,
        string lockedEventCode,
        CancellationToken cancellationToken)
    {
        // The policy guarantees at least two attempts, and the last one always returns.
        for (int attempt = 1; ; attempt++)
        {
            // Checked before every attempt, so a cancelled token stops the loop even when no delay
            // is pending.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                Directory.Move(source, destination);
                // A recovery diagnostic is written only after a move that first failed at least
                // once.
                if (attempt > 1)
                {
                    _writeDiagnostic(new PortableUpdateFileOperationDiagnostic(
                        recoveredEventCode,
                        operation,
                        source,
                        destination,
                        attempt,
                        _retryPolicy.MaximumAttempts,
                        0,
                        string.Empty));
                }

                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The last failure is reported under the locked code, and the policy's GetDelay is
                // never asked for that attempt number.
                bool exhausted = attempt == _retryPolicy.MaximumAttempts;
                PortableUpdateFileOperationDiagnostic diagnostic = new(
                    exhausted ? lockedEventCode : retryEventCode,
                    operation,
                    source,
                    destination,
                    attempt,
                    _retryPolicy.MaximumAttempts,
                    exception.HResult,
                    exception.GetType().Name);
                _writeDiagnostic(diagnostic);
                await _observeContentionAsync(diagnostic, cancellationToken).ConfigureAwait(false);
                if (exhausted)
                {
                    return false;
                }
                // Task.Delay throws on cancellation, and ApplyAsync reports that as Cancelled.
                await Task.Delay(_retryPolicy.GetDelay(attempt), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static PortableUpdateResult Rejected(string failureCode, string detail) =>
        new(PortableUpdateStatus.Rejected, failureCode, detail);

    /// <summary>
    /// The executable comes first; a null additional collection yields only the executable.
    /// </summary>
    private static IEnumerable<string> GetRequiredFileNames(PortableUpdateRequest request) =>
        [request.RequiredExecutableName, .. request.AdditionalRequiredFileNames ?? []];

    private static bool IsPlainFileName(string name) =>
        !string.IsNullOrWhiteSpace(name) &&
        name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
        name is not "." and not "..";

    /// <summary>
    /// Case-insensitive, as Windows compares paths.
    /// </summary>
    private static bool IsSameOrInside(string folder, string path) =>
        string.Equals(path, folder, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Throws when the path does not exist, so callers test existence first.
    /// </summary>
    private static bool IsReparsePoint(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// Best effort, so cleanup never replaces the real outcome; RecoverAsync removes a leftover.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        // Only IOException and UnauthorizedAccessException are swallowed; any other exception
        // still propagates.
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
