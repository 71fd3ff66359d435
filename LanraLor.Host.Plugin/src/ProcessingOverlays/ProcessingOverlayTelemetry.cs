/*
 * Writes lifecycle summaries at Information level and failures at Warning level through
 * precompiled LoggerMessage delegates. Any exception thrown while logging is swallowed, so
 * recording never breaks the overlay code that calls it.
 */
using System;
using Microsoft.Extensions.Logging;

namespace LanraLor.Host.Plugin.ProcessingOverlays
{
    internal sealed class ProcessingOverlayTelemetry
    {
        /// <summary>
        /// Built once per process. Event id 2201 lets lifecycle records be filtered apart from
        /// failures.
        /// </summary>
        private static readonly Action<ILogger, string, Exception> LogLifecycle =
            LoggerMessage.Define<string>(
                LogLevel.Information,
                new EventId(2201, "ProcessingOverlayLifecycle"),
                "Processing overlay lifecycle: {Summary}");

        /// <summary>
        /// Event id 2202. The stage fills the message, and the exception is attached to the log
        /// entry.
        /// </summary>
        private static readonly Action<ILogger, string, Exception> LogFailure =
            LoggerMessage.Define<string>(
                LogLevel.Warning,
                new EventId(2202, "ProcessingOverlayFailure"),
                "Processing overlay failed open at {Stage}.");

        private readonly ILogger logger;

        internal ProcessingOverlayTelemetry(ILogger logger)
        {
            this.logger = logger ?? throw new ArgumentNullException("logger");
        }

        internal void RecordLifecycle(string summary)
        {
            // Exceptions from the logger or its providers are caught and dropped on purpose.
            try
            {
                LogLifecycle(logger, summary, null);
            }
            catch (Exception)
            {
            }
        }

        internal void RecordFailure(string stage, Exception exception)
        {
            // Same guard as RecordLifecycle, so a failing logger cannot turn a recorded failure
            // into a new one.
            try
            {
                LogFailure(logger, stage, exception);
            }
            catch (Exception)
            {
            }
        }
    }
}
