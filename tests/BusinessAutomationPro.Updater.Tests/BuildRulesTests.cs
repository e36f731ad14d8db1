/*
 * Tests the updater's audit log, the retry policy for directory moves and the cross-process update
 * lease. Each test gets its own temporary folder, which the field initializer creates and Dispose
 * deletes recursively. The audit tests write through UpdaterAuditLog and read the file back. The
 * retry tests only call the policy. The lease test holds the lease on a separate thread so the
 * second acquire comes from a thread that does not own it.
 */
using BusinessAutomationPro.Infrastructure.Updates;

namespace BusinessAutomationPro.Updater.Tests;

public sealed class BuildRulesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so no two tests share this folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("bap-audit-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void AuditLogWritesOneRedactedLinePerEvent()
    {
        string path = Path.Combine(_folder, "logs", "updater-audit.log");
        var audit = new UpdaterAuditLog(path, TimeProvider.System);
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        audit.Write("UPD-TEST-ONE", $"Path={profile}/data\r\nforged\tline");
        audit.Write("UPD-TEST-TWO", new string('x', 2000));

        string[] lines = File.ReadAllLines(path);
        Assert.Equal(2, lines.Length);
        // Each line is an ISO-8601 UTC timestamp ending in Z, then the event code, then the
        // redacted detail, separated by single spaces.
        Assert.Matches(@"^\d{4}-\d\d-\d\dT[\d:.]+Z UPD-TEST-ONE Path=%USERPROFILE%/data  forged line$", lines[0]);
        Assert.EndsWith(" UPD-TEST-TWO " + new string('x', 1024), lines[1]);
    }

    [Fact]
    public void AuditLogSwallowsAWriteItCannotMake()
    {
        // A plain file named "file" sits where a directory is needed, so the log can never create
        // "file/sub".
        string blocker = Path.Combine(_folder, "file");
        File.WriteAllText(blocker, string.Empty);
        var audit = new UpdaterAuditLog(Path.Combine(blocker, "sub", "audit.log"), TimeProvider.System);

        // Write must return without throwing. The assertion then checks that no directory was
        // created along the way.
        audit.Write("UPD-TEST", "detail");

        Assert.False(Directory.Exists(Path.Combine(blocker, "sub")));
    }

    [Fact]
    public void RetryDelayGrowsLinearlyUpToTheCap()
    {
        PortableUpdateDirectoryRetryPolicy policy = PortableUpdateDirectoryRetryPolicy.Production;

        // The delay is 250 ms times the attempt: 1 gives 250 ms and 4 gives 1 s. Attempt 12
        // reaches the 3 s cap, and 47 stays at it. Attempts 0 and 48 throw, so the Production
        // policy accepts attempts 1 through 47.
        Assert.Equal(TimeSpan.FromMilliseconds(250), policy.GetDelay(1));
        Assert.Equal(TimeSpan.FromSeconds(1), policy.GetDelay(4));
        Assert.Equal(TimeSpan.FromSeconds(3), policy.GetDelay(12));
        Assert.Equal(TimeSpan.FromSeconds(3), policy.GetDelay(47));
        Assert.Throws<ArgumentOutOfRangeException>(() => policy.GetDelay(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => policy.GetDelay(48));
    }

    /// <summary>
    /// Each row breaks one bound: 1 or 65 attempts, a zero base delay, a base above the maximum, or
    /// a maximum of 10,001 ms.
    /// </summary>
    [Theory]
    [InlineData(1, 100, 200)]
    [InlineData(65, 100, 200)]
    [InlineData(3, 0, 200)]
    [InlineData(3, 300, 200)]
    [InlineData(3, 100, 10_001)]
    public void RetryPolicyRefusesBoundsOutsideItsRange(int attempts, int baseMilliseconds, int maximumMilliseconds)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new PortableUpdateDirectoryRetryPolicy(
            attempts,
            TimeSpan.FromMilliseconds(baseMilliseconds),
            TimeSpan.FromMilliseconds(maximumMilliseconds)));
    }

    [Fact]
    public async Task LeaseIsBusyWhileHeldAndFreeAfterRelease()
    {
        // The Global\ prefix and a fresh GUID give every run its own machine-wide name.
        string name = @"Global\BusinessAutomationPro.Tests." + Guid.NewGuid().ToString("N");
        using var release = new ManualResetEventSlim();
        // Hands the first lease's status from the holder thread back to the test thread.
        var acquired = new TaskCompletionSource<UpdateProcessLeaseStatus>();
        // The first lease lives on a thread of its own, since a mutex is re-entrant on its owner.
        Task holder = Task.Factory.StartNew(() =>
        {
            using UpdateProcessLease lease = UpdateProcessCoordinator.TryAcquire(name);
            acquired.SetResult(lease.Status);
            // Keeps the first lease held until the test calls release.Set().
            release.Wait();
        }, TaskCreationOptions.LongRunning);

        Assert.Equal(UpdateProcessLeaseStatus.Acquired, await acquired.Task);
        // Acquiring on the test thread, which does not own the mutex, must report Busy.
        using (UpdateProcessLease second = UpdateProcessCoordinator.TryAcquire(name))
        {
            Assert.Equal(UpdateProcessLeaseStatus.Busy, second.Status);
            Assert.False(second.IsAcquired);
        }

        // Awaiting the holder makes sure the first lease is disposed before the third acquire.
        release.Set();
        await holder;
        using UpdateProcessLease again = UpdateProcessCoordinator.TryAcquire(name);
        Assert.Equal(UpdateProcessLeaseStatus.Acquired, again.Status);
    }
}
