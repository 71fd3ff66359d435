/*
 * Writes the supplemental graphic log entries through cached LoggerMessage delegates: an
 * information summary for each finished run, a warning for each fail-open failure and a warning
 * for unsupported registrations.
 */
using System;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace LanraLor.Host.Plugin.SupplementalGraphics
{
    internal sealed class SupplementalGraphicsTelemetry
    {
        /// <summary>
        /// LoggerMessage.Define builds each delegate and parses its template once, so calls avoid
        /// re-parsing the message; event ids 2101 to 2103 identify the three entry kinds.
        /// </summary>
        private static readonly Action<ILogger, string, Exception>
            LogCompleted = LoggerMessage.Define<string>(
                LogLevel.Information,
                new EventId(2101, "SupplementalGraphicCompleted"),
                "Supplemental graphic completed: {Summary}");
        /// <summary>
        /// The stage fills the Stage placeholder while the exception travels in the logger's
        /// exception argument, so providers record its details with the entry.
        /// </summary>
        private static readonly Action<ILogger, string, Exception>
            LogFailure = LoggerMessage.Define<string>(
                LogLevel.Warning,
                new EventId(2102, "SupplementalGraphicFailure"),
                "Supplemental graphic failed open at {Stage}.");
        private static readonly Action<ILogger, string, Exception>
            LogUnsupported = LoggerMessage.Define<string>(
                LogLevel.Warning,
                new EventId(2103, "UnsupportedSupplementalGraphic"),
                "Supplemental graphic registration is unsupported: {GraphicId}");
        private readonly ILogger logger;

        internal SupplementalGraphicsTelemetry(ILogger logger)
        {
            if (logger == null) throw new ArgumentNullException("logger");
            this.logger = logger;
        }

        internal void Record(SupplementalGraphicRunRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            // InvariantCulture keeps the period as decimal separator whatever the user's locale;
            // F1 gives one decimal place, so 12.345 becomes 12.3, and F2 turns a DPI scale of 1.5
            // into 1.50x1.50.
            string summary = string.Format(
                CultureInfo.InvariantCulture,
                "command={0}; graphic={1}; visibleMs={2:F1}; requestToVisibleMs={3:F1}; cpuMs={4:F1}; workingSetDelta={5}; repositionChecks={6}; dpi={7:F2}x{8:F2}; foregroundViolation={9}; close={10}; process={11}",
                record.Command,
                record.GraphicId,
                record.VisibleMilliseconds,
                record.RequestToVisibleMilliseconds,
                record.ProcessCpuMilliseconds,
                record.WorkingSetDeltaBytes,
                record.RepositionChecks,
                record.DpiScaleX,
                record.DpiScaleY,
                record.OverlayBecameForeground,
                record.CloseReason,
                record.ProcessId);
            // The summary goes in as one formatted string, so the record's fields are not separate
            // structured log properties.
            LogCompleted(logger, summary, null);
        }

        internal void RecordFailure(string stage, Exception exception)
        {
            LogFailure(logger, stage, exception);
        }

        internal void RecordUnsupported(string graphicId)
        {
            // No exception accompanies this warning; only the graphic id is logged.
            LogUnsupported(logger, graphicId, null);
        }
    }
}
