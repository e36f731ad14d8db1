/*
 * Records that describe the tracked update processes, whether draining them completed along with
 * which ones remain, and diagnostics for terminating a process.
 */
namespace BusinessAutomationPro.Infrastructure.Updates;

internal sealed record TrackedUpdateProcess(
    int ProcessId,
    long StartTimeUtcTicks,
    string ProcessName);

internal sealed record UpdateProcessDrainResult(
    bool Completed,
    IReadOnlyList<TrackedUpdateProcess> RemainingProcesses);

internal sealed record UpdateProcessTerminationDiagnostic(
    string EventCode,
    int ProcessId,
    string ProcessName,
    string Operation,
    int HResult,
    string ExceptionType);
