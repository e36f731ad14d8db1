/*
 * Milestones of a portable update, from package verification to activation.
 */
namespace BusinessAutomationPro.Infrastructure.Updates;

public enum PortableUpdateCheckpoint
{
    PackageVerified,
    PackageExtracted,
    BackupCreated,
    NewVersionActivated
}
