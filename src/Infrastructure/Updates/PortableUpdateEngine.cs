using System.IO;

namespace BusinessAutomationPro.Infrastructure.Updates;

/// <summary>
/// File helpers shared by the update steps.
/// </summary>
internal static class PortableUpdateEngine
{
    /// <summary>
    /// Deleting is best effort: I/O and access errors are ignored, so cleanup never replaces the
    /// real outcome. A missing file is not an error.
    /// </summary>
    internal static void TryDeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
