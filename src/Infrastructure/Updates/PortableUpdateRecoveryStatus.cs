/*
 * Outcomes of portable update recovery, from no-op to restore or refusal.
 */
namespace BusinessAutomationPro.Infrastructure.Updates;

public enum PortableUpdateRecoveryStatus
{
    NoRecoveryNeeded,
    RestoredPreviousVersion,
    PreservedActivatedVersion,
    Rejected,
    Locked,
    Failed
}
