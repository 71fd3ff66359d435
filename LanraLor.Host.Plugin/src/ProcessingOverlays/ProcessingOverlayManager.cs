/*
 * Decides which single overlay session is active and when each session ends. Publish turns a
 * visible progress snapshot into either an update of the active session or a new session that
 * replaces it. For a new session it blocks until the first frame renders or a timeout cancels it;
 * an invisible snapshot cancels instead. The cancel, command and document methods each clear the
 * active entry under the gate and then close the removed session outside the lock, so slow closes
 * never hold the gate. Sessions report their own end through a callback that drops them from the
 * tracked set, and Dispose or Shutdown closes every tracked session and waits for its thread. A
 * small static helper does the placement arithmetic that keeps an overlay positioned over its
 * owner window.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using AbstractionsToolResult = LanraLor.Host.Abstractions.ToolResult;
using ApplicationModel = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LanraLor.Host.Plugin.ProcessingOverlays
{
    /// <summary>
    /// Serializes overlay ownership and terminal lifetime.  All publication and
    /// command callbacks enter this owner under one gate; the individual session
    /// objects then protect their own waits and thread joins.
    /// </summary>
    internal sealed class ProcessingOverlayManager : IDisposable
    {
        internal ProcessingOverlayManager(ProcessingOverlayTelemetry telemetry)
        {
            this.telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        }

        /// <summary>
        /// Publishes one activity-aware progress snapshot.  A false return means a
        /// visible processing phase could not be established and the caller must stop.
        /// </summary>
        internal bool Publish(string moduleId, string toolId, string correlationId, Abstractions.ProcessingOverlayProgress progress)
        {
            if (progress == null)
            {
                throw new ArgumentNullException(nameof(progress));
            }

            // An unsupported module, tool or operation combination returns false without touching
            // the active session.
            if (!Abstractions.ProcessingOverlayProgress.IsSupportedRoute(moduleId, toolId, progress.Operation))
            {
                return false;
            }

            // An invisible snapshot ends the phase; for Gardadex operations the cancel may block until
            // the minimum visible time has passed.
            if (!progress.IsVisible)
            {
                // Cancel matches by correlation id, so an invisible snapshot from an older
                // correlation leaves a newer overlay open, and the method still returns true.
                Cancel(correlationId, "phase-complete");
                return true;
            }

            try
            {
                bool created;
                ProcessingOverlaySession session = GetOrCreateSession(toolId, correlationId, progress, out created);
                // An existing session only stores the new snapshot; the first-frame wait below
                // applies only to a newly created session.
                if (!created)
                {
                    session.Publish(progress);
                    return true;
                }

                session.RecordMilestone(
                    "ready-wait-enter",
                    "limitMs=" + ProcessingOverlaySession.InitialFrameReadyTimeout.TotalMilliseconds.ToString("F0"));
                // This blocks the caller for up to InitialFrameReadyTimeout, 1000 ms; false comes
                // back both on timeout and when the session closed before rendering, since the
                // close then completes the signal with false.
                if (session.WaitUntilFirstFrameRendered(ProcessingOverlaySession.InitialFrameReadyTimeout))
                {
                    session.RecordMilestone("ready-wait-succeeded");
                    return true;
                }

                telemetry.RecordFailure(
                    "initial-frame-ready",
                    new TimeoutException(
                        "The processing overlay did not render its initial frame within "
                        + ProcessingOverlaySession.InitialFrameReadyTimeout.TotalMilliseconds.ToString("F0")
                        + " ms."));
                // A timeout is treated as a failure: the session is cancelled by correlation and
                // the caller is told to stop.
                Cancel(correlationId, "initial-frame-ready-timeout");
                return false;
            }
            catch (Exception exception)
            {
                // Exceptions from session creation, including no active document or a disposed
                // manager, end here and return false.
                telemetry.RecordFailure("publish", exception);
                Cancel(correlationId, "initial-frame-ready-failure");
                return false;
            }
        }


        internal void Complete(string correlationId, AbstractionsToolResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            try
            {
                ProcessingOverlaySession session;
                // The lookup takes the gate but the session call is made outside it; a different
                // or missing correlation is ignored.
                lock (gate)
                {
                    session = active != null && string.Equals(active.CorrelationId, correlationId, StringComparison.Ordinal)
                        ? active.Session
                        : null;
                }

                // Completing only records the classification on the session; it does not close it,
                // but from then on CommandFinished skips this session.
                session?.Complete(result.CompletionClassification);
            }
            catch (Exception exception)
            {
                telemetry.RecordFailure("complete", exception);
            }
        }

        /// <summary>
        /// Cancels the active operation without consuming model or annotation changes.
        /// </summary>
        internal void Cancel(string reason)
        {
            ActiveSession current;
            lock (gate)
            {
                // The active entry is taken and cleared in one locked step, so two concurrent
                // cancels cannot both close the same entry.
                current = active;
                active = null;
            }

            if (current == null)
            {
                return;
            }

            // Only a Gardadex operation ending its phase normally waits for the minimum visibility;
            // every other reason closes immediately.
            if (current.Session.IsGardadexOperation
                && string.Equals(reason, "phase-complete", StringComparison.Ordinal))
            {
                // This blocks the caller through the first-frame wait, the rest of the minimum
                // visible time and the thread exit wait, for example about 300 ms more when the
                // frame rendered 200 ms ago against the 500 ms minimum.
                current.Session.CloseAfterMinimumGardadexVisibilityAndWait(reason);
                return;
            }

            current.Session.Close(reason);
        }

        /// <summary>
        /// Cancels the active operation only while it still belongs to the given
        /// correlation, so a newer operation is never removed.
        /// </summary>
        internal void Cancel(string correlationId, string reason)
        {
            ActiveSession current;
            lock (gate)
            {
                // Correlation ids are compared ordinally; on a mismatch nothing changes, so a
                // newer operation stays active.
                current = active != null
                    && string.Equals(active.CorrelationId, correlationId, StringComparison.Ordinal)
                    ? active
                    : null;
                if (current != null)
                {
                    active = null;
                }
            }

            if (current == null)
            {
                return;
            }

            if (current.Session.IsGardadexOperation
                && string.Equals(reason, "phase-complete", StringComparison.Ordinal))
            {
                current.Session.CloseAfterMinimumGardadexVisibilityAndWait(reason);
                return;
            }

            current.Session.Close(reason);
        }

        internal void CancelIfOwnedBy(Document document, string reason)
        {
            ActiveSession current;
            lock (gate)
            {
                // Ownership is by reference to the Document captured when the session was created.
                current = active != null && ReferenceEquals(active.Document, document)
                    ? active
                    : null;
                if (current != null)
                {
                    active = null;
                }
            }

            current?.Session.Close(reason);
        }

        internal void CancelUnlessOwnedBy(Document document)
        {
            ActiveSession current;
            lock (gate)
            {
                current = active != null && !ReferenceEquals(active.Document, document)
                    ? active
                    : null;
                if (current != null)
                {
                    active = null;
                }
            }

            current?.Session.Close("document-activated");
        }

        internal void CommandFinished(Document document, string reason)
        {
            ActiveSession current;
            lock (gate)
            {
                current = active != null
                    && ReferenceEquals(active.Document, document)
                    && !active.Session.HasTerminalResult
                    ? active
                    : null;
                if (current != null)
                {
                    active = null;
                }
            }

            current?.Session.Close(reason);
        }

        public void Dispose()
        {
            ProcessingOverlaySession[] snapshot;
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }

                // Setting disposed under the gate makes later session creation throw, which
                // Publish turns into a false return.
                disposed = true;
                // The snapshot covers every tracked session, not just the active one, so replaced
                // sessions that are still closing are waited for too.
                snapshot = SnapshotSessions();
                active = null;
            }

            CloseAndWait(snapshot, "manager-dispose");
        }

        /// <summary>
        /// Unlike Dispose this leaves the manager usable, so a later Publish can still create a
        /// session.
        /// </summary>
        internal void Shutdown(string reason)
        {
            ProcessingOverlaySession[] snapshot;
            lock (gate)
            {
                snapshot = SnapshotSessions();
                active = null;
            }

            CloseAndWait(snapshot, reason);
        }

        private ProcessingOverlaySession GetOrCreateSession(
            string toolId,
            string correlationId,
            Abstractions.ProcessingOverlayProgress initialProgress,
            out bool created)
        {
            ActiveSession replaced = null;
            ProcessingOverlaySession session;
            lock (gate)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }

                // Reuse needs both the same correlation and the same operation; the same
                // correlation moving to a different operation gets a fresh session, and the old
                // one is closed as replaced.
                if (active != null
                    && string.Equals(active.CorrelationId, correlationId, StringComparison.Ordinal)
                    && active.Session.Operation == initialProgress.Operation)
                {
                    created = false;
                    return active.Session;
                }

                // The overlay is tied to whichever document is active at creation, and its bounds
                // come from that document window's device-independent location and size.
                Document document = ApplicationModel.DocumentManager.MdiActiveDocument
                    ?? throw new InvalidOperationException("No active document is available for the processing overlay.");
                var point = document.Window.DeviceIndependentLocation;
                var size = document.Window.DeviceIndependentSize;
                var info = new ProcessingOverlayStartInfo(
                    ApplicationModel.MainWindow.Handle,
                    point.X,
                    point.Y,
                    size.Width,
                    size.Height,
                    correlationId,
                    toolId);
                // Constructing the session starts its overlay thread immediately, while the gate
                // is still held.
                session = new ProcessingOverlaySession(info, initialProgress, telemetry, OnSessionCompleted);
                sessions.Add(session);
                replaced = active;
                active = new ActiveSession(correlationId, document, session);
                created = true;
            }

            // The replaced session is closed after the lock is released, which keeps that close
            // and its telemetry outside the gate.
            replaced?.Session.Close("replaced");
            telemetry.RecordLifecycle("started; tool=" + toolId + "; correlation=" + correlationId);
            return session;
        }

        private void OnSessionCompleted(ProcessingOverlaySession session, string reason)
        {
            // This runs on the ending session's own overlay thread, during the final cleanup of
            // its thread routine.
            lock (gate)
            {
                sessions.Remove(session);
                // The active entry is cleared only while it still points at this session, so a
                // replaced session that completes does not clear its successor.
                if (active != null && ReferenceEquals(active.Session, session))
                {
                    active = null;
                }
            }

            telemetry.RecordLifecycle("closed; correlation=" + session.CorrelationId + "; reason=" + reason);
        }

        private ProcessingOverlaySession[] SnapshotSessions()
        {
            // Must be called under the gate; it also empties the set, so a later Remove in
            // OnSessionCompleted finds nothing.
            var values = new ProcessingOverlaySession[sessions.Count];
            sessions.CopyTo(values);
            sessions.Clear();
            return values;
        }

        private static void CloseAndWait(ProcessingOverlaySession[] values, string reason)
        {
            // Request all closes before any join so shutdown cannot multiply the
            // five-second escape-hatch delay by the number of abandoned sessions.
            foreach (ProcessingOverlaySession session in values)
            {
                session.Close(reason);
            }

            foreach (ProcessingOverlaySession session in values)
            {
                session.CloseAndWait(reason);
            }
        }

        /// <summary>
        /// Binds a session to the correlation id and document it was created for; the ownership
        /// checks compare against these values.
        /// </summary>
        private sealed class ActiveSession
        {
            internal ActiveSession(string correlationId, Document document, ProcessingOverlaySession session)
            {
                CorrelationId = correlationId;
                Document = document;
                Session = session;
            }

            internal string CorrelationId { get; }

            internal Document Document { get; }

            internal ProcessingOverlaySession Session { get; }
        }

        private readonly ProcessingOverlayTelemetry telemetry;
        private readonly object gate = new object();
        private readonly HashSet<ProcessingOverlaySession> sessions = new HashSet<ProcessingOverlaySession>();
        private ActiveSession active;
        private bool disposed;
    }

    /// <summary>
    /// Pure placement rules for an overlay window relative to its owner window; none of them makes
    /// a window call.
    /// </summary>
    internal static class ProcessingOverlayOwnerPlacement
    {
        internal static bool ShouldSuppress(bool ownerExists, bool ownerVisible, bool ownerMinimized)
        {
            // A missing owner never suppresses the overlay; an existing owner suppresses it while
            // hidden or minimized.
            return ownerExists && (!ownerVisible || ownerMinimized);
        }

        internal static bool IsOwnerForeground(IntPtr owner, IntPtr foreground, IntPtr foregroundRootOwner)
        {
            // A zero owner is never foreground; otherwise the owner counts when it is the
            // foreground window or that window's root owner.
            return owner != IntPtr.Zero && (foreground == owner || foregroundRootOwner == owner);
        }

        internal static IntPtr ResolveInsertAfter(IntPtr owner, bool ownerIsForeground)
        {
            // Returns the handle to place the overlay after: HwndTop while the owner is
            // foreground, otherwise the owner itself.
            return ownerIsForeground
                ? Plugin.SupplementalGraphics.SupplementalGraphicsNativeMethods.HwndTop
                : owner;
        }

        internal static bool TryCalculate(
            Plugin.SupplementalGraphics.SupplementalGraphicsNativeMethods.NativeRect initialOwner,
            Plugin.SupplementalGraphics.SupplementalGraphicsNativeMethods.NativeRect initialWindow,
            Plugin.SupplementalGraphics.SupplementalGraphicsNativeMethods.NativeRect currentOwner,
            Plugin.SupplementalGraphics.SupplementalGraphicsNativeMethods.NativeRect currentWindow,
            out int left,
            out int top)
        {
            left = currentWindow.Left;
            top = currentWindow.Top;
            // Any zero or negative size leaves left and top at the current window position and
            // returns false.
            if (initialOwner.Width <= 0 || initialOwner.Height <= 0
                || currentOwner.Width <= 0 || currentOwner.Height <= 0
                || currentWindow.Width <= 0 || currentWindow.Height <= 0)
            {
                return false;
            }

            // The window centre keeps the same fraction of the owner: an initial owner at 0 with
            // width 1000 and a window at 400 with width 200 give a ratio of 0.5; with the owner
            // now at 100 with width 800, left becomes 100 + 400 - 100 = 400.
            double centerXRatio = ((initialWindow.Left + initialWindow.Width / 2.0) - initialOwner.Left)
                / initialOwner.Width;
            double centerYRatio = ((initialWindow.Top + initialWindow.Height / 2.0) - initialOwner.Top)
                / initialOwner.Height;
            left = currentOwner.Left + (int)Math.Round(currentOwner.Width * centerXRatio) - currentWindow.Width / 2;
            top = currentOwner.Top + (int)Math.Round(currentOwner.Height * centerYRatio) - currentWindow.Height / 2;
            return true;
        }
    }
}
