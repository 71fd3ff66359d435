/*
 * Builds the compact toolbar from a module catalog. A tool gets a button only if it is in the
 * fixed definition table and declares the same command as the table. Title, order and image names
 * then come from the table, not from the manifest. Each tool ID yields at most one button, and
 * buttons are returned sorted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanraLor.Host.Core.Catalog;

namespace LanraLor.Host.Core.CompactToolbar
{
    public sealed class CompactToolbarModelBuilder
    {
        /// <summary>
        /// Only tools listed here can appear on the compact toolbar; lookup ignores case, so
        /// "ET.Brinolor.Insert" matches too.
        /// </summary>
        private static readonly Dictionary<string, Definition> Definitions =
            new Dictionary<string, Definition>(StringComparer.OrdinalIgnoreCase)
            {
                ["et.surface-tools.snowflake"] = new Definition(
                    "ETSNOWFLAKE",
                    "Snowflake",
                    100,
                    "Snowflake16.png",
                    "Snowflake32.png"),
                ["et.brinolor.insert"] = new Definition(
                    "ETSEAN",
                    "Brinolor",
                    200,
                    "BrinolorPlus16.png",
                    "BrinolorPlus32.png"),
                ["et.brinolor.restore"] = new Definition(
                    "ETSEANRESTORE",
                    "Brinolor Restore",
                    210,
                    "BrinolorMinus16.png",
                    "BrinolorMinus32.png"),
                ["et.brinolor.nuke-elevation-points"] = new Definition(
                    "ETNUKEELEVPOINTS",
                    "Brinolor Nuke",
                    220,
                    "NukeAllElevPoints_16.png",
                    "NukeAllElevPoints_32.png")
            };

        public static CompactToolbarModel Build(ModuleCatalog catalog)
        {
            if (catalog == null)
                throw new ArgumentNullException("catalog");

            // Keyed ignoring case, so when a tool ID appears again, in any casing, the first
            // occurrence in catalog order wins.
            var buttons = new Dictionary<string, CompactToolbarButtonModel>(
                StringComparer.OrdinalIgnoreCase);

            foreach (var module in catalog.Modules)
            {
                foreach (var tool in module.Manifest.Tools)
                {
                    Definition definition;
                    if (!Definitions.TryGetValue(tool.ToolId, out definition))
                        continue;

                    // A tool whose command differs from the table's gets no button at all. For
                    // example, "et.brinolor.insert" with command "ETSEANX" is skipped. Differences
                    // only in case still match.
                    if (!string.Equals(
                        tool.Command,
                        definition.Command,
                        StringComparison.OrdinalIgnoreCase)) continue;

                    if (buttons.ContainsKey(tool.ToolId)) continue;

                    // The button keeps the manifest's spelling of the tool ID but the table's
                    // spelling of the command.
                    buttons.Add(
                        tool.ToolId,
                        new CompactToolbarButtonModel(
                            tool.ToolId,
                            definition.Title,
                            definition.Command,
                            definition.Order,
                            definition.SmallImageFileName,
                            definition.LargeImageFileName));
                }
            }

            // Sorts by Order first, e.g. Snowflake 100 comes before Brinolor 200, 210 and 220;
            // equal orders fall back to ordinal tool ID.
            return new CompactToolbarModel(
                buttons.Values
                    .OrderBy(button => button.Order)
                    .ThenBy(button => button.ToolId, StringComparer.Ordinal));
        }

        /// <summary>
        /// One row of the definition table. Its values are not null-checked; they come only from
        /// the static table above.
        /// </summary>
        private sealed class Definition
        {
            public Definition(
                string command,
                string title,
                int order,
                string smallImageFileName,
                string largeImageFileName)
            {
                Command = command;
                Title = title;
                Order = order;
                SmallImageFileName = smallImageFileName;
                LargeImageFileName = largeImageFileName;
            }

            public string Command { get; }

            public string Title { get; }

            public int Order { get; }

            public string SmallImageFileName { get; }

            public string LargeImageFileName { get; }
        }
    }
}
