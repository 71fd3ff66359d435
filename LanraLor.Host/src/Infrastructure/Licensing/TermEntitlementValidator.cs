/*
 * Checks a licence returned by TermLicenseCodec.Verify against a product and major version, then
 * against today's date under the licence's date policy. The instant comes from the offline state's
 * high-water check unless every segment is open-ended. The same state limits expiry warnings to
 * one per licence per day. The classes at the end hold the licence, its segments and their
 * products.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using LanraLor.Host.Core.Execution;
namespace LanraLor.Host.Infrastructure.Licensing;

/// <summary>Validates schema-2 ET direct licences under the trusted key and the licence's date policy.</summary>
public sealed class TermEntitlementValidator
{
    private readonly RSAParameters key; private readonly IOfflineLicenseState state; private readonly Func<DateTimeOffset> clock; private readonly Action<string>? warning;
    public TermEntitlementValidator(RSAParameters key, IOfflineLicenseState state, Func<DateTimeOffset> clock, Action<string>? warning = null) { this.key = key; this.state = state; this.clock = clock; this.warning = warning; }
    public EntitlementDecision Validate(byte[] content, string entitlement, Version version, bool installationOnly = false) => Evaluate(content, entitlement, version, installationOnly).Decision;
    internal DirectEntitlementOutcome Evaluate(byte[] content, string entitlement, Version version, bool installationOnly = false, Func<TermLicense, DirectEntitlementOutcome?>? eligibilityGate = null)
    {
        // Failures before the clock step report Integrity; from the clock step on, the same catch
        // reports ClockOrState.
        DirectEntitlementReason failureReason = DirectEntitlementReason.Integrity;
        try
        {
            TermLicense license = TermLicenseCodec.Verify(content, key);
            // Coverage is checked across all segments regardless of dates, so a licence for
            // another product is None rather than an inactive term.
            if (!license.Segments.Any(s => s.Products.Any(p => p.EntitlementId == entitlement && p.ProductMajor == version.Major))) return DirectEntitlementOutcome.None(DirectEntitlementReason.OtherProductOrMajor, "The licence does not authorize this product major version.");
            // A non-null result from the optional gate ends evaluation; the organizational path
            // uses it for conflict checks.
            DirectEntitlementOutcome? eligibility = eligibilityGate?.Invoke(license);
            if (eligibility is not null) return eligibility;
            // Installation checks stop here, before any clock or state access.
            if (installationOnly) return DirectEntitlementOutcome.Grant();
            failureReason = DirectEntitlementReason.ClockOrState;
            bool neverExpires = license.Segments.All(s => s.ExpiryDate is null);
            // Open-ended licences skip the persisted state. Otherwise Observe can throw on a clock
            // set back and returns the high-water, which may be later than the clock.
            DateTimeOffset instant = neverExpires ? clock() : state.Observe(clock(), DateTimeOffset.ParseExact(license.IssuedAtUtc, "O", CultureInfo.InvariantCulture));
            DateTime today = TermLicenseCodec.LocalDate(instant, license.DatePolicy);
            // Start and expiry dates are inclusive, and the first matching segment in array order
            // is used.
            TermSegment? active = license.Segments.FirstOrDefault(s => TermLicenseCodec.Date(s.StartDate) <= today && (s.ExpiryDate is null || today <= TermLicenseCodec.Date(s.ExpiryDate)) && s.Products.Any(p => p.EntitlementId == entitlement && p.ProductMajor == version.Major));
            if (active is null)
            {
                // Example: a segment for this product starting tomorrow gives the not-yet-active
                // message; if none starts later, the licence is reported as expired.
                bool future = license.Segments.Any(s => TermLicenseCodec.Date(s.StartDate) > today && s.Products.Any(p => p.EntitlementId == entitlement && p.ProductMajor == version.Major));
                return DirectEntitlementOutcome.None(DirectEntitlementReason.InactiveTerm, string.Format(CultureInfo.InvariantCulture, "ET licence {0}{1} Dates use {2}. Contact LanraLor for purchase or renewal. Civil 3D remains available.", license.SeatId, future ? " is not yet active." : " has expired for this product.", license.DatePolicy));
            }

            // A later segment covering the product suppresses warnings, since a renewal is already
            // included.
            bool followingSegmentAuthorized = license.Segments.Any(s => TermLicenseCodec.Date(s.StartDate) > today && s.Products.Any(p => p.EntitlementId == entitlement && p.ProductMajor == version.Major));
            if (active.ExpiryDate is not null && warning is not null && !followingSegmentAuthorized)
            {
                // Example: expiry seven days after today gives 7, which is in the default
                // WarningDays. Day 0 is the expiry day itself, still active because the end is
                // inclusive. Failures while recording or raising the warning are swallowed so they
                // never cancel the grant.
                int days = (TermLicenseCodec.Date(active.ExpiryDate) - today).Days;
                if (license.WarningDays.Contains(days)) try { if (state.RecordWarning(license.LicenseId, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))) warning(string.Format(CultureInfo.InvariantCulture, "ET licence {0} expires after {1} ({2}). Contact LanraLor to renew.", license.SeatId, active.ExpiryDate, license.DatePolicy)); } catch (Exception) { }
            }
            return DirectEntitlementOutcome.Grant();
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or CryptographicException or JsonException or FormatException or InvalidOperationException or ArgumentException or NullReferenceException or TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // Exception types outside this list propagate to the caller.
            return DirectEntitlementOutcome.Terminal(failureReason, "ET licence or clock validation failed. Check the signed licence and Windows date/time, then retry or contact LanraLor.");
        }
    }
}
public sealed class TermProduct { public string EntitlementId { get; set; } = ""; public int ProductMajor { get; set; } }
/// <summary>
/// Dates stay strings and are read through TermLicenseCodec.Date; a null ExpiryDate means the
/// segment never ends.
/// </summary>
public sealed class TermSegment { public string LicenseType { get; set; } = ""; public string StartDate { get; set; } = ""; public string? ExpiryDate { get; set; } public TermProduct[] Products { get; set; } = Array.Empty<TermProduct>(); }
public sealed class TermLicense { public int SchemaVersion { get; set; } = 2; public string LicenseId { get; set; } = ""; public string IssuanceId { get; set; } = ""; public string SeatId { get; set; } = ""; public string OrganizationId { get; set; } = ""; public string OrganizationName { get; set; } = ""; public string CountryCode { get; set; } = ""; public string OfficeCode { get; set; } = ""; public string? OfficeDescription { get; set; } public string DeploymentId { get; set; } = ""; public string LicenseType { get; set; } = ""; public string IssuedAtUtc { get; set; } = ""; public string? PreviousLicenseId { get; set; } public string? EvaluationId { get; set; } public string DatePolicy { get; set; } = ""; public int[] WarningDays { get; set; } = new[] { 30, 14, 7, 2, 1, 0 }; public TermSegment[] Segments { get; set; } = Array.Empty<TermSegment>(); public string? PurchaseOrderReference { get; set; } public string Algorithm { get; set; } = "RS256"; public string KeyId { get; set; } = ""; }
