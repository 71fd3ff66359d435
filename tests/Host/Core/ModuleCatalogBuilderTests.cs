/*
 * Tests how ModuleCatalogBuilder turns discovered modules into a catalog under one fixed context.
 * Compatible modules are kept in id order, and every rejected module is reported as a CatalogIssue
 * with a code and an identity. Module and Tool build manifests whose names and paths are derived
 * from the ids, and ToolExecutorTests reuses them together with Context. The clash tests add an
 * unrelated module to show that a conflict removes only the modules involved in it.
 */
using System;
using System.Linq;
using LanraLor.Host.Core.Catalog;
using LanraLor.Host.Core.Discovery;
using LanraLor.Host.Core.Manifests;
using Xunit;

namespace LanraLor.Tests.Host.Core
{
    public sealed class ModuleCatalogBuilderTests
    {
        /// <summary>
        /// Host API 1.0 and Civil3DRelease.Civil3D2024 are the values that every module's range and
        /// release list is checked against.
        /// </summary>
        internal static readonly ModuleCatalogContext Context = new ModuleCatalogContext(new Version(1, 0), Civil3DRelease.Civil3D2024);

        internal static ToolManifest Tool(string toolId, string command) =>
            new ToolManifest(toolId, toolId + " title", command, 1, "small.png", "large.png", "help");

        /// <summary>
        /// The bundle path, manifest path, display name and entitlement id all come from moduleId,
        /// so lanralor.a gets entitlement ent.lanralor.a and display name "lanralor.a name". The
        /// module version is always 1.2.3.
        /// </summary>
        internal static DiscoveredModule Module(string moduleId, PanelManifest panel, string minimum, string maximum, Civil3DRelease release, params ToolManifest[] tools) =>
            new DiscoveredModule("/plugins/" + moduleId + ".bundle", "/plugins/" + moduleId + ".bundle/Contents/module.json",
                new ModuleManifest(moduleId, moduleId + " name", new Version(1, 2, 3), new HostApiRange(new Version(minimum), new Version(maximum)),
                    "ent." + moduleId, new[] { release }, panel, tools));

        /// <summary>
        /// Default module: the shared panel lanralor.tools titled Tools at order 10, a Host API
        /// range from 1.0 to 2.0, and Civil3D2024. All of these fit Context.
        /// </summary>
        internal static DiscoveredModule Module(string moduleId, params ToolManifest[] tools) =>
            Module(moduleId, new PanelManifest("lanralor.tools", "Tools", 10), "1.0", "2.0", Civil3DRelease.Civil3D2024, tools);

        private static ModuleCatalog Build(params DiscoveredModule[] modules) => new ModuleCatalogBuilder().Build(modules, Context);

        [Fact]
        public void CompatibleModulesSharingAPanelAreCataloguedInIdOrder()
        {
            // Modules are passed with b before a, so the a-then-b order asserted below comes from
            // the builder's sorting, not from the input order.
            ModuleCatalog catalog = Build(Module("lanralor.b", Tool("b.one", "BONE")), Module("lanralor.a", Tool("a.one", "AONE")));

            Assert.Equal(new[] { "lanralor.a", "lanralor.b" }, catalog.Modules.Select(module => module.Manifest.ModuleId));
            Assert.Empty(catalog.Issues);
        }

        [Theory]
        [InlineData("1.1", "2.0", Civil3DRelease.Civil3D2024, CatalogIssueCode.IncompatibleHostApi, "does not support Host API 1.0.")]
        [InlineData("0.5", "1.0", Civil3DRelease.Civil3D2024, CatalogIssueCode.IncompatibleHostApi, "does not support Host API 1.0.")]
        [InlineData("1.0", "2.0", Civil3DRelease.Civil3D2025, CatalogIssueCode.UnsupportedCivil3DRelease, "does not support Civil 3D 2024.")]
        [InlineData("1.1", "2.0", Civil3DRelease.Civil3D2025, CatalogIssueCode.IncompatibleHostApi, "does not support Host API 1.0.")]
        public void IncompatibleModuleIsLeftOutWithOneIssue(string minimum, string maximum, Civil3DRelease release, CatalogIssueCode code, string message)
        {
            ModuleCatalog catalog = Build(Module("lanralor.a", new PanelManifest("lanralor.tools", "Tools", 10), minimum, maximum, release, Tool("a.one", "AONE")));

            Assert.Empty(catalog.Modules);
            CatalogIssue issue = Assert.Single(catalog.Issues);
            Assert.Equal((code, "lanralor.a"), (issue.Code, issue.Identity));
            Assert.EndsWith(message, issue.Message);
        }

