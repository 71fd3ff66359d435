/*
 * Defines the kinds of a direct entitlement evaluation and of an enterprise conflict, plus an
 * immutable outcome type. Outcomes are created only through three factories, each pairing a kind
 * with a reason and an EntitlementDecision. Grant always carries the Valid reason and a granted
 * decision. None and Terminal both carry a denied decision with the given message and differ only
 * in kind.
 */
using System.Text.Json;
using LanraLor.Host.Core.Execution;

namespace LanraLor.Host.Infrastructure.Licensing;

internal enum DirectEntitlementKind { Grant, NoApplicableGrant, TerminalFailure }
internal enum EnterpriseConflictKind { None, VerifiedConflict, Indeterminate }

/// <summary>
/// The result of a direct evaluation: its kind, the reason, and the decision shown to the user.
/// </summary>
internal sealed class DirectEntitlementOutcome
{
    /// <summary>
    /// The private constructor means every outcome comes from one of the three factories below,
    /// which keeps each kind consistent with its decision.
    /// </summary>
    private DirectEntitlementOutcome(DirectEntitlementKind kind, DirectEntitlementReason reason, EntitlementDecision decision) { Kind = kind; Reason = reason; Decision = decision; }
    public DirectEntitlementKind Kind { get; }
    public DirectEntitlementReason Reason { get; }
    public EntitlementDecision Decision { get; }
    public static DirectEntitlementOutcome Grant() => new(DirectEntitlementKind.Grant, DirectEntitlementReason.Valid, EntitlementDecision.Granted());
    public static DirectEntitlementOutcome None(DirectEntitlementReason reason, string message) => new(DirectEntitlementKind.NoApplicableGrant, reason, EntitlementDecision.Denied(message));
    public static DirectEntitlementOutcome Terminal(DirectEntitlementReason reason, string message) => new(DirectEntitlementKind.TerminalFailure, reason, EntitlementDecision.Denied(message));
}
