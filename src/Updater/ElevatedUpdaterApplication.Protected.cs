using System.IO;
using BusinessAutomationPro.Infrastructure.Updates;
using Microsoft.Win32;

namespace BusinessAutomationPro.Updater;

internal sealed partial class ElevatedUpdaterApplication
{
    /// <summary>
    /// The protected copy's job: checks the protected handoff and the bootstrap that wrote it,
    /// signals ready, waits for the desktop program, the bootstrap and their children to exit,
    /// recovers an interrupted update, swaps the install folder and writes result.json.
    /// </summary>
    private async Task<int> ApplyProtectedAsync(string handoffPath, CancellationToken cancellationToken)
    {
        _progress?.Report(UpdaterProgressUpdate.Preparing());
        using var applyLease = UpdateProcessCoordinator.TryAcquireApplyLease();
        if (!applyLease.IsAcquired)
        {
            _audit.Write("UPD-APPLY-CONCURRENT", applyLease.Status.ToString());
            return Fail(UpdaterExitCode.BootstrapFailed, "UPD-APPLY-CONCURRENT");
        }

        // The bootstrap writes the protected handoff into the workspace, so the handoff's folder
        // is the workspace that the handoff itself must name.
        var workspace = ElevatedUpdateProtocol.NormalizeDirectory(
            Path.GetDirectoryName(Path.GetFullPath(handoffPath))
            ?? throw new InvalidOperationException("The protected handoff has no parent directory."));
        ElevatedUpdateHandoff handoff;
        try
        {
            handoff = await ElevatedUpdateProtocol.ReadHandoffAsync(handoffPath, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _audit.Write("UPD-APPLY-HANDOFF-UNREADABLE", ex.GetType().Name);
            return Fail(UpdaterExitCode.HandoffRejected, "UPD-APPLY-HANDOFF-UNREADABLE");
        }

        var rejection = IsReparsePoint(workspace)
            ? "The protected workspace is a reparse point."
            : ElevatedUpdateProtocol.ValidateProtectedHandoff(handoff, workspace, _publicKeyPem);
        if (rejection is not null)
        {
            _audit.Write("UPD-APPLY-HANDOFF-REJECTED", rejection);
            return Fail(UpdaterExitCode.HandoffRejected, "UPD-APPLY-HANDOFF-REJECTED");
        }

        // Only the bootstrap that wrote this handoff, still running from the protected root, may
        // hand the update over.
        if (!_processHandshake.ValidateRunningProcessIdentity(
                handoff.BootstrapProcessId,
                handoff.BootstrapProcessStartTimeUtcTicks,
                Path.Combine(handoff.ProtectedRoot!, "BusinessAutomationPro.Updater.exe")))
        {
            _audit.Write("UPD-APPLY-HANDOFF-BOOTSTRAP", null);
            return Fail(UpdaterExitCode.HandoffRejected, "UPD-APPLY-HANDOFF-BOOTSTRAP");
        }

        async Task<int> FinishAsync(UpdaterExitCode exitCode, PortableUpdateResult result)
        {
            await WriteResultAsync(workspace, handoff, result, cancellationToken).ConfigureAwait(false);
            _audit.Write("UPD-APPLY-RESULT", $"Status={result.Status}; FailureCode={result.FailureCode}");
            return exitCode == UpdaterExitCode.Success
                ? (int)exitCode
                : Fail(exitCode, result.FailureCode ?? "UPD-APPLY-FAILED");
        }

        try
        {
            _processHandshake.SignalReady(workspace);
            _progress?.Report(UpdaterProgressUpdate.WaitingForApplicationExit());
            TrackedUpdateProcess[] roots =
            [
                new(handoff.ParentProcessId, handoff.ParentProcessStartTimeUtcTicks, "BusinessAutomationPro"),
                new(handoff.BootstrapProcessId, handoff.BootstrapProcessStartTimeUtcTicks, "BusinessAutomationPro.Updater"),
            ];
            UpdaterDependentProcessCaptureResult capture;
            try
            {
                capture = await _applyPreflight.CaptureDependentProcessesAcrossShutdownAsync(
                    handoff,
                    async token =>
                    {
                        var rootsExit = await WindowsUpdateProcessDrain.WaitForExitAsync(
                            roots,
                            ProcessExitTimeout,
                            token,
                            _audit.WriteProcessTermination).ConfigureAwait(false);
                        if (!rootsExit.Completed)
                        {
                            throw new TimeoutException("The application or the bootstrap did not exit in time.");
                        }
                    },
                    cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _audit.Write("UPD-APPLY-PARENT-TIMEOUT", $"TimeoutSeconds={ProcessExitTimeout.TotalSeconds:0}");
                return await FinishAsync(
                    UpdaterExitCode.ParentExitTimedOut,
                    new(PortableUpdateStatus.Failed, "UPD-APPLY-PARENT-TIMEOUT")).ConfigureAwait(false);
            }

            if (!capture.Succeeded)
            {
                return await FinishAsync(
                    UpdaterExitCode.ApplyFailed,
                    new(PortableUpdateStatus.Failed, capture.FailureCode)).ConfigureAwait(false);
            }

            _progress?.Report(UpdaterProgressUpdate.WaitingForDependentProcessesExit());
            var drain = await _applyPreflight.WaitForDependentProcessesAsync(capture.Processes, cancellationToken)
                .ConfigureAwait(false);
            if (!drain.Completed)
            {
                return await FinishAsync(
                    UpdaterExitCode.DependentProcessesTimedOut,
                    new(PortableUpdateStatus.Failed, "UPD-APPLY-DEPENDENT-PROCESSES")).ConfigureAwait(false);
            }

            _progress?.Report(UpdaterProgressUpdate.Recovering());
            var root = ElevatedUpdateProtocol.NormalizeDirectory(handoff.ApplicationRoot);
            var applier = new PortableSingleFileUpdateApplier(
                PortableUpdateDirectoryRetryPolicy.Production,
                _audit.WriteFileOperation,
                _applyPreflight.ObserveDirectoryContentionAsync);
            var recovery = await applier.RecoverAsync(root, cancellationToken).ConfigureAwait(false);
            _audit.Write("UPD-APPLY-RECOVERY", $"Status={recovery.Status}; FailureCode={recovery.FailureCode}");
            if (recovery.Status is PortableUpdateRecoveryStatus.Locked)
            {
                return await FinishAsync(
                    UpdaterExitCode.ApplyFailed,
                    new(PortableUpdateStatus.Locked, "UPD-RECOVERY-DIRECTORY-LOCKED")).ConfigureAwait(false);
            }

            if (recovery.Status is PortableUpdateRecoveryStatus.Rejected or PortableUpdateRecoveryStatus.Failed)
            {
                return await FinishAsync(
                    UpdaterExitCode.ApplyFailed,
                    new(PortableUpdateStatus.Failed, recovery.FailureCode, recovery.Detail)).ConfigureAwait(false);
            }

            if (!await _applyPreflight.RemovePreviousBackupAsync(root + ".phase3-backup", root, cancellationToken)
                    .ConfigureAwait(false))
            {
                return await FinishAsync(
                    UpdaterExitCode.ApplyFailed,
                    new(PortableUpdateStatus.Locked, "UPD-APPLY-DIRECTORY-LOCKED")).ConfigureAwait(false);
            }

            // Windows' font service keeps fonts registered from inside the install folder open, so
            // the swap could never succeed; this is refused before any file is touched.
            if (OperatingSystem.IsWindows() && HasLegacyFontRegistration(root))
            {
                _audit.Write("UPD-APPLY-LEGACY-FONT-REGISTRATION", root);
                return await FinishAsync(
                    UpdaterExitCode.ApplyFailed,
                    new(PortableUpdateStatus.Failed, "UPD-APPLY-LEGACY-FONT-REGISTRATION")).ConfigureAwait(false);
            }

            _progress?.Report(UpdaterProgressUpdate.VerifyingPackage());
            var result = await applier.ApplyAsync(
                new PortableUpdateRequest(
                    root,
                    handoff.UserDataRoot,
                    handoff.PackagePath,
                    handoff.PackageSha256,
                    handoff.PackageSize,
                    "BusinessAutomationPro.exe",
                    ExpectedProductVersion: handoff.Version),
                checkpoint => _progress?.Report(UpdaterProgressUpdate.FromCheckpoint(checkpoint)),
                cancellationToken).ConfigureAwait(false);
            return await FinishAsync(
                result.Status switch
                {
                    PortableUpdateStatus.Applied => UpdaterExitCode.Success,
                    PortableUpdateStatus.Rejected => UpdaterExitCode.PackageRejected,
                    _ => UpdaterExitCode.ApplyFailed,
                },
                result).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _audit.Write("UPD-APPLY-FAILED", ex.Message);
            return await FinishAsync(
                UpdaterExitCode.ApplyFailed,
                new(PortableUpdateStatus.Failed, "UPD-APPLY-FAILED", ex.GetType().Name)).ConfigureAwait(false);
        }
    }

    private static bool HasLegacyFontRegistration(string root)
    {
        using var fonts = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
        if (fonts is null)
        {
            return false;
        }

        // Fonts in Windows' own folder are registered by file name only; a full path names a font
        // registered from elsewhere.
        var rootPrefix = root + Path.DirectorySeparatorChar;
        return fonts.GetValueNames().Any(name =>
            fonts.GetValue(name) is string path &&
            Path.IsPathFullyQualified(path) &&
            Path.GetFullPath(path).StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies the updater's help file beside the protected copy. Help is optional, so a missing,
    /// linked or oversized file is skipped with an audit line rather than stopping the update.
    /// </summary>
    private void CopyHelpContentToProtectedWorkspace(string protectedRoot, string workspace)
    {
        var source = Path.Combine(protectedRoot, UpdaterHelpRelativePath);
        string? skipReason = !File.Exists(source) ? "Missing"
            : IsReparsePoint(source) ? "ReparsePoint"
            : new FileInfo(source).Length > MaximumHelpContentBytes ? "TooLarge"
            : null;
        if (skipReason is not null)
        {
            _audit.Write("UPD-BOOTSTRAP-HELP-SKIPPED", $"Reason={skipReason}");
            return;
        }

        var destination = Path.Combine(workspace, UpdaterHelpRelativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, overwrite: true);
    }
}
