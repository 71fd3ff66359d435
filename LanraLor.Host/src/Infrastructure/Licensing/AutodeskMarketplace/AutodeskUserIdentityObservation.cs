/*
 * Records the result of looking for a signed-in user as an immutable status plus user ID, built
 * only through three factory methods. Only SignedIn carries an ID; the other two store an empty
 * string, not null.
 */
using System;

namespace LanraLor.Host.Infrastructure.Licensing.AutodeskMarketplace;

public sealed class AutodeskUserIdentityObservation
{
    private AutodeskUserIdentityObservation(
        AutodeskUserIdentityStatus status,
        string userId)
    {
        Status = status;
        UserId = userId;
    }

    public AutodeskUserIdentityStatus Status { get; }
    public string UserId { get; }

    public static AutodeskUserIdentityObservation SignedIn(string userId)
    {
        // Null, empty or whitespace-only IDs are rejected, so a SignedIn status never holds a
        // blank ID.
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentException(
                "A signed-in Autodesk identity requires a user ID.",
                nameof(userId));
        }

        // Surrounding whitespace is dropped, so " abc " is stored as "abc".
        return new AutodeskUserIdentityObservation(
            AutodeskUserIdentityStatus.SignedIn,
            userId.Trim());
    }

    public static AutodeskUserIdentityObservation NotSignedIn()
    {
        return new AutodeskUserIdentityObservation(
            AutodeskUserIdentityStatus.NotSignedIn,
            string.Empty);
    }

    public static AutodeskUserIdentityObservation Unavailable()
    {
        return new AutodeskUserIdentityObservation(
            AutodeskUserIdentityStatus.Unavailable,
            string.Empty);
    }
}
