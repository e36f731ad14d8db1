/*
 * Runs the elevated updater helper in one of two modes chosen by the first of exactly two
 * arguments. In bootstrap mode it first takes the process-wide leases. It then checks its own
 * executable name, validates a public handoff file against the public key and the Program Files
 * roots, confirms the requesting parent process and verifies the package. Next it copies itself
 * into a protected workspace, writes a protected handoff there, starts that copy with
 * --apply-protected and waits for its ready signal. The bootstrap runs under a size-based timeout
 * linked to the caller's token, while a monitor started before the work can cancel it from a
 * cancellation file beside the handoff.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using BusinessAutomationPro.Infrastructure.Updates;

namespace BusinessAutomationPro.Updater;

internal sealed partial class ElevatedUpdaterApplication
{
    /// <summary>
    /// Upper bound in bytes for help content: 1,048,576 = 1024 × 1024, one mebibyte.
    /// </summary>
    internal const long MaximumHelpContentBytes = 1_048_576;
    private static readonly TimeSpan ProcessExitTimeout = TimeSpan.FromMinutes(2);
    private static readonly string UpdaterHelpRelativePath = Path.Combine("HelpContent", "fa-IR", "updater.help.json");
    private readonly string _publicKeyPem;
    private readonly UpdaterAuditLog _audit;
    private readonly TimeProvider _timeProvider;
    private readonly IProgress<UpdaterProgressUpdate>? _progress;
    private readonly UpdaterApplyPreflight _applyPreflight;
    private readonly ProtectedUpdaterProcessHandshake _processHandshake;
    private readonly ProtectedUpdaterExecutableCopier _executableCopier;

    public ElevatedUpdaterApplication(
        string publicKeyPem,
        UpdaterAuditLog audit,
        TimeProvider timeProvider,
        IProgress<UpdaterProgressUpdate>? progress = null,
        WindowsUpdateProcessDrain? processDrain = null)
    {
        _publicKeyPem = publicKeyPem ?? throw new ArgumentNullException(nameof(publicKeyPem));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _progress = progress;
        // The preflight shares this audit log and the optional process drain. Its callback turns
        // each directory-release retry into a progress report carrying the attempt and the maximum
        // attempts. When no progress sink was given, the null-conditional call makes it a no-op.
        _applyPreflight = new UpdaterApplyPreflight(
            _audit,
            processDrain,
            null,
            null,
            diagnostic =>
            {
                _progress?.Report(UpdaterProgressUpdate.WaitingForDirectoryRelease(
                    diagnostic.Attempt,
                    diagnostic.MaximumAttempts));
            });
        _processHandshake = new ProtectedUpdaterProcessHandshake(_audit);
        // Every file operation the copier performs is written to the same audit log through
        // WriteFileOperation.
        _executableCopier = new ProtectedUpdaterExecutableCopier(
            ProtectedUpdaterExecutableCopier.ProductionRetryPolicy,
            _audit.WriteFileOperation);
    }

    /// <summary>
    /// Reset at the start of each RunAsync and set through Fail. The bootstrap path returns its
    /// exit codes without touching it.
    /// </summary>
    public string? LastFailureCode { get; private set; }

    public Task<int> RunAsync(string[] args, CancellationToken cancellationToken)
    {
        // Cleared first so a reused instance never reports the failure code of an earlier run.
        LastFailureCode = null;
        // Both modes take exactly one path after the mode flag, e.g. ["--bootstrap",
        // "C:\\work\\handoff.json"]. Any other count is audited and rejected.
        if (args.Length != 2)
        {
            _audit.Write("UPD-HELPER-ARGS", null);
            return Task.FromResult(Fail(UpdaterExitCode.InvalidArguments, "UPD-HELPER-ARGS"));
        }

        // String switch matching is ordinal and case-sensitive, so "--Bootstrap" falls to the
        // default arm, which fails without writing an audit entry.
        return args[0] switch
        {
            "--bootstrap" => BootstrapAsync(args[1], cancellationToken),
            "--apply-protected" => ApplyProtectedAsync(args[1], cancellationToken),
            _ => Task.FromResult(Fail(UpdaterExitCode.InvalidArguments, "UPD-HELPER-ARGS")),
        };
    }

    private async Task<int> BootstrapAsync(string handoffPath, CancellationToken cancellationToken)
    {
        // Held by the using declaration until the method returns, so a second concurrent bootstrap
        // is refused and its lease status is audited.
        using var bootstrapLease = UpdateProcessCoordinator.TryAcquireBootstrapLease();
        if (!bootstrapLease.IsAcquired)
        {
            _audit.Write("UPD-BOOTSTRAP-CONCURRENT", bootstrapLease.Status.ToString());
            return (int)UpdaterExitCode.BootstrapFailed;
        }
        // The apply lease is only probed: it is released when this block ends. The bootstrap
        // therefore confirms that no apply is running without holding the lease when the protected
        // child later starts.
        using (var applyLease = UpdateProcessCoordinator.TryAcquireApplyLease())
        {
            if (!applyLease.IsAcquired)
            {
                _audit.Write("UPD-BOOTSTRAP-APPLY-ACTIVE", applyLease.Status.ToString());
                return (int)UpdaterExitCode.BootstrapFailed;
            }
        }
        // A null process path throws here, outside the try below, so the exception reaches the
        // caller.
        var helperPath = Environment.ProcessPath
                         ?? throw new InvalidOperationException("The updater process path is unavailable.");
        // The name comparison ignores case, so "businessautomationpro.updater.exe" is accepted.
        if (!string.Equals(Path.GetFileName(helperPath),
                "BusinessAutomationPro.Updater.exe",
                StringComparison.OrdinalIgnoreCase))
        {
            _audit.Write("UPD-BOOTSTRAP-NAME", null);
            return (int)UpdaterExitCode.HandoffRejected;
        }
        var protectedRoot = Path.GetDirectoryName(helperPath)
                            ?? throw new InvalidOperationException("The updater executable has no parent directory.");
        var normalizedProtectedRoot = ElevatedUpdateProtocol.NormalizeDirectory(protectedRoot);
        var publicHandoff = await ElevatedUpdateProtocol.ReadHandoffAsync(
            handoffPath,
            cancellationToken).ConfigureAwait(false);
        // A non-null result is the rejection reason, and it is written to the audit log verbatim.
        var rejection = ElevatedUpdateProtocol.ValidateBootstrapHandoff(
            publicHandoff,
            normalizedProtectedRoot,
            _publicKeyPem,
            ElevatedUpdateProtocol.GetProgramFilesRoots());
        if (rejection is not null)
        {
            _audit.Write("UPD-BOOTSTRAP-REJECTED", rejection);
            return (int)UpdaterExitCode.HandoffRejected;
        }

        // The parent must be the main executable in the same protected directory. Matching both
        // the process id and its start ticks means a later process that reuses the same id does
        // not pass.
        var applicationPath = Path.Combine(normalizedProtectedRoot, "BusinessAutomationPro.exe");
        if (!_processHandshake.ValidateRunningProcessIdentity(
                publicHandoff.ParentProcessId,
                publicHandoff.ParentProcessStartTimeUtcTicks,
                applicationPath))
        {
            _audit.Write("UPD-BOOTSTRAP-PARENT", null);
            return (int)UpdaterExitCode.HandoffRejected;
        }

        // The budget depends on package size. Because the source is linked, either the caller's
        // token or this timeout cancels every step below.
        var timeout = ElevatedUpdateBootstrapTimeoutPolicy.GetTimeout(publicHandoff.PackageSize);
        using var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        operationCancellation.CancelAfter(timeout);
        // This source only stops the monitor. The monitor receives operationCancellation so it can
        // cancel the operation itself, and it is awaited in the finally block.
        using var monitorCancellation = new CancellationTokenSource();
        var monitor = ElevatedUpdateBootstrapControl.MonitorCancellationAsync(
            handoffPath,
            operationCancellation,
            monitorCancellation.Token);
        var token = operationCancellation.Token;
        var workspace = ElevatedUpdateProtocol.GetProtectedWorkspacePath(normalizedProtectedRoot);
        Process? protectedProcess = null;
        Exception? exception = null;
        // Starts as BootstrapFailed, and only the ready-signal branch sets Success.
        var exitCode = (int)UpdaterExitCode.BootstrapFailed;
        try
        {
            if (!await ElevatedUpdateProtocol.VerifyPackageAsync(publicHandoff, token).ConfigureAwait(false))
            {
                _audit.Write("UPD-BOOTSTRAP-PACKAGE", null);
                exitCode = (int)UpdaterExitCode.PackageRejected;
            }
            else
            {
                // Order matters: prepare the workspace, copy the helper, copy help content, write
                // the protected handoff, and only then delete the public handoff and start the
                // child.
                await _applyPreflight.PrepareProtectedWorkspaceAsync(workspace, token).ConfigureAwait(false);
                // Explicit checks between steps, because the help-content copy does not take the
                // token and would otherwise run after a timeout.
                token.ThrowIfCancellationRequested();
                var protectedExecutable = await _executableCopier.CopyAsync(helperPath, workspace, token)
                    .ConfigureAwait(false);
                var protectedHandoff = Path.Combine(workspace, "protected-handoff.json");
                var readyPath = _processHandshake.GetReadyPath(workspace);
                token.ThrowIfCancellationRequested();
                CopyHelpContentToProtectedWorkspace(normalizedProtectedRoot, workspace);
                token.ThrowIfCancellationRequested();
                // The protected handoff carries this bootstrap's process id and UTC start ticks,
                // the same identity pair that was checked for the parent above.
                using var currentBootstrap = Process.GetCurrentProcess();
                var protectedHelperHandoff = publicHandoff.WithProtectedBootstrap(
                    normalizedProtectedRoot,
                    Environment.ProcessId,
                    currentBootstrap.StartTime.ToUniversalTime().Ticks);
                await ElevatedUpdateProtocol.WriteHandoffAsync(
                    protectedHandoff,
                    protectedHelperHandoff,
                    token).ConfigureAwait(false);
                // The public handoff is removed once its protected copy exists. Deletion failures
                // are ignored.
                TryDeleteFile(handoffPath);
                // The child runs the copied executable from the workspace with a normal window.
                // ArgumentList quotes the handoff path if it contains spaces.
                var startInfo = new ProcessStartInfo
                {
                    FileName = protectedExecutable,
                    WorkingDirectory = workspace,
                    UseShellExecute = false,
                    CreateNoWindow = false,
                    WindowStyle = ProcessWindowStyle.Normal,
                };
                startInfo.ArgumentList.Add("--apply-protected");
                startInfo.ArgumentList.Add(protectedHandoff);
                protectedProcess = Process.Start(startInfo);
                if (protectedProcess is null)
                {
                    _audit.Write("UPD-BOOTSTRAP-CHILD", null);
                    exitCode = (int)UpdaterExitCode.BootstrapFailed;
                }
                else if (!await _processHandshake
                             .WaitForReadySignalAsync(protectedProcess, readyPath, token)
                             .ConfigureAwait(false))
                {
                    _processHandshake.TerminateUnreadyProtectedUpdater(protectedProcess);
                    _audit.Write("UPD-BOOTSTRAP-PROTECTED-NOT-READY", null);
                    exitCode = (int)UpdaterExitCode.BootstrapFailed;
                }
                else
                {
                    _audit.Write("UPD-BOOTSTRAP-READY", publicHandoff.Version);
                    exitCode = (int)UpdaterExitCode.Success;
                }
            }
        }
        catch (OperationCanceledException) when (operationCancellation.IsCancellationRequested)
        {
            if (protectedProcess is not null)
            {
                _processHandshake.TerminateUnreadyProtectedUpdater(protectedProcess);
            }
            var cancellationPath = ElevatedUpdateBootstrapControl.GetCancellationPath(handoffPath);
            _audit.Write(
                File.Exists(cancellationPath) ? "UPD-BOOTSTRAP-CANCELLED" : "UPD-BOOTSTRAP-TIMEOUT",
                $"BudgetSeconds={timeout.TotalSeconds:0}");
            exitCode = (int)UpdaterExitCode.BootstrapFailed;
        }
        catch (Exception ex) when (ex is IOException
                                       or UnauthorizedAccessException
                                       or InvalidDataException)
        {
            if (protectedProcess is not null)
            {
                _processHandshake.TerminateUnreadyProtectedUpdater(protectedProcess);
            }
            _audit.Write("UPD-BOOTSTRAP-FAILED", ex.Message);
            exitCode = (int)UpdaterExitCode.BootstrapFailed;
        }
        catch (Exception fault)
        {
            exception = fault;
        }
        finally
        {
            // The monitor is stopped and awaited before the cancellation file is deleted, so the
            // monitor cannot race that deletion. Disposing the process only releases the handle
            // and leaves a ready child running.
            monitorCancellation.Cancel();
            await monitor.ConfigureAwait(false);
            ElevatedUpdateBootstrapControl.TryDeleteCancellation(handoffPath);
            protectedProcess?.Dispose();
        }

        if (exception is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
        }
        return exitCode;
    }

    /// <summary>
    /// Writes result.json into the workspace, replacing any earlier file. FileShare.Read lets
    /// readers open it during the write, and WriteThrough pushes the data past the OS cache.
    /// Property names come from the anonymous type, so they appear as written, e.g. "failureCode".
    /// The timestamp comes from the injected time provider.
    /// </summary>
    private async Task WriteResultAsync(
        string workspace,
        ElevatedUpdateHandoff handoff,
        PortableUpdateResult result,
        CancellationToken cancellationToken)
    {
        var resultPath = Path.Combine(workspace, "result.json");
        await using var stream = new FileStream(
            resultPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.Read,
            16 * 1024,
            FileOptions.Asynchronous | FileOptions.WriteThrough);
        await JsonSerializer.SerializeAsync(stream, new
        {
            schemaVersion = 1,
            version = handoff.Version,
            status = result.Status.ToString(),
            failureCode = result.FailureCode,
            detail = result.Detail,
            backupPath = result.BackupPath,
            updatedAtUtc = _timeProvider.GetUtcNow(),
        }, cancellationToken: cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the failure code for LastFailureCode and returns the numeric exit code.
    /// </summary>
    private int Fail(UpdaterExitCode exitCode, string failureCode)
    {
        LastFailureCode = failureCode;
        return (int)exitCode;
    }

    /// <summary>
    /// True when the path carries the reparse-point attribute, as symbolic links and junctions do.
    /// GetAttributes throws if the path does not exist.
    /// </summary>
    private static bool IsReparsePoint(string path)
        => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// Best-effort delete: a missing file is a no-op, I/O and access errors are swallowed, and
    /// other exceptions still propagate.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
