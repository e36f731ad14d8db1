namespace BusinessAutomationPro.Infrastructure.Updates;

/// <summary>
/// Time the bootstrap may spend verifying, copying and starting the protected copy. Hashing
/// grows with the package, so the budget does too, within a fixed ceiling.
/// </summary>
internal static class ElevatedUpdateBootstrapTimeoutPolicy
{
    private const long BaseSeconds = 2 * 60;
    private const long MaximumSeconds = 15 * 60;
    private const long BytesPerExtraSecond = 8L * 1024 * 1024;

    public static TimeSpan GetTimeout(long packageSize)
        // Capped in whole seconds before building the TimeSpan, which a huge size would overflow.
        => TimeSpan.FromSeconds(Math.Min(BaseSeconds + packageSize / BytesPerExtraSecond, MaximumSeconds));
}
