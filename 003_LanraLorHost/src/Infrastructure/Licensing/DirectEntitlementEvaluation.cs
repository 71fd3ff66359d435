using LanraLor.Host.Abstractions.Modules;
using System.Text.Json;

namespace LanraLor.Host.Infrastructure.Licensing;

/// <summary>
/// Outcome categories for evaluating an entitlement directly.
/// </summary>
internal enum DirectEntitlementKind { Grant, NoApplicableGrant, TerminalFailure }
internal enum EnterpriseConflictKind { None, VerifiedConflict, Indeterminate }
