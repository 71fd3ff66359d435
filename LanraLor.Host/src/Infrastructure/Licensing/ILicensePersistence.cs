/*
 * Two licensing abstractions: a store that returns license file bytes for an entitlement id, and
 * offline license state that observes times and records warnings per license and local date.
 */
using System;

namespace LanraLor.Host.Infrastructure.Licensing;

public interface ILicenseFileStore
{
    bool TryRead(string entitlementId, out byte[] content);
}

public interface IOfflineLicenseState
{
    DateTimeOffset Observe(DateTimeOffset now, DateTimeOffset issuedAt);
    bool RecordWarning(string licenseId, string localDate);
}
