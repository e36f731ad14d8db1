/*
 * Outcomes reported when stopping the elevated bootstrap process.
 */
namespace BusinessAutomationPro.Infrastructure.Updates;

internal enum ElevatedBootstrapStopStatus
{
    CompletedSuccessfully,
    ExitedCooperatively,
    Terminated,
    TerminationUnconfirmed
}
