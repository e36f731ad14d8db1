/*
 * Runs the elevated Updater's pre-apply and cleanup steps: it records helper processes that belong
 * to the installation while the launching processes shut down, waits for them to exit, deletes the
 * previous sibling backup folder with retries, and hands workspace preparation to a preparer. All
 * directory retries share one retry policy and one contention observer. Each failure goes to the
 * audit log as exception type names and HResult values, not messages. The observer passes each
 * retry diagnostic to an optional progress callback, and on the first and last attempt it also
 * runs a file-lock inspection. Capture is meant to run before the root processes exit; waiting and
 * backup removal come after.
 */
using System.ComponentModel;
using System.IO;
using BusinessAutomationPro.Infrastructure.Updates;

namespace BusinessAutomationPro.Updater;

/// <summary>
/// Performs destructive-update preflight checks and rollback-only operations
/// with the elevated Updater process, not the standard application.
/// </summary>
internal sealed class UpdaterApplyPreflight
{
    /// <summary>
    /// Upper bound passed to the process drain for helper processes to exit before the wait reports
    /// the processes still running.
    /// </summary>
    private static readonly TimeSpan DependentProcessExitTimeout =
        TimeSpan.FromSeconds(20);

    private readonly UpdaterAuditLog _audit;
    private readonly WindowsUpdateProcessDrain _processDrain;
    private readonly WindowsUpdateFileLockInspector _fileLockInspector;
    private readonly PortableUpdateDirectoryRetryPolicy _directoryRetryPolicy;
    /// <summary>
    /// Optional observer for retry diagnostics. It may be null, and any exception it throws is
    /// caught in ReportContentionProgress.
    /// </summary>
    private readonly Action<PortableUpdateFileOperationDiagnostic>? _contentionProgress;
    private readonly ProtectedUpdateWorkspacePreparer _workspacePreparer;

    /// <summary>
    /// Only the audit log is required. Each other dependency falls back to a default instance or to
    /// the production retry policy, so callers can inject test doubles.
    /// </summary>
    public UpdaterApplyPreflight(
        UpdaterAuditLog audit,
        WindowsUpdateProcessDrain? processDrain = null,
        WindowsUpdateFileLockInspector? fileLockInspector = null,
        PortableUpdateDirectoryRetryPolicy? directoryRetryPolicy = null,
        Action<PortableUpdateFileOperationDiagnostic>? contentionProgress = null)
    {
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _processDrain = processDrain ?? new WindowsUpdateProcessDrain();
        _fileLockInspector = fileLockInspector ?? new WindowsUpdateFileLockInspector();
        _directoryRetryPolicy = directoryRetryPolicy
            ?? PortableUpdateDirectoryRetryPolicy.Production;
        _contentionProgress = contentionProgress;
        // The preparer gets the same retry policy, audit writer and contention observer, so
        // workspace retries are reported and lock-inspected the same way as backup removal. It is
        // built last because it captures the fields set above.
        _workspacePreparer = new ProtectedUpdateWorkspacePreparer(
            _directoryRetryPolicy,
            _audit.WriteFileOperation,
            ObserveDirectoryContentionAsync);
    }

    /// <summary>
    /// Captures installation-scoped processes before the root host can exit.
    /// </summary>
    public async Task<UpdaterDependentProcessCaptureResult>
        CaptureDependentProcessesAcrossShutdownAsync(
            ElevatedUpdateHandoff handoff,
            Func<CancellationToken, Task> waitForRootsExitAsync,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(handoff);
        ArgumentNullException.ThrowIfNull(waitForRootsExitAsync);

        // Flags a root whose folder name repeats its parent's name, compared without regard to
        // case, such as ...\Tool\Tool or ...\tool\TOOL. The result is only audited; capture still
        // goes ahead.
        if (HasDuplicatedNestedDirectoryName(handoff.ApplicationRoot))
        {
            _audit.Write("UPD-APPLY-NESTED-INSTALL-ROOT",
                handoff.ApplicationRoot);
        }

        try
        {
            // The first list holds the parent and bootstrap process ids as roots. The second list
            // holds this Updater's own id. The caller's delegate decides when the roots are
            // treated as gone.
            IReadOnlyList<TrackedUpdateProcess> processes =
                await _processDrain.CaptureDescendantsAcrossRootShutdownAsync(
                    [handoff.ParentProcessId, handoff.BootstrapProcessId],
                    [Environment.ProcessId],
                    waitForRootsExitAsync,
                    cancellationToken).ConfigureAwait(false);
            _audit.Write(
                "UPD-APPLY-DEPENDENTS-CAPTURED",
                FormatTrackedProcesses(processes));
            return new UpdaterDependentProcessCaptureResult(
                true,
                processes,
                null);
        }
        catch (Win32Exception exception)
        {
            // Formats the HResult as an unsigned value with eight hex digits, so a negative
            // HResult is written as 0x8xxxxxxx instead of a signed number.
            _audit.Write(
                "UPD-APPLY-PROCESS-INSPECTION",
                $"HResult=0x{unchecked((uint)exception.HResult):X8}; " +
                $"ExceptionType={exception.GetType().Name}");
            // Reports failure with an empty process list and the audit code as the reason. Only
            // Win32Exception is turned into a result; any other exception reaches the caller.
            return new UpdaterDependentProcessCaptureResult(
                false,
                Array.Empty<TrackedUpdateProcess>(),
                "UPD-APPLY-PROCESS-INSPECTION");
        }
    }

