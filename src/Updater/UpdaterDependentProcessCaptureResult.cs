using BusinessAutomationPro.Infrastructure.Updates;

namespace BusinessAutomationPro.Updater;

/// <summary>
/// Processes captured while the desktop program and the bootstrap shut down. When Succeeded is
/// false the list is empty and FailureCode names the audited reason.
/// </summary>
internal sealed record UpdaterDependentProcessCaptureResult(
    bool Succeeded,
    IReadOnlyList<TrackedUpdateProcess> Processes,
    string? FailureCode);
