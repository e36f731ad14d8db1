/*
 * Defines the contract for loading a help topic by key and culture name, and the statuses such a
 * load can report.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BusinessAutomationPro.ApplicationLayer.Help;

public interface IHelpContentProvider
{
    Task<HelpContentResult> LoadAsync(
        string topicKey,
        string cultureName,
        CancellationToken cancellationToken = default);
}

public enum HelpContentStatus
{
    Success,
    Missing,
    InvalidTopicKey,
    Empty,
    TooLarge,
    InvalidJson,
    UnsupportedSchema,
    UnsupportedSectionType,
    InvalidContent,
    Unavailable,
}
