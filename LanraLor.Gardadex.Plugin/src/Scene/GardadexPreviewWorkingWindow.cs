/*
 * Shows a small top-most progress form on its own STA thread while a preview is generated, and
 * swallows errors from showing and closing it. GardadexBusyScope starts a one-shot timer and
 * creates the window only if the scope is still alive when the delay ends.
 * GardadexPreviewWorkingSession wraps a window created at once. GardadexPreviewWorkingWindow runs
 * the form's message loop on a background thread and signals start and stop through two events. It
 * falls back to a shared no-op window when startup throws. A close request sets a flag and uses
 * BeginInvoke, so it works before or after the form is shown.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace LanraLor.Gardadex.Plugin.Features.Scene;

/// <summary>
/// Picks the icon file shown in the progress form; the private constructor limits it to the four
/// static instances.
/// </summary>
internal sealed class GardadexPreviewWorkingProfile
{
    internal string IconFileName { get; }

    private GardadexPreviewWorkingProfile(string iconFileName)
    {
        IconFileName = iconFileName;
    }

    internal static GardadexPreviewWorkingProfile Fence { get; } = new("Fence32.png");
    internal static GardadexPreviewWorkingProfile Guardrail { get; } = new("Guardrail32.png");
    internal static GardadexPreviewWorkingProfile Riprap { get; } = new("Riprap32.png");
    internal static GardadexPreviewWorkingProfile CulvertRiprap { get; } = new("CulvertRiprap32.png");
}

/// <summary>
/// Owns a window created immediately and closes it once on Dispose.
/// </summary>
internal sealed class GardadexPreviewWorkingSession : IDisposable
{
    private IGardadexPreviewWorkingWindow? window;

    internal GardadexPreviewWorkingSession(IGardadexPreviewWorkingWindow window)
    {
        this.window = window ?? throw new ArgumentNullException(nameof(window));
    }

    internal bool IsVisible => window != null;

    public void Dispose()
    {
        IGardadexPreviewWorkingWindow? value = window;
        // Clearing the field first makes a second Dispose a no-op and makes IsVisible false even
        // if closing throws.
        window = null;
        if (value == null)
        {
            return;
        }
        try
        {
            value.Close();
        }
        catch
        {
        }
        try
        {
            value.Dispose();
        }
        catch
        {
        }
    }
}

/// <summary>
/// Shows a progress window after a short delay unless the scope is disposed
/// first. The create function is supplied by the caller.
/// </summary>
internal sealed class GardadexBusyScope : IDisposable
{
    private static readonly TimeSpan DisplayDelay = TimeSpan.FromMilliseconds(500);
    private readonly Func<IGardadexPreviewWorkingWindow> createWindow;
    /// <summary>
    /// Guards timer, window and disposed, which the timer's thread-pool callback and the disposing
    /// thread both touch.
    /// </summary>
    private readonly object sync = new();
    private System.Threading.Timer? timer;
    private IGardadexPreviewWorkingWindow? window;
    private bool disposed;

    internal static GardadexBusyScope Begin(
        GardadexPreviewWorkingProfile profile,
        Func<GardadexPreviewWorkingProfile, IGardadexPreviewWorkingWindow> createWindow) =>
        // Show only after a short pause so fast work does not flicker.
        new(DisplayDelay, () => createWindow(profile));

    internal GardadexBusyScope(TimeSpan delay, Func<IGardadexPreviewWorkingWindow> createWindow)
    {
        if (delay < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(delay));
        this.createWindow = createWindow ?? throw new ArgumentNullException(nameof(createWindow));
        // The timer is one-shot, due after delay with an infinite period, so ShowIfStillBusy runs
        // at most once; a zero delay fires right away.
        timer = new System.Threading.Timer(_ => ShowIfStillBusy(), null, delay, Timeout.InfiniteTimeSpan);
    }

    internal bool IsVisible
    {
        get
        {
            lock (sync)
            {
                return window != null;
            }
        }
    }

    public void Dispose()
    {
        IGardadexPreviewWorkingWindow? visibleWindow;
        lock (sync)
        {
            if (disposed)
            {
                return;
            }
            // Setting disposed under the lock makes any later timer callback return without
            // creating a window.
            disposed = true;
            timer?.Dispose();
            timer = null;
            visibleWindow = window;
            window = null;
        }
        // Closing happens outside the lock, so the window's own waits of up to 2 seconds do not
        // hold sync.
        CloseAndDispose(visibleWindow);
    }

    private void ShowIfStillBusy()
    {
        lock (sync)
        {
            // The window != null check keeps a repeated callback from creating a second window.
            if (disposed || window != null)
            {
                return;
            }
            try
            {
                // Creation runs under the lock; GardadexPreviewWorkingWindow's constructor can wait up
                // to 2 s here, delaying a concurrent Dispose.
                window = createWindow();
            }
            catch
            {
                // Progress feedback must never change the command result.
            }
        }
    }

    /// <summary>
    /// Close and Dispose are tried separately, so a failing Close still lets Dispose release the
    /// window.
    /// </summary>
    private static void CloseAndDispose(IGardadexPreviewWorkingWindow? value)
    {
        if (value == null)
        {
            return;
        }
        try
        {
            value.Close();
        }
        catch
        {
            // The hosted command should complete even if the window is already closing.
        }
        try
        {
            value.Dispose();
        }
        catch
        {
            // Never let cosmetic UI cleanup hide a command cancellation or failure.
        }
    }
}

/// <summary>
/// Each instance owns one background UI thread; started and stopped let the creating and disposing
/// threads wait for it with a 2 second limit.
/// </summary>
internal sealed class GardadexPreviewWorkingWindow : IGardadexPreviewWorkingWindow
{
    private readonly ManualResetEventSlim started = new();
    private readonly ManualResetEventSlim stopped = new();
    private Form? form;
    private Exception? startupFailure;
    private bool disposed;
    /// <summary>
    /// This is an int so that Interlocked.Exchange and Volatile.Read can share it across the two
    /// threads.
    /// </summary>
    private int closeRequested;

    private GardadexPreviewWorkingWindow(GardadexPreviewWorkingProfile profile)
    {
        var thread = new Thread(() => Run(profile))
        {
            IsBackground = true,
            Name = "Gardadex preview working overlay"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The wait ends on Shown or on a startup failure; after 2 seconds the constructor returns
        // anyway, and with startupFailure still null, Create returns this window.
        started.Wait(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Starts a cosmetic modeless form on its own UI thread.
    /// </summary>
    internal static GardadexPreviewWorkingSession Start(GardadexPreviewWorkingProfile profile) =>
        new(Create(profile));

    internal static IGardadexPreviewWorkingWindow Create(GardadexPreviewWorkingProfile profile)
    {
        try
        {
            var window = new GardadexPreviewWorkingWindow(profile);
            // A startupFailure set by Run means the form's thread failed, so the shared no-op
            // window is returned instead.
            return window.startupFailure == null
                ? window
                : NoOpGardadexPreviewWorkingWindow.Instance;
        }
        catch
        {
            // An unexpected presentation-thread startup failure is reduced to a
            // no-op so Gardadex never changes behavior in response to a status form.
            return NoOpGardadexPreviewWorkingWindow.Instance;
        }
    }

    public void Close()
    {
        // The flag is set before form is read, so a form not yet shown closes itself in its Shown
        // handler.
        Interlocked.Exchange(ref closeRequested, 1);
        Form? value = form;
        if (value == null || value.IsDisposed)
        {
            return;
        }
        try
        {
            // BeginInvoke runs the close on the form's own thread; it throws
            // InvalidOperationException when the form has no window handle.
            value.BeginInvoke(() =>
            {
                if (!value.IsDisposed)
                {
                    value.Close();
                }
            });
        }
        catch (InvalidOperationException)
        {
            // The form is no longer active. Dispose still releases the thread.
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        Close();
        // Waits up to 2 seconds for the UI thread to leave its message loop and dispose the form.
        stopped.Wait(TimeSpan.FromSeconds(2));
    }

    private void Run(GardadexPreviewWorkingProfile profile)
    {
        try
        {
            using var window = new WorkingForm(profile.IconFileName);
            // The form is published before Application.Run so Close can reach it as soon as it
            // exists.
            form = window;
            window.Shown += (_, _) =>
            {
                started.Set();
                // This handles a Close that came before the form existed or had a handle, when
                // Close could only set the flag.
                if (Volatile.Read(ref closeRequested) != 0 && !window.IsDisposed)
                {
                    window.Close();
                }
            };
            // Runs the message loop until the form closes; using then disposes the form on this
            // thread.
            Application.Run(window);
        }
        catch (Exception ex)
        {
            startupFailure = ex;
        }
        finally
        {
            // Both events are set on every exit path, so the constructor and Dispose do not wait
            // out their timeout after the thread ends.
            started.Set();
            stopped.Set();
        }
    }

    private sealed class WorkingForm : Form
    {
        private const int PreferredClientWidth = 520;
        private const int RightContentPadding = 20;
        private readonly Image? icon;

        internal WorkingForm(string iconFileName)
        {
            icon = LoadIcon(iconFileName);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(21, 30, 42);
            ForeColor = Color.FromArgb(240, 245, 250);
            ClientSize = new Size(PreferredClientWidth, 112);
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Gardadex";
            TopMost = true;

            var picture = new PictureBox
            {
                BackColor = Color.Transparent,
                Image = icon,
                Location = new Point(18, 24),
                Size = new Size(48, 48),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            var title = new Label
            {
                AutoSize = true,
                Font = new Font(Font.FontFamily, 12.5f, FontStyle.Bold),
                ForeColor = ForeColor,
                Location = new Point(82, 22),
                Text = "Gardadex is working on it…"
            };
            var detail = new Label
            {
                AutoSize = true,
                Font = new Font(Font.FontFamily, 9.25f),
                ForeColor = Color.FromArgb(171, 185, 201),
                Location = new Point(83, 49),
                Text = "Hang tight while your preview is generated."
            };
            // The client area grows past 520 only when the wider label's right edge plus 20 pixels
            // of padding is larger.
            ClientSize = new Size(
                Math.Max(ClientSize.Width, Math.Max(title.Right, detail.Right) + RightContentPadding),
                ClientSize.Height);
            Controls.Add(picture);
            Controls.Add(title);
            Controls.Add(detail);
            Controls.Add(new ActivityIndicator { Location = new Point(83, 77), Size = new Size(92, 14) });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                icon?.Dispose();
            }
            base.Dispose(disposing);
        }

        private static Image? LoadIcon(string iconFileName)
        {
            string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            // The icon is looked up in an Assets folder beside the assembly's folder; a missing
            // file leaves the picture empty.
            string path = Path.GetFullPath(Path.Combine(root, "..", "Assets", iconFileName));
            if (!File.Exists(path))
            {
                return null;
            }
            using Image file = Image.FromFile(path);
            // Copying into a new Bitmap lets the using dispose the loaded image, so GDI+ does not
            // keep the file locked.
            return new Bitmap(file);
        }
    }

    /// <summary>
    /// Eight dots whose brightness rotates one step every 110 ms, driven by a Windows Forms timer
    /// on the UI thread.
    /// </summary>
    private sealed class ActivityIndicator : Control
    {
        private readonly System.Windows.Forms.Timer timer;
        private int frame;

        internal ActivityIndicator()
        {
            DoubleBuffered = true;
            timer = new System.Windows.Forms.Timer { Interval = 110, Enabled = true };
            timer.Tick += (_, _) =>
            {
                frame = (frame + 1) % 8;
                Invalidate();
            };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            base.OnPaint(eventArgs);
            for (int index = 0; index < 8; index++)
            {
                // Alpha runs from 55 to 230 in steps of 25. With frame 0, dot 0 gets 55 and dot 7
                // gets 230, and each tick shifts the brightest dot one place left.
                int alpha = 55 + ((index + frame) % 8) * 25;
                using var brush = new SolidBrush(Color.FromArgb(alpha, 78, 190, 212));
                // Dots are 8 pixels wide and 11 pixels apart, so the last starts at x 77 and ends
                // at 85, inside the 92-pixel control.
                eventArgs.Graphics.FillEllipse(brush, index * 11, 3, 8, 8);
            }
        }
    }

    /// <summary>
    /// Returned when the form could not start; Close and Dispose do nothing, so callers need no
    /// null checks.
    /// </summary>
    private sealed class NoOpGardadexPreviewWorkingWindow : IGardadexPreviewWorkingWindow
    {
        internal static NoOpGardadexPreviewWorkingWindow Instance { get; } = new();

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }
}
