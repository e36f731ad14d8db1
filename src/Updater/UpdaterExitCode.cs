/*
 * Process exit codes of the updater: zero means success, and failures use the values 10 to 16, 20
 * and 99.
 */
namespace BusinessAutomationPro.Updater;

internal enum UpdaterExitCode
{
    Success = 0,
    InvalidArguments = 10,
    NotElevated = 11,
    HandoffRejected = 12,
    PackageRejected = 13,
    BootstrapFailed = 14,
    ParentExitTimedOut = 15,
    DependentProcessesTimedOut = 16,
    ApplyFailed = 20,
    UnhandledFailure = 99
}
