/*
 * Combinable bit flags giving why a locked update file needs a reboot; None is zero.
 */
using System;

namespace BusinessAutomationPro.Infrastructure.Updates;

[Flags]
internal enum UpdateFileLockRebootReason : uint
{
    None = 0,
    PermissionDenied = 0x00000001,
    SessionMismatch = 0x00000002,
    CriticalProcess = 0x00000004,
    CriticalService = 0x00000008,
    DetectedSelf = 0x00000010
}
