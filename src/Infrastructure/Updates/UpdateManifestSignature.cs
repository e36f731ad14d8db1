/*
 * Produces the exact bytes that a manifest signature covers, and checks an RSA signature over
 * them. CreateCanonicalPayload writes the fields as compact UTF-8 JSON in a fixed order with fixed
 * property names, so signer and verifier must pass identical values to get identical bytes. Verify
 * rebuilds those bytes and checks a PKCS#1 v1.5 SHA-256 signature with a PEM public key. It
 * answers false instead of throwing on malformed input.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace BusinessAutomationPro.Infrastructure.Updates;

public static class UpdateManifestSignature
{
    public static byte[] CreateCanonicalPayload(
        int schemaVersion,
        string version,
        string channel,
        string runtimeIdentifier,
        string packageUrl,
        string packageSha256,
        long packageSize,
        string releaseNotes,
        bool mandatory)
    {
        using MemoryStream stream = new();
        // No indentation means no whitespace between tokens. An example output is
        // {"schemaVersion":1,"version":"1.2.3",...,"mandatory":false}, and strings are escaped by
        // the writer's default encoder. The writer must be disposed, and thereby flushed, before
        // ToArray.
        using (Utf8JsonWriter writer = new(stream, new JsonWriterOptions { Indented = false }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", schemaVersion);
            writer.WriteString("version", version);
            writer.WriteString("channel", channel);
            writer.WriteString("runtimeIdentifier", runtimeIdentifier);
            writer.WriteString("packageUrl", packageUrl);
            writer.WriteString("packageSha256", packageSha256);
            writer.WriteNumber("packageSize", packageSize);
            writer.WriteString("releaseNotes", releaseNotes);
            writer.WriteBoolean("mandatory", mandatory);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    public static bool Verify(
        string publicKeyPem,
        string signatureBase64,
        int schemaVersion,
        string version,
        string channel,
        string runtimeIdentifier,
        string packageUrl,
        string packageSha256,
        long packageSize,
        string releaseNotes,
        bool mandatory)
    {
        // Input is rejected before decoding: blank keys or signatures, and signatures over 16384
        // characters, which would decode to at most 12288 bytes.
        if (string.IsNullOrWhiteSpace(publicKeyPem) ||
            string.IsNullOrWhiteSpace(signatureBase64) ||
            signatureBase64.Length > 16384)
        {
            return false;
        }

        try
        {
            // Invalid Base64 throws FormatException, which the filter below turns into false.
            byte[] signature = Convert.FromBase64String(signatureBase64);
            byte[] payload = CreateCanonicalPayload(
                schemaVersion,
                version,
                channel,
                runtimeIdentifier,
                packageUrl,
                packageSha256,
                packageSize,
                releaseNotes,
                mandatory);
            using RSA publicKey = RSA.Create();
            // A malformed PEM throws ArgumentException or CryptographicException, and both become
            // false.
            publicKey.ImportFromPem(publicKeyPem);
            return publicKey.VerifyData(
                payload,
                signature,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
        catch (Exception exception) when (
            exception is FormatException or ArgumentException or CryptographicException)
        {
            return false;
        }
    }
}
