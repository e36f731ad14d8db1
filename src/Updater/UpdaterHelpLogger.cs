using BusinessAutomationPro.ApplicationLayer.Interfaces;

namespace BusinessAutomationPro.Updater;

/// <summary>
/// Adapts the provider's narrow logging seam to Updater's redacting audit log
/// while keeping technical paths, storage scope, and exception text private.
/// </summary>
internal sealed class UpdaterHelpLogger : ILogger
{
    private readonly UpdaterAuditLog _audit;

    public UpdaterHelpLogger(UpdaterAuditLog audit)
    {
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
    }

    public void Error(string message, Exception ex)
    {
        // The message is ignored and only the exception type is written, so provider text with
        // paths never reaches the audit log.
        ArgumentNullException.ThrowIfNull(ex);
        _audit.Write("UPD-HELP-CONTENT-FAILED", ex.GetType().Name);
    }

    public void Info(string message)
    {
        // Only the provider's status marker value is retained.
        _audit.Write(
            "UPD-HELP-CONTENT-STATUS",
            SafeStatus(message));
    }

    private static string SafeStatus(string message)
    {
        const string marker = "status=";
        // Keeps only the text after "status=" up to the next ';'; for example "load
        // status=Missing; path=x" logs "Missing", and a message without the marker logs
        // "Unavailable".
        int start = message.IndexOf(marker, StringComparison.Ordinal);
        if (start < 0)
        {
            return "Unavailable";
        }

        int valueStart = start + marker.Length;
        int separator = message.IndexOf(';', valueStart);
        return (separator < 0
                ? message[valueStart..]
                : message[valueStart..separator])
            .Trim();
    }
}
