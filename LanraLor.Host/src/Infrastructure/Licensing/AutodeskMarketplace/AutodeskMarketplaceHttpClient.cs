/*
 * Queries a remote entitlement web service over HTTPS for one user and app pair and reduces the
 * outcome to a single service status. CheckAsync validates its arguments, builds the query URI and
 * sends a GET under a linked timeout. ReadBoundedAsync then caps the body at 16 KiB, and
 * ParseResponse accepts only a flat JSON object whose echoed IDs match the request. Transport
 * failures, timeouts and non-success codes come back as statuses rather than exceptions, while
 * argument errors and cancellation by the caller are thrown.
 */
namespace LanraLor.Host.Infrastructure.Licensing.AutodeskMarketplace;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public sealed class AutodeskMarketplaceHttpClient : IAutodeskMarketplaceClient
{
    /// <summary>
    /// The query string is appended to this URI by plain concatenation in CheckAsync, so the
    /// endpoint must not carry a query of its own.
    /// </summary>
    public static readonly Uri EntitlementEndpoint = new("https://apps.autodesk.com/webservices/checkentitlement", UriKind.Absolute);

    /// <summary>
    /// 16 * 1024 = 16384 bytes; a longer body is returned as an empty array and so ends as
    /// MalformedResponse.
    /// </summary>
    private const int MaximumResponseBytes = 16 * 1024;
    private readonly HttpClient httpClient;

    public AutodeskMarketplaceHttpClient(HttpClient httpClient)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // Checking the static endpoint here makes a non-HTTPS endpoint fail when the client is
        // built rather than on the first request.
        if (!string.Equals(EntitlementEndpoint.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The Autodesk entitlement endpoint must use HTTPS.");
        }
    }

    public async Task<AutodeskMarketplaceServiceResult> CheckAsync(
        string userId,
        string appId,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentException("An Autodesk user ID is required.", nameof(userId));
        }

        if (string.IsNullOrWhiteSpace(appId))
        {
            throw new ArgumentException("An Autodesk Marketplace App ID is required.", nameof(appId));
        }

