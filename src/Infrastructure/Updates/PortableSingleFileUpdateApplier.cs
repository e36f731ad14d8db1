namespace BusinessAutomationPro.Infrastructure.Updates;

public sealed record PortableUpdateRequest(
    string ApplicationRoot,
    string UserDataRoot,
    string PackagePath,
    string ExpectedPackageSha256,
    long ExpectedPackageSize,
    string RequiredExecutableName,
    int MaximumEntries = 20000,
    long MaximumExtractedBytes = 2147483648L,
    long MinimumFreeSpaceReserveBytes = 67108864L,
    string? ExpectedProductVersion = null,
    IReadOnlyCollection<string>? AdditionalRequiredFileNames = null);

public sealed record PortableUpdateResult(PortableUpdateStatus Status, string? FailureCode = null, string? Detail = null,
                                          string? BackupPath = null);

public sealed record PortableUpdateRecoveryResult(PortableUpdateRecoveryStatus Status, string? FailureCode = null,
                                                  string? Detail = null);

public sealed record PortableUpdateFileOperationDiagnostic(
    string EventCode,
    string Operation,
    string SourcePath,
    string DestinationPath,
    int Attempt,
    int MaximumAttempts,
    int HResult,
    string ExceptionType);

public sealed record PortableUpdateDirectoryRetryPolicy
{
    /// <summary>
    /// Production allows 48 attempts; with the 3 s cap the total waiting comes to roughly two
    /// minutes.
    /// </summary>
    public static PortableUpdateDirectoryRetryPolicy Production { get; } = new(48, TimeSpan.FromMilliseconds(250), TimeSpan.FromSeconds(3));
    private readonly int maximumAttempts;
    private readonly TimeSpan baseDelay;
    private readonly TimeSpan maximumDelay;
    public PortableUpdateDirectoryRetryPolicy(int maximumAttempts, TimeSpan baseDelay, TimeSpan maximumDelay)
    {
        // At least two attempts are required so that at least one retry, and thus one delay,
        // exists.
        if (maximumAttempts is < 2 or > 64) throw new ArgumentOutOfRangeException(nameof(maximumAttempts), "Directory retry attempts must be between 2 and 64.");
        if (baseDelay <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(baseDelay));
        if (maximumDelay < baseDelay) throw new ArgumentOutOfRangeException(nameof(maximumDelay), "The maximum delay cannot be shorter than the base delay.");
        // Caps any single wait at ten seconds, so together with the 64-attempt limit the total
        // retry time stays bounded.
        if (maximumDelay > TimeSpan.FromSeconds(10)) throw new ArgumentOutOfRangeException(nameof(maximumDelay), "A single directory retry delay cannot exceed ten seconds.");
        this.maximumAttempts = maximumAttempts;
        this.baseDelay = baseDelay;
        this.maximumDelay = maximumDelay;
    }

    public int MaximumAttempts => maximumAttempts;
    public TimeSpan BaseDelay => baseDelay;
    public TimeSpan MaximumDelay => maximumDelay;
    public TimeSpan GetDelay(int failedAttempt)
    {
        // Only attempts that failed and leave another try get a delay, so valid values run from 1
        // to MaximumAttempts - 1; the final failure has nothing to wait for.
        if (failedAttempt < 1 || failedAttempt >= MaximumAttempts) throw new ArgumentOutOfRangeException(nameof(failedAttempt));
        // Delay grows linearly, capped at MaximumDelay: with the production policy (250 ms base, 3
        // s cap), attempt 1 waits 250 ms, attempt 4 waits 1 s, and attempt 12 onward waits 3 s.
        return TimeSpan.FromTicks(checked((long)Math.Min((double)BaseDelay.Ticks * failedAttempt, MaximumDelay.Ticks)));
    }
}
