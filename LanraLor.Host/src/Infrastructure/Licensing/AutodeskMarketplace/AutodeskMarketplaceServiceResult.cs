/*
 * Immutable pair of a marketplace service status and an optional verification time. The
 * constructor is private, so callers build it only through Create, where verifiedOnUtc defaults to
 * null when omitted.
 */
using System;

namespace LanraLor.Host.Infrastructure.Licensing.AutodeskMarketplace;

public sealed class AutodeskMarketplaceServiceResult
{
    private AutodeskMarketplaceServiceResult(
        AutodeskMarketplaceServiceStatus status,
        DateTimeOffset? verifiedOnUtc)
    {
        Status = status;
        VerifiedOnUtc = verifiedOnUtc;
    }

    public AutodeskMarketplaceServiceStatus Status { get; }
    public DateTimeOffset? VerifiedOnUtc { get; }

    public static AutodeskMarketplaceServiceResult Create(
        AutodeskMarketplaceServiceStatus status,
        DateTimeOffset? verifiedOnUtc = null)
    {
        return new AutodeskMarketplaceServiceResult(status, verifiedOnUtc);
    }
}
