namespace BusinessAutomationPro.ApplicationLayer.Help;

/// <summary>Validated load result produced by <see cref="IHelpContentProvider"/>.</summary>
public sealed record HelpContentResult(
    HelpContentStatus Status,
    HelpDocument? Document,
    string UserMessage)
{
    /// <summary>True when <see cref="Document"/> is available to the view.</summary>
    public bool IsSuccess => Status == HelpContentStatus.Success && Document is not null;

    /// <summary>Creates a successful result.</summary>
    public static HelpContentResult Success(HelpDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Success always carries an empty message.
        return new HelpContentResult(HelpContentStatus.Success, document, string.Empty);
    }

    /// <summary>Creates a non-successful result with safe user-facing text.</summary>
    public static HelpContentResult Failure(HelpContentStatus status, string userMessage)
    {
        // A null message becomes empty so the view can bind it without null checks; Document is
        // always null here, so IsSuccess stays false.
        return new HelpContentResult(status, Document: null, userMessage ?? string.Empty);
    }
}
