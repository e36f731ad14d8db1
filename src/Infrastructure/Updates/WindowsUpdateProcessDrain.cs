using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BusinessAutomationPro.Infrastructure.Updates;

/// <summary>
/// Tracks the processes that the update's root processes start while they shut down, and waits
/// for tracked processes to exit. It only observes: it never terminates or otherwise affects a
/// process.
/// </summary>
internal sealed class WindowsUpdateProcessDrain
{
    private const uint SnapshotProcesses = 0x00000002;
    private const int ErrorNoMoreFiles = 18;
    private static readonly IntPtr InvalidHandleValue = new(-1);
    private static readonly TimeSpan SnapshotInterval = TimeSpan.FromMilliseconds(100);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Snapshots every 100 ms until the roots have exited, and once more after, so a process a
    /// root starts just before exiting is still seen.
    /// </summary>
    public async Task<IReadOnlyList<TrackedUpdateProcess>> CaptureDescendantsAcrossRootShutdownAsync(
        IReadOnlyCollection<int> rootProcessIds,
        IReadOnlyCollection<int> excludedProcessIds,
        Func<CancellationToken, Task> waitForRootsExitAsync,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(rootProcessIds);
        ArgumentNullException.ThrowIfNull(excludedProcessIds);
        ArgumentNullException.ThrowIfNull(waitForRootsExitAsync);

        // Start times of the roots and of every captured process, keyed by id. A root that has
        // already exited has a null start time, so its children are not checked against it.
        var ancestorStartTimes = new Dictionary<int, long?>();
        foreach (int rootProcessId in rootProcessIds)
        {
            ancestorStartTimes[rootProcessId] = TryGetStartTime(rootProcessId, out long startTime)
                ? startTime
                : null;
        }

        var captured = new List<TrackedUpdateProcess>();
        Task rootsExited = waitForRootsExitAsync(cancellationToken);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool finalSnapshot = rootsExited.IsCompleted;
            CaptureDescendants(excludedProcessIds, ancestorStartTimes, captured);
            if (finalSnapshot)
            {
                break;
            }

            await Task.WhenAny(rootsExited, Task.Delay(SnapshotInterval, cancellationToken))
                .ConfigureAwait(false);
        }

        await rootsExited.ConfigureAwait(false);
        return captured.Where(IsRunning).ToArray();
    }

    /// <summary>
    /// All processes share one timeout. A process that has gone, or whose id now belongs to a
    /// process with another start time, has exited.
    /// </summary>
    public static async Task<UpdateProcessDrainResult> WaitForExitAsync(
        IReadOnlyCollection<TrackedUpdateProcess> processes,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        Action<UpdateProcessTerminationDiagnostic> writeDiagnostic)
    {
        ArgumentNullException.ThrowIfNull(processes);
        ArgumentNullException.ThrowIfNull(writeDiagnostic);

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        var remaining = new List<TrackedUpdateProcess>();
        foreach (TrackedUpdateProcess tracked in processes)
        {
            if (!await WaitForProcessExitAsync(tracked, timeoutSource.Token, cancellationToken, writeDiagnostic)
                    .ConfigureAwait(false))
            {
                remaining.Add(tracked);
            }
        }

        return new UpdateProcessDrainResult(remaining.Count == 0, remaining);
    }

    private static async Task<bool> WaitForProcessExitAsync(
        TrackedUpdateProcess tracked,
        CancellationToken timeoutToken,
        CancellationToken cancellationToken,
        Action<UpdateProcessTerminationDiagnostic> writeDiagnostic)
    {
        string operation = "OpenProcess";
        try
        {
            using Process process = Process.GetProcessById(tracked.ProcessId);
            if (process.StartTime.ToUniversalTime().Ticks != tracked.StartTimeUtcTicks)
            {
                return true;
            }

            operation = "WaitForExit";
            await process.WaitForExitAsync(timeoutToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // The process is gone, or exited between being found and being queried.
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the shared timeout elapsed: the process is still running.
            return false;
        }
        catch (Win32Exception exception)
        {
            writeDiagnostic(new UpdateProcessTerminationDiagnostic(
                "UPD-APPLY-DEPENDENT-WAIT-FAILED",
                tracked.ProcessId,
                tracked.ProcessName,
                operation,
                exception.HResult,
                exception.GetType().Name));
            return false;
        }
    }

    private static void CaptureDescendants(
        IReadOnlyCollection<int> excludedProcessIds,
        Dictionary<int, long?> ancestorStartTimes,
        List<TrackedUpdateProcess> captured)
    {
        IReadOnlyList<ProcessSnapshotEntry> snapshot = TakeSnapshot();
        // Repeated until nothing is added, so a grandchild listed before its parent is found too.
        bool added;
        do
        {
            added = false;
            foreach (ProcessSnapshotEntry entry in snapshot)
            {
                if (ancestorStartTimes.ContainsKey(entry.ProcessId)
                    || excludedProcessIds.Contains(entry.ProcessId)
                    || !ancestorStartTimes.TryGetValue(entry.ParentProcessId, out long? parentStartTime))
                {
                    continue;
                }

                // A process that cannot be queried has no identity to wait on; one that started
                // before its "parent" belongs to a reused parent id.
                if (!TryGetStartTime(entry.ProcessId, out long startTime) || startTime < parentStartTime)
                {
                    continue;
                }

                ancestorStartTimes[entry.ProcessId] = startTime;
                captured.Add(new TrackedUpdateProcess(entry.ProcessId, startTime, entry.ProcessName));
                added = true;
            }
        }
        while (added);
    }

    private static IReadOnlyList<ProcessSnapshotEntry> TakeSnapshot()
    {
        IntPtr snapshot = CreateToolhelp32Snapshot(SnapshotProcesses, 0);
        if (snapshot == InvalidHandleValue)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        try
        {
            var entries = new List<ProcessSnapshotEntry>();
            var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
            bool found = Process32FirstW(snapshot, ref entry);
            while (found)
            {
                entries.Add(new ProcessSnapshotEntry(
                    (int)entry.ProcessId,
                    (int)entry.ParentProcessId,
                    entry.ExeFile));
                found = Process32NextW(snapshot, ref entry);
            }

            // The walk ends with ERROR_NO_MORE_FILES; any other error is a failed snapshot.
            int error = Marshal.GetLastPInvokeError();
            if (error != ErrorNoMoreFiles)
            {
                throw new Win32Exception(error);
            }

            return entries;
        }
        finally
        {
            CloseHandle(snapshot);
        }
    }

    private static bool IsRunning(TrackedUpdateProcess tracked)
        => TryGetStartTime(tracked.ProcessId, out long startTime) && startTime == tracked.StartTimeUtcTicks;

    private static bool TryGetStartTime(int processId, out long startTimeUtcTicks)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            startTimeUtcTicks = process.StartTime.ToUniversalTime().Ticks;
            return true;
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidOperationException or Win32Exception)
        {
            startTimeUtcTicks = 0;
            return false;
        }
    }

    private readonly record struct ProcessSnapshotEntry(int ProcessId, int ParentProcessId, string ProcessName);

    /// <summary>
    /// The layout of PROCESSENTRY32W; Size must hold the marshalled size before the first call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public IntPtr DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }
}
