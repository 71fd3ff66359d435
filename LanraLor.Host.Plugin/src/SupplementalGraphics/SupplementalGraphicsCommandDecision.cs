using System;
using System.Collections.Generic;
using LanraLor.Host.Core.SupplementalGraphics;

namespace LanraLor.Host.Plugin.SupplementalGraphics
{
    /// <summary>
    /// Ignore carries no registration; the other actions carry one, and only Show also carries a
    /// profile.
    /// </summary>
    internal enum SupplementalGraphicsCommandAction
    {
        Ignore,
        Disabled,
        Unsupported,
        Show
    }

    /// <summary>
    /// Decides what a starting command means for the overlay: commands without a registered graphic
    /// are ignored, disabled animations show nothing, and a graphic id the host does not know is
    /// unsupported.
    /// </summary>
    internal sealed class SupplementalGraphicsCommandDecision
    {
        /// <summary>
        /// The manifest ids the host can draw, matched without regard to case like commands.
        /// </summary>
        private static readonly Dictionary<string, SupplementalGraphicVisual> Visuals =
            new Dictionary<string, SupplementalGraphicVisual>(StringComparer.OrdinalIgnoreCase)
            {
                ["lanralor.sean-hybrid"] = SupplementalGraphicVisual.SeanHybrid,
                ["lanralor.restore-pre-sean-state"] = SupplementalGraphicVisual.RestorePreSeanState,
                ["lanralor.nuke-elevation-points"] = SupplementalGraphicVisual.NukeElevationPoints,
                ["lanralor.snowflake-cleanup"] = SupplementalGraphicVisual.SnowflakeCleanup
            };

        private SupplementalGraphicsCommandDecision(
            SupplementalGraphicsCommandAction action,
            SupplementalGraphicRegistration registration,
            SupplementalGraphicProfile profile)
        {
            Action = action;
            Registration = registration;
            Profile = profile;
        }

        internal SupplementalGraphicsCommandAction Action { get; }

        internal SupplementalGraphicRegistration Registration { get; }

        internal SupplementalGraphicProfile Profile { get; }

        /// <summary>
        /// The checks run in order: an unregistered command is Ignore even while disabled, and a
        /// disabled command reports Disabled even when its graphic id is unknown.
        /// </summary>
        internal static SupplementalGraphicsCommandDecision Evaluate(
            SupplementalGraphicsCatalog catalog,
            string globalCommandName,
            bool enabled)
        {
            if (catalog == null) throw new ArgumentNullException("catalog");
            SupplementalGraphicRegistration registration;
            if (!catalog.TryGet(globalCommandName, out registration))
            {
                return new SupplementalGraphicsCommandDecision(SupplementalGraphicsCommandAction.Ignore, null, null);
            }

            if (!enabled)
            {
                return new SupplementalGraphicsCommandDecision(SupplementalGraphicsCommandAction.Disabled, registration, null);
            }

            SupplementalGraphicVisual visual;
            if (!Visuals.TryGetValue(registration.GraphicId, out visual))
            {
                return new SupplementalGraphicsCommandDecision(SupplementalGraphicsCommandAction.Unsupported, registration, null);
            }

            // The profile pairs the registration's command and graphic id with the visual matched
            // from Visuals.
            return new SupplementalGraphicsCommandDecision(
                SupplementalGraphicsCommandAction.Show,
                registration,
                new SupplementalGraphicProfile(registration.Command, registration.GraphicId, visual));
        }
    }
}
