/*
 * Three sign-in states for the user's identity: signed in, not signed in, or unavailable.
 */
namespace LanraLor.Host.Infrastructure.Licensing.AutodeskMarketplace;

public enum AutodeskUserIdentityStatus { SignedIn, NotSignedIn, Unavailable }
