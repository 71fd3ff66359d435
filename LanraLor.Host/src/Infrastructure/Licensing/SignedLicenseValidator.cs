/*
 * Decides whether a product major version is licensed, trying a direct licence file first and, for
 * directory-backed stores, an organizational one second. A direct file with schemaVersion 2 goes
 * to TermEntitlementValidator. Anything else goes through the strict legacy path here, which needs
 * an exact eight-property JSON object and an RSA SHA-256 signature under the trusted key.
 * Organizational files are always evaluated as schema 2, with a gate that asks the store about
 * conflicting licence sets. Once the arguments pass, failures come back as outcomes rather than
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using LanraLor.Host.Core.Execution;

namespace LanraLor.Host.Infrastructure.Licensing;

/// <summary>Verifies signed licence files for a product major version, including schema-2 and organizational term licences.</summary>
public sealed class SignedLicenseValidator : IEntitlementValidator
{
    /// <summary>
    /// The exact set of top-level names a legacy licence must have; Parse rejects any extra,
    /// repeated or missing name.
    /// </summary>
    private static readonly HashSet<string> ExpectedProperties = new(new[]
    {
        "schemaVersion", "licenseId", "customerName", "entitlementId",
        "productMajor", "perpetual", "issuedAtUtc", "signature"
    }, StringComparer.Ordinal);
    private readonly ILicenseFileStore store;
    private readonly RSAParameters trustedPublicKey;
    private readonly TermEntitlementValidator terms;

    /// <summary>
    /// Uses the current user's offline state file and the system UTC clock.
    /// </summary>
    public SignedLicenseValidator(ILicenseFileStore store, RSAParameters trustedPublicKey)
        : this(store, trustedPublicKey, OfflineLicenseState.ForCurrentUser(), () => DateTimeOffset.UtcNow) { }
    /// <summary>
    /// Reset to 1 at the start of each Evaluate and set to 2 once a schema-2 licence, direct or
    /// organizational, is evaluated, so it reflects the most recent call.
    /// </summary>
    public int InstallationSchema { get; private set; } = 1;
    public SignedLicenseValidator(ILicenseFileStore store, RSAParameters trustedPublicKey, IOfflineLicenseState state, Func<DateTimeOffset> clock, Action<string>? warning = null)
    { this.store = store ?? throw new ArgumentNullException(nameof(store)); this.trustedPublicKey = trustedPublicKey; terms = new(trustedPublicKey, state, clock, warning); }
    public EntitlementDecision Validate(string entitlementId, string productDisplayName, Version moduleVersion) => Evaluate(entitlementId, productDisplayName, moduleVersion).Decision;
    /// <summary>
    /// Passes installationOnly, which lets schema-2 licences grant before any date or clock check.
    /// </summary>
    public EntitlementDecision ValidateForInstallation(string entitlementId, string productDisplayName, Version moduleVersion) => Evaluate(entitlementId, productDisplayName, moduleVersion, true).Decision;
    internal DirectEntitlementOutcome Evaluate(string entitlementId, string productDisplayName, Version moduleVersion, bool installationOnly = false)
    {
        if (string.IsNullOrWhiteSpace(productDisplayName)) throw new ArgumentException("A product display name is required.", nameof(productDisplayName));
        if (moduleVersion is null) throw new ArgumentNullException(nameof(moduleVersion));
        InstallationSchema = 1;
        // Any exception from the store or the evaluation becomes a terminal Unknown outcome
        // through the catch at the end.
        try
        {
            DirectoryLicenseFileStore? directory = store as DirectoryLicenseFileStore;
            // A DirectoryLicenseFileStore can report Failure as well as Present or Missing; any
            // other store only reports found or not found. The read with false is the direct file,
            // as the later read with true is the one whose messages name the organizational
            // licence.
            LicenseReadKind readResult = directory is null ? (store.TryRead(entitlementId, out byte[]? found) ? LicenseReadKind.Present : LicenseReadKind.Missing) : directory.Read(entitlementId, false, out found);
            bool foundLicense = readResult == LicenseReadKind.Present;
            DirectEntitlementOutcome legacy;
            // The variable holds the direct result for either schema. An unreadable direct file is
            // terminal here, yet an organizational grant below can still override it.
            if (readResult == LicenseReadKind.Failure) legacy = DirectEntitlementOutcome.Terminal(DirectEntitlementReason.Unavailable, "The requested licence file cannot be read safely. Repair the licence file and permissions, then retry.");
            else if (foundLicense && IsV2(found!)) { InstallationSchema = 2; legacy = terms.Evaluate(found!, entitlementId, moduleVersion, installationOnly); }
            else legacy = EvaluateLegacy(found, foundLicense, entitlementId, productDisplayName, moduleVersion);
            // A direct grant wins without touching the organizational file.
            if (legacy.Kind == DirectEntitlementKind.Grant) return legacy;
            if (directory is not null)
            {
                LicenseReadKind enterpriseRead = directory.Read(entitlementId, true, out byte[]? enterpriseFound);
                // With no organizational file, the direct outcome stands, for example
                // None(Missing) when neither file exists.
                if (enterpriseRead == LicenseReadKind.Missing) return legacy;
                if (enterpriseRead == LicenseReadKind.Failure) return DirectEntitlementOutcome.Terminal(DirectEntitlementReason.Unavailable, "The requested organizational licence cannot be read safely. Repair the licence file and permissions, then retry.");
                InstallationSchema = 2;
                // The gate runs inside the term validator after the product check and before any
                // clock work. A verified conflict or an incomplete check becomes terminal, while
                // null lets evaluation go on.
                DirectEntitlementOutcome v2 = terms.Evaluate(enterpriseFound!, entitlementId, moduleVersion, installationOnly, selected =>
                {
                    EnterpriseConflictKind conflict = directory.CheckEnterpriseConflict(entitlementId, enterpriseFound!, trustedPublicKey, selected);
                    return conflict == EnterpriseConflictKind.VerifiedConflict ? DirectEntitlementOutcome.Terminal(DirectEntitlementReason.OrganizationalConflict, "Conflicting ET organizational licences were found. Deploy one consistent assigned seat and replacement set; contact your CAD manager.")
                        : conflict == EnterpriseConflictKind.Indeterminate ? DirectEntitlementOutcome.Terminal(DirectEntitlementReason.Unavailable, "The organizational licence set could not be fully checked. Contact your CAD manager to repair the deployment and retry.") : null;
                });
                // When neither grants, a terminal direct failure takes precedence; otherwise the
                // organizational outcome is returned. Example: a direct file with a bad signature
                // plus an expired organizational licence returns the Integrity failure.
                if (v2.Kind == DirectEntitlementKind.Grant) return v2; return legacy.Kind == DirectEntitlementKind.TerminalFailure ? legacy : v2;
            }
            return legacy;
        }
        catch (Exception) { return DirectEntitlementOutcome.Terminal(DirectEntitlementReason.Unknown, "Direct licence evaluation failed. Repair the licence store or contact LanraLor, then retry."); }
    }
    /// <summary>
    /// True only for a JSON object whose schemaVersion is the number 2. Malformed JSON gives false,
    /// so such a file falls to the legacy path and fails Parse there as an integrity error.
    /// </summary>
    public static bool IsV2(byte[] content)
    {
        try { using JsonDocument document = JsonDocument.Parse(content); return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("schemaVersion", out JsonElement version) && version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out int number) && number == 2; }
        catch (JsonException) { return false; }
    }
    private DirectEntitlementOutcome EvaluateLegacy(byte[]? content, bool found, string entitlementId, string productDisplayName, Version moduleVersion)
    {
        // Missing is a None outcome, not terminal, so Evaluate can still fall back to an
        // organizational licence.
        if (!found) return DirectEntitlementOutcome.None(DirectEntitlementReason.Missing, string.Format(CultureInfo.InvariantCulture, "A valid {0} license was not found. Install the customer license and try again.", productDisplayName));
        LicensePayload? payload = Parse(content!);
        // Only perpetual schema-1 payloads with a major of at least 1 pass.
        if (payload is null || payload.SchemaVersion != 1 || !payload.Perpetual || payload.ProductMajor < 1) return DirectEntitlementOutcome.Terminal(DirectEntitlementReason.Integrity, string.Format(CultureInfo.InvariantCulture, "The {0} license is invalid. Repair the signed licence and retry.", productDisplayName));
        try
        {
            using RSA rsa = RSA.Create();
            rsa.ImportParameters(trustedPublicKey);
            byte[] canonical = payload.GetCanonicalBytes();
            // The signature covers the payload's canonical bytes, with PKCS#1 v1.5 padding and
            // SHA-256.
            if (!rsa.VerifyData(canonical, payload.Signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return DirectEntitlementOutcome.Terminal(DirectEntitlementReason.Integrity, string.Format(CultureInfo.InvariantCulture, "The {0} license signature is invalid. Repair the signed licence and retry.", productDisplayName));
            // Product and major are compared only after the signature holds, and a mismatch is
            // None rather than terminal. Example: module version 3.2 against productMajor 2 gives
            // OtherProductOrMajor.
            if (moduleVersion.Major != payload.ProductMajor || !string.Equals(payload.EntitlementId, entitlementId, StringComparison.Ordinal))
                return DirectEntitlementOutcome.None(DirectEntitlementReason.OtherProductOrMajor, string.Format(CultureInfo.InvariantCulture, "The {0} license does not authorize this product version.", productDisplayName));
            return DirectEntitlementOutcome.Grant();
        }
        catch (CryptographicException) { return DirectEntitlementOutcome.Terminal(DirectEntitlementReason.Integrity, string.Format(CultureInfo.InvariantCulture, "The {0} license signature could not be validated. Repair the signed licence and retry.", productDisplayName)); }
    }

    private static LicensePayload? Parse(byte[] content)
    {
        // Parsing is strict: no comments, no trailing commas and nesting no deeper than 4.
        try
        {
            using JsonDocument document = JsonDocument.Parse(content, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 4 });
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            HashSet<string> names = new(StringComparer.Ordinal);
            // An unknown or repeated name rejects the file; with the count check below, all eight
            // names must appear exactly once.
            foreach (JsonProperty property in root.EnumerateObject()) if (!ExpectedProperties.Contains(property.Name) || !names.Add(property.Name)) return null;
            if (names.Count != ExpectedProperties.Count) return null;
            // perpetual must be the JSON literal true, and schemaVersion and productMajor must fit
            // in an Int32.
            if (!(root.GetProperty("schemaVersion").TryGetInt32(out int schemaVersion) && root.GetProperty("productMajor").TryGetInt32(out int productMajor) && root.GetProperty("perpetual").ValueKind == JsonValueKind.True)) return null;
            // licenseId must be a non-empty hyphenated GUID and customerName at most 128
            // characters; the checked text fields must be non-blank and free of control
            // characters. A non-string value makes GetString throw InvalidOperationException,
            // which the catch turns into null.
            if (root.GetProperty("licenseId").GetString() is not { } id || !Guid.TryParseExact(id, "D", out Guid parsedId) || parsedId == Guid.Empty
             || root.GetProperty("customerName").GetString() is not { } customer || string.IsNullOrWhiteSpace(customer) || customer.Length > 128 || ContainsControlCharacter(customer)
             || root.GetProperty("entitlementId").GetString() is not { } entitlement || string.IsNullOrWhiteSpace(entitlement) || ContainsControlCharacter(entitlement)
             || root.GetProperty("issuedAtUtc").GetString() is not { } issued || string.IsNullOrWhiteSpace(issued)
             || root.GetProperty("signature").GetString() is not { } signature || string.IsNullOrWhiteSpace(signature)
             || !DateTimeOffset.TryParse(issued, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset issuedAt)) return null;
            // issuedAtUtc is normalised to UTC; an invalid Base64 signature throws
            // FormatException, also caught as null.
            return new LicensePayload(schemaVersion, parsedId, customer, entitlement, productMajor, true, issuedAt.ToUniversalTime(), Convert.FromBase64String(signature));
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Tests each UTF-16 code unit with char.IsControl, so tabs and line breaks count.
    /// </summary>
    private static bool ContainsControlCharacter(string value)
    {
        for (int index = 0; index < value.Length; index++)
        {
            if (char.IsControl(value[index])) return true;
        }

        return false;
    }
}