        // The timeout must lie in (0, 1 minute]; TimeSpan.Zero or 90 seconds throws.
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(1))
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        // The trimmed values are both sent and later compared with the echoed IDs, so an input of
        // " abc " matches a response of "abc".
        var normalizedUserId = userId.Trim();
        var normalizedAppId = appId.Trim();
        // EscapeDataString percent-encodes reserved characters, so an ID containing & or = stays
        // inside its own parameter.
        var uri = new Uri(
            EntitlementEndpoint.AbsoluteUri +
            "?userid=" + Uri.EscapeDataString(normalizedUserId) +
            "&appid=" + Uri.EscapeDataString(normalizedAppId),
            UriKind.Absolute);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // The linked token fires on either caller cancellation or the timeout; the catch filter
        // below tells the two apart.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // The same token also bounds the body read in ReadBoundedAsync, so the timeout covers
            // headers and body together.
            timeoutSource.CancelAfter(timeout);
            // ResponseHeadersRead returns once headers arrive, leaving the body to be streamed
            // under the size cap instead of buffered whole.
            using var response = await httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeoutSource.Token)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Status 500 and above becomes ServiceUnavailable, which the session treats as an
                // outage; other non-success codes such as 404 become UnexpectedResponse.
                return AutodeskMarketplaceServiceResult.Create((int)response.StatusCode >= 500
                    ? AutodeskMarketplaceServiceStatus.ServiceUnavailable
                    : AutodeskMarketplaceServiceStatus.UnexpectedResponse);
            }

            var responseBody = await ReadBoundedAsync(response.Content, timeoutSource.Token).ConfigureAwait(false);
            return ParseResponse(responseBody, normalizedUserId, normalizedAppId);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return AutodeskMarketplaceServiceResult.Create(AutodeskMarketplaceServiceStatus.Timeout);
        }
        catch (HttpRequestException)
        {
            return AutodeskMarketplaceServiceResult.Create(AutodeskMarketplaceServiceStatus.NetworkUnavailable);
        }
        catch (IOException)
        {
            return AutodeskMarketplaceServiceResult.Create(AutodeskMarketplaceServiceStatus.NetworkUnavailable);
        }
    }

    /// <summary>
    /// Returns the whole body, or an empty array when the declared or actual length exceeds the
    /// cap; a genuinely empty body is also empty, and ParseResponse rejects both alike.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, CancellationToken cancellationToken)
    {
        var declaredLength = content.Headers.ContentLength;
        // A declared Content-Length over the cap rejects the body without reading it; the header
        // may be absent, so the loop counts bytes as well.
        if (declaredLength.HasValue && declaredLength.Value > MaximumResponseBytes)
        {
            return [];
        }

        using var source = await content.ReadAsStreamAsync().ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var block = new byte[4096];
        while (true)
        {
            var count = await source.ReadAsync(block, 0, block.Length, cancellationToken).ConfigureAwait(false);
            if (count == 0)
            {
                break;
            }

            // Checked before writing: 14336 buffered bytes plus a 4096-byte block gives 18432 >
            // 16384, so the body is rejected, while a body of exactly 16384 bytes is kept.
            if (buffer.Length + count > MaximumResponseBytes)
            {
                return [];
            }

            buffer.Write(block, 0, count);
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Applies its checks in a fixed order, and the first failure decides the status: empty body,
    /// JSON shape, required fields, AppId, UserId, Message, and only then IsValid.
    /// </summary>
    private static AutodeskMarketplaceServiceResult ParseResponse(
        byte[] responseBody,
        string expectedUserId,
        string expectedAppId)
    {
        if (responseBody.Length == 0)
        {
            return AutodeskMarketplaceServiceResult.Create(AutodeskMarketplaceServiceStatus.MalformedResponse);
        }

        try
        {
            // Trailing commas, comments or nesting deeper than 8 make Parse throw a JsonException,
            // which the catch at the end maps to MalformedResponse.
            using var document = JsonDocument.Parse(responseBody, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 8
            });
            // JsonDocument accepts repeated property names, so a second IsValid could disagree
            // with the one read; any duplicate at the root is rejected instead.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                HasDuplicateProperties(document.RootElement))
            {
                return AutodeskMarketplaceServiceResult.Create(AutodeskMarketplaceServiceStatus.MalformedResponse);
            }

            // All four properties are required and matched case-sensitively; Message may be an
            // empty string here, but that case becomes UnexpectedResponse further down rather than
            // MalformedResponse.
            if (!TryReadString(document.RootElement, "UserId", out var responseUserId) ||
                !TryReadString(document.RootElement, "AppId", out var responseAppId) ||
                !TryReadBoolean(document.RootElement, "IsValid", out var isValid) ||
                !TryReadStringAllowEmpty(document.RootElement, "Message", out var message))
            {
                return AutodeskMarketplaceServiceResult.Create(AutodeskMarketplaceServiceStatus.MalformedResponse);
            }

            // AppId is compared before UserId, so when both differ the result is MismatchedAppId;
            // both comparisons are ordinal on trimmed values.
            if (!string.Equals(responseAppId, expectedAppId, StringComparison.Ordinal))
            {
                return AutodeskMarketplaceServiceResult.Create(AutodeskMarketplaceServiceStatus.MismatchedAppId);
            }

            if (!string.Equals(responseUserId, expectedUserId, StringComparison.Ordinal))
            {
                return AutodeskMarketplaceServiceResult.Create(AutodeskMarketplaceServiceStatus.MismatchedUserId);
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                return AutodeskMarketplaceServiceResult.Create(AutodeskMarketplaceServiceStatus.UnexpectedResponse);
            }

            // IsValid decides between Entitled and NotEntitled only after every earlier check has
            // passed.
            return AutodeskMarketplaceServiceResult.Create(isValid
                ? AutodeskMarketplaceServiceStatus.Entitled
                : AutodeskMarketplaceServiceStatus.NotEntitled);
        }
        catch (JsonException)
        {
            return AutodeskMarketplaceServiceResult.Create(AutodeskMarketplaceServiceStatus.MalformedResponse);
        }
    }

    /// <summary>
    /// Accepts only a JSON string that is not blank and returns it trimmed; on failure the out
    /// value is empty and the result is false.
    /// </summary>
    private static bool TryReadString(JsonElement root, string propertyName, out string value)
    {
        if (root.TryGetProperty(propertyName, out var property) &&
            property.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(property.GetString()))
        {
            value = property.GetString()!.Trim();
            return true;
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Only JSON true or false is accepted; the string "true" or the number 1 is rejected.
    /// </summary>
    private static bool TryReadBoolean(JsonElement root, string propertyName, out bool value)
    {
        if (root.TryGetProperty(propertyName, out var property) &&
            property.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            value = property.GetBoolean();
            return true;
        }

        value = false;
        return false;
    }

    /// <summary>
    /// Accepts an empty or whitespace string, which comes back as empty, but rejects a JSON null,
    /// whose ValueKind is Null.
    /// </summary>
    private static bool TryReadStringAllowEmpty(JsonElement root, string propertyName, out string value)
    {
        if (root.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.String)
        {
            value = property.GetString()?.Trim() ?? string.Empty;
            return true;
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Checks the root object only and compares ordinally, so "userId" and "UserId" count as
    /// distinct names.
    /// </summary>
    private static bool HasDuplicateProperties(JsonElement root)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            if (!names.Add(property.Name))
            {
                return true;
            }
        }

        return false;
    }
}
