using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using ApplicationModel = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LanraLor.Host.Plugin.SupplementalGraphics
{
    /// <summary>
    /// Shows one supplemental graphic at a time, over the drawing window of the document whose
    /// command asked for it, and records each run when it closes. AutoCAD raises the events that
    /// drive it on its main thread, where the graphic's window lives too.
    /// </summary>
    /// <remarks>
    /// No field of this class has a WPF type: the window is held only by the close action Show
    /// returns, so the host can construct this class even where WPF cannot load.
    /// </remarks>
    internal sealed class SupplementalGraphicOverlayManager : IDisposable
    {
        private static readonly TimeSpan RepositionInterval = TimeSpan.FromMilliseconds(100);
        private readonly SupplementalGraphicsTelemetry telemetry;
        private ActiveGraphic active;
        private bool disposed;

        internal SupplementalGraphicOverlayManager(SupplementalGraphicsTelemetry telemetry)
        {
            if (telemetry == null) throw new ArgumentNullException("telemetry");
            this.telemetry = telemetry;
        }

        internal void RequestShow(Document document, SupplementalGraphicProfile profile)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (profile == null) throw new ArgumentNullException("profile");
            if (disposed) throw new ObjectDisposedException(GetType().FullName);
            // A new request replaces whatever is showing.
            Cancel("replaced");
            active = new ActiveGraphic(document, Show(document, profile));
        }

        internal void Cancel(string reason)
        {
            ActiveGraphic current = active;
            active = null;
            if (current == null) return;
            telemetry.Record(current.Close(reason));
        }

        internal void CancelIfOwnedBy(Document document, string reason)
        {
            if (active != null && ReferenceEquals(active.Document, document)) Cancel(reason);
        }

        internal void CancelUnlessOwnedBy(Document document)
        {
            if (active != null && !ReferenceEquals(active.Document, document)) Cancel("document-activated");
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Cancel("manager-dispose");
        }

        /// <summary>
        /// Builds the card, shows it centred over the drawing area in a borderless window owned by
        /// AutoCAD that never takes focus, and starts its animations once it has drawn. The returned
        /// action closes the window and describes the run.
        /// </summary>
        private static Func<string, SupplementalGraphicRunRecord> Show(Document document, SupplementalGraphicProfile profile)
        {
            long requestedAt = Stopwatch.GetTimestamp();
            Process process = Process.GetCurrentProcess();
            TimeSpan cpuAtRequest = process.TotalProcessorTime;
            long workingSetAtRequest = process.WorkingSet64;
            SupplementalGraphicScene scene = SupplementalGraphicVisualFactory.Create(profile);
            var location = document.Window.DeviceIndependentLocation;
            var size = document.Window.DeviceIndependentSize;
            IntPtr owner = ApplicationModel.MainWindow.Handle;
            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                Focusable = false,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Content = scene.Content
            };
            var helper = new WindowInteropHelper(window) { Owner = owner };
            var initialOwner = default(SupplementalGraphicsNativeMethods.NativeRect);
            var initialWindow = default(SupplementalGraphicsNativeMethods.NativeRect);
            long visibleAt = 0;
            int repositionChecks = 0;
            bool becameForeground = false;
            var timer = new DispatcherTimer { Interval = RepositionInterval };
            timer.Tick += (sender, eventArgs) =>
            {
                repositionChecks++;
                becameForeground |= SupplementalGraphicsNativeMethods.GetForegroundWindow() == helper.Handle;
                window.Visibility = SupplementalGraphicsNativeMethods.TrackOwner(owner, helper.Handle, initialOwner, initialWindow)
                    ? Visibility.Visible
                    : Visibility.Hidden;
            };
            window.SizeChanged += (sender, eventArgs) =>
            {
                window.Left = location.X + (size.Width - window.ActualWidth) / 2;
                window.Top = location.Y + (size.Height - window.ActualHeight) / 2;
            };
            window.ContentRendered += (sender, eventArgs) =>
            {
                visibleAt = Stopwatch.GetTimestamp();
                SupplementalGraphicsNativeMethods.GetWindowRect(owner, out initialOwner);
                SupplementalGraphicsNativeMethods.GetWindowRect(helper.Handle, out initialWindow);
                scene.Start();
                timer.Start();
            };
            window.Show();
            return reason =>
            {
                timer.Stop();
                DpiScale dpi = VisualTreeHelper.GetDpi(window);
                window.Close();
                long closedAt = Stopwatch.GetTimestamp();
                process.Refresh();
                return new SupplementalGraphicRunRecord
                {
                    Command = profile.Command,
                    GraphicId = profile.GraphicId,
                    // A graphic closed before it ever drew reports zero visible time.
                    VisibleMilliseconds = visibleAt == 0 ? 0 : Milliseconds(visibleAt, closedAt),
                    RequestToVisibleMilliseconds = visibleAt == 0 ? 0 : Milliseconds(requestedAt, visibleAt),
                    ProcessCpuMilliseconds = (process.TotalProcessorTime - cpuAtRequest).TotalMilliseconds,
                    WorkingSetDeltaBytes = process.WorkingSet64 - workingSetAtRequest,
                    RepositionChecks = repositionChecks,
                    DpiScaleX = dpi.DpiScaleX,
                    DpiScaleY = dpi.DpiScaleY,
                    OverlayBecameForeground = becameForeground,
                    CloseReason = reason,
                    ProcessId = process.Id
                };
            };
        }

        private static double Milliseconds(long start, long end)
        {
            return (end - start) * 1000.0 / Stopwatch.Frequency;
        }

        private sealed class ActiveGraphic
        {
            internal ActiveGraphic(Document document, Func<string, SupplementalGraphicRunRecord> close)
            {
                Document = document;
                Close = close;
            }

            internal Document Document { get; }

            internal Func<string, SupplementalGraphicRunRecord> Close { get; }
        }
    }
}
