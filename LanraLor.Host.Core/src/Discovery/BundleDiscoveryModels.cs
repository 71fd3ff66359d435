/*
 * Declares a single enum of named issue codes.
 */
namespace LanraLor.Host.Core.Discovery
{
    /// <summary>
    /// Members take implicit values 0 through 7 in declaration order, so reordering them changes
    /// their numbers.
    /// </summary>
    public enum DiscoveryIssueCode
    {
        ApprovedRootUnavailable,
        UnsafeApprovedRoot,
        UnsafeBundlePath,
        ReparsePointRejected,
        ManifestMissing,
        ManifestNotRegularFile,
        ManifestReadFailed,
        ManifestInvalid
    }
}
