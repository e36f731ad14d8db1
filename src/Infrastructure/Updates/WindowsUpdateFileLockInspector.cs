/*
 * Finds which processes currently hold open the files under an application directory by asking the
 * Windows Restart Manager. Inspect checks the root, collects a ranked and capped list of ordinary
 * files, opens a Restart Manager session, registers the files in batches, and hands the session to
 * ReadAffectedProcesses, which sizes and fills the owner list. Each owner is converted by ToOwner
 * into a plain record, and every failure path goes through Failed, so callers always get a result
 * rather than a native error. The session handle never leaves Inspect and is ended in a finally
 * block once the owner query returns.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace BusinessAutomationPro.Infrastructure.Updates;

/// <summary>
/// Queries Restart Manager for current owners of ordinary files in an update/rollback target.
/// It opens its own session, registers a bounded allowlisted set, always closes that session,
/// and never terminates, restarts, changes priority on, or otherwise affects an owner process.
/// </summary>
internal sealed class WindowsUpdateFileLockInspector
{
    /// <summary>
    /// Win32 status codes returned by the Restart Manager calls; ErrorMoreData is the signal that a
    /// buffer passed to RmGetList was too small.
    /// </summary>
    private const int ErrorSuccess = 0;
    private const int ErrorMoreData = 234;
    private const int ErrorPathNotFound = 3;
    private const int ErrorInvalidReparseData = 4392;
    private const int SessionKeyLength = 32;
    /// <summary>
    /// Caps: up to 20,000 files are gathered, at most 4,096 of them are registered, owner arrays
    /// larger than 1,024 are refused, and only 64 owners are kept in the result.
    /// </summary>
    private const int MaximumRegisteredResources = 4_096;
    private const int MaximumEnumeratedResources = 20_000;
    private const int RegistrationBatchSize = 256;
    private const int MaximumReportedOwners = 64;
    private const int MaximumInspectableOwners = 1_024;
    private const int MaximumGetListAttempts = 3;

    /// <summary>
    /// The session key buffer is written by the native call but is not read afterwards; only the
    /// numeric handle is used.
    /// </summary>
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint sessionHandle, int sessionFlags, StringBuilder sessionKey);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(
        uint sessionHandle,
        uint fileCount,
        string[] fileNames,
        uint applicationCount,
        RestartManagerUniqueProcess[]? applications,
        uint serviceCount,
        string[]? serviceNames);

    /// <summary>
    /// Called twice in the normal path: first with a null array to learn the owner count, then with
    /// an array of that size.
    /// </summary>
    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(
        uint sessionHandle,
        out uint processInfoNeeded,
        ref uint processInfoCount,
        [In, Out] RestartManagerProcessInfo[]? processInfo,
        ref uint rebootReasons);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint sessionHandle);

    /// <summary>
    /// Identifies owners for the lexicographically sorted first up to 4,096 eligible files.
    /// Canonicalization protects against path traversal and reparse-point persistence.
    /// </summary>
    public UpdateFileLockInspectionResult Inspect(string applicationRoot, CancellationToken cancellationToken)
    {
        // Cancellation is checked here, in each enumeration step, before each registration batch
        // and before each RmGetList attempt, so a cancel surfaces as an exception rather than a
        // failed result.
        cancellationToken.ThrowIfCancellationRequested();
        // Resolves relative and "." or ".." segments so the root compared in IsWithin is an
        // absolute path.
        string canonicalRoot = Path.GetFullPath(applicationRoot);

        if (!Directory.Exists(canonicalRoot))
        {
            return Failed(ErrorPathNotFound);
        }

        // A root that is itself a symbolic link or junction is refused outright instead of being
        // followed.
        if (IsReparsePoint(canonicalRoot))
        {
            return Failed(ErrorInvalidReparseData);
        }

        IReadOnlyList<string> resources;
        bool resourceTruncated;
        // File.GetAttributes on a file that vanished mid-enumeration throws FileNotFoundException,
        // an IOException, so it lands in this catch as well.
        try
        {
            resources = EnumerateRegularFiles(canonicalRoot, cancellationToken, out resourceTruncated);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Failed(GetNativeErrorCode(exception));
        }

        // With nothing to register, no session is opened and the result still counts as a success,
        // keeping any truncation flag.
        if (resources.Count == 0)
        {
            return new UpdateFileLockInspectionResult(
                Succeeded: true,
                NativeErrorCode: ErrorSuccess,
                RegisteredResourceCount: 0,
                ResourceEnumerationTruncated: resourceTruncated,
                OwnerListTruncated: false,
                TotalOwnerCount: 0,
                RebootReasons: UpdateFileLockRebootReason.None,
                DirectoryOnlyLocksDiscoverable: false,
                Owners: Array.Empty<UpdateFileLockOwner>());
        }

        // One extra slot leaves room for the terminating null after the session key characters.
        var sessionKey = new StringBuilder(SessionKeyLength + 1);
        int startResult = RmStartSession(out uint sessionHandle, 0, sessionKey);
        if (startResult != ErrorSuccess)
        {
            return Failed(startResult, resources.Count, resourceTruncated);
        }

        try
        {
            // Files are registered in chunks; for example 600 files go in three calls of 256, 256
            // and 88, and 4,096 files take 16 calls.
            for (int offset = 0; offset < resources.Count; offset += RegistrationBatchSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string[] batch = resources.Skip(offset).Take(RegistrationBatchSize).ToArray();
                int registerResult = RmRegisterResources(
                    sessionHandle,
                    checked((uint)batch.Length),
                    batch,
                    0,
                    null,
                    0,
                    null);

                if (registerResult != ErrorSuccess)
                {
                    // Returning here still runs the finally block, so a partially registered
                    // session is ended too.
                    return Failed(registerResult, resources.Count, resourceTruncated);
                }
            }

            return ReadAffectedProcesses(sessionHandle, resources.Count, resourceTruncated, cancellationToken);
        }
        finally
        {
            // Runs on every exit from the try, including returns and cancellation exceptions, so
            // the session never outlives this call.
            RmEndSession(sessionHandle);
        }
    }

    private static UpdateFileLockInspectionResult ReadAffectedProcesses(
        uint sessionHandle,
        int resourceCount,
        bool truncated,
        CancellationToken cancellationToken)
    {
        uint needed = 0;
        uint count = 0;
        uint rebootReasons = 0;

        // With a zero count and no array, success means no process holds any registered file, and
        // ErrorMoreData means needed now holds the owner count.
        int firstResult = RmGetList(sessionHandle, out needed, ref count, null, ref rebootReasons);
        if (firstResult is ErrorSuccess)
        {
            return new UpdateFileLockInspectionResult(
                true,
                ErrorSuccess,
                resourceCount,
                truncated,
                OwnerListTruncated: false,
                TotalOwnerCount: 0,
                RebootReasons: (UpdateFileLockRebootReason)rebootReasons,
                DirectoryOnlyLocksDiscoverable: false,
                Owners: Array.Empty<UpdateFileLockOwner>());
        }

        if (firstResult is not ErrorMoreData)
        {
            return Failed(firstResult, resourceCount, truncated, (UpdateFileLockRebootReason)rebootReasons);
        }

        // The owner set can grow between calls; when that happens RmGetList again reports
        // ErrorMoreData with a larger needed value, and the next attempt allocates for it. After
        // three such races the method gives up with ErrorMoreData.
        for (int attempt = 0; attempt < MaximumGetListAttempts; attempt += 1)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A needed value of zero after ErrorMoreData, or one above 1,024, is treated as a
            // failure instead of allocating an unbounded array.
            if (needed == 0 || needed > MaximumInspectableOwners)
            {
                return Failed(ErrorMoreData, resourceCount, truncated, (UpdateFileLockRebootReason)rebootReasons);
            }

            var processes = new RestartManagerProcessInfo[checked((int)needed)];
            // count must be reset each attempt because RmGetList overwrites it with the number of
            // entries it actually filled.
            count = needed;
            int getListResult = RmGetList(
                sessionHandle,
                out needed,
                ref count,
                processes,
                ref rebootReasons);

            if (getListResult is ErrorMoreData)
            {
                continue;
            }

            if (getListResult is not ErrorSuccess)
            {
                return Failed(getListResult, resourceCount, truncated, (UpdateFileLockRebootReason)rebootReasons);
            }

            // Only the first count entries are valid, since RmGetList may fill fewer than the
            // array length. Owners are ordered by process ID before the cap, so the 64 kept are
            // the lowest IDs and TotalOwnerCount still reflects everyone found.
            UpdateFileLockOwner[] allOwners = processes
                .Take(checked((int)count))
                .Select(ToOwner)
                .OrderBy(owner => owner.ProcessId)
                .ToArray();
            UpdateFileLockOwner[] reportedOwners = allOwners
                .Take(MaximumReportedOwners)
                .ToArray();

            return new UpdateFileLockInspectionResult(
                Succeeded: true,
                NativeErrorCode: ErrorSuccess,
                RegisteredResourceCount: resourceCount,
                ResourceEnumerationTruncated: truncated,
                OwnerListTruncated: allOwners.Length > reportedOwners.Length,
                TotalOwnerCount: allOwners.Length,
                RebootReasons: (UpdateFileLockRebootReason)rebootReasons,
                DirectoryOnlyLocksDiscoverable: false,
                Owners: reportedOwners);
        }

        return Failed(ErrorMoreData, resourceCount, truncated, (UpdateFileLockRebootReason)rebootReasons);
    }

    private static IReadOnlyList<string> EnumerateRegularFiles(
        string root,
        CancellationToken cancellationToken,
        out bool truncated)
    {
        // IgnoreInaccessible is false, so an unreadable directory throws
        // UnauthorizedAccessException, which Inspect turns into a failed result. Skipping reparse
        // points keeps the walk from descending into linked directories.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = false,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.ReparsePoint
        };

        var candidates = new List<string>(capacity: 512);
        truncated = false;

        foreach (string candidate in Directory.EnumerateFiles(root, "*", options))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The check comes before adding, so at most 20,000 candidates are kept and truncation
            // is flagged only when a further file actually exists.
            if (candidates.Count == MaximumEnumeratedResources)
            {
                truncated = true;
                break;
            }

            // Files are not followed through reparse points, deliberately even within the root.
            string canonical = Path.GetFullPath(candidate);
            // Files whose full path falls outside the root, or that are reparse points, are
            // dropped rather than registered.
            if (IsWithin(canonical, root) && !IsReparsePoint(canonical))
            {
                candidates.Add(canonical);
            }
        }

        // Sorting by priority and then by case-insensitive path makes the chosen 4,096 files the
        // same on every run for the same directory contents.
        string[] selected = candidates
            .OrderBy(path => GetResourcePriority(path, root))
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Take(MaximumRegisteredResources)
            .ToArray();

        // Truncation is reported either when enumeration stopped early or when the ranking left
        // candidates out.
        truncated = truncated || candidates.Count > selected.Length;
        return selected;
    }

    /// <summary>
    /// Lower numbers are registered first: 0 for the three named application files, 1 for
    /// root-level .exe or .dll, 2 for nested .exe or .dll, 3 for other root files and 4 for
    /// everything else. For example "lib\x.dll" relative to the root contains a separator, so it is
    /// nested and gets 2.
    /// </summary>
    private static int GetResourcePriority(string path, string root)
    {
        string fileName = Path.GetFileName(path);
        if (string.Equals(fileName, "BusinessAutomationPro.exe", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "BusinessAutomationPro.dll", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "BusinessAutomationPro.Updater.exe", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        bool isRootFile = Path.GetRelativePath(root, path).IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) < 0;
        bool isExecutable = string.Equals(Path.GetExtension(fileName), ".exe", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetExtension(fileName), ".dll", StringComparison.OrdinalIgnoreCase);
        return (isRootFile, isExecutable) switch
        {
            (true, true) => 1,
            (true, false) => 3,
            (false, true) => 2,
            (false, false) => 4
        };
    }

    /// <summary>
    /// A failed name lookup leaves the name as "unknown" but still yields an owner, so one vanished
    /// process cannot fail the whole inspection.
    /// </summary>
    private static UpdateFileLockOwner ToOwner(RestartManagerProcessInfo info)
    {
        int processId = info.Process.ProcessId;
        string processName = "unknown";
        try
        {
            using Process process = Process.GetProcessById(processId);
            processName = process.ProcessName;
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // The process may exit between RmGetList and name lookup; this boundary is countable
            // and retains PID/start-time identity without taking any remediation action.
            Trace.WriteLine(
                $"[WindowsUpdateFileLockInspector] Boundary=process-name-race; " +
                $"ProcessId={processId}; ExceptionType={exception.GetType().Name}");
        }

        return new UpdateFileLockOwner(
            ProcessId: processId,
            ProcessStartTimeUtcTicks: ToTicks(info.Process.ProcessStartTime),
            ProcessName: processName,
            ApplicationName: info.ApplicationName ?? string.Empty,
            ServiceShortName: info.ServiceShortName ?? string.Empty,
            ApplicationType: info.ApplicationType.ToString(),
            Restartable: info.Restartable);
    }

    /// <summary>
    /// Every failure carries no owners and a zero owner count; the resource count, truncation flag
    /// and reboot reasons default to empty values unless the caller has them.
    /// </summary>
    private static UpdateFileLockInspectionResult Failed(
        int nativeErrorCode,
        int resourceCount = 0,
        bool truncated = false,
        UpdateFileLockRebootReason rebootReasons = UpdateFileLockRebootReason.None)
        => new(
            Succeeded: false,
            NativeErrorCode: nativeErrorCode,
            RegisteredResourceCount: resourceCount,
            ResourceEnumerationTruncated: truncated,
            OwnerListTruncated: false,
            TotalOwnerCount: 0,
            RebootReasons: rebootReasons,
            DirectoryOnlyLocksDiscoverable: false,
            Owners: Array.Empty<UpdateFileLockOwner>());

    /// <summary>
    /// Keeps the low 16 bits of the HResult; for an HRESULT built from a Win32 code, such as
    /// 0x80070020, this gives 0x20.
    /// </summary>
    private static int GetNativeErrorCode(Exception exception)
        => exception.HResult & 0xFFFF;

    /// <summary>
    /// The low half is cast to uint first so a value with its top bit set, such as -1, becomes
    /// 0xFFFFFFFF instead of sign-extending over the high half.
    /// </summary>
    private static long ToTicks(System.Runtime.InteropServices.ComTypes.FILETIME fileTime)
        => DateTime.FromFileTimeUtc(
            ((uint)fileTime.dwLowDateTime) | (((long)fileTime.dwHighDateTime) << 32)).Ticks;

    private static bool IsWithin(string candidate, string root)
    {
        // Appending a separator stops a sibling such as "C:\AppData\x" from matching the root
        // "C:\App"; the comparison ignores case.
        string normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        return candidate.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsReparsePoint(string path)
        => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    private enum RestartManagerApplicationType
    {
        Unknown = 0,
        MainWindow = 1,
        OtherWindow = 2,
        Service = 3,
        Explorer = 4,
        Console = 5,
        Critical = 1000
    }

    /// <summary>
    /// Field order and the fixed character lengths must match the native record exactly, or every
    /// element after the first would be read at the wrong offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RestartManagerProcessInfo
    {
        public RestartManagerUniqueProcess Process;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ApplicationName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ServiceShortName;

        public RestartManagerApplicationType ApplicationType;
        public uint ApplicationStatus;
        public uint TerminalServicesSessionId;

        /// <summary>
        /// Marshaled as a four-byte Win32 BOOL rather than a one-byte value to keep the native
        /// layout.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool Restartable;
    }

    private struct RestartManagerUniqueProcess
    {
        public int ProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }
}
