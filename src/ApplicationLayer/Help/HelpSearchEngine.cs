namespace BusinessAutomationPro.ApplicationLayer.Help;

using System.Globalization;
using System.Text;

/// <summary>Offline, localized search/filter engine for native help documents.</summary>
public static class HelpSearchEngine
{
    /// <summary>
    /// Filters sections/items by normalized term matching. Every query token must be present;
    /// a matching section title keeps all of its paragraphs/items. Empty queries return the original sections.
    /// </summary>
    public static IReadOnlyList<HelpSection> Filter(HelpDocument document, string? query)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Tokenizing reuses NormalizeForSearch, so query terms and haystacks share one normal
        // form; null, blank or whitespace-only queries yield no terms.
        string[] terms = Tokenize(query);
        if (terms.Length == 0)
        {
            return document.Sections;
        }

        var matches = new List<HelpSection>();
        foreach (HelpSection section in document.Sections)
        {
            bool titleMatches = Matches(section.Title, terms);
            // When the title matches, the section's own lists are passed through and only copied
            // below, so the returned section never shares list instances with the document.
            List<string> paragraphs = titleMatches
                ? section.Paragraphs
                : [.. section.Paragraphs.Where(value => Matches(value, terms))];
            List<HelpItem> items = titleMatches
                ? section.Items
                : [.. section.Items.Where(item => Matches(item.Title + " " + item.Description, terms))];
            if (titleMatches || paragraphs.Count > 0 || items.Count > 0)
            {
                // A record copy with fresh lists keeps the cached document unchanged while the
                // view shows the filtered subset.
                matches.Add(section with { Paragraphs = [.. paragraphs], Items = [.. items] });
            }
        }

        return matches;
    }

    /// <summary>Normalizes Persian characters/spacing/diacritics for offline search.</summary>
    public static string NormalizeForSearch(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Arabic yeh and kaf variants are folded to Persian forms and the zero-width non-joiner
        // becomes a space, so differently typed words compare equal. Folding follows FormD, which
        // leaves "ئ" as an Arabic yeh and "ۀ" as U+06D5 once their hamza is split off.
        string normalized = value.Trim()
            .Normalize(NormalizationForm.FormD)
            .Replace('ي', 'ی')
            .Replace('ى', 'ی')
            .Replace('ك', 'ک')
            .Replace('\u06D5', 'ه')
            .Replace('\u200C', ' ');

        var builder = new StringBuilder(normalized.Length);
        bool previousWasSpace = false;
        foreach (char rawCharacter in normalized)
        {
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(rawCharacter);
            // Decomposition to FormD splits diacritics into combining marks, which are dropped
            // here so vowelled and plain spellings match.
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark)
            {
                continue;
            }

            // Any whitespace collapses to a single space; for example "a\t\t b" becomes "a b".
            char character = char.IsWhiteSpace(rawCharacter) ? ' ' : char.ToLowerInvariant(rawCharacter);
            if (character == ' ')
            {
                if (previousWasSpace)
                {
                    continue;
                }

                previousWasSpace = true;
            }
            else
            {
                previousWasSpace = false;
            }

            builder.Append(character);
        }

        return builder.ToString().Trim().Normalize(NormalizationForm.FormC);
    }

    private static string[] Tokenize(string? query)
    {
        return NormalizeForSearch(query).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static bool Matches(string? value, IReadOnlyList<string> terms)
    {
        string haystack = NormalizeForSearch(value);
        // Matching is an ordinal substring test per term, so "نصب" also matches inside longer
        // words.
        return terms.All(term => haystack.Contains(term, StringComparison.Ordinal));
    }
}
