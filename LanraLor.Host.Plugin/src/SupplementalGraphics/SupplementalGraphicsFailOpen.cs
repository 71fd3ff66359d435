/*
 * Runs an action and turns any exception it throws into a call to a failure recorder, so
 * decorative work never throws back to its caller. A failure inside the recorder itself is
 * swallowed too.
 */
using System;

namespace LanraLor.Host.Plugin.SupplementalGraphics
{
    internal static class SupplementalGraphicsFailOpen
    {
        internal static void Execute(
            Action action,
            Action<Exception> recordFailure)
        {
            // Argument checks throw before the fail-open block, so a null delegate is still
            // reported.
            if (action == null) throw new ArgumentNullException("action");
            if (recordFailure == null) throw new ArgumentNullException("recordFailure");

            try
            {
                action();
            }
            catch (Exception exception)
            {
                try
                {
                    recordFailure(exception);
                }
                catch (Exception)
                {
                    // The decorative animation and its diagnostics must never
                    // turn into a second host-visible failure.
                }
            }
        }
    }
}