    /// <summary>
    /// Waits for application helper processes so rollback can drain them after
    /// an apply failure.
    /// </summary>
    public async Task<UpdateProcessDrainResult> WaitForDependentProcessesAsync(
        IReadOnlyCollection<TrackedUpdateProcess> processes,
        CancellationToken cancellationToken)
    {
        // Uses the fixed 20-second timeout and sends each termination event to the audit log.
        UpdateProcessDrainResult drainResult = await WindowsUpdateProcessDrain.WaitForExitAsync(
                processes,
                DependentProcessExitTimeout,
                cancellationToken,
                _audit.WriteProcessTermination)
            .ConfigureAwait(false);
        // An incomplete drain logs only the first 32 remaining processes plus their full count.
        // The result goes back unchanged so the caller can act on RemainingProcesses.
        if (!drainResult.Completed)
        {
            _audit.Write(
                "UPD-APPLY-DEPENDENT-PROCESSES",
                FormatTrackedProcesses(drainResult.RemainingProcesses));
            return drainResult;
        }

        _audit.Write(
            "UPD-APPLY-DEPENDENTS-DRAINED",
            $"Count={processes.Count}");
        return drainResult;
    }

    /// <summary>
    /// Returns true when the backup folder is absent or was deleted, and false when every attempt
    /// hit a lock or access error. It throws InvalidDataException when the path is not the expected
    /// sibling or is a reparse point, and it throws on cancellation.
    /// </summary>
    public async Task<bool> RemovePreviousBackupAsync(
        string backupPath,
        string applicationRoot,
        CancellationToken cancellationToken)
    {
        // A missing folder counts as success before any path validation, so there is nothing to
        // delete.
        if (!Directory.Exists(backupPath))
        {
            return true;
        }

        // The only accepted backup is the normalized application root with ".phase3-backup"
        // appended, compared without regard to case. A root that normalizes to C:\Apps\Tool
        // accepts only C:\Apps\Tool.phase3-backup. A reparse point is rejected so a recursive
        // delete cannot follow a link.
        string expectedBackup = ElevatedUpdateProtocol
            .NormalizeDirectory(applicationRoot) + ".phase3-backup";
        if (!string.Equals(
                ElevatedUpdateProtocol.NormalizeDirectory(backupPath),
                expectedBackup,
                StringComparison.OrdinalIgnoreCase) ||
            IsReparsePoint(backupPath))
        {
            throw new InvalidDataException(
                "The previous backup path is not a trusted sibling directory.");
        }

        // With MaximumAttempts = 3, a lock on attempts 1 and 2 writes RETRY diagnostics and waits
        // between tries. A lock on attempt 3 writes LOCKED and returns false.
        for (int attempt = 1; attempt <= _directoryRetryPolicy.MaximumAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Directory.Exists(backupPath))
            {
                return true;
            }
            // Checked again on every attempt because the folder can change between the first
            // validation and a later retry.
            if (IsReparsePoint(backupPath))
            {
                throw new InvalidDataException(
                    "The previous backup path became a reparse point during cleanup.");
            }

            try
            {
                Directory.Delete(backupPath, recursive: true);
                // A success after at least one failure is logged as recovered, with HResult 0 and
                // an empty exception type, because there is no error to record.
                if (attempt > 1)
                {
                    _audit.WriteFileOperation(new PortableUpdateFileOperationDiagnostic(
                        "UPD-APPLY-DIRECTORY-DELETE-RECOVERED",
                        "RemovePreviousBackup",
                        backupPath,
                        null,
                        attempt,
                        _directoryRetryPolicy.MaximumAttempts,
                        0,
                        string.Empty));
                }

                return true;
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException)
            {
                // Only IOException and UnauthorizedAccessException are retried. Any other
                // exception ends the loop and reaches the caller.
                bool exhausted = attempt == _directoryRetryPolicy.MaximumAttempts;
                PortableUpdateFileOperationDiagnostic diagnostic =
                    new(
                        exhausted ? "UPD-APPLY-DIRECTORY-LOCKED" : "UPD-APPLY-DIRECTORY-RETRY",
                        "RemovePreviousBackup",
                        backupPath,
                        null,
                        attempt,
                        _directoryRetryPolicy.MaximumAttempts,
                        exception.HResult,
                        exception.GetType().Name);
                _audit.WriteFileOperation(diagnostic);
                // Runs on every failed attempt. The observer itself limits lock inspection to the
                // first and last attempt.
                await ObserveDirectoryContentionAsync(
                        diagnostic,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Returns before the delay so the final failure does not wait for nothing.
                if (exhausted)
                {
                    return false;
                }

                // The delay for each attempt comes from the policy. Cancelling during the wait
                // ends the method with a cancellation exception, not false.
                await Task.Delay(
                        _directoryRetryPolicy.GetDelay(attempt),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        // Reached only when MaximumAttempts is below 1 and the loop never runs. Every pass of a
        // running loop returns or continues.
        return false;
    }

    /// <summary>
    /// Delegates protected workspace preparation to the Infrastructure preparer.
    /// </summary>
    public Task PrepareProtectedWorkspaceAsync(
        string workspace,
        CancellationToken cancellationToken) =>
        _workspacePreparer.PrepareAsync(workspace, cancellationToken);

    /// <summary>
    /// Reports retry/exhaustion progress for locked directory operations and
    /// inspects file locks on the first and final attempts.
    /// </summary>
    public ValueTask ObserveDirectoryContentionAsync(
        PortableUpdateFileOperationDiagnostic diagnostic,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(diagnostic);
        cancellationToken.ThrowIfCancellationRequested();

        ReportContentionProgress(diagnostic);
        // With MaximumAttempts = 5, attempts 1 and 5 run the lock inspector and attempts 2 to 4
        // only report progress. With MaximumAttempts = 1, the single attempt is inspected once.
        if (diagnostic.Attempt != 1 &&
            diagnostic.Attempt != diagnostic.MaximumAttempts)
        {
            return ValueTask.CompletedTask;
        }

        UpdateFileLockInspectionResult inspection =
            _fileLockInspector.Inspect(
                diagnostic.SourcePath,
                cancellationToken);
        _audit.WriteFileLockInspection(diagnostic, inspection);
        return ValueTask.CompletedTask;
    }

    private void ReportContentionProgress(
        PortableUpdateFileOperationDiagnostic diagnostic)
    {
        // An exception from the caller's progress callback is written to Trace as its type name
        // only and then swallowed, so it cannot break the retry loop that called the observer.
        try
        {
            _contentionProgress?.Invoke(diagnostic);
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.WriteLine(
                "[ElevatedUpdater] " +
                "Boundary=contention-progress; " +
                $"ExceptionType={exception.GetType().Name}");
        }
    }

    /// <summary>
    /// A root whose DirectoryInfo has no parent, such as a drive root, yields false.
    /// </summary>
    private static bool HasDuplicatedNestedDirectoryName(string applicationRoot)
    {
        DirectoryInfo directory = new(
            ElevatedUpdateProtocol.NormalizeDirectory(applicationRoot));
        return directory.Parent is not null &&
            string.Equals(directory.Name, directory.Parent.Name,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lists at most 32 processes as name:id, while Count reports the full total. For 40 processes
    /// the entry reads Count=40 followed by 32 pairs.
    /// </summary>
    private static string FormatTrackedProcesses(
        IReadOnlyCollection<TrackedUpdateProcess> processes)
    {
        string summary = string.Join(",", processes
            .Take(32)
            .Select(process =>
                $"{process.ProcessName}:{process.ProcessId}"));
        return $"Count={processes.Count}; Processes={summary}";
    }
    private static bool IsReparsePoint(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
}
