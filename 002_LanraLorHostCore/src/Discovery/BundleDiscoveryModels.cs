using System.Collections.Generic;
using System.Linq;
using LanraLor.Host.Core.Manifests;

namespace LanraLor.Host.Core.Discovery
{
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

    /// <summary>
    /// Modules that were read, plus issues for bundles that could not be; both lists are copied
    /// when constructed.
    /// </summary>
    public sealed class ModuleDiscoveryResult
    {
        public ModuleDiscoveryResult(
            IEnumerable<DiscoveredModule> modules,
            IEnumerable<DiscoveryIssue> issues)
        {
            Modules = new System.Collections.ObjectModel.ReadOnlyCollection<DiscoveredModule>(
                modules.ToArray());
            Issues = new System.Collections.ObjectModel.ReadOnlyCollection<DiscoveryIssue>(
                issues.ToArray());
        }

        public IReadOnlyList<DiscoveredModule> Modules { get; }

        public IReadOnlyList<DiscoveryIssue> Issues { get; }
    }

    /// <summary>
    /// A parsed manifest with its bundle and manifest paths; BundlePath is the tiebreaker when the
    /// catalog sorts modules.
    /// </summary>
    public sealed class DiscoveredModule
    {
        public DiscoveredModule(
            string bundlePath,
            string manifestPath,
            ToolModuleManifest manifest)
        {
            BundlePath = bundlePath;
            ManifestPath = manifestPath;
            Manifest = manifest;
        }

        public string BundlePath { get; }

        public string ManifestPath { get; }

        public ToolModuleManifest Manifest { get; }
    }

    /// <summary>
    /// BundlePath names the bundle involved and is not checked for null.
    /// </summary>
    public sealed class DiscoveryIssue
    {
        public DiscoveryIssue(
            DiscoveryIssueCode code,
            string bundlePath,
            string message)
        {
            Code = code;
            BundlePath = bundlePath;
            Message = message;
        }

        public DiscoveryIssueCode Code { get; }

        public string BundlePath { get; }

        public string Message { get; }
    }
}
