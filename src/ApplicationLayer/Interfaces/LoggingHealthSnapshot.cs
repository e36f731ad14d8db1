namespace BusinessAutomationPro.ApplicationLayer.Interfaces;

/// <summary>
/// Point-in-time health state of logging, returned by <see cref="ILoggingHealthSnapshotProvider"/>.
/// </summary>
public sealed record LoggingHealthSnapshot;
