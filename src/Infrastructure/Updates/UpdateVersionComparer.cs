namespace BusinessAutomationPro.Infrastructure.Updates;

public static class UpdateVersionComparer
{
    public static bool TryParse(string? value, out Version normalizedVersion)
    {
        normalizedVersion = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(value) ||
            !Version.TryParse(value.Trim(), out Version? parsed))
        {
            return false;
        }

        normalizedVersion = Normalize(parsed);
        return true;
    }

    public static Version Parse(string value)
    {
        if (!TryParse(value, out Version normalized))
        {
            throw new FormatException("The update version is invalid.");
        }

        return normalized;
    }

    public static Version Normalize(Version version)
    {
        ArgumentNullException.ThrowIfNull(version);
        // Version stores -1 for undefined parts: "1.2" has Build -1 and Revision -1, and becomes
        // 1.2.0.0.
        return new(
            version.Major,
            version.Minor,
            version.Build < 0 ? 0 : version.Build,
            version.Revision < 0 ? 0 : version.Revision);
    }
}
