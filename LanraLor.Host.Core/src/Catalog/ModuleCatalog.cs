/*
 * Filters discovered modules down to those that may load, and records why the others were dropped.
 * Build sorts the modules, then runs five checks in a fixed order that share one rejected set and
 * one issue list. The three checks after the duplicate module ID check only look at modules still
 * eligible, so a clash with an already rejected module does not reject anything more. A rejection
 * always drops every module in the clashing group, not just the later ones. ModuleCatalogContext
 * supplies the host API version and Civil 3D release used by the compatibility check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanraLor.Host.Core.Discovery;
using LanraLor.Host.Core.Manifests;

namespace LanraLor.Host.Core.Catalog
{
    /// <summary>
    /// Both lists are copied into arrays, so later changes to the source sequences do not show
    /// here.
    /// </summary>
    public sealed class ModuleCatalog
    {
        public ModuleCatalog(
            IEnumerable<DiscoveredModule> modules,
            IEnumerable<CatalogIssue> issues)
        {
            Modules = new System.Collections.ObjectModel.ReadOnlyCollection<DiscoveredModule>(
                modules.ToArray());
            Issues = new System.Collections.ObjectModel.ReadOnlyCollection<CatalogIssue>(
                issues.ToArray());
        }

        public IReadOnlyList<DiscoveredModule> Modules { get; }

        public IReadOnlyList<CatalogIssue> Issues { get; }
    }

    public sealed class ModuleCatalogBuilder : IModuleCatalogBuilder
    {
        public ModuleCatalog Build(
            IEnumerable<DiscoveredModule> discoveredModules,
            ModuleCatalogContext context)
        {
            if (discoveredModules == null)
                throw new ArgumentNullException(nameof(discoveredModules));

            if (context == null)
                throw new ArgumentNullException(nameof(context));

            // Sorting first makes the output, and the key each duplicate group reports,
            // independent of the order in which bundles were discovered.
            DiscoveredModule[] modules = discoveredModules
                .OrderBy(module => module.Manifest.ModuleId, StringComparer.Ordinal)
                .ThenBy(module => module.BundlePath, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            var issues = new List<CatalogIssue>();
            // Shared by all five checks. A module added here is left out of the result and skipped
            // by every later check that goes through Eligible.
            var rejected = new HashSet<DiscoveredModule>();

            // Order matters. For example, if a module is rejected here for its host API, a tool
            // clash with that module no longer rejects the other module. A duplicate module ID
            // still rejects both, because that check ignores earlier rejections.
            RejectIncompatibleModules(modules, context, rejected, issues);
            RejectDuplicateModuleIds(modules, rejected, issues);
            RejectPanelConflicts(modules, rejected, issues);
            RejectDuplicateTools(modules, rejected, issues);
            RejectDuplicateCommands(modules, rejected, issues);

            DiscoveredModule[] eligible = modules
                .Where(module => !rejected.Contains(module))
                .ToArray();

            // Codes sort in enum declaration order, so panel conflicts are listed last even though
            // they are detected third. OrderBy is stable, so issues with equal code and identity
            // keep their detection order.
            CatalogIssue[] orderedIssues = issues
                .OrderBy(issue => issue.Code)
                .ThenBy(issue => issue.Identity, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            return new ModuleCatalog(eligible, orderedIssues);
        }

        /// <summary>
        /// Each module yields at most one issue here: a host API failure skips the Civil 3D check
        /// through continue. The message casts the release to int, so it reads 2025 rather than the
        /// enum name.
        /// </summary>
        private static void RejectIncompatibleModules(
            IEnumerable<DiscoveredModule> modules,
            ModuleCatalogContext context,
            HashSet<DiscoveredModule> rejected,
            List<CatalogIssue> issues)
        {
            foreach (DiscoveredModule module in modules)
            {
                if (!module.Manifest.HostApi.Contains(context.HostApiVersion))
                {
                    rejected.Add(module);
                    issues.Add(new CatalogIssue(
                        CatalogIssueCode.IncompatibleHostApi,
                        module.Manifest.ModuleId,
                        "Module '" + module.Manifest.ModuleId
                        + "' does not support Host API "
                        + context.HostApiVersion + "."));
                    continue;
                }

                if (!module.Manifest.SupportedCivil3D.Contains(context.Civil3DRelease))
                {
                    rejected.Add(module);
                    issues.Add(new CatalogIssue(
                        CatalogIssueCode.UnsupportedCivil3DRelease,
                        module.Manifest.ModuleId,
                        "Module '" + module.Manifest.ModuleId
                        + "' does not support Civil 3D "
                        + (int)context.Civil3DRelease + "."));
                }
            }
        }

        /// <summary>
        /// Runs over all modules, including ones already rejected as incompatible. Grouping ignores
        /// case, and the key is the first module's spelling: "A.B" and "a.b" sort ordinally with
        /// "A.B" first, so both are rejected under "A.B".
        /// </summary>
        private static void RejectDuplicateModuleIds(
            IEnumerable<DiscoveredModule> modules,
            HashSet<DiscoveredModule> rejected,
            List<CatalogIssue> issues)
        {
            foreach (var group in modules.GroupBy(
                module => module.Manifest.ModuleId,
                StringComparer.OrdinalIgnoreCase))
            {
                DiscoveredModule[] duplicates = group.ToArray();
                if (duplicates.Length < 2) continue;

                RejectAll(duplicates, rejected);
                issues.Add(new CatalogIssue(
                    CatalogIssueCode.DuplicateModuleId,
                    group.Key,
                    "Module ID '" + group.Key + "' is declared by more than one bundle."));
            }
        }

        /// <summary>
        /// Panels are grouped by ID ignoring case. A group conflicts when its titles differ in any
        /// way, including case, or when its orders differ. Example: two modules on panel "p" with
        /// orders 10 and 20 are both rejected. Identical metadata on a shared panel is allowed.
        /// </summary>
        private static void RejectPanelConflicts(
            IEnumerable<DiscoveredModule> modules,
            HashSet<DiscoveredModule> rejected,
            List<CatalogIssue> issues)
        {
            foreach (var group in Eligible(modules, rejected)
                .GroupBy(
                    module => module.Manifest.Panel.Id,
                    StringComparer.OrdinalIgnoreCase))
            {
                // Skip(1).Any() is true when there are at least two distinct values.
                bool conflict =
                    group.Select(module => module.Manifest.Panel.Title)
                        .Distinct(StringComparer.Ordinal).Skip(1).Any()
                    || group.Select(module => module.Manifest.Panel.Order)
                        .Distinct().Skip(1).Any();

                if (!conflict) continue;

                RejectAll(group.ToArray(), rejected);
                issues.Add(new CatalogIssue(
                    CatalogIssueCode.ConflictingPanelMetadata,
                    group.Key,
                    "Panel '" + group.Key + "' has conflicting title or order metadata."));
            }
        }

        /// <summary>
        /// Every tool is paired with its module, so a tool ID that appears twice rejects each
        /// owner. This includes a single module that declares the same tool ID twice. Adding that
        /// module to the set twice has no extra effect.
        /// </summary>
        private static void RejectDuplicateTools(
            IEnumerable<DiscoveredModule> modules,
            HashSet<DiscoveredModule> rejected,
            List<CatalogIssue> issues)
        {
            foreach (var group in Eligible(modules, rejected)
                .SelectMany(module => module.Manifest.Tools
                    .Select(tool => new ToolOwner(module, tool)))
                .GroupBy(
                    owner => owner.Tool.ToolId,
                    StringComparer.OrdinalIgnoreCase))
            {
                var owners = group.ToArray();
                if (owners.Length < 2) continue;

                RejectAll(owners.Select(owner => owner.Module), rejected);
                issues.Add(new CatalogIssue(
                    CatalogIssueCode.DuplicateToolId,
                    group.Key,
                    "Tool ID '" + group.Key + "' is declared more than once."));
            }
        }

        /// <summary>
        /// Same as the tool check but keyed on the command, ignoring case. Two different tools in
        /// one module that share a command reject that module.
        /// </summary>
        private static void RejectDuplicateCommands(
            IEnumerable<DiscoveredModule> modules,
            HashSet<DiscoveredModule> rejected,
            List<CatalogIssue> issues)
        {
            foreach (var group in Eligible(modules, rejected)
                .SelectMany(module => module.Manifest.Tools
                    .Select(tool => new ToolOwner(module, tool)))
                .GroupBy(
                    owner => owner.Tool.Command,
                    StringComparer.OrdinalIgnoreCase))
            {
                var owners = group.ToArray();
                if (owners.Length < 2) continue;

                RejectAll(owners.Select(owner => owner.Module), rejected);
                issues.Add(new CatalogIssue(
                    CatalogIssueCode.DuplicateGlobalCommand,
                    group.Key,
                    "Global command '" + group.Key + "' is declared more than once."));
            }
        }

        /// <summary>
        /// The Where is deferred. GroupBy reads it all once, before yielding the first group, so
        /// rejections made inside a check's loop do not change that same check's groups.
        /// </summary>
        private static IEnumerable<DiscoveredModule> Eligible(
            IEnumerable<DiscoveredModule> modules,
            HashSet<DiscoveredModule> rejected)
        {
            return modules.Where(module => !rejected.Contains(module));
        }

        private static void RejectAll(
            IEnumerable<DiscoveredModule> modules,
            HashSet<DiscoveredModule> rejected)
        {
            foreach (DiscoveredModule module in modules)
                rejected.Add(module);
        }
    }

    /// <summary>
    /// The host API version must be non-null. The release value is not checked here.
    /// </summary>
    public sealed class ModuleCatalogContext
    {
        public ModuleCatalogContext(
            Version hostApiVersion,
            Civil3DRelease civil3DRelease)
        {
            HostApiVersion = hostApiVersion
                ?? throw new ArgumentNullException(nameof(hostApiVersion));
            Civil3DRelease = civil3DRelease;
        }

        public Version HostApiVersion { get; }

        public Civil3DRelease Civil3DRelease { get; }
    }

    public interface IModuleCatalogBuilder
    {
        ModuleCatalog Build(
            IEnumerable<DiscoveredModule> discoveredModules,
            ModuleCatalogContext context);
    }

    /// <summary>
    /// Pairs a tool with the module that declares it, so a clash found by tool ID or command can be
    /// traced back to the module to reject.
    /// </summary>
    internal sealed class ToolOwner
    {
        public ToolOwner(
            DiscoveredModule module,
            ToolManifest tool)
        {
            Module = module;
            Tool = tool;
        }

        public DiscoveredModule Module { get; }

        public ToolManifest Tool { get; }
    }
}
