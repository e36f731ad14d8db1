/*
 * Empties the updater workspace directory by deleting it and then recreating it. Deletion is
 * retried according to the retry policy when it fails with IOException or
 * UnauthorizedAccessException, and each failure is reported twice: first to the diagnostic writer,
 * then to the awaited contention observer. The path must not be a reparse point, either before
 * deletion or after recreation. The copier expects this state: an existing workspace with no
 * updater executable in it.
 */
using System.IO;

namespace BusinessAutomationPro.Infrastructure.Updates;

internal sealed class ProtectedUpdateWorkspacePreparer
{
    private readonly PortableUpdateDirectoryRetryPolicy _retryPolicy;
    private readonly Action<PortableUpdateFileOperationDiagnostic> _writeDiagnostic;
    private readonly Func<PortableUpdateFileOperationDiagnostic, CancellationToken, ValueTask>
        _observeContentionAsync;

    internal ProtectedUpdateWorkspacePreparer(
        PortableUpdateDirectoryRetryPolicy retryPolicy,
        Action<PortableUpdateFileOperationDiagnostic> writeDiagnostic,
        Func<PortableUpdateFileOperationDiagnostic, CancellationToken, ValueTask> observeContentionAsync)
    {
        _retryPolicy = retryPolicy ?? throw new ArgumentNullException(nameof(retryPolicy));
        _writeDiagnostic = writeDiagnostic ?? throw new ArgumentNullException(nameof(writeDiagnostic));
        _observeContentionAsync = observeContentionAsync ??
            throw new ArgumentNullException(nameof(observeContentionAsync));
    }

    internal async Task PrepareAsync(string workspace, CancellationToken cancellationToken)
    {
        // Every check, the delete and the create all act on this one absolute path; a relative
        // input is resolved against the current directory.
        string normalizedWorkspace = Path.GetFullPath(workspace);
        for (int attempt = 1; attempt <= _retryPolicy.MaximumAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A missing workspace ends the loop without deleting anything, so the method simply
            // creates the directory.
            if (!Directory.Exists(normalizedWorkspace))
            {
                break;
            }
            // This check runs on every attempt before the delete. Its InvalidDataException does
            // not match the retry filter, so it ends the method at once.
            if (IsReparsePoint(normalizedWorkspace))
            {
                throw new InvalidDataException("The protected updater workspace is a reparse point.");
            }

            try
            {
                Directory.Delete(normalizedWorkspace, recursive: true);
                // The recovered diagnostic is written only when at least one earlier attempt
                // failed.
                if (attempt > 1)
                {
                    _writeDiagnostic(new PortableUpdateFileOperationDiagnostic(
                        "UPD-BOOTSTRAP-WORKSPACE-DELETE-RECOVERED",
                        "PrepareProtectedWorkspace",
                        normalizedWorkspace,
                        null,
                        attempt,
                        _retryPolicy.MaximumAttempts,
                        0,
                        string.Empty));
                }

                break;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // With MaximumAttempts 3, attempts 1 and 2 report RETRY and wait, and attempt 3
                // reports LOCKED and rethrows.
                bool exhausted = attempt == _retryPolicy.MaximumAttempts;
                PortableUpdateFileOperationDiagnostic diagnostic = new(
                    exhausted ? "UPD-BOOTSTRAP-WORKSPACE-LOCKED" : "UPD-BOOTSTRAP-WORKSPACE-RETRY",
                    "PrepareProtectedWorkspace",
                    normalizedWorkspace,
                    null,
                    attempt,
                    _retryPolicy.MaximumAttempts,
                    exception.HResult,
                    exception.GetType().Name);
                // Exceptions thrown by the writer or the observer are not caught here; they
                // replace the delete failure and end the method.
                _writeDiagnostic(diagnostic);
                await _observeContentionAsync(diagnostic, cancellationToken).ConfigureAwait(false);
                if (exhausted)
                {
                    throw;
                }
                // Cancellation during the wait throws instead of starting another attempt.
                await Task.Delay(_retryPolicy.GetDelay(attempt), cancellationToken).ConfigureAwait(false);
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(normalizedWorkspace);
        // Checked again after creation because the path can change between the delete and the
        // create.
        if (IsReparsePoint(normalizedWorkspace))
        {
            throw new InvalidDataException("The protected updater workspace became a reparse point.");
        }
    }

    /// <summary>
    /// Only the reparse-point attribute flag is tested. File.GetAttributes throws if the path does
    /// not exist.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        FileAttributes attributes = File.GetAttributes(path);
        return (attributes & FileAttributes.ReparsePoint) != 0;
    }
}
