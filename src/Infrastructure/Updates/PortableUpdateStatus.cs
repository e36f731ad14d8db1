using System.Collections.Concurrent;
using System.Security;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;

namespace BusinessAutomationPro.Infrastructure.Updates;

/// <summary>
/// Outcome of applying a portable update. RolledBack is distinct from Failed; neither means the new
/// version is active.
/// </summary>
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
