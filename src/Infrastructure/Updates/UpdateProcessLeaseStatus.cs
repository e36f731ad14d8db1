/*
 * Results of trying to acquire the update process lease.
 */
namespace BusinessAutomationPro.Infrastructure.Updates;

public enum UpdateProcessLeaseStatus
{
    Acquired,
    RecoveredAbandonedOwner,
    Busy,
    Unavailable
}
