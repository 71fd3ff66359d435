using System;
using System.Globalization;
using System.Text;

namespace LanraLor.Host.Infrastructure.Licensing;

/// <summary>The parsed fields of a schema-1 perpetual licence and the signature over them.</summary>
internal sealed class LicensePayload
{
    public LicensePayload(int schemaVersion, Guid licenseId, string customerName, string entitlementId, int productMajor, bool perpetual, DateTimeOffset issuedAtUtc, byte[] signature)
    { SchemaVersion = schemaVersion; LicenseId = licenseId; CustomerName = customerName; EntitlementId = entitlementId; ProductMajor = productMajor; Perpetual = perpetual; IssuedAtUtc = issuedAtUtc; Signature = signature; }
    public int SchemaVersion { get; }
    public Guid LicenseId { get; }
    public string CustomerName { get; }
    public string EntitlementId { get; }
    public int ProductMajor { get; }
    public bool Perpetual { get; }
    public DateTimeOffset IssuedAtUtc { get; }
    public byte[] Signature { get; }

    /// <summary>
    /// The bytes the RSA PKCS#1 SHA-256 signature covers: this product's own format. They are the
    /// UTF-8 encoding of the seven fields, one per line and joined by "\n" with no trailing newline,
    /// in this order: schemaVersion, licenseId (GUID "D" format, lowercase), customerName,
    /// entitlementId, productMajor (invariant integer), perpetual ("true" or "false") and
    /// issuedAtUtc (round-trip "O" format in UTC, e.g. 2024-05-01T00:00:00.0000000+00:00).
    /// </summary>
    public byte[] GetCanonicalBytes() => Encoding.UTF8.GetBytes(string.Join("\n",
        SchemaVersion.ToString(CultureInfo.InvariantCulture), LicenseId.ToString("D"), CustomerName, EntitlementId,
        ProductMajor.ToString(CultureInfo.InvariantCulture), Perpetual ? "true" : "false", IssuedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)));
}
