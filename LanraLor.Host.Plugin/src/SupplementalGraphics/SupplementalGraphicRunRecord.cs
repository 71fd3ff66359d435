namespace LanraLor.Host.Plugin.SupplementalGraphics
{
    /// <summary>
    /// What one shown graphic cost and how it ended, written to the log by
    /// SupplementalGraphicsTelemetry.Record.
    /// </summary>
    internal sealed class SupplementalGraphicRunRecord
    {
        internal string Command { get; set; }

        internal string GraphicId { get; set; }

        internal double VisibleMilliseconds { get; set; }

        internal double RequestToVisibleMilliseconds { get; set; }

        internal double ProcessCpuMilliseconds { get; set; }

        internal long WorkingSetDeltaBytes { get; set; }

        internal int RepositionChecks { get; set; }

        internal double DpiScaleX { get; set; }

        internal double DpiScaleY { get; set; }

        /// <summary>
        /// True when the overlay ever took the foreground, which it must never do.
        /// </summary>
        internal bool OverlayBecameForeground { get; set; }

        internal string CloseReason { get; set; }

        internal int ProcessId { get; set; }
    }
}
