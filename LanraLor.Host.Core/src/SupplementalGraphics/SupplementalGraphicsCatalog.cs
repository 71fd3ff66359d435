/*
 * Maps tool commands to supplemental graphic ids. The builder collects every tool in the module
 * catalog that declares a supplemental graphic. The catalog keeps the registrations sorted by
 * command and answers lookups by command without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LanraLor.Host.Core.Catalog;

namespace LanraLor.Host.Core.SupplementalGraphics
{
    public sealed class SupplementalGraphicRegistration
    {
        public SupplementalGraphicRegistration(string command, string graphicId)
        {
            Command = command ?? throw new ArgumentNullException(nameof(command));
            GraphicId = graphicId ?? throw new ArgumentNullException(nameof(graphicId));
        }

        public string Command { get; }
        public string GraphicId { get; }
    }

    public sealed class SupplementalGraphicsCatalog
    {
        private readonly Dictionary<string, SupplementalGraphicRegistration> byCommand;
        public SupplementalGraphicsCatalog(IEnumerable<SupplementalGraphicRegistration> registrations)
        {
            // Sorted by ordinal command so Registrations has a stable order regardless of catalog
            // order.
            var ordered = (registrations ?? throw new ArgumentNullException(nameof(registrations)))
                .OrderBy(registration => registration.Command, StringComparer.Ordinal).ToArray();
            Registrations = new ReadOnlyCollection<SupplementalGraphicRegistration>(ordered);
            // Two registrations whose commands differ only in case, such as "LLSLOPE" and
            // "llslope", make ToDictionary throw and the constructor fail.
            byCommand = ordered.ToDictionary(registration => registration.Command, StringComparer.OrdinalIgnoreCase);
        }

        public IReadOnlyList<SupplementalGraphicRegistration> Registrations { get; }
        public bool TryGet(string command, out SupplementalGraphicRegistration registration)
        {
            // Null, empty or whitespace commands return false without a dictionary lookup, which
            // would throw on a null key.
            if (string.IsNullOrWhiteSpace(command))
            {
                registration = null;
                return false;
            }
            return byCommand.TryGetValue(command, out registration);
        }
    }

    public sealed class SupplementalGraphicsCatalogBuilder
    {
        public static SupplementalGraphicsCatalog Build(ModuleCatalog catalog)
        {
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));
            // A tool with a supplemental graphic but a null command makes the registration
            // constructor throw.
            return new SupplementalGraphicsCatalog(catalog.Modules
                .SelectMany(module => module.Manifest.Tools)
                .Where(tool => tool.SupplementalGraphic != null)
                .Select(tool => new SupplementalGraphicRegistration(tool.Command, tool.SupplementalGraphic))
                .ToArray());
        }
    }
}
