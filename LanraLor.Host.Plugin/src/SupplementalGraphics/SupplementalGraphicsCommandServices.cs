using System;

namespace LanraLor.Host.Plugin.SupplementalGraphics
{
    /// <summary>
    /// Holds the preference service and overlay the running host published for the animation
    /// commands. Only the runtime that published them can clear them.
    /// </summary>
    internal static class SupplementalGraphicsCommandServices
    {
        private static readonly object Gate = new object();
        private static SupplementalGraphicsPreferenceService preferences;
        private static SupplementalGraphicOverlayManager overlay;

        internal static SupplementalGraphicsPreferenceService Preferences
        {
            get { lock (Gate) return preferences; }
        }

        internal static SupplementalGraphicOverlayManager Overlay
        {
            get { lock (Gate) return overlay; }
        }

        internal static void Publish(
            SupplementalGraphicsPreferenceService preferenceService,
            SupplementalGraphicOverlayManager overlayManager)
        {
            if (preferenceService == null) throw new ArgumentNullException("preferenceService");
            if (overlayManager == null) throw new ArgumentNullException("overlayManager");
            // Both are replaced together under the lock, and Clear checks only the preference
            // service before it drops both.
            lock (Gate)
            {
                preferences = preferenceService;
                overlay = overlayManager;
            }
        }

        internal static void Clear(SupplementalGraphicsPreferenceService preferenceService)
        {
            lock (Gate)
            {
                // Compared by reference, so only the runtime that made the last Publish can clear;
                // a runtime replaced by a later Publish leaves the newer pair in place.
                if (!ReferenceEquals(preferences, preferenceService)) return;
                preferences = null;
                overlay = null;
            }
        }
    }
}
