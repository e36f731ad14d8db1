namespace BusinessAutomationPro.Infrastructure.Updates;

/// <summary>
/// Identifies one observed owner of a file lock. Process identity is limited to PID plus process
/// start time; this record never exposes an internal Restart Manager session key or handle.
/// </summary>
internal sealed record UpdateFileLockOwner(
    int ProcessId,
    long ProcessStartTimeUtcTicks,
    string ProcessName,
    string ApplicationName,
    string ServiceShortName,
    string ApplicationType,
    bool Restartable);
