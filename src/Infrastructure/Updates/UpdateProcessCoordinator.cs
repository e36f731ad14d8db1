/*
 * Coordinates update processes through named mutexes in the Global\ namespace, so separate
 * processes using the same name compete for one lock. TryAcquire polls ownership without waiting
 * and wraps the outcome in a lease. Only the owning statuses hold a mutex, and that mutex is
 * released when the lease is disposed.
 */
using System.Diagnostics;
using System.IO;

namespace BusinessAutomationPro.Infrastructure.Updates;

public static class UpdateProcessCoordinator
{
    /// <summary>
    /// Every cooperating process must use these exact strings to contend for the same lock.
    /// </summary>
    public const string BootstrapMutexName =
        @"Global\BusinessAutomationPro.UpdateBootstrap.BCA7BCA5-344B-48E3-80E8-7A9C4D39BA47";
    public const string ApplyMutexName =
        @"Global\BusinessAutomationPro.UpdateApply.728F5487-87E6-4963-BAC2-C4C3604BF747";

    public static UpdateProcessLease TryAcquireBootstrapLease() =>
        TryAcquire(BootstrapMutexName);

    public static UpdateProcessLease TryAcquireApplyLease() =>
        TryAcquire(ApplyMutexName);

    internal static UpdateProcessLease TryAcquire(string mutexName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mutexName);
        Mutex? mutex = null;
        try
        {
            // initiallyOwned is false, so creating or opening the mutex takes no ownership; only
            // WaitOne does.
            mutex = new Mutex(initiallyOwned: false, mutexName);
            try
            {
                // A zero timeout makes this a poll: it returns false at once when another owner
                // holds the mutex.
                if (mutex.WaitOne(TimeSpan.Zero))
                {
                    return new UpdateProcessLease(UpdateProcessLeaseStatus.Acquired, mutex);
                }
            }
            catch (AbandonedMutexException exception)
            {
                Trace.WriteLine(
                    $"[UpdateProcess] Boundary=abandoned-owner-recovery; ExceptionType={exception.GetType().Name}");
                return new UpdateProcessLease(
                    UpdateProcessLeaseStatus.RecoveredAbandonedOwner,
                    mutex);
            }

            // The handle is closed when ownership was not obtained, and the Busy lease holds no
            // mutex.
            mutex.Dispose();
            return new UpdateProcessLease(UpdateProcessLeaseStatus.Busy);
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or IOException)
        {
            // Opening the named mutex can fail with these exceptions. The Unavailable lease holds
            // nothing, so disposing it does nothing.
            mutex?.Dispose();
            Trace.WriteLine(
                $"[UpdateProcess] Boundary=lease-unavailable; ExceptionType={exception.GetType().Name}");
            return new UpdateProcessLease(UpdateProcessLeaseStatus.Unavailable);
        }
    }
}

public sealed class UpdateProcessLease : IDisposable
{
    private readonly Mutex? _mutex;
    /// <summary>
    /// Stored as an int so Interlocked.Exchange can make the first Dispose the only one that acts.
    /// </summary>
    private int _disposed;

    internal UpdateProcessLease(UpdateProcessLeaseStatus status, Mutex? mutex = null)
    {
        Status = status;
        _mutex = mutex;
    }

    public UpdateProcessLeaseStatus Status { get; }
    public bool IsAcquired =>
        Status is UpdateProcessLeaseStatus.Acquired or
        UpdateProcessLeaseStatus.RecoveredAbandonedOwner;

    /// <summary>
    /// ReleaseMutex must run on the thread that acquired the lease. From any other thread it throws
    /// ApplicationException, which is traced, and the handle is still disposed.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0 || _mutex is null)
        {
            return;
        }

        try
        {
            _mutex.ReleaseMutex();
        }
        catch (ApplicationException exception)
        {
            Trace.WriteLine(
                $"[UpdateProcess] Boundary=lease-release; ExceptionType={exception.GetType().Name}");
        }
        finally
        {
            _mutex.Dispose();
        }
    }
}
