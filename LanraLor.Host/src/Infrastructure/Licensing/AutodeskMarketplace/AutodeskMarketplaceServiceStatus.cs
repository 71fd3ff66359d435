/*
 * Lists the outcomes a marketplace entitlement check can report: entitled, not entitled, and eight
 * network, HTTP, response or identifier-mismatch cases.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading;

namespace LanraLor.Host.Infrastructure.Licensing.AutodeskMarketplace;

public enum AutodeskMarketplaceServiceStatus
{
    Entitled, NotEntitled, NetworkUnavailable, ServiceUnavailable,
    Timeout, HttpFailure, MalformedResponse, UnexpectedResponse,
    MismatchedAppId, MismatchedUserId
}
