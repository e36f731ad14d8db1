using System.Reflection;
using System.Text.Json.Serialization;

namespace BusinessAutomationPro.Infrastructure.Updates;

/// <summary>
/// The request the desktop program hands to the elevated updater: where to install, which
/// package, who asked, and the signed manifest the package came from. The bootstrap adds its
/// own identity before it hands the request on to the protected copy.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal sealed record ElevatedUpdateHandoff
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; }

    [JsonPropertyName("applicationRoot")]
    public string ApplicationRoot { get; init; } = string.Empty;

    [JsonPropertyName("userDataRoot")]
    public string UserDataRoot { get; init; } = string.Empty;

    [JsonPropertyName("packagePath")]
    public string PackagePath { get; init; } = string.Empty;

    [JsonPropertyName("parentProcessId")]
    public int ParentProcessId { get; init; }

    [JsonPropertyName("parentProcessStartTimeUtcTicks")]
    public long ParentProcessStartTimeUtcTicks { get; init; }

    /// <summary>Schema version of the signed manifest, the first field of its signed payload.</summary>
    [JsonPropertyName("manifestSchemaVersion")]
    public int ManifestSchemaVersion { get; init; }

    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("channel")]
    public string Channel { get; init; } = string.Empty;

    [JsonPropertyName("runtimeIdentifier")]
    public string RuntimeIdentifier { get; init; } = string.Empty;

    [JsonPropertyName("packageUrl")]
    public string PackageUrl { get; init; } = string.Empty;

    [JsonPropertyName("packageSha256")]
    public string PackageSha256 { get; init; } = string.Empty;

    [JsonPropertyName("packageSize")]
    public long PackageSize { get; init; }

    [JsonPropertyName("releaseNotes")]
    public string ReleaseNotes { get; init; } = string.Empty;

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; init; }

    /// <summary>Base64 RSA PKCS#1 SHA-256 signature over the manifest's canonical payload.</summary>
    [JsonPropertyName("manifestSignature")]
    public string ManifestSignature { get; init; } = string.Empty;

    /// <summary>Set by the bootstrap; null in the desktop program's handoff.</summary>
    [JsonPropertyName("protectedRoot")]
    public string? ProtectedRoot { get; init; }

    [JsonPropertyName("bootstrapProcessId")]
    public int BootstrapProcessId { get; init; }

    [JsonPropertyName("bootstrapProcessStartTimeUtcTicks")]
    public long BootstrapProcessStartTimeUtcTicks { get; init; }

    public ElevatedUpdateHandoff WithProtectedBootstrap(
        string protectedRoot,
        int processId,
        long startTimeUtcTicks)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(protectedRoot);
        return this with
        {
            ProtectedRoot = protectedRoot,
            BootstrapProcessId = processId,
            BootstrapProcessStartTimeUtcTicks = startTimeUtcTicks,
        };
    }
}
