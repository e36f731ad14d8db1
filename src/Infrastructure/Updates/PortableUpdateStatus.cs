/*
 * Final outcomes a portable update apply attempt can report.
 */
namespace BusinessAutomationPro.Infrastructure.Updates;

public enum PortableUpdateStatus
{
    Applied,
    RolledBack,
    Cancelled,
    InsufficientSpace,
    Rejected,
    Locked,
    Failed
}
