/*
 * Immutable models for a parsed module manifest: the module, its supported host API version range,
 * its ribbon panel, its tools, and the parse result that pairs a manifest with validation issues.
 * The model constructors are internal, so manifests are built only within this assembly, and lists
 * are copied into read-only collections when stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace LanraLor.Host.Core.Manifests
{
    public sealed class ModuleManifest
    {
        internal ModuleManifest(
            string moduleId,
            string displayName,
            Version moduleVersion,
            HostApiRange hostApi,
            string entitlementId,
            IEnumerable<Civil3DRelease> supportedCivil3D,
            PanelManifest panel,
            IEnumerable<ToolManifest> tools)
        {
            // Always the current ManifestLimits.SchemaVersion, not a value passed in by the
            // caller.
            SchemaVersion = ManifestLimits.SchemaVersion;
            ModuleId = moduleId;
            DisplayName = displayName;
            ModuleVersion = moduleVersion;
            HostApi = hostApi;
            EntitlementId = entitlementId;
            // ToArray copies both sequences, so the manifest does not change if the caller's
            // collections do later.
            SupportedCivil3D = new ReadOnlyCollection<Civil3DRelease>(supportedCivil3D.ToArray());
            Panel = panel;
            Tools = new ReadOnlyCollection<ToolManifest>(tools.ToArray());
        }

        public int SchemaVersion { get; }
        public string ModuleId { get; }
        public string DisplayName { get; }
        public Version ModuleVersion { get; }
        public HostApiRange HostApi { get; }
        public string EntitlementId { get; }
        public IReadOnlyList<Civil3DRelease> SupportedCivil3D { get; }
        public PanelManifest Panel { get; }
        public IReadOnlyList<ToolManifest> Tools { get; }
    }

    public sealed class HostApiRange
    {
        internal HostApiRange(Version minimum, Version maximumExclusive)
        {
            Minimum = minimum;
            MaximumExclusive = maximumExclusive;
        }

        public Version Minimum { get; }
        public Version MaximumExclusive { get; }
        /// <summary>
        /// Half-open range: with Minimum 1.0.0 and MaximumExclusive 2.0.0, versions 1.0.0 and 1.9.9
        /// are inside but 2.0.0 is not. Version compares undefined parts as lower, so 1.0 falls
        /// below a minimum of 1.0.0.
        /// </summary>
        public bool Contains(Version version)
        {
            if (version == null) throw new ArgumentNullException(nameof(version));
            return version.CompareTo(Minimum) >= 0 && version.CompareTo(MaximumExclusive) < 0;
        }
    }

    public sealed class PanelManifest
    {
        internal PanelManifest(string id, string title, int order)
        {
            Id = id;
            Title = title;
            Order = order;
        }

        public string Id { get; }
        public string Title { get; }
        public int Order { get; }
    }

    public sealed class ToolManifest
    {
        /// <summary>
        /// supplementalGraphic is the only optional value; SupplementalGraphicsCatalogBuilder skips
        /// tools whose value is null.
        /// </summary>
        internal ToolManifest(string toolId, string title, string command, int order, string smallImage, string largeImage, string help, string supplementalGraphic = null)
        {
            ToolId = toolId;
            Title = title;
            Command = command;
            Order = order;
            SmallImage = smallImage;
            LargeImage = largeImage;
            Help = help;
            SupplementalGraphic = supplementalGraphic;
        }

        public string ToolId { get; }
        public string Title { get; }
        public string Command { get; }
        public int Order { get; }
        public string SmallImage { get; }
        public string LargeImage { get; }
        public string Help { get; }
        public string SupplementalGraphic { get; }
    }

    public sealed class ManifestParseResult
    {
        private ManifestParseResult(ModuleManifest manifest, IEnumerable<ManifestValidationIssue> issues)
        {
            Manifest = manifest;
            Issues = new ReadOnlyCollection<ManifestValidationIssue>(issues.ToArray());
        }

        public ModuleManifest Manifest { get; }

        public IReadOnlyList<ManifestValidationIssue> Issues { get; }

        /// <summary>
        /// Requires both a manifest and no issues; Success and Failure each produce exactly one of
        /// these two states.
        /// </summary>
        public bool IsValid => Manifest != null && Issues.Count == 0;

        public static ManifestParseResult Success(ModuleManifest manifest)
        {
            // A null manifest throws, so a success always carries a manifest and an empty issue
            // list.
            return new ManifestParseResult(manifest ?? throw new ArgumentNullException(nameof(manifest)), Array.Empty<ManifestValidationIssue>());
        }

        public static ManifestParseResult Failure(IEnumerable<ManifestValidationIssue> issues)
        {
            if (issues == null) throw new ArgumentNullException(nameof(issues));
            // Materialized once so the incoming sequence is enumerated a single time for both the
            // empty check and the stored copy.
            ManifestValidationIssue[] values = issues.ToArray();
            // An empty list is refused, so every failed parse reports at least one issue.
            if (values.Length == 0) throw new ArgumentException("At least one issue is required for a failed parse.", nameof(issues));
            return new ManifestParseResult(null, values);
        }
    }

    public sealed class ManifestValidationIssue
    {
        /// <summary>
        /// Path and message are required; code is a value type and needs no check.
        /// </summary>
        public ManifestValidationIssue(ManifestErrorCode code, string path, string message)
        {
            Code = code;
            Path = path ?? throw new ArgumentNullException(nameof(path));
            Message = message ?? throw new ArgumentNullException(nameof(message));
        }

        public ManifestErrorCode Code { get; }
        public string Path { get; }
        public string Message { get; }
    }
}
