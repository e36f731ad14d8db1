using System.IO;

namespace BusinessAutomationPro.Infrastructure.Updates;

/// <summary>
/// The desktop program cancels a running bootstrap by creating "&lt;handoff&gt;.cancel" beside the
/// handoff file; the bootstrap polls for it.
/// </summary>
internal static class ElevatedUpdateBootstrapControl
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    public static string GetCancellationPath(string handoffPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(handoffPath);
        return handoffPath + ".cancel";
    }

    /// <summary>
    /// Cancels the operation once the cancellation file appears. Stopping the monitor through
    /// monitorToken ends it normally, so the caller can await it in a finally block.
    /// </summary>
    public static async Task MonitorCancellationAsync(
        string handoffPath,
        CancellationTokenSource operationCancellation,
        CancellationToken monitorToken)
    {
        ArgumentNullException.ThrowIfNull(operationCancellation);
        string cancellationPath = GetCancellationPath(handoffPath);
        try
        {
            while (!monitorToken.IsCancellationRequested)
            {
                if (File.Exists(cancellationPath))
                {
                    operationCancellation.Cancel();
                    return;
                }

                await Task.Delay(PollInterval, monitorToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (monitorToken.IsCancellationRequested)
        {
        }
    }

    public static void TryDeleteCancellation(string handoffPath)
        => PortableUpdateEngine.TryDeleteFile(GetCancellationPath(handoffPath));
}
