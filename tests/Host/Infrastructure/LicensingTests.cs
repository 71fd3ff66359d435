/*
 * Tests SignedLicenseValidator against licence files written into a TempFolder and signed with an
 * RSA key made here, as well as the loader and embedded anchor for the host's public key file.
 * Outcome builds a new validator on each call over the same Licensing folder and time.dat file,
 * with a fixed clock and a list collecting warnings, and returns the result as Kind/Reason text.
 * Perpetual writes a schema 1 licence with inline fields, and Term writes a schema 2 licence whose
 * payload is base64 JSON. Both are signed with SHA-256 and PKCS#1 padding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanraLor.Host.Infrastructure.Licensing;
using Xunit;

namespace LanraLor.Tests.Host.Infrastructure;

/// <summary>Licence rules under a throwaway key made for each test, never the host's own key.</summary>
public sealed class LicensingTests : IDisposable
{
    private const string Entitlement = "et.gardadex.v1";
    private static readonly Version V1 = new(1, 0, 0);
    /// <summary>
    /// Static, so every test in the class shares this key; only its public half reaches the
    /// validator.
    /// </summary>
    private static readonly RSA signer = new RSACryptoServiceProvider(2048);
    private readonly TempFolder folder = new();
    private readonly List<string> warnings = new();

    public void Dispose() => folder.Dispose();

    private string Outcome(DateTimeOffset now, Version? version = null)
    {
        // Each call makes a new validator, so the only state carried between calls in one test is
        // the files under folder and the warnings list.
        var validator = new SignedLicenseValidator(new DirectoryLicenseFileStore(Path.Combine(folder.Path, "Licensing")), signer.ExportParameters(false), new OfflineLicenseState(Path.Combine(folder.Path, "time.dat")), () => now, warnings.Add);
        var outcome = validator.Evaluate(Entitlement, "Gardadex", version ?? V1);
        // Checks on every call that a Grant kind and a granted decision agree.
        Assert.Equal(outcome.Kind == DirectEntitlementKind.Grant, outcome.Decision.IsGranted);
        return outcome.Kind + "/" + outcome.Reason;
    }

    private byte[] Perpetual(string entitlement, string customer = "Acme Civil")
    {
        // The payload always uses the default customer, while the JSON below uses the customer
        // argument. This lets the tampered variant sign one name and write another.
        var payload = new LicensePayload(1, Guid.NewGuid(), "Acme Civil", entitlement, 1, true, new DateTimeOffset(2024, 5, 1, 0, 0, 0, TimeSpan.Zero), Array.Empty<byte>());
        string signature = Convert.ToBase64String(signer.SignData(payload.GetCanonicalBytes(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // The signature covers the payload's canonical bytes rather than this text, so the written
        // fields must match the payload for it to verify.
        return Encoding.UTF8.GetBytes($"{{\"schemaVersion\":1,\"licenseId\":\"{payload.LicenseId:D}\",\"customerName\":\"{customer}\",\"entitlementId\":\"{entitlement}\",\"productMajor\":1,\"perpetual\":true,\"issuedAtUtc\":\"2024-05-01T00:00:00Z\",\"signature\":\"{signature}\"}}");
    }

    private byte[] Term(string seat, string start = "2024-06-01", string? expiry = "2024-12-31")
    {
        // Each seat gets its own licence id. The single term segment grants this entitlement at
        // major 1 from start to expiry.
        var license = new TermLicense
        {
            LicenseId = "license-" + seat, SeatId = seat, OrganizationId = "org-1", IssuedAtUtc = new DateTimeOffset(2024, 5, 1, 0, 0, 0, TimeSpan.Zero).ToString("O", CultureInfo.InvariantCulture), DatePolicy = "UTC",
            Segments = new[] { new TermSegment { LicenseType = "term", StartDate = start, ExpiryDate = expiry, Products = new[] { new TermProduct { EntitlementId = Entitlement, ProductMajor = 1 } } } },
        };
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(license, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        // Unlike Perpetual, this signature covers the exact serialized payload bytes carried in
        // base64.
        return Encoding.UTF8.GetBytes($"{{\"schemaVersion\":2,\"payload\":\"{Convert.ToBase64String(payload)}\",\"signature\":\"{Convert.ToBase64String(signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))}\"}}");
    }

    /// <summary>
    /// Times without an offset are read as UTC.
    /// </summary>
    private static DateTimeOffset At(string date) => DateTimeOffset.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    [Fact]
    public void ASignedPerpetualLicenceGrantsItsEntitlement()
    {
        folder.Write("Licensing/et.gardadex.v1.lic", Perpetual(Entitlement));
        Assert.Equal("Grant/Valid", Outcome(DateTimeOffset.UtcNow));
    }

    [Theory]
    [InlineData("wrong-major", "NoApplicableGrant/OtherProductOrMajor")]
    [InlineData("wrong-entitlement", "NoApplicableGrant/OtherProductOrMajor")]
    [InlineData("tampered", "TerminalFailure/Integrity")]
    [InlineData("missing", "NoApplicableGrant/Missing")]
    [InlineData("unreadable", "TerminalFailure/Unavailable")]
    [InlineData("not-json", "TerminalFailure/Integrity")]
    public void SignedLicenceFailuresAreClassified(string variant, string expected)
    {
        if (variant == "wrong-entitlement") folder.Write("Licensing/et.gardadex.v1.lic", Perpetual("et.other.v1"));
        else if (variant == "tampered") folder.Write("Licensing/et.gardadex.v1.lic", Perpetual(Entitlement, customer: "Someone Else"));
        else if (variant == "unreadable") Directory.CreateDirectory(Path.Combine(folder.Path, "Licensing", "et.gardadex.v1.lic"));
        else if (variant == "not-json") folder.Write("Licensing/et.gardadex.v1.lic", new byte[] { 1, 2, 3 });
        else if (variant != "missing") folder.Write("Licensing/et.gardadex.v1.lic", Perpetual(Entitlement));
        Assert.Equal(expected, Outcome(DateTimeOffset.UtcNow, variant == "wrong-major" ? new Version(2, 0, 0) : null));
    }

    [Theory]
    [InlineData("2024-06-01T00:00:00", "Grant/Valid")]
    [InlineData("2024-12-31T23:59:00", "Grant/Valid")]
    [InlineData("2025-01-01T00:00:00", "NoApplicableGrant/InactiveTerm")]
    [InlineData("2024-05-20T00:00:00", "NoApplicableGrant/InactiveTerm")]
    public void ATermLicenceGrantsOnlyInsideItsInclusiveDates(string now, string expected)
    {
        folder.Write("Licensing/et.gardadex.v1.lic", Term("seat-1"));
        Assert.Equal(expected, Outcome(At(now)));
    }

    [Fact]
    public void TermLicenceWarnsOncePerDayAndRejectsAClockRolledBack()
    {
        folder.Write("Licensing/et.gardadex.v1.lic", Term("seat-1"));
        // Two grants an hour apart on the same day give only one warning. A third evaluation whose
        // clock is four days behind is then refused, which relies on state kept in time.dat by the
        // earlier calls.
        Assert.Equal("Grant/Valid", Outcome(At("2024-12-24T10:00:00")));
        Assert.Equal("Grant/Valid", Outcome(At("2024-12-24T11:00:00")));
        Assert.Single(warnings);
        Assert.Equal("TerminalFailure/ClockOrState", Outcome(At("2024-12-20T10:00:00")));
    }

    [Theory]
    [InlineData("none", "Grant/Valid")]
    [InlineData("same-seat", "Grant/Valid")]
    [InlineData("other-seat", "TerminalFailure/OrganizationalConflict")]
    [InlineData("unverifiable", "TerminalFailure/Unavailable")]
    public void AnOrganizationalLicenceGrantsUnlessItsSetConflicts(string other, string expected)
    {
        // Licences under Licensing/Organization are judged as a set. A second licence for the same
        // seat with a past term is accepted, one for another seat conflicts, and an unverifiable
        // {} file makes the whole set Unavailable.
        folder.Write("Licensing/Organization/et.gardadex.v1.lic", Term("seat-1"));
        if (other == "same-seat") folder.Write("Licensing/Organization/suite.lic", Term("seat-1", "2023-01-01", "2023-12-31"));
        if (other == "other-seat") folder.Write("Licensing/Organization/suite.lic", Term("seat-2"));
        if (other == "unverifiable") folder.Write("Licensing/Organization/suite.lic", Encoding.UTF8.GetBytes("{}"));
        Assert.Equal(expected, Outcome(At("2024-07-01T00:00:00")));
    }

    [Fact]
    public void TheShippedKeyFileMatchesTheEmbeddedAnchorAndAnotherKeyDoesNot()
    {
        // Walks up from the test output folder until it finds one that contains LanraLor.Host, in
        // order to reach the key file shipped there.
        string? directory = AppDomain.CurrentDomain.BaseDirectory;
        while (directory is not null && !Directory.Exists(Path.Combine(directory, "LanraLor.Host"))) directory = Path.GetDirectoryName(directory);
        EmbeddedTrustAnchor.AssertMatches(TrustedPublicKeyFileLoader.Load(Path.Combine(directory!, "LanraLor.Host", "Licensing", "trusted-public-key.json")));

        RSAParameters key = signer.ExportParameters(false);
        // A well-formed key file built from the test key loads without error but fails the anchor
        // check, so AssertMatches compares the key itself and not just the file's shape.
        string other = folder.Write("other.json", Encoding.UTF8.GetBytes($"{{\"schemaVersion\":1,\"algorithm\":\"RS256\",\"modulus\":\"{Convert.ToBase64String(key.Modulus!)}\",\"exponent\":\"{Convert.ToBase64String(key.Exponent!)}\"}}"));
        Assert.Throws<CryptographicException>(() => EmbeddedTrustAnchor.AssertMatches(TrustedPublicKeyFileLoader.Load(other)));
    }

    [Theory]
    [InlineData("{\"schemaVersion\":1,\"algorithm\":\"RS256\",\"modulus\":\"AQAB\",\"exponent\":\"AQAB\"}")]
    [InlineData("{\"schemaVersion\":1,\"algorithm\":\"RS256\",\"modulus\":\"AQAB\",\"exponent\":\"AQAB\",\"keyId\":\"x\"}")]
    [InlineData("not json")]
    public void AMalformedKeyFileIsInvalidData(string content)
    {
        Assert.Throws<InvalidDataException>(() => TrustedPublicKeyFileLoader.Load(folder.Write("key.json", Encoding.UTF8.GetBytes(content))));
    }
}
