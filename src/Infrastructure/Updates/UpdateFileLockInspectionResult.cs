namespace BusinessAutomationPro.Infrastructure.Updates;

/// <summary>
/// Holds the Restart Manager result without retaining the operating-system session handle.
/// </summary>
/// <param name="Succeeded">True only when both the owner identification call and the post-enumeration identity validation succeeded.</param>
/// <param name="NativeErrorCode">Win32/Restart Manager error code for the terminal failure, or zero when successful.</param>
/// <param name="RegisteredResourceCount">Number of ordinary files actually registered with the session.</param>
/// <param name="ResourceEnumerationTruncated">True when extra files existed beyond the 4,096 resource cap before sorting and selection.</param>
/// <param name="OwnerListTruncated">True when Restart Manager reported more than the 64 owners retained.</param>
/// <param name="TotalOwnerCount">Owners reported during the final enumeration, including entries not retained in memory.</param>
/// <param name="RebootReasons">Restart Manager reboot-reason bit flags.</param>
/// <param name="DirectoryOnlyLocksDiscoverable">Always false because RmRegisterResources cannot contain empty directory paths.</param>
/// <param name="Owners">Deterministically sorted bounded owner list.</param>
internal sealed record UpdateFileLockInspectionResult(
    bool Succeeded,
    int NativeErrorCode,
    int RegisteredResourceCount,
    bool ResourceEnumerationTruncated,
    bool OwnerListTruncated,
    int TotalOwnerCount,
    UpdateFileLockRebootReason RebootReasons,
    bool DirectoryOnlyLocksDiscoverable,
    IReadOnlyList<UpdateFileLockOwner> Owners);
