/*
 * Creates RSA key pairs and signed update handoffs for updater tests. Create names the running
 * test process as the parent, by its id and start time, and hashes the package file on disk for
 * the SHA-256 and size fields. It then passes the handoff to Sign, which signs the canonical
 * manifest payload. The caller owns the returned RSA key and disposes it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using BusinessAutomationPro.Infrastructure.Updates;

namespace BusinessAutomationPro.Updater.Tests;

/// <summary>
/// Builds signed handoffs with a key pair made in the test. Change signed fields through
/// <see cref="Sign"/> (e.g. <c>Sign(key, handoff with { Version = "3.0" })</c>), others with <c>with</c>.
/// </summary>
internal static class TestHandoffs
{
    public static RSA CreateKey(out string publicKeyPem)
    {
        var key = RSA.Create(2048);
        // The PEM carries only the public half, which the code under test uses to check
        // signatures; the returned key keeps the private half that Sign needs.
        publicKeyPem = key.ExportSubjectPublicKeyInfoPem();
        return key;
    }

    /// <summary>A valid handoff for the package file, requested by the test process.</summary>
    public static ElevatedUpdateHandoff Create(
        RSA key, string applicationRoot, string userDataRoot, string packagePath, string version = "2.0.0")
    {
        // StartTime is local time, so it is converted to UTC ticks before being stored.
        using var self = Process.GetCurrentProcess();
        return Sign(key, new ElevatedUpdateHandoff
        {
            SchemaVersion = 1,
            ApplicationRoot = applicationRoot,
            UserDataRoot = userDataRoot,
            PackagePath = packagePath,
            ParentProcessId = Environment.ProcessId,
            ParentProcessStartTimeUtcTicks = self.StartTime.ToUniversalTime().Ticks,
            ManifestSchemaVersion = 1,
            Version = version,
            Channel = "stable",
            RuntimeIdentifier = "win-x64",
            PackageUrl = "https://updates.example/package.zip",
            PackageSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(packagePath))),
            PackageSize = new FileInfo(packagePath).Length,
            ReleaseNotes = "notes",
        });
    }

    public static ElevatedUpdateHandoff Sign(RSA key, ElevatedUpdateHandoff handoff)
    {
        // Only these manifest fields go into the payload, so the root, path and parent-process
        // fields are outside the signature.
        byte[] payload = UpdateManifestSignature.CreateCanonicalPayload(
            handoff.ManifestSchemaVersion, handoff.Version, handoff.Channel, handoff.RuntimeIdentifier,
            handoff.PackageUrl, handoff.PackageSha256, handoff.PackageSize, handoff.ReleaseNotes, handoff.Mandatory);
        // The signature goes into a copy; the handoff passed in is left as it was.
        return handoff with
        {
            ManifestSignature = Convert.ToBase64String(
                key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        };
    }
}
