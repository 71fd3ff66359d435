/*
 * Turns the module catalog into a ribbon model: modules are grouped into panels by panel id, each
 * tool becomes a button, and resource paths in manifests are resolved against the bundle's
 * Contents folder. Panels and buttons are sorted by their declared order with ordinal id as
 * tie-breaker, and the resulting RibbonModel always uses one fixed tab.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using LanraLor.Host.Core.Catalog;
using LanraLor.Host.Core.Discovery;

namespace LanraLor.Host.Core.Ribbon
{
    public sealed class RibbonModelBuilder : IRibbonModelBuilder
    {
        public RibbonModel Build(ModuleCatalog catalog)
        {
            if (catalog == null)
            {
                throw new ArgumentNullException(nameof(catalog));
            }
            // The query is lazy and runs when RibbonModel copies it; ids that differ only in case,
            // such as "Survey" and "survey", share one panel.
            var panels = catalog.Modules
                .GroupBy(module => module.Manifest.Panel.Id, StringComparer.OrdinalIgnoreCase)
                .Select(BuildPanel)
                .OrderBy(panel => panel.Order)
                .ThenBy(panel => panel.Id, StringComparer.Ordinal);

            return new RibbonModel(panels);
        }

        private static RibbonPanelModel BuildPanel(IGrouping<string, DiscoveredModule> group)
        {
            // Panel id, title and order come from the first module of the group in catalog order;
            // titles or orders declared by later modules in the same panel are ignored.
            DiscoveredModule firstModule = group.First();
            // Buttons from every module in the panel are merged and sorted together; for orders
            // 20, 10, 10 where ids "b" and "a" share 10, the result is a, b, then the order-20
            // button.
            var buttons = group
                .SelectMany(module => module.Manifest.Tools.Select(tool => BuildButton(module, tool)))
                .OrderBy(button => button.Order)
                .ThenBy(button => button.Id, StringComparer.Ordinal);

            return new RibbonPanelModel(
                firstModule.Manifest.Panel.Id,
                firstModule.Manifest.Panel.Title,
                firstModule.Manifest.Panel.Order,
                buttons);
        }

        private static RibbonButtonModel BuildButton(DiscoveredModule module, Manifests.ToolManifest tool)
        {
            string contentsPath = Path.Combine(module.BundlePath, "Contents");
            return new RibbonButtonModel(
                tool.ToolId,
                tool.Title,
                tool.Command,
                tool.Order,
                module.Manifest.ModuleId,
                ResolveResourcePath(contentsPath, tool.SmallImage),
                ResolveResourcePath(contentsPath, tool.LargeImage),
                ResolveResourcePath(contentsPath, tool.Help));
        }

        private static string ResolveResourcePath(string contentsPath, string relativePath)
        {
            // Each '/'-separated segment is combined in turn, then GetFullPath normalizes the
            // result; with BundlePath "C:\Modules\Grade.bundle" and "Images/small.png" this gives
            // "C:\Modules\Grade.bundle\Contents\Images\small.png".
            return Path.GetFullPath(relativePath.Split('/').Aggregate(contentsPath, Path.Combine));
        }
    }

    public sealed class RibbonModel
    {
        public RibbonModel(IEnumerable<RibbonPanelModel> panels)
        {
            // Tab id and title are constants, so every module's panels land on one ribbon tab.
            TabId = "lanralor.ribbon.tab";
            TabTitle = "LanraLor";
            Panels = new ReadOnlyCollection<RibbonPanelModel>(panels.ToArray());
        }

        public string TabId { get; }
        public string TabTitle { get; }
        public IReadOnlyList<RibbonPanelModel> Panels { get; }
    }

    public sealed class RibbonPanelModel
    {
        public RibbonPanelModel(string id, string title, int order, IEnumerable<RibbonButtonModel> buttons)
        {
            Id = id;
            Title = title;
            Order = order;
            Buttons = new ReadOnlyCollection<RibbonButtonModel>(buttons.ToArray());
        }

        public string Id { get; }
        public string Title { get; }
        public int Order { get; }
        public IReadOnlyList<RibbonButtonModel> Buttons { get; }
    }


    public sealed class RibbonButtonModel
    {
        public RibbonButtonModel(
            string id,
            string title,
            string command,
            int order,
            string moduleId,
            string smallImagePath,
            string largeImagePath,
            string helpPath)
        {
            Id = id;
            Title = title;
            Command = command;
            Order = order;
            ModuleId = moduleId;
            SmallImagePath = smallImagePath;
            LargeImagePath = largeImagePath;
            HelpPath = helpPath;
        }

        public string Id { get; }
        public string Title { get; }
        public string Command { get; }
        public int Order { get; }
        public string ModuleId { get; }
        public string SmallImagePath { get; }
        public string LargeImagePath { get; }
        public string HelpPath { get; }
    }
}
