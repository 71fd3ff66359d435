/*
 * Decides an entitlement from a signed license first and from the Marketplace session second. When
 * the direct validator is a SignedLicenseValidator, its decision stands unless it reports no
 * applicable grant; only then are the current identity and the entitlement passed to the session,
 * with retry enabled. Any other direct validator decides alone. An exception becomes a generic
 * denial, and a denial for an inactive term keeps the direct recovery message in front of the
 * Marketplace one.
 */
namespace LanraLor.Host.Infrastructure.Licensing.AutodeskMarketplace;

using System;
using LanraLor.Host.Core.Execution;
using static System.Environment;

public sealed class MarketplaceCompositeValidator : IEntitlementValidator
{
    private readonly IEntitlementValidator direct;
    private readonly MarketplaceEntitlementSession session;
    private readonly Func<string> identity;

    public MarketplaceCompositeValidator(
        IEntitlementValidator direct,
        MarketplaceEntitlementSession session,
        Func<string> identity)
    {
        this.direct = direct;
        this.session = session;
        this.identity = identity;
    }

    public EntitlementDecision Validate(
        string entitlementId,
        string productDisplayName,
        Version moduleVersion)
    {
        DirectEntitlementOutcome? directOutcome = null;
        try
        {
            if (direct is SignedLicenseValidator signed)
            {
                directOutcome = signed.Evaluate(
                    entitlementId,
                    productDisplayName,
                    moduleVersion,
                    installationOnly: false);
                if (directOutcome.Kind != DirectEntitlementKind.NoApplicableGrant)
                {
                    return directOutcome.Decision;
                }
            }
            else
            {
                return direct.Validate(entitlementId, productDisplayName, moduleVersion);
            }

            // Passing the identity before calling Validate lets a changed account cancel and queue
            // invalidation of the old account's leases before any check runs for the new one.
            session.ObserveIdentity(identity());
            return PreserveInactiveReason(
                directOutcome,
                session.Validate(entitlementId, moduleVersion, retry: true));
        }
        catch (Exception)
        {
            return PreserveInactiveReason(
                directOutcome,
                EntitlementDecision.Denied(
                    "Marketplace verification is unavailable. Sign in and retry, or repair the Host."));
        }
    }

    private static EntitlementDecision PreserveInactiveReason(
        DirectEntitlementOutcome? directOutcome,
        EntitlementDecision marketplace)
    {
        // Merges only when the Marketplace denies and the direct reason was InactiveTerm, giving
        // the direct message, two newlines, then the Marketplace message.
        if (!marketplace.IsGranted &&
            directOutcome?.Kind == DirectEntitlementKind.NoApplicableGrant &&
            directOutcome.Reason == DirectEntitlementReason.InactiveTerm)
        {
            return EntitlementDecision.Denied(
                directOutcome.Decision.RecoveryMessage +
                NewLine + NewLine +
                marketplace.RecoveryMessage);
        }

        return marketplace;
    }
}
