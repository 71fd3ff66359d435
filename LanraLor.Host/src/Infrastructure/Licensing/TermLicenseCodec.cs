using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace LanraLor.Host.Infrastructure.Licensing;

/// <summary>
/// Reads schema-2 term licences. The file format is this product's own: a JSON object
/// {"schemaVersion":2,"payload":"&lt;base64&gt;","signature":"&lt;base64&gt;"} with exactly these three
/// properties. The payload is the UTF-8 JSON of a <see cref="TermLicense"/> (camelCase property
/// names), and the signature is RSA PKCS#1 v1.5 over SHA-256 of the decoded payload bytes exactly as
/// they stand, so no canonical form is needed.
/// </summary>
internal static class TermLicenseCodec
{
    private static readonly JsonSerializerOptions PayloadOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Throws InvalidDataException for a malformed file, CryptographicException for a bad signature.</summary>
    public static TermLicense Verify(byte[] content, RSAParameters key)
    {
        using JsonDocument document = JsonDocument.Parse(content, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 2 });
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 3 || !root.TryGetProperty("schemaVersion", out JsonElement schema) || schema.ValueKind != JsonValueKind.Number || schema.GetInt32() != 2
            || !root.TryGetProperty("payload", out JsonElement payloadText) || !root.TryGetProperty("signature", out JsonElement signatureText)) throw new InvalidDataException("The term licence envelope is invalid.");
        byte[] payload = Convert.FromBase64String(payloadText.GetString() ?? string.Empty);
        byte[] signature = Convert.FromBase64String(signatureText.GetString() ?? string.Empty);
        using (RSA rsa = RSA.Create())
        {
            rsa.ImportParameters(key);
            if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new CryptographicException("The term licence signature is invalid.");
        }
        TermLicense license = JsonSerializer.Deserialize<TermLicense>(payload, PayloadOptions) ?? throw new InvalidDataException("The term licence payload is empty.");
        if (license.SchemaVersion != 2 || license.Algorithm != "RS256") throw new InvalidDataException("The term licence payload is invalid.");
        return license;
    }

    /// <summary>The date policy is a time-zone id; the licence's dates are calendar days in that zone.</summary>
    public static DateTime LocalDate(DateTimeOffset instant, string datePolicy) => TimeZoneInfo.ConvertTime(instant, TimeZoneInfo.FindSystemTimeZoneById(datePolicy)).Date;

    public static DateTime Date(string value) => DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
}
