using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using BusinessAutomationPro.ApplicationLayer.Help;
using BusinessAutomationPro.ApplicationLayer.Interfaces;

namespace BusinessAutomationPro.Infrastructure.Help;

/// <summary>
/// Reads one help topic from "&lt;contentRoot&gt;/&lt;culture&gt;/&lt;topic lower-case&gt;.help.json" and
/// validates it before the view sees it. Every outcome is logged as "status=&lt;Status&gt;;", the
/// form the Updater's help logger keeps.
/// </summary>
internal sealed partial class JsonFileHelpContentProvider : IHelpContentProvider
{
    private readonly string _contentRoot;
    private readonly ILogger _logger;
    private readonly long _maximumBytes;

    internal JsonFileHelpContentProvider(string contentRoot, ILogger logger, long maximumBytes)
    {
        _contentRoot = contentRoot ?? throw new ArgumentNullException(nameof(contentRoot));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _maximumBytes = maximumBytes;
    }

    public async Task<HelpContentResult> LoadAsync(
        string topicKey,
        string cultureName,
        CancellationToken cancellationToken = default)
    {
        // Both parts become path segments, so only plain names are accepted.
        if (!TopicKeyPattern().IsMatch(topicKey ?? string.Empty) ||
            !CultureNamePattern().IsMatch(cultureName ?? string.Empty))
        {
            return Fail(HelpContentStatus.InvalidTopicKey, topicKey, cultureName);
        }

        string path = Path.Combine(_contentRoot, cultureName!, topicKey!.ToLowerInvariant() + ".help.json");
        HelpDocument? document;
        try
        {
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                16 * 1024,
                FileOptions.Asynchronous);
            if (stream.Length == 0)
            {
                return Fail(HelpContentStatus.Empty, topicKey, cultureName);
            }

            if (stream.Length > _maximumBytes)
            {
                return Fail(HelpContentStatus.TooLarge, topicKey, cultureName);
            }

            document = await JsonSerializer.DeserializeAsync<HelpDocument>(
                    stream,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return Fail(HelpContentStatus.Missing, topicKey, cultureName);
        }
        catch (JsonException)
        {
            return Fail(HelpContentStatus.InvalidJson, topicKey, cultureName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.Error("Help content could not be read.", exception);
            return Fail(HelpContentStatus.Unavailable, topicKey, cultureName);
        }

        if (document is null)
        {
            return Fail(HelpContentStatus.InvalidContent, topicKey, cultureName);
        }

        if (document.SchemaVersion != 1)
        {
            return Fail(HelpContentStatus.UnsupportedSchema, topicKey, cultureName);
        }

        // JSON nulls replace the records' empty defaults, so null lists and entries are refused
        // here instead of failing later in search or rendering.
        if (!string.Equals(document.TopicKey, topicKey, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(document.Title) ||
            HasNullEntry(document.Keywords) ||
            HasNullEntry(document.Prerequisites) ||
            HasNullEntry(document.Sections) ||
            document.Sections.Count == 0 ||
            document.Sections.Any(section => HasNullEntry(section.Paragraphs) || HasNullEntry(section.Items)))
        {
            return Fail(HelpContentStatus.InvalidContent, topicKey, cultureName);
        }

        if (document.Sections.Any(section => !HelpSectionTypes.Supported.Contains(section.Type ?? string.Empty)))
        {
            return Fail(HelpContentStatus.UnsupportedSectionType, topicKey, cultureName);
        }

        Log(HelpContentStatus.Success, topicKey, cultureName);
        return HelpContentResult.Success(document);
    }

    private HelpContentResult Fail(HelpContentStatus status, string? topicKey, string? cultureName)
    {
        Log(status, topicKey, cultureName);
        return HelpContentResult.Failure(status, status switch
        {
            HelpContentStatus.InvalidTopicKey => "موضوع راهنمای درخواست‌شده معتبر نیست.",
            HelpContentStatus.Missing => "فایل راهنمای نصب در این نسخه پیدا نشد.",
            HelpContentStatus.Empty => "فایل راهنمای نصب خالی است.",
            HelpContentStatus.TooLarge => "فایل راهنمای نصب از اندازهٔ مجاز بزرگ‌تر است.",
            HelpContentStatus.InvalidJson => "فایل راهنمای نصب خراب است و خوانده نشد.",
            HelpContentStatus.UnsupportedSchema => "قالب فایل راهنمای نصب با این نسخه سازگار نیست.",
            HelpContentStatus.UnsupportedSectionType => "راهنمای نصب بخشی دارد که این نسخه نمی‌تواند نمایش دهد.",
            HelpContentStatus.InvalidContent => "محتوای راهنمای نصب کامل یا معتبر نیست.",
            _ => "دسترسی به فایل راهنمای نصب ممکن نشد.",
        });
    }

    private void Log(HelpContentStatus status, string? topicKey, string? cultureName)
    {
        _logger.Info($"Help content load status={status}; topic={topicKey}; culture={cultureName}");
    }

    private static bool HasNullEntry<T>(List<T>? values)
        => values is null || values.Any(value => value is null);

    [GeneratedRegex("^[A-Za-z][A-Za-z0-9]*\\z", RegexOptions.CultureInvariant)]
    private static partial Regex TopicKeyPattern();

    [GeneratedRegex("^[a-z]{2}-[A-Z]{2}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex CultureNamePattern();
}
