/*
 * Three results of reading a license: missing, present, or failed.
 */
using LanraLor.Host.Infrastructure.Licensing.AutodeskMarketplace;

namespace LanraLor.Host.Infrastructure.Licensing;

internal enum LicenseReadKind { Missing, Present, Failure }
