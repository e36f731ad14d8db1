/*
 * Contract for reading a snapshot of the current logging health.
 */
namespace BusinessAutomationPro.ApplicationLayer.Interfaces;

public interface ILoggingHealthSnapshotProvider
{
    LoggingHealthSnapshot GetSnapshot();
}