        [Theory]
        [InlineData("module", CatalogIssueCode.DuplicateModuleId, "lanralor.a")]
        [InlineData("tool", CatalogIssueCode.DuplicateToolId, "shared.tool")]
        [InlineData("toolInOneModule", CatalogIssueCode.DuplicateToolId, "a.one")]
        [InlineData("command", CatalogIssueCode.DuplicateGlobalCommand, "LLRUN")]
        [InlineData("panelTitle", CatalogIssueCode.ConflictingPanelMetadata, "lanralor.tools")]
        [InlineData("panelOrder", CatalogIssueCode.ConflictingPanelMetadata, "lanralor.tools")]
        public void DuplicateOrConflictRejectsEveryModuleInvolved(string clash, CatalogIssueCode code, string identity)
        {
            // Each case builds modules that clash with each other. The spellings LanraLor.A,
            // SHARED.TOOL and llrun show that module ids, tool ids and commands are compared
            // without regard to case. In panelTitle the panel ids match ignoring case, and titles
            // that differ only in case still conflict.
            DiscoveredModule[] involved;
            switch (clash)
            {
                case "module": involved = new[] { Module("lanralor.a", Tool("a.one", "AONE")), Module("LanraLor.A", Tool("a.two", "ATWO")) }; break;
                case "tool": involved = new[] { Module("lanralor.a", Tool("shared.tool", "AONE")), Module("lanralor.b", Tool("SHARED.TOOL", "BONE")) }; break;
                // A tool id repeated inside a single module is enough to reject that module.
                case "toolInOneModule": involved = new[] { Module("lanralor.a", Tool("a.one", "AONE"), Tool("a.one", "ATWO")) }; break;
                case "command": involved = new[] { Module("lanralor.a", Tool("a.one", "LLRUN")), Module("lanralor.b", Tool("b.one", "llrun")) }; break;
                case "panelTitle": involved = new[] { Module("lanralor.a", Tool("a.one", "AONE")), Module("lanralor.b", new PanelManifest("LanraLor.Tools", "tools", 10), "1.0", "2.0", Civil3DRelease.Civil3D2024, Tool("b.one", "BONE")) }; break;
                default: involved = new[] { Module("lanralor.a", Tool("a.one", "AONE")), Module("lanralor.b", new PanelManifest("lanralor.tools", "Tools", 20), "1.0", "2.0", Civil3DRelease.Civil3D2024, Tool("b.one", "BONE")) }; break;
            }

            // lanralor.z has its own panel and unique ids, so it must survive every clash.
            ModuleCatalog catalog = Build(involved.Append(Module("lanralor.z", new PanelManifest("lanralor.other", "Other", 20), "1.0", "2.0", Civil3DRelease.Civil3D2024, Tool("z.one", "ZONE"))).ToArray());

            Assert.Equal("lanralor.z", Assert.Single(catalog.Modules).Manifest.ModuleId);
            CatalogIssue issue = Assert.Single(catalog.Issues);
            Assert.Equal(code, issue.Code);
            // Identity is matched ignoring case, so either spelling of the clashing value passes.
            Assert.Equal(identity, issue.Identity, ignoreCase: true);
        }

        [Fact]
        public void IncompatibleModuleClashesOnlyOnModuleIdAndIssuesAreOrderedByCode()
        {
            // old needs Host API 2.0 or above, so Context rules it out. Its panel title, panel
            // order and tool a.one would all clash with lanralor.new, yet the only clash that
            // counts is its module id matching LanraLor.Old.
            DiscoveredModule old = Module("lanralor.old", new PanelManifest("lanralor.tools", "Other", 99), "2.0", "3.0", Civil3DRelease.Civil3D2024, Tool("a.one", "AONE"));

            ModuleCatalog catalog = Build(Module("LanraLor.Old", Tool("b.one", "BONE")), Module("lanralor.new", Tool("a.one", "AONE")), old);

            Assert.Equal("lanralor.new", Assert.Single(catalog.Modules).Manifest.ModuleId);
            // IncompatibleHostApi comes before DuplicateModuleId even though old was passed last.
            Assert.Equal(new[] { "IncompatibleHostApi:lanralor.old", "DuplicateModuleId:LanraLor.Old" }, catalog.Issues.Select(issue => issue.Code + ":" + issue.Identity));
        }
    }
}
