/*
 * Shows the progress overlay for one session. The constructor sizes and places the window and
 * draws once. ContentRendered records the owner and window rectangles and starts a 100 ms timer,
 * and each tick redraws from the session. Until the session has a terminal classification, new
 * snapshots feed a state machine that drives the progress view. After that, the completion is
 * drawn once and the window closes two seconds later. Closing stops the timer, reports the first
 * close reason and shuts down the dispatcher.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LanraLor.Host.Abstractions;
using LanraLor.Host.Plugin.SupplementalGraphics;

namespace LanraLor.Host.Plugin.ProcessingOverlays
{
    /// <summary>
    /// The borderless window a ProcessingOverlaySession shows on its own thread: it hosts the
    /// ProcessingOverlayVisual over the drawing area, redraws it from the session's latest snapshot,
    /// follows its owner, and closes itself a moment after it has shown the terminal result.
    /// </summary>
    internal sealed class ProcessingOverlayWindow : Window
    {
        internal static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(100);
        internal static readonly TimeSpan TerminalResultVisibleDuration = TimeSpan.FromSeconds(2);
        private const double PanelWidth = 440d;
        private readonly ProcessingOverlayStartInfo startInfo;
        private readonly ProcessingOverlaySession session;
        private readonly ProcessingOverlayVisual visual;
        private readonly ProcessingOverlayStateMachine state = new ProcessingOverlayStateMachine();
        private readonly DispatcherTimer timer;
        private readonly WindowInteropHelper interop;
        private SupplementalGraphicsNativeMethods.NativeRect initialOwner;
        private SupplementalGraphicsNativeMethods.NativeRect initialWindow;
        /// <summary>
        /// Sequence of the last snapshot passed to the state machine, so an unchanged snapshot is
        /// not accepted twice.
        /// </summary>
        private long shownSequence;
        /// <summary>
        /// Session elapsed time when the completion was first drawn; it stays null until then and
        /// starts the two-second countdown.
        /// </summary>
        private TimeSpan? terminalShownAt;
        private string closeReason;

        internal ProcessingOverlayWindow(ProcessingOverlayStartInfo startInfo, ProcessingOverlaySession session)
        {
            this.startInfo = startInfo ?? throw new ArgumentNullException(nameof(startInfo));
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            // A narrow drawing area gets the narrow panel layout.
            double width = Math.Min(PanelWidth, Math.Max(280d, startInfo.CanvasWidth - 40d));
            // A 1000-wide canvas gives min(440, 960) = 440; a 300-wide one gives min(440, max(280,
            // 260)) = 280.
            visual = ProcessingOverlayVisual.Create(width, session.LatestProgress.Operation);
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ShowActivated = false;
            Focusable = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Width = width;
            Content = visual.Root;
            // Centred across the canvas and a third of the way down. For example, left 100, width
            // 1000, height 600 and a 440 panel give Left 380 and Top CanvasTop + 200.
            Left = startInfo.CanvasLeft + (startInfo.CanvasWidth - width) / 2d;
            Top = startInfo.CanvasTop + startInfo.CanvasHeight / 3d;
            interop = new WindowInteropHelper(this) { Owner = startInfo.OwnerHandle };
            timer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher) { Interval = RefreshInterval };
            timer.Tick += (sender, eventArgs) => Refresh();
            // Draws the starting state before showing; the timer is not running yet, so owner
            // tracking is skipped.
            Refresh();
            ContentRendered += OnContentRendered;
            Closed += OnClosed;
        }

        internal event Action<string> ClosedWithReason;

        internal IntPtr NativeHandle => interop.Handle;

        internal void CloseWithReason(string reason)
        {
            // The first reason wins, like the session's own close request.
            if (closeReason == null)
            {
                closeReason = reason;
            }

            Close();
        }

        private void OnContentRendered(object sender, EventArgs eventArgs)
        {
            // These rectangles are the baseline TrackOwner compares against on every tick, so they
            // are taken before the timer starts.
            SupplementalGraphicsNativeMethods.GetWindowRect(startInfo.OwnerHandle, out initialOwner);
            SupplementalGraphicsNativeMethods.GetWindowRect(NativeHandle, out initialWindow);
            timer.Start();
            session.MarkFirstFrameRendered(
                "window=0x" + NativeHandle.ToInt64().ToString("X", CultureInfo.InvariantCulture));
        }

        private void Refresh()
        {
            TimeSpan elapsed = session.Elapsed;
            ToolCompletionClassification classification;
            if (session.TryGetTerminalClassification(out classification))
            {
                // The result is drawn once, then left on screen for a moment before the window
                // closes itself; command events leave an overlay with a result alone.
                if (terminalShownAt == null)
                {
                    visual.ApplyCompletion(session.LatestProgress, classification, elapsed);
                    terminalShownAt = elapsed;
                }
                else if (elapsed - terminalShownAt.Value >= TerminalResultVisibleDuration)
                {
                    // If the completion was drawn at 5.0 s, the first tick at or after 7.0 s
                    // closes the window; the return skips owner tracking.
                    CloseWithReason("terminal-result-shown");
                    return;
                }
            }
            else
            {
                ProcessingOverlaySnapshot snapshot = session.LatestSnapshot;
                if (snapshot.Sequence != shownSequence)
                {
                    shownSequence = snapshot.Sequence;
                    // The state machine gets the elapsed time at which the snapshot was published,
                    // not the current time.
                    state.Accept(snapshot.Progress, session.PublishedElapsed(snapshot));
                }

                // Runs every tick even without a new snapshot, so the elapsed time and the wait
                // and heartbeat indicators keep moving.
                visual.ApplyProgress(state.Progress, elapsed, state.IsExtendedWait(elapsed), state.TimeSinceLastHeartbeat(elapsed));
            }

            if (timer.IsEnabled)
            {
                // Hiding rather than closing lets the window reappear once tracking succeeds
                // again.
                Visibility = SupplementalGraphicsNativeMethods.TrackOwner(startInfo.OwnerHandle, NativeHandle, initialOwner, initialWindow)
                    ? Visibility.Visible
                    : Visibility.Hidden;
            }
        }

        private void OnClosed(object sender, EventArgs eventArgs)
        {
            timer.Stop();
            // Handlers get the first reason given to CloseWithReason, or "window-closed" when the
            // window was closed another way.
            ClosedWithReason?.Invoke(closeReason ?? "window-closed");
            // The session's thread runs this window's dispatcher; it ends once the window is gone.
            Dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
        }
    }
}
