/*
 * Defines the immutable results of scanning for module bundles. Each DiscoveredModule pairs a
 * bundle folder and its manifest file with the parsed manifest. Each DiscoveryIssue records a
 * problem found at a path. ModuleDiscoveryResult carries both lists together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using LanraLor.Host.Core.Manifests;
using Microsoft.Extensions.Logging;

namespace LanraLor.Host.Core.Discovery
{
    public sealed class DiscoveredModule
    {
        /// <summary>
        /// All three arguments are required, so a discovered module never has a missing path or
        /// manifest.
        /// </summary>
        public DiscoveredModule(string bundlePath, string manifestPath, ModuleManifest manifest)
        {
            BundlePath = bundlePath ?? throw new ArgumentNullException(nameof(bundlePath));
            ManifestPath = manifestPath ?? throw new ArgumentNullException(nameof(manifestPath));
            Manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
        }

        public string BundlePath { get; }
        public string ManifestPath { get; }
        public ModuleManifest Manifest { get; }
    }

    public sealed class DiscoveryIssue
    {
        /// <summary>
        /// Only manifestIssue may be null; it carries the underlying manifest validation issue when
        /// the problem came from parsing a manifest.
        /// </summary>
        public DiscoveryIssue(DiscoveryIssueCode code, string path, string message, ManifestValidationIssue manifestIssue = null)
        {
            Code = code;
            Path = path ?? throw new ArgumentNullException(nameof(path));
            Message = message ?? throw new ArgumentNullException(nameof(message));
            ManifestIssue = manifestIssue;
        }

        public DiscoveryIssueCode Code { get; }
        public string Path { get; }
        public string Message { get; }
        public ManifestValidationIssue ManifestIssue { get; }
    }

    public sealed class ModuleDiscoveryResult
    {
        /// <summary>
        /// Both sequences are copied into arrays here, so later changes to the source collections
        /// do not show through, and a null sequence throws from ToArray.
        /// </summary>
        public ModuleDiscoveryResult(IEnumerable<DiscoveredModule> modules, IEnumerable<DiscoveryIssue> issues)
        {
            Modules = new ReadOnlyCollection<DiscoveredModule>(modules.ToArray());
            Issues = new ReadOnlyCollection<DiscoveryIssue>(issues.ToArray());
        }

        public IReadOnlyList<DiscoveredModule> Modules { get; }
        public IReadOnlyList<DiscoveryIssue> Issues { get; }
    }
}
