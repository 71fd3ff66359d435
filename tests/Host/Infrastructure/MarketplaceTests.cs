/*
 * Checks Marketplace licensing against an in-memory HTTP handler that reads userid and appid from
 * the request query and answers with JSON echoing them beside an IsValid flag, unless a test
 * overrides the status, the echoed app id or the whole body. One theory takes a composite
 * validator, whose signed-licence side has a licence folder that is never filled, through a
 * pending check to a grant that matches the handler's answer; the other maps service answers to
 * statuses.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanraLor.Host.Infrastructure.Licensing;
using LanraLor.Host.Infrastructure.Licensing.AutodeskMarketplace;
using Xunit;

namespace LanraLor.Tests.Host.Infrastructure;

public sealed class MarketplaceTests : IDisposable
{
    private const string App = "YOUR_SEAN_MARKETPLACE_APP_ID";
    /// <summary>
    /// xUnit builds a new instance for each test case, so each case gets its own lease and licence
    /// folders, which Dispose deletes.
    /// </summary>
    private readonly TempFolder folder = new();
    public void Dispose() => folder.Dispose();

    /// <summary>Stands in for the Autodesk checkentitlement service: "not entitled" unless a test sets Entitled.</summary>
    private sealed class MarketplaceStandIn : HttpMessageHandler
    {
        public bool Entitled { get; set; }
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
        public string? EchoedAppId { get; set; }
        public string? Body { get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Turns the query into a dictionary, so ?userid=user-1&appid=A becomes userid→user-1
            // and appid→A; the lookups below need exactly these lowercase keys.
            var query = request.RequestUri!.Query.TrimStart('?').Split('&').Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1]));
            string body = Body ?? JsonSerializer.Serialize(new { UserId = query["userid"], AppId = EchoedAppId ?? query["appid"], IsValid = Entitled, Message = Entitled ? "Entitled." : "Not entitled." });
            // The status applies even to the generated JSON, so a 503 or 404 still carries a
            // well-formed body.
            return Task.FromResult(new HttpResponseMessage(Status) { Content = new StringContent(body) });
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task WithNoSignedLicenceTheMarketplaceGrantsOnlyAVerifiedPurchaseOfTheSameAccount(bool entitled)
    {
        string user = "user-1";
        using var session = new MarketplaceEntitlementSession(new MarketplaceLeaseStore(Path.Combine(folder.Path, "Leases")), new AutodeskMarketplaceHttpClient(new HttpClient(new MarketplaceStandIn { Entitled = entitled })), () => DateTimeOffset.UtcNow, _ => { });
        using var throwaway = new RSACryptoServiceProvider(2048);
        var signed = new SignedLicenseValidator(new DirectoryLicenseFileStore(Path.Combine(folder.Path, "Licensing")), throwaway.ExportParameters(false), new OfflineLicenseState(Path.Combine(folder.Path, "time.dat")), () => DateTimeOffset.UtcNow);
        // The lambda reads the local user on each call, so reassigning user below changes the
        // account the validator checks.
        var validator = new MarketplaceCompositeValidator(signed, session, () => user);
        var version = new Version(1, 0, 0);

        Assert.StartsWith("Checking Autodesk purchase", validator.Validate("et.sean.v1", "Sean", version).RecoveryMessage);
        // The first Validate only starts the check; awaiting PendingChecks lets it store its
        // result before the next Validate.
        await session.PendingChecks;
        Assert.Equal(entitled, validator.Validate("et.sean.v1", "Sean", version).IsGranted);
        Assert.Equal("This product version has no Marketplace entitlement mapping.", validator.Validate("et.gardadex.v1", "Gardadex", version).RecoveryMessage);
        // Switching accounts and back invalidates the first account's lease.
        user = "user-2";
        Assert.False(validator.Validate("et.sean.v1", "Sean", version).IsGranted);
        user = "user-1";
        // No await follows the account switches, so even with an entitled answer these results
        // come only from what is already held.
        Assert.False(validator.Validate("et.sean.v1", "Sean", version).IsGranted);
    }

    /// <summary>
    /// Here the default body with IsValid false gives NotEntitled, 503 and 404 map differently, a
    /// foreign echoed app id gives MismatchedAppId, a duplicate IsValid key counts as malformed,
    /// and valid fields with a blank Message still count as unexpected.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, null, null, AutodeskMarketplaceServiceStatus.NotEntitled)]
    [InlineData(HttpStatusCode.ServiceUnavailable, null, null, AutodeskMarketplaceServiceStatus.ServiceUnavailable)]
    [InlineData(HttpStatusCode.NotFound, null, null, AutodeskMarketplaceServiceStatus.UnexpectedResponse)]
    [InlineData(HttpStatusCode.OK, "OTHER_APP", null, AutodeskMarketplaceServiceStatus.MismatchedAppId)]
    [InlineData(HttpStatusCode.OK, null, "{\"IsValid\":true,\"IsValid\":false}", AutodeskMarketplaceServiceStatus.MalformedResponse)]
    [InlineData(HttpStatusCode.OK, null, "{\"UserId\":\"user-1\",\"AppId\":\"" + App + "\",\"IsValid\":true,\"Message\":\" \"}", AutodeskMarketplaceServiceStatus.UnexpectedResponse)]
    public async Task ServiceAnswersMapToAStatus(HttpStatusCode status, string? echoedAppId, string? body, AutodeskMarketplaceServiceStatus expected)
    {
        var client = new AutodeskMarketplaceHttpClient(new HttpClient(new MarketplaceStandIn { Status = status, EchoedAppId = echoedAppId, Body = body }));
        Assert.Equal(expected, (await client.CheckAsync("user-1", App, TimeSpan.FromSeconds(5), CancellationToken.None)).Status);
    }
}
