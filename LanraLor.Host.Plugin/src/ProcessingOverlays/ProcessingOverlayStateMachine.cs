/*
 * Remembers the latest progress update and the elapsed time at which it arrived. From these,
 * callers can measure the gap since that heartbeat and tell whether it has reached the
 * ninety-second threshold.
 */
using System;
using LanraLor.Host.Abstractions;

namespace LanraLor.Host.Plugin.ProcessingOverlays
{
    internal sealed class ProcessingOverlayStateMachine
    {
        internal static readonly TimeSpan ExtendedWaitThreshold = TimeSpan.FromSeconds(90);
        private ProcessingOverlayProgress progress;
        private TimeSpan lastHeartbeatElapsed;

        internal ProcessingOverlayProgress Progress
        {
            get { return progress; }
        }

        internal void Accept(ProcessingOverlayProgress update, TimeSpan elapsed)
        {
            progress = update ?? throw new ArgumentNullException("update");
            lastHeartbeatElapsed = elapsed;
        }

        internal bool IsExtendedWait(TimeSpan elapsed)
        {
            // Before any Accept, this is false. For example, a heartbeat at 10s checked at 100s
            // gives a 90s gap, which is true.
            return progress != null &&
                elapsed - lastHeartbeatElapsed >= ExtendedWaitThreshold;
        }

        internal TimeSpan TimeSinceLastHeartbeat(TimeSpan elapsed)
        {
            // Clamps to zero when the given elapsed time is earlier than the last heartbeat.
            return elapsed > lastHeartbeatElapsed
                ? elapsed - lastHeartbeatElapsed
                : TimeSpan.Zero;
        }
    }
}
