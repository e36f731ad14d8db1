namespace BusinessAutomationPro.ApplicationLayer.Help;

using System.Reflection;
using System.Text.Json.Serialization;

/// <summary>
/// Versioned, user-facing help content loaded from a local JSON catalog.
/// The catalog stores source text and metadata only; XAML is rendered by the UI.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed record HelpDocument
{
    /// <summary>Current help-content schema version.</summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; }

    /// <summary>Stable help topic identifier.</summary>
    [JsonPropertyName("topicKey")]
    public string TopicKey { get; init; } = string.Empty;

    /// <summary>Localized user-facing topic title.</summary>
    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    /// <summary>Short summary used to orient the reader.</summary>
    [JsonPropertyName("summary")]
    public string Summary { get; init; } = string.Empty;

    /// <summary>Expected reading time in minutes.</summary>
    [JsonPropertyName("estimatedReadMinutes")]
    public int EstimatedReadMinutes { get; init; }

    /// <summary>Search keywords, including common synonyms and support jargon.</summary>
    [JsonPropertyName("keywords")]
    public List<string> Keywords { get; init; } = [];

    /// <summary>Safety or order-critical prerequisites.</summary>
    [JsonPropertyName("prerequisites")]
    public List<string> Prerequisites { get; init; } = [];

    /// <summary>Ordered documentation sections.</summary>
    [JsonPropertyName("sections")]
    public List<HelpSection> Sections { get; init; } = [];
}

/// <summary>One validated help section supported by the updater help window.</summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed record HelpSection
{
    /// <summary>Section kind key, validated against <see cref="HelpSectionTypes"/>.</summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = string.Empty;

    /// <summary>Optional section heading.</summary>
    [JsonPropertyName("title")]
    public string? Title { get; init; } = string.Empty;

    /// <summary>Paragraph text rendered without executing content markup.</summary>
    [JsonPropertyName("paragraphs")]
    public List<string> Paragraphs { get; init; } = [];

    /// <summary>Definitions, tips, warnings, examples, or FAQ entries.</summary>
    [JsonPropertyName("items")]
    public List<HelpItem> Items { get; init; } = [];
}

/// <summary>A titled help row for definitions/tips/warnings/examples/FAQ entries.</summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed record HelpItem
{
    /// <summary>Row title, such as a field label, warning, or question.</summary>
    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    /// <summary>Row body text.</summary>
    [JsonPropertyName("description")]
    public string Description { get; init; } = string.Empty;
}

/// <summary>
/// Allow-list of section kinds the native updater renderer knows how to draw.
/// Unknown values fail validation/loading so content cannot silently drift from
/// the view implementation.
/// </summary>
public static class HelpSectionTypes
{
    /// <summary>Overview prose.</summary>
    public const string Overview = "overview";

    /// <summary>Quick-start prose or numbered start checklist.</summary>
    public const string QuickStart = "quickStart";

    /// <summary>Ordered step-by-step guide.</summary>
    public const string Steps = "steps";

    /// <summary>Field-by-field UI/support reference.</summary>
    public const string FieldGuide = "fieldGuide";

    /// <summary>Concrete example card/rows.</summary>
    public const string Example = "example";

    /// <summary>Helpful recommendation card/rows.</summary>
    public const string Tip = "tip";

    /// <summary>Risk/destructive-action warning card/rows.</summary>
    public const string Warning = "warning";

    /// <summary>Symptom/solution support rows.</summary>
    public const string Troubleshooting = "troubleshooting";

    /// <summary>Q&amp;A rows.</summary>
    public const string Faq = "faq";

    /// <summary>All known renderer-supported section kinds.</summary>
    public static IReadOnlySet<string> Supported { get; } = new HashSet<string>(
    [
        Overview,
        QuickStart,
        Steps,
        FieldGuide,
        Example,
        Tip,
        Warning,
        Troubleshooting,
        Faq,
    ], StringComparer.Ordinal);
}
