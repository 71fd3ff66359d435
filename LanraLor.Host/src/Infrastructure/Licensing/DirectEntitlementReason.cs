/*
 * Reasons attached to a direct entitlement outcome; Valid is the one that Grant uses.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LanraLor.Host.Infrastructure.Licensing;

internal enum DirectEntitlementReason { Valid, Missing, OtherProductOrMajor, InactiveTerm, Integrity, OrganizationalConflict, ClockOrState, Unavailable, Unknown }
