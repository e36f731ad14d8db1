using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using BusinessAutomationPro.Infrastructure.Updates;

namespace BusinessAutomationPro.Updater;

/// <summary>
/// Start-up handshake between the bootstrap and the protected copy: the copy writes its process
/// id to a ready file in the workspace, and each side identifies the other by process id, start
/// time and executable path.
/// </summary>
internal sealed class ProtectedUpdaterProcessHandshake
{
    private const string ReadySignalFileName = "protected-ready.signal";
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ReadyPollInterval = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan TerminationTimeout = TimeSpan.FromSeconds(5);
    private readonly UpdaterAuditLog _audit;

    public ProtectedUpdaterProcessHandshake(UpdaterAuditLog audit)
    {
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
    }

    public string GetReadyPath(string workspace)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workspace);
        return Path.Combine(workspace, ReadySignalFileName);
    }

    /// <summary>
    /// Written to a temporary file and moved into place, so the bootstrap never reads a partial id.
    /// </summary>
    public void SignalReady(string workspace)
    {
        string readyPath = GetReadyPath(workspace);
        string temporaryPath = readyPath + ".tmp." + Guid.NewGuid().ToString("N");
        File.WriteAllText(temporaryPath, Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        File.Move(temporaryPath, readyPath, overwrite: true);
    }

    /// <summary>
    /// True once the ready file holds the process's id; false when the process exits without
    /// signalling or the timeout passes. Cancellation throws.
    /// </summary>
    public async Task<bool> WaitForReadySignalAsync(
        Process process,
        string readyPath,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(process);
        ArgumentException.ThrowIfNullOrWhiteSpace(readyPath);
        string expectedContent = process.Id.ToString(CultureInfo.InvariantCulture);
        var elapsed = Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Exit is observed before the file is read, so a process that signalled and then
            // exited still counts as ready.
            bool exited = process.HasExited;
            if (IsSignalled(readyPath, expectedContent))
            {
                return true;
            }

            if (exited || elapsed.Elapsed >= ReadyTimeout)
            {
                return false;
            }

            await Task.Delay(ReadyPollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The start time rules out a reused process id; the path rules out another program that
    /// happens to have started at the same moment.
    /// </summary>
    public bool ValidateRunningProcessIdentity(
        int processId,
        long startTimeUtcTicks,
        string expectedExecutablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedExecutablePath);
        try
        {
            using var process = Process.GetProcessById(processId);
            if (process.HasExited ||
                process.StartTime.ToUniversalTime().Ticks != startTimeUtcTicks)
            {
                return false;
            }

            string? executablePath = process.MainModule?.FileName;
            return executablePath is not null &&
                   string.Equals(
                       Path.GetFullPath(executablePath),
                       Path.GetFullPath(expectedExecutablePath),
                       StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException
                                               or InvalidOperationException
                                               or Win32Exception)
        {
            // Not running, already exited, or not inspectable: none of these proves the identity.
            return false;
        }
    }

    public void TerminateUnreadyProtectedUpdater(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        ElevatedBootstrapStopStatus status;
        if (process.HasExited)
        {
            status = process.ExitCode == 0
                ? ElevatedBootstrapStopStatus.CompletedSuccessfully
                : ElevatedBootstrapStopStatus.ExitedCooperatively;
        }
        else
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch (Exception exception) when (exception is Win32Exception
                                                   or InvalidOperationException
                                                   or AggregateException)
            {
                // Whether the kill worked is settled by the wait below.
            }

            status = process.WaitForExit(TerminationTimeout)
                ? ElevatedBootstrapStopStatus.Terminated
                : ElevatedBootstrapStopStatus.TerminationUnconfirmed;
        }

        _audit.Write(
            "UPD-BOOTSTRAP-PROTECTED-STOPPED",
            $"ProcessId={process.Id}; Status={status}");
    }

    private static bool IsSignalled(string readyPath, string expectedContent)
    {
        try
        {
            return File.Exists(readyPath) &&
                   string.Equals(File.ReadAllText(readyPath).Trim(), expectedContent, StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The file can vanish or be replaced between the check and the read; the next poll
            // looks again.
            return false;
        }
    }
}
