/*
 * Runs one overlay window on its own background STA thread with its own WPF Dispatcher, and
 * exposes state that other threads read and write through volatile and interlocked operations
 * rather than locks. Callers publish progress into a single latest-snapshot field, record a
 * terminal classification once, and request closes that are marshalled onto the Dispatcher; the
 * window reads the snapshot and reports its first rendered frame back. The thread routine
 * publishes the Dispatcher, queues the window show and runs the message loop. On exit it completes
 * pending waits, calls the completed callback and sets the ended signal. Close may come before or
 * after the Dispatcher exists, and the close flag and Dispatcher field are ordered so that either
 * the queued show or the close request sees the other.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Abstractions = LanraLor.Host.Abstractions;

namespace LanraLor.Host.Plugin.ProcessingOverlays
{
    /// <summary>
    /// Owns one STA thread and one WPF Dispatcher for a visible overlay.  Telemetry
    /// publication never blocks; close requests are marshalled to the Dispatcher.
    /// </summary>
    internal sealed class ProcessingOverlaySession : IDisposable
    {
        internal ProcessingOverlaySession(
            ProcessingOverlayStartInfo startInfo,
            Abstractions.ProcessingOverlayProgress initialProgress,
            ProcessingOverlayTelemetry telemetry,
            Action<ProcessingOverlaySession, string> completed,
            Func<ProcessingOverlayStartInfo, ProcessingOverlaySession, ProcessingOverlayWindow> windowFactory = null)
        {
            this.startInfo = startInfo ?? throw new ArgumentNullException(nameof(startInfo));
            if (initialProgress == null)
            {
                throw new ArgumentNullException(nameof(initialProgress));
            }

            this.telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
            this.completed = completed ?? throw new ArgumentNullException(nameof(completed));
            this.windowFactory = windowFactory ?? ((info, ownerSession) => new ProcessingOverlayWindow(info, ownerSession));
            // The initial snapshot carries sequence 1 and the start timestamp; field initializers
            // have already run, so startedAt is set at this point.
            latestSnapshot = new ProcessingOverlaySnapshot(initialProgress, publicationSequence, startedAt);
            // A background thread does not keep the process alive; WPF needs the STA apartment,
            // and it must be set before Start.
            thread = new Thread(ThreadMain) { IsBackground = true, Name = "LanraLor processing overlay" };
            thread.SetApartmentState(ApartmentState.STA);
            RecordMilestone("session-created", Describe(initialProgress));
            thread.Start();
        }

        internal string CorrelationId => startInfo.CorrelationId;

        /// <summary>
        /// Operation follows the latest published snapshot, so it can change after creation.
        /// </summary>
        internal Abstractions.ProcessingOverlayOperation Operation => LatestSnapshot.Progress.Operation;

        internal bool IsGardadexOperation => Operation == Abstractions.ProcessingOverlayOperation.GardadexPreparingPaintMap
            || Operation == Abstractions.ProcessingOverlayOperation.GardadexPainting;

        /// <summary>
        /// True once the native completion classification wins the terminal race.  The
        /// manager consults this before letting a command event callback cancel an
        /// operation whose tool result is already known.
        /// </summary>
        internal bool HasTerminalResult => Volatile.Read(ref terminalClassification) >= 0;

        internal ProcessingOverlaySnapshot LatestSnapshot => Volatile.Read(ref latestSnapshot);

        internal Abstractions.ProcessingOverlayProgress LatestProgress => LatestSnapshot.Progress;

        internal TimeSpan Elapsed => ElapsedSince(startedAt);

        internal static int ActiveThreadCount => Volatile.Read(ref activeThreadCount);

        internal bool IsThreadAlive => thread.IsAlive;

        internal IntPtr WindowHandle
        {
            get
            {
                ProcessingOverlayWindow currentWindow = Volatile.Read(ref window);
                // Zero until the window has been constructed and published on the overlay thread,
                // and zero again after the thread clears it.
                return currentWindow == null ? IntPtr.Zero : currentWindow.NativeHandle;
            }
        }

        internal TimeSpan PublishedElapsed(ProcessingOverlaySnapshot snapshot)
        {
            // A negative difference is clamped to zero.
            return ElapsedBetween(startedAt, (snapshot ?? throw new ArgumentNullException(nameof(snapshot))).PublishedAt);
        }

        internal void RecordMilestone(string stage, string details = "")
        {
            string suffix = string.IsNullOrWhiteSpace(details) ? string.Empty : "; " + details;
            telemetry.RecordLifecycle(
                "stage="
                + stage
                + "; elapsedMs="
                + Elapsed.TotalMilliseconds.ToString("F1", CultureInfo.InvariantCulture)
                + "; correlation="
                + CorrelationId
                + "; thread="
                + Environment.CurrentManagedThreadId.ToString(CultureInfo.InvariantCulture)
                + suffix);
        }

        internal bool WaitUntilFirstFrameRendered(TimeSpan timeout)
        {
            if (timeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }

            // True only if the signal completed within the timeout and with true; a close before
            // rendering completes it with false.
            return firstFrameRendered.Task.Wait(timeout) && firstFrameRendered.Task.Result;
        }

        internal void MarkFirstFrameRendered(string details)
        {
            // The timestamp is written on every call, even when the signal is already completed,
            // so a later call replaces the render time used by the minimum-visibility wait.
            Volatile.Write(ref firstFrameRenderedAt, Stopwatch.GetTimestamp());
            // TrySetResult fails once the signal has been completed, by an earlier frame or by a
            // close, so the milestone is logged at most once.
            if (!firstFrameRendered.TrySetResult(true))
            {
                return;
            }

            RecordMilestone("first-frame-rendered", details);
        }

        internal void Publish(Abstractions.ProcessingOverlayProgress progress)
        {
            if (progress == null)
            {
                throw new ArgumentNullException(nameof(progress));
            }

            // Publishing after dispose or after a terminal result is ignored, which freezes the
            // last shown progress.
            if (Volatile.Read(ref disposed) != 0 || HasTerminalResult)
            {
                return;
            }

            // Interlocked.Increment gives each publication a unique, increasing sequence, starting
            // at 2 after the initial snapshot's 1.
            var snapshot = new ProcessingOverlaySnapshot(
                progress,
                Interlocked.Increment(ref publicationSequence),
                Stopwatch.GetTimestamp());
            // Only the latest snapshot is kept; a reader that misses the ones in between sees only
            // the newest.
            Volatile.Write(ref latestSnapshot, snapshot);
        }

        internal void Complete(Abstractions.ToolCompletionClassification classification)
        {
            if (Volatile.Read(ref disposed) != 0)
            {
                return;
            }

            // CompareExchange against -1 lets only the first classification win; later ones are
            // ignored.
            Interlocked.CompareExchange(ref terminalClassification, (int)classification, -1);
        }

        internal bool TryGetTerminalClassification(out Abstractions.ToolCompletionClassification classification)
        {
            int value = Volatile.Read(ref terminalClassification);
            // The value -1 maps to Unknown and a false return.
            classification = value < 0
                ? Abstractions.ToolCompletionClassification.Unknown
                : (Abstractions.ToolCompletionClassification)value;
            return value >= 0;
        }

        internal void Close(string reason)
        {
            // The exchange makes the body run once; reasons from later calls are dropped.
            if (Interlocked.Exchange(ref closeRequested, 1) != 0)
            {
                return;
            }

            closeReason = string.IsNullOrWhiteSpace(reason) ? "session-close" : reason;
            // Setting the close signal ends any minimum-visibility wait early, and completing the
            // first-frame signal with false releases a caller blocked in
            // WaitUntilFirstFrameRendered.
            closeSignal.Set();
            firstFrameRendered.TrySetResult(false);
            Dispatcher currentDispatcher = Volatile.Read(ref dispatcher);
            // No Dispatcher means the thread has not published it yet, in which case
            // ShowWindowOnDispatcher sees closeRequested and shuts down, or the thread has already
            // ended.
            if (currentDispatcher == null)
            {
                return;
            }

            try
            {
                // Send priority puts the close ahead of other queued work; with no window yet, the
                // Dispatcher is shut down directly so that Dispatcher.Run returns.
                currentDispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                {
                    ProcessingOverlayWindow currentWindow = window;
                    if (currentWindow != null)
                    {
                        currentWindow.CloseWithReason(closeReason);
                    }
                    else
                    {
                        currentDispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
                    }
                }));
            }
            catch (Exception exception)
            {
                telemetry.RecordFailure("session-close-request", exception);
            }
        }

        public void Dispose()
        {
            // Dispose runs once, and the flag also makes Publish and Complete stop accepting
            // input.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            Close("session-dispose");
            WaitForThreadExit("session-dispose");
        }

        internal bool WaitUntilClosed(TimeSpan timeout)
        {
            if (timeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }

            // On the overlay thread, waiting for its own exit could never succeed, so it reports
            // closed at once.
            if (Environment.CurrentManagedThreadId == Volatile.Read(ref overlayThreadId))
            {
                return true;
            }

            var stopwatch = Stopwatch.StartNew();
            // endedSignal is set at the end of the thread's cleanup, before the thread actually
            // exits, so the join below uses what is left of the timeout; a 5 s timeout with the
            // signal after 1.2 s leaves up to 3.8 s for the join.
            if (!endedSignal.Wait(timeout))
            {
                return false;
            }

            TimeSpan remaining = timeout - stopwatch.Elapsed;
            return !thread.IsAlive || (remaining > TimeSpan.Zero && thread.Join(remaining));
        }

        internal void CloseAndWait(string reason)
        {
            Close(reason);
            WaitForThreadExit(reason);
        }

        internal void CloseAfterMinimumGardadexVisibilityAndWait(string reason)
        {
            // Non-Gardadex operations close with no minimum wait.
            if (!IsGardadexOperation)
            {
                CloseAndWait(reason);
                return;
            }

            // If the first frame does not render within the timeout, or the session closed first,
            // the minimum wait is skipped.
            if (WaitUntilFirstFrameRendered(InitialFrameReadyTimeout))
            {
                long renderedAt = Volatile.Read(ref firstFrameRenderedAt);
                if (renderedAt > 0)
                {
                    // With the 500 ms minimum and a frame rendered 200 ms ago, the wait is 300 ms;
                    // once 500 ms have passed there is no wait.
                    TimeSpan remaining = GardadexMinimumVisibleDuration - ElapsedSince(renderedAt);
                    if (remaining > TimeSpan.Zero)
                    {
                        RecordMilestone(
                            "minimum-visible-wait-enter",
                            "remainingMs=" + remaining.TotalMilliseconds.ToString("F0"));
                        // The wait ends early if another caller closes the session and sets the
                        // close signal.
                        closeSignal.Wait(remaining);
                        RecordMilestone("minimum-visible-wait-exit");
                    }
                }
            }

            CloseAndWait(reason);
        }

        private void ThreadMain()
        {
            string exitReason = "dispatcher-ended";
            try
            {
                // The thread id is stored first, so waits made from this thread recognise it
                // before anything else runs here.
                overlayThreadId = Environment.CurrentManagedThreadId;
                Interlocked.Increment(ref activeThreadCount);
                RecordMilestone("thread-entered");
                Dispatcher currentDispatcher = Dispatcher.CurrentDispatcher;
                RecordMilestone("dispatcher-acquired");
                // The Dispatcher is published only after it exists and the show is queued after
                // that, so a Close arriving in between either marshals to this Dispatcher or is
                // seen by ShowWindowOnDispatcher.
                Volatile.Write(ref dispatcher, currentDispatcher);
                RecordMilestone("dispatcher-published");
                currentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(ShowWindowOnDispatcher));
                RecordMilestone("dispatcher-run-enter");
                Dispatcher.Run();
                RecordMilestone("dispatcher-run-exit");
                // closeReason may have been replaced by the reason the window reported when it
                // closed.
                exitReason = closeReason;
            }
            catch (Exception exception)
            {
                exitReason = "dispatcher-failure";
                telemetry.RecordFailure("session-thread", exception);
            }
            finally
            {
                // Any caller still waiting for the first frame gets false when the thread ends.
                firstFrameRendered.TrySetResult(false);
                window = null;
                Volatile.Write(ref dispatcher, null);
                try
                {
                    // The callback removes the session from the manager; if it throws, the failure
                    // is recorded and the counter decrement and ended signal still happen.
                    completed(this, exitReason);
                }
                catch (Exception exception)
                {
                    telemetry.RecordFailure("session-completed-callback", exception);
                }
                finally
                {
                    Interlocked.Decrement(ref activeThreadCount);
                    // The ended signal is set last, after the callback, so a true return from
                    // WaitUntilClosed means the manager has already been notified.
                    endedSignal.Set();
                }
            }
        }

        private void ShowWindowOnDispatcher()
        {
            Dispatcher currentDispatcher = Dispatcher.CurrentDispatcher;
            // A close that arrived before this queued call shuts the Dispatcher down without
            // building a window.
            if (Volatile.Read(ref closeRequested) != 0)
            {
                currentDispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
                return;
            }

            try
            {
                ProcessingOverlayWindow currentWindow = windowFactory(startInfo, this);
                RecordMilestone("window-constructed");
                Volatile.Write(ref window, currentWindow);
                // The window's own reason overwrites closeReason, so the thread's exit reason
                // reflects how the window actually closed.
                currentWindow.ClosedWithReason += value => closeReason = value;
                // A close requested while the window was being constructed is applied here, before
                // the window is shown.
                if (Volatile.Read(ref closeRequested) != 0)
                {
                    currentWindow.CloseWithReason(closeReason);
                    return;
                }

                RecordMilestone("show-enter");
                currentWindow.Show();
                RecordMilestone("show-exit");
            }
            catch (Exception exception)
            {
                // A failed construction or show shuts the Dispatcher down, so the thread ends and
                // reports this reason.
                closeReason = "window-show-failure";
                telemetry.RecordFailure("window-show", exception);
                currentDispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
            }
        }

        private void WaitForThreadExit(string stage)
        {
            if (Environment.CurrentManagedThreadId == Volatile.Read(ref overlayThreadId))
            {
                // Native command completion and activity publication can inspect
                // our state from the WPF thread. Returning lets that caller finish;
                // the Dispatcher exits when the queued close callback is processed.
                return;
            }

            // Waits up to five seconds; on a timeout the failure is only recorded and the caller
            // continues.
            if (WaitUntilClosed(TimeSpan.FromSeconds(5)))
            {
                return;
            }

            telemetry.RecordFailure(
                "session-thread-exit-" + stage,
                new TimeoutException("The processing overlay thread did not exit within five seconds."));
        }

        private static TimeSpan ElapsedSince(long timestamp)
        {
            return TimeSpan.FromSeconds(
                (double)(Stopwatch.GetTimestamp() - timestamp) / Stopwatch.Frequency);
        }

        private static TimeSpan ElapsedBetween(long start, long end)
        {
            return TimeSpan.FromSeconds(
                (double)Math.Max(0L, end - start) / Stopwatch.Frequency);
        }

        private static string Describe(Abstractions.ProcessingOverlayProgress progress)
        {
            return "snapshot="
                + progress.CompletedFeatureLines.ToString(CultureInfo.InvariantCulture)
                + "/"
                + progress.TotalFeatureLines.ToString(CultureInfo.InvariantCulture)
                + "; calculated="
                + progress.CalculatedPoints.ToString(CultureInfo.InvariantCulture)
                + "; inserted="
                + progress.InsertedPoints.ToString(CultureInfo.InvariantCulture)
                + "; phase="
                + progress.Phase;
        }

        /// <summary>
        /// How long Publish and the minimum-visibility wait give the window to render its first
        /// frame.
        /// </summary>
        internal static readonly TimeSpan InitialFrameReadyTimeout = TimeSpan.FromMilliseconds(1000);
        internal static readonly TimeSpan GardadexMinimumVisibleDuration = TimeSpan.FromMilliseconds(500);
        private readonly ProcessingOverlayStartInfo startInfo;
        private readonly ProcessingOverlayTelemetry telemetry;
        private readonly Action<ProcessingOverlaySession, string> completed;
        private readonly Func<ProcessingOverlayStartInfo, ProcessingOverlaySession, ProcessingOverlayWindow> windowFactory;
        private readonly Thread thread;
        private readonly long startedAt = Stopwatch.GetTimestamp();
        // One latest-value mailbox is deliberately sufficient for progress snapshots.
        private ProcessingOverlaySnapshot latestSnapshot;
        /// <summary>
        /// Continuations run asynchronously, so completing the signal from the overlay thread or
        /// from a closer does not run a waiter's continuation inline on that thread.
        /// </summary>
        private readonly TaskCompletionSource<bool> firstFrameRendered = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly ManualResetEventSlim closeSignal = new ManualResetEventSlim(false);
        private readonly ManualResetEventSlim endedSignal = new ManualResetEventSlim(false);
        /// <summary>
        /// Starts at 1, the sequence of the initial snapshot.
        /// </summary>
        private long publicationSequence = 1;
        private Dispatcher dispatcher;

        private ProcessingOverlayWindow window;
        private long firstFrameRenderedAt;
        private int closeRequested;
        private int disposed;
        private int overlayThreadId;
        /// <summary>
        /// Counts live overlay threads across all sessions; each thread increments it on entry and
        /// decrements it at exit.
        /// </summary>
        private static int activeThreadCount;
        private string closeReason = "session-closed";

        /// <summary>
        /// Earliest terminal classification emitted by the command/activity intake.
        /// Minus one denotes no terminal state yet.
        /// </summary>
        private int terminalClassification = -1;
    }
}
