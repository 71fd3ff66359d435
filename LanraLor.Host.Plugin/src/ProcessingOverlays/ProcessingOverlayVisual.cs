/*
 * Builds and updates a WPF progress panel for a long-running host operation. Create picks a layout
 * from the requested width, where anything under 400 is narrow. It picks a mascot and motion strip
 * from the operation, then passes the text blocks, bar columns and bar fill to a private
 * constructor so later calls can reach them. ApplyProgress repaints the panel on each progress
 * report and switches to amber colours while extendedWait is set. ApplyCompletion repaints it with
 * the classified result, and UpdateElapsed refreshes only the clock. The controls belong to the
 * thread that called Create, so every later call has to run on that thread.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using LanraLor.Host.Abstractions;

namespace LanraLor.Host.Plugin.ProcessingOverlays
{
    /// <summary>
    /// Keeps references to the few controls that change after creation. Everything else in the
    /// visual tree is fixed once Create returns.
    /// </summary>
    internal sealed class ProcessingOverlayVisual
    {
        /// <summary>
        /// Fixed at creation and used to choose the primary text and the count format. PointSummary
        /// and CompletionPhase read progress.Operation instead.
        /// </summary>
        private readonly ProcessingOverlayOperation operation;
        private readonly System.Windows.Controls.Border panel;
        private readonly System.Windows.Controls.TextBlock primary;
        private readonly System.Windows.Controls.TextBlock phase;
        /// <summary>
        /// Receives the block that Create calls stats. It shows the "n of m" count line.
        /// </summary>
        private readonly System.Windows.Controls.TextBlock featureLines;
        private readonly System.Windows.Controls.TextBlock elapsed;
        private readonly System.Windows.Controls.TextBlock points;
        private readonly System.Windows.Controls.TextBlock heartbeat;
        /// <summary>
        /// These two star columns split the bar track, so their weights alone set how much of the
        /// track the fill covers.
        /// </summary>
        private readonly ColumnDefinition completedColumn;
        private readonly ColumnDefinition remainingColumn;
        /// <summary>
        /// The fill that sits in the completed column. Its background is swapped to show the
        /// normal, waiting or failed state.
        /// </summary>
        private readonly System.Windows.Controls.Border progressValue;

        /// <summary>
        /// Private, so Create is the only way to get an instance with every control already wired
        /// into the tree.
        /// </summary>
        private ProcessingOverlayVisual(ProcessingOverlayOperation operation, System.Windows.Controls.Border panel,
            System.Windows.Controls.TextBlock primary, System.Windows.Controls.TextBlock phase,
            System.Windows.Controls.TextBlock featureLines, System.Windows.Controls.TextBlock elapsed,
            System.Windows.Controls.TextBlock points, System.Windows.Controls.TextBlock heartbeat,
            ColumnDefinition completedColumn, ColumnDefinition remainingColumn, System.Windows.Controls.Border progressValue)
        {
            this.operation = operation;
            this.panel = panel;
            this.primary = primary;
            this.phase = phase;
            this.featureLines = featureLines;
            this.elapsed = elapsed;
            this.points = points;
            this.heartbeat = heartbeat;
            this.completedColumn = completedColumn;
            this.remainingColumn = remainingColumn;
            this.progressValue = progressValue;
        }

        /// <summary>
        /// Read-back accessors expose the current text and bar weights without handing out the
        /// controls themselves.
        /// </summary>
        internal FrameworkElement Root => panel;
        internal string PrimaryText => primary.Text;
        internal string PhaseText => phase.Text;
        internal string FeatureLineText => featureLines.Text;
        internal string PointsText => points.Text;
        /// <summary>
        /// Reads the same block as PointsText.
        /// </summary>
        internal string DetailText => points.Text;
        internal string HeartbeatText => heartbeat.Text;
        /// <summary>
        /// Gives the raw star weights. After a report of 3 of 12 units these are 3 and 9.
        /// </summary>
        internal double CompletedWeight => completedColumn.Width.Value;
        internal double RemainingWeight => remainingColumn.Width.Value;

        /// <summary>
        /// Built through Brush and Gradient so each one is frozen. That lets the static instances
        /// be shared by every panel and makes them read-only.
        /// </summary>
        private static readonly SolidColorBrush PanelBrush = Brush(Color.FromArgb(0xEE, 0x14, 0x1D, 0x28));
        private static readonly SolidColorBrush BorderBrush = Brush(Color.FromRgb(0x3D, 0x4F, 0x65));
        private static readonly SolidColorBrush PrimaryBrush = Brush(Color.FromRgb(0xF0, 0xF5, 0xFA));
        private static readonly SolidColorBrush SecondaryBrush = Brush(Color.FromRgb(0x97, 0xA7, 0xB8));
        private static readonly SolidColorBrush DetailBrush = Brush(Color.FromRgb(0xB6, 0xC3, 0xCF));
        private static readonly SolidColorBrush GreenBrush = Brush(Color.FromRgb(0x37, 0xB1, 0x4A));
        private static readonly SolidColorBrush CyanBrush = Brush(Color.FromRgb(0x4C, 0xBE, 0xD4));
        private static readonly SolidColorBrush MagentaBrush = Brush(Color.FromRgb(0xD6, 0x52, 0xBE));
        private static readonly SolidColorBrush BlueBrush = Brush(Color.FromRgb(0x48, 0x7D, 0xE6));
        private static readonly SolidColorBrush AmberBrush = Brush(Color.FromRgb(0xE1, 0xA8, 0x32));
        private static readonly SolidColorBrush AmberTextBrush = Brush(Color.FromRgb(0xF3, 0xCA, 0x70));
        private static readonly SolidColorBrush FailureBrush = Brush(Color.FromRgb(0xE2, 0x42, 0x42));
        private static readonly SolidColorBrush FailureTextBrush = Brush(Color.FromRgb(0xF1, 0x8A, 0x8A));
        private static readonly SolidColorBrush TrackBrush = Brush(Color.FromArgb(0x4B, 0x97, 0xA7, 0xB8));
        /// <summary>
        /// Static initializers run in declaration order, so this line has to stay below GreenBrush
        /// and CyanBrush, whose colours it reads.
        /// </summary>
        private static readonly LinearGradientBrush ProgressBrush = Gradient(GreenBrush.Color, CyanBrush.Color);

        /// <summary>
        /// Convenience overload that builds the panel for the Brinolor operation.
        /// </summary>
        internal static ProcessingOverlayVisual Create(double width)
        {
            return Create(width, ProcessingOverlayOperation.Brinolor);
        }

        internal static ProcessingOverlayVisual Create(double width, ProcessingOverlayOperation operation)
        {
            // Below 400 the panel tightens its padding and fonts. It also stacks the elapsed and
            // heartbeat texts under their neighbours instead of beside them.
            bool narrow = width < 400d;
            Border border = new Border
            {
                Width = width, Background = PanelBrush, BorderBrush = BorderBrush, BorderThickness = new Thickness(1d),
                CornerRadius = new CornerRadius(10d), Padding = narrow ? new Thickness(14d, 16d, 14d, 14d) : new Thickness(20d, 18d, 20d, 15d),
                MinHeight = 174d,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 30d, ShadowDepth = 12d, Opacity = 0.42, Color = Colors.Black
                },
                SnapsToDevicePixels = true
            };
            Grid outer = new Grid();
            // Fixed-width column for the mascot canvas, which is 60 or 58 wide, or 44 or 43 when
            // narrow. The star column takes the rest.
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(narrow ? 57 : 77) });
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            border.Child = outer;
            // The mascot is placed in column 0 by default. The same IsGardadex test decides the
            // motion strip below.
            outer.Children.Add(IsGardadex(operation) ? CreateGardadexMark(narrow) : CreateSeanMark(narrow));
            Grid copy = new Grid();
            // Row order is primary text, phase, a 34-high motion strip, metrics, a 7-high bar row
            // and details. The Grid.SetRow calls below rely on these indexes.
            copy.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            copy.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            copy.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34d) });
            copy.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            copy.RowDefinitions.Add(new RowDefinition { Height = new GridLength(7d) });
            copy.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(copy, 1);
            outer.Children.Add(copy);
            // Starts empty; ApplyProgress or ApplyCompletion supplies the text.
            TextBlock primary = Text(string.Empty, PrimaryBrush, narrow ? 17 : 20, FontWeights.Medium);
            primary.TextWrapping = TextWrapping.Wrap;
            copy.Children.Add(primary);
            TextBlock phase = Text(string.Empty, SecondaryBrush, 11.5, FontWeights.Normal);
            phase.Margin = new Thickness(0d, 2d, 0d, 1d);
            phase.TextWrapping = TextWrapping.Wrap;
            Grid.SetRow(phase, 1);
            copy.Children.Add(phase);
            // The motion element fills row 2. Its canvases are 34 high, which matches that row.
            FrameworkElement motion = IsGardadex(operation) ? CreateGardadexMotion(operation) : CreateMotion();
            Grid.SetRow(motion, 2);
            copy.Children.Add(motion);
            // On a wide panel the count text takes the star column and the clock sits in an auto
            // column on its right. On a narrow panel both share one column in two rows.
            Grid metrics = new Grid { Margin = new Thickness(0d, 1d, 0d, 4d) };
            metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            if (!narrow) metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock stats = Text(string.Empty, SecondaryBrush, 10.5, FontWeights.Normal);
            stats.TextWrapping = TextWrapping.Wrap;
            metrics.Children.Add(stats);
            // Placeholder until the first UpdateElapsed call.
            TextBlock elapsed = Text("Elapsed 00:00", SecondaryBrush, 10.5, FontWeights.Normal);
            elapsed.Margin = narrow ? new Thickness(0d, 2d, 0d, 0d) : new Thickness(10d, 0d, 0d, 0d);
            if (narrow)
            {
                metrics.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                metrics.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(elapsed, 1);
            }
            else Grid.SetColumn(elapsed, 1);
            metrics.Children.Add(elapsed);
            Grid.SetRow(metrics, 3);
            copy.Children.Add(metrics);
            // The 3-high track is centred in its 7-high row, and TrackBrush shows through wherever
            // the fill is absent.
            Grid bar = new Grid { Height = 3d, Background = TrackBrush, VerticalAlignment = VerticalAlignment.Center };
            // A completed weight of 0 against a remaining weight of 1 shows an empty bar until the
            // first report.
            ColumnDefinition completed = new ColumnDefinition { Width = new GridLength(0d, GridUnitType.Star) };
            ColumnDefinition remaining = new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) };
            bar.ColumnDefinitions.Add(completed);
            bar.ColumnDefinitions.Add(remaining);
            // No column is set, so the fill sits in column 0 and its width follows the completed
            // column's weight.
            Border fill = new Border { Background = ProgressBrush };
            bar.Children.Add(fill);
            // The automation name stays the same for Gardadex operations, even though their counts use
            // another unit label.
            AutomationProperties.SetName(bar, "Feature Lines completed");
            Grid.SetRow(bar, 4);
            copy.Children.Add(bar);
            // Same wide and narrow arrangement as the metrics grid, with the point summary first
            // and the heartbeat text second.
            Grid detailRow = new Grid { Margin = new Thickness(0d, 4d, 0d, 0d) };
            detailRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            if (!narrow) detailRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock points = Text(string.Empty, DetailBrush, 10.5, FontWeights.Normal);
            points.TextWrapping = TextWrapping.Wrap;
            detailRow.Children.Add(points);
            TextBlock heartbeat = Text(string.Empty, SecondaryBrush, 10.5, FontWeights.Normal);
            heartbeat.Margin = narrow ? new Thickness(0d, 2d, 0d, 0d) : new Thickness(10d, 0d, 0d, 0d);
            heartbeat.TextWrapping = TextWrapping.Wrap;
            if (narrow)
            {
                detailRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                detailRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(heartbeat, 1);
            }
            else Grid.SetColumn(heartbeat, 1);
            detailRow.Children.Add(heartbeat);
            Grid.SetRow(detailRow, 5);
            copy.Children.Add(detailRow);
            // The stats block becomes the featureLines field and fill becomes progressValue.
            return new ProcessingOverlayVisual(operation, border, primary, phase, stats, elapsed, points, heartbeat, completed,
                remaining, fill);
        }

        /// <summary>
        /// Rewrites every dynamic part from the report. A null progress throws before anything
        /// changes. extendedWait turns the primary text, border and bar fill amber and shows how
        /// long ago the last report arrived.
        /// </summary>
        internal void ApplyProgress(ProcessingOverlayProgress progress, TimeSpan elapsedTime, bool extendedWait,
            TimeSpan timeSinceHeartbeat)
        {
            if (progress == null) throw new ArgumentNullException("progress");
            // Gardadex-range operations get per-operation wording. All other operations share one
            // working line and one two-line waiting message.
            primary.Text = IsGardadex(operation)
                ? extendedWait ? "Gardadex is still working…" : GardadexPrimaryText(operation)
                : extendedWait ? "Sean is waiting on Civil 3D…\nThis step is taking a while. Hang tight." : "Sean is working his points off…";
            primary.Foreground = extendedWait ? AmberTextBrush : PrimaryBrush;
            panel.BorderBrush = extendedWait ? AmberBrush : BorderBrush;
            // The cast gives both branches of the conditional the common Brush type.
            progressValue.Background = extendedWait ? AmberBrush : (System.Windows.Media.Brush)ProgressBrush;
            phase.Text = progress.Phase;
            // The text uses feature-line counts for non-Gardadex operations, but the bar below
            // always uses CompletedUnits and TotalUnits, whatever the operation.
            featureLines.Text = IsGardadex(operation)
                ? string.Format(CultureInfo.InvariantCulture, "{0} of {1} {2}", progress.CompletedUnits, progress.TotalUnits,
                    progress.UnitLabel)
                : string.Format(CultureInfo.InvariantCulture, "{0} of {1} Feature Lines complete",
                    progress.CompletedFeatureLines,
                    progress.TotalFeatureLines);
            points.Text = PointSummary(progress);
            // FormatAge gives minutes and seconds, so 125 seconds reads "Last progress update
            // 02:05 ago".
            heartbeat.Text = extendedWait ? "Last progress update " + FormatAge(timeSinceHeartbeat) + " ago" : "Progress updated now";
            // Weights are the unit counts themselves. For 3 of 12, the weights 3 and 9 fill a
            // quarter of the track. If CompletedUnits exceeds TotalUnits, the remaining weight
            // clamps to 0 and the fill covers the whole track.
            completedColumn.Width = new GridLength(progress.CompletedUnits, GridUnitType.Star);
            remainingColumn.Width = new GridLength(Math.Max(0, progress.TotalUnits - progress.CompletedUnits),
                GridUnitType.Star);
            // Refreshes the clock with each report as well as on any separate UpdateElapsed calls.
            UpdateElapsed(elapsedTime);
        }

        /// <summary>
        /// Final repaint for a classified result. Only Failed switches to red text, border and
        /// fill; every other value keeps the normal colours. The bar weights follow the same unit
        /// rule as ApplyProgress.
        /// </summary>
        internal void ApplyCompletion(ProcessingOverlayProgress progress, ToolCompletionClassification classification, TimeSpan elapsedTime)
        {
            if (progress == null) throw new ArgumentNullException("progress");
            primary.Text = CompletionText(classification);
            primary.Foreground = classification == ToolCompletionClassification.Failed ? FailureTextBrush : PrimaryBrush;
            panel.BorderBrush = classification == ToolCompletionClassification.Failed ? FailureBrush : BorderBrush;
            progressValue.Background = classification == ToolCompletionClassification.Failed ? FailureBrush : (System.Windows.Media.Brush)ProgressBrush;
            // The phase wording comes from progress.Operation, not from the operation passed to
            // Create.
            phase.Text = CompletionPhase(progress.Operation, classification);
            // Non-Gardadex operations append a skip count only when it is non-zero. For example, 8
            // done of 10 with 2 skipped reads "8 of 10 Feature Lines complete • 2 skipped".
            featureLines.Text = IsGardadex(operation)
                ? string.Format(CultureInfo.InvariantCulture, "{0} of {1} {2}", progress.CompletedUnits, progress.TotalUnits,
                    progress.UnitLabel)
                : string.Format(CultureInfo.InvariantCulture, "{0} of {1} Feature Lines complete{2}", progress.CompletedFeatureLines,
                    progress.TotalFeatureLines, progress.SkippedFeatureLines == 0 ? string.Empty : " • " + progress.SkippedFeatureLines + " skipped");
            points.Text = PointSummary(progress);
            heartbeat.Text = "Result classified";
            completedColumn.Width = new GridLength(progress.CompletedUnits, GridUnitType.Star);
            remainingColumn.Width = new GridLength(Math.Max(0, progress.TotalUnits - progress.CompletedUnits), GridUnitType.Star);
            UpdateElapsed(elapsedTime);
        }

        /// <summary>
        /// Minutes come from TotalMinutes and do not roll over into hours. 75 seconds gives
        /// "Elapsed 01:15", and 2 hours 5 minutes 3 seconds gives "Elapsed 125:03".
        /// </summary>
        internal void UpdateElapsed(TimeSpan elapsedTime)
        {
            elapsed.Text = string.Format(CultureInfo.InvariantCulture, "Elapsed {0:00}:{1:00}", (int)elapsedTime.TotalMinutes,
                elapsedTime.Seconds);
        }

        /// <summary>
        /// Any classification without its own case, including Failed, gets the "Failed" headline.
        /// </summary>
        private static string CompletionText(ToolCompletionClassification classification)
        {
            switch (classification)
            {
                case ToolCompletionClassification.CompletedSuccessfully: return "Completed successfully";
                case ToolCompletionClassification.CompletedWithSkips: return "Completed with skips/partial work";
                case ToolCompletionClassification.Cancelled: return "Cancelled";
                case ToolCompletionClassification.NoWork: return "No work/all selected objects skipped";
                default: return "Failed";
            }
        }

        /// <summary>
        /// Only the two completed outcomes name the operation; skips change just the trailing
        /// suffix.
        /// </summary>
        private static string CompletionPhase(ProcessingOverlayOperation operation, ToolCompletionClassification classification)
        {
            switch (classification)
            {
                case ToolCompletionClassification.CompletedSuccessfully: return OperationCompleteText(operation, false);
                case ToolCompletionClassification.CompletedWithSkips: return OperationCompleteText(operation, true);
                case ToolCompletionClassification.Cancelled: return "Processing cancelled.";
                case ToolCompletionClassification.NoWork: return "No drawing changes were made.";
                default: return "Processing did not complete.";
            }
        }

        /// <summary>
        /// Any operation not named here, such as an elevation-point removal operation, falls to the
        /// elevation-point wording.
        /// </summary>
        private static string OperationCompleteText(ProcessingOverlayOperation operation, bool withSkips)
        {
            string suffix = withSkips ? " with skips." : ".";
            switch (operation)
            {
                case ProcessingOverlayOperation.Brinolor: return "Feature Line processing complete" + suffix;
                case ProcessingOverlayOperation.RestorePreBrinolorState: return "Pre-Sean state restoration complete" + suffix;
                case ProcessingOverlayOperation.Fence: return "Fence complete" + suffix;
                case ProcessingOverlayOperation.Guardrail: return "Guardrail complete" + suffix;
                case ProcessingOverlayOperation.Riprap: return "Riprap complete" + suffix;
                case ProcessingOverlayOperation.GardadexPreparingPaintMap: return "Gardadex paint map preparation complete" + suffix;
                case ProcessingOverlayOperation.GardadexPainting: return "Gardadex painting complete" + suffix;
                default: return "Elevation-point removal complete" + suffix;
            }
        }

        private static string PointSummary(ProcessingOverlayProgress progress)
        {
            // Gardadex operations show their caller-supplied Detail text unchanged, with no point
            // counts formatted here.
            if (IsGardadex(progress.Operation)) return progress.Detail;
            switch (progress.Operation)
            {
                // N0 with the invariant culture groups thousands with commas and drops decimals,
                // so 12345 shows as "12,345".
                case ProcessingOverlayOperation.Brinolor:
                    return string.Format(CultureInfo.InvariantCulture, "{0:N0} calculated • {1:N0} inserted",
                        progress.CalculatedPoints, progress.InsertedPoints);
                case ProcessingOverlayOperation.RestorePreBrinolorState:
                    return string.Format(CultureInfo.InvariantCulture, "{0:N0} pre-Sean points restored", progress.RestoredPoints);
                // Any non-Gardadex operation other than the two named ones reports removed elevation
                // points.
                default: return string.Format(CultureInfo.InvariantCulture, "{0:N0} elevation points removed", progress.RemovedPoints);
            }
        }

        private static bool IsGardadex(ProcessingOverlayOperation value)
        {
            // This range check depends on the enum's declaration order. Every value declared from
            // GardadexPreparingPaintMap through Riprap takes the Gardadex mascot, motion and wording. A new value
            // added inside that span becomes Gardadex without further changes, and moving a value out
            // of it changes its whole panel.
            return value >= ProcessingOverlayOperation.GardadexPreparingPaintMap && value <= ProcessingOverlayOperation.Riprap;
        }

        /// <summary>
        /// GardadexPreparingPaintMap has no case of its own and reaches the default text, as does
        /// any other value in the Gardadex range.
        /// </summary>
        private static string GardadexPrimaryText(ProcessingOverlayOperation value)
        {
            switch (value)
            {
                case ProcessingOverlayOperation.Riprap: return "Placing riprap…";
                case ProcessingOverlayOperation.Guardrail: return "Building guardrail…";
                case ProcessingOverlayOperation.Fence: return "Building fence…";
                case ProcessingOverlayOperation.GardadexPainting: return "Gardadex is painting…";
                default: return "Gardadex is preparing the paint map…";
            }
        }

        /// <summary>
        /// Draws a triangular mark with a pulsing fill above the label. The sizes shrink for narrow
        /// panels.
        /// </summary>
        private static FrameworkElement CreateGardadexMark(bool narrow)
        {
            double markSize = narrow ? 40d : 49d;
            Canvas mark = new Canvas { Width = narrow ? 44d : 60d, Height = 116d };
            // Triangle points come from markSize. At 49 they are (24.5,2), (47,46) and (2,46), and
            // the shape is then offset by 4 and 6 on the canvas.
            PointCollection points = new PointCollection { new Point(markSize / 2d, 2d), new Point(markSize - 2d, markSize - 3d), new Point(2d, markSize - 3d) };
            Polygon outline = new Polygon
            {
                Points = points, Stroke = CyanBrush, StrokeThickness = 1.4, Fill = Brushes.Transparent, Opacity = 0.82
            };
            Canvas.SetLeft(outline, 4d);
            Canvas.SetTop(outline, 6d);
            mark.Children.Add(outline);
            // Reuses the outline's point collection so the fill lines up exactly under the
            // outline.
            Polygon pulse = new Polygon { Points = points, Fill = GreenBrush, Opacity = 0.18 };
            Canvas.SetLeft(pulse, 4d);
            Canvas.SetTop(pulse, 6d);
            mark.Children.Add(pulse);
            // Runs from 0.12 to 0.72 and back, with each direction taking 1150 ms, for as long as
            // the panel exists. While it runs it overrides the 0.18 set above.
            pulse.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.12d, 0.72d, TimeSpan.FromMilliseconds(1150d))
                {
                    AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever
                });
            // The label is as wide as the canvas, so centred alignment centres it under the mark.
            TextBlock label = Text("GARDADEX", SecondaryBrush, narrow ? 9 : 12, FontWeights.Medium);
            label.Width = narrow ? 44d : 60d;
            label.TextAlignment = TextAlignment.Center;
            Canvas.SetTop(label, narrow ? 57d : 66d);
            mark.Children.Add(label);
            return mark;
        }

        /// <summary>
        /// Only GardadexPainting gets the triangle strip. Every other Gardadex-range operation,
        /// including Fence, Guardrail and Riprap, gets the zigzag strip.
        /// </summary>
        private static FrameworkElement CreateGardadexMotion(ProcessingOverlayOperation value)
        {
            return value == ProcessingOverlayOperation.GardadexPainting ? CreatePaintingMotion() : CreatePreparingMotion();
        }

        private static FrameworkElement CreatePreparingMotion()
        {
            // The path coordinates run to about 337, and ClipToBounds trims whatever lies beyond
            // the column's width, which happens on narrower panels.
            Canvas canvas = new Canvas { Height = 34d, ClipToBounds = true };
            Geometry curve = Geometry.Parse("M 3,28 L 45,8 L 91,25 L 139,6 L 184,25 L 229,9 L 277,27 L 337,7");
            canvas.Children.Add(new Path { Data = curve, Stroke = CyanBrush, StrokeThickness = 1.7, StrokeLineJoin = PenLineJoin.Round });
            // WPF measures dash lengths in multiples of StrokeThickness, so at thickness 3 this
            // draws about 39 units of dash followed by 246 of gap.
            Path dash = new Path
            {
                Data = curve, Stroke = GreenBrush, StrokeThickness = 3d, StrokeDashArray = new DoubleCollection { 13d, 82d },
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            };
            canvas.Children.Add(dash);
            // Animating the dash offset slides the short dash along the zigzag on a 2300 ms loop.
            dash.BeginAnimation(Path.StrokeDashOffsetProperty, new DoubleAnimation(20d, -78d, TimeSpan.FromMilliseconds(2300d))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                });
            return canvas;
        }

        /// <summary>
        /// Draws a strip of six adjoining triangles that fade in and out one after another.
        /// </summary>
        private static FrameworkElement CreatePaintingMotion()
        {
            Canvas canvas = new Canvas { Height = 34d, ClipToBounds = true };
            // Neighbouring triangles share an edge's endpoints, so the strip reads as one
            // connected mesh.
            Point[][] triangles = new Point[][]
            {
                new[] { new Point(2d, 31d), new Point(47d, 5d), new Point(84d, 31d) },
                new[] { new Point(84d, 31d), new Point(47d, 5d), new Point(123d, 9d) },
                new[] { new Point(84d, 31d), new Point(123d, 9d), new Point(164d, 31d) },
                new[] { new Point(164d, 31d), new Point(123d, 9d), new Point(206d, 6d) },
                new[] { new Point(164d, 31d), new Point(206d, 6d), new Point(251d, 30d) },
                new[] { new Point(251d, 30d), new Point(206d, 6d), new Point(337d, 18d) }
            };
            // Indexed in step with the triangles, so it needs at least as many entries as there
            // are triangles.
            Brush[] colors = { CyanBrush, MagentaBrush, GreenBrush, BlueBrush, CyanBrush, MagentaBrush };
            for (int index = 0; index < triangles.Length; index++)
            {
                Polygon triangle = new Polygon
                {
                    Points = new PointCollection(triangles[index]), Stroke = SecondaryBrush, StrokeThickness = 0.7,
                    Fill = colors[index], Opacity = 0.16
                };
                canvas.Children.Add(triangle);
                // Start times step by 125 ms, from 0 to 625 ms. Each fade lasts 720 ms and
                // reverses, so the wave repeats on a 1440 ms cycle.
                triangle.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.14d, 0.82d, TimeSpan.FromMilliseconds(720d))
                    {
                        BeginTime = TimeSpan.FromMilliseconds(index * 125), AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever
                    });
            }
            return canvas;
        }

        /// <summary>
        /// Formats a duration as minutes and seconds for the heartbeat line.
        /// </summary>
        private static string FormatAge(TimeSpan age)
        {
            // Truncates to whole seconds and clamps negatives to zero, so 125.7 seconds gives
            // "02:05" and a negative age gives "00:00".
            int seconds = Math.Max(0, (int)age.TotalSeconds);
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", seconds / 60, seconds % 60);
        }

        /// <summary>
        /// Draws a ring with a filled core and two expanding pulse rings above the label.
        /// </summary>
        private static FrameworkElement CreateSeanMark(bool narrow)
        {
            double markSize = narrow ? 38d : 46d;
            Canvas mark = new Canvas { Width = narrow ? 43d : 58d, Height = 116d };
            Ellipse outer = new Ellipse { Width = markSize, Height = markSize, Stroke = GreenBrush, StrokeThickness = 1d, Opacity = 0.58 };
            Canvas.SetLeft(outer, 5d);
            Canvas.SetTop(outer, 6d);
            mark.Children.Add(outer);
            // The two pulse rings start 1100 ms apart, which is half of their 2200 ms run, so one
            // ring is mid-expansion when the other starts.
            for (int index = 0; index < 2; index++)
            {
                Ellipse pulse = new Ellipse { Width = markSize, Height = markSize, Stroke = GreenBrush, StrokeThickness = 1d,
                    Opacity = 0d, RenderTransformOrigin = new Point(0.5d, 0.5d), RenderTransform = new ScaleTransform(0.78d, 0.78d) };
                Canvas.SetLeft(pulse, 5d);
                Canvas.SetTop(pulse, 6d);
                mark.Children.Add(pulse);
                // Casts back the ScaleTransform assigned just above so its scale properties can be
                // animated.
                ScaleTransform transform = (ScaleTransform)pulse.RenderTransform;
                // The same animation drives both ScaleX and ScaleY, which keeps the ring circular
                // as it grows from 0.78 to 1.38 about its centre.
                DoubleAnimation scale = new DoubleAnimation(0.78d, 1.38d, TimeSpan.FromMilliseconds(2200d))
                {
                    BeginTime = TimeSpan.FromMilliseconds(index * 1100), RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                // Shares the scale's duration and start time, so each ring fades out completely as
                // it reaches full size.
                DoubleAnimation fade = new DoubleAnimation(0.46d, 0d, TimeSpan.FromMilliseconds(2200d))
                {
                    BeginTime = TimeSpan.FromMilliseconds(index * 1100), RepeatBehavior = RepeatBehavior.Forever
                };
                transform.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
                transform.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
                pulse.BeginAnimation(UIElement.OpacityProperty, fade);
            }
            double coreSize = narrow ? 9d : 12d;
            Ellipse core = new Ellipse { Width = coreSize, Height = coreSize, Fill = GreenBrush };
            // Centres the core inside the ring. On a wide panel this is 5 + (46 − 12) / 2 = 22 on
            // both axes.
            Canvas.SetLeft(core, 5d + (markSize - coreSize) / 2d);
            Canvas.SetTop(core, 6d + (markSize - coreSize) / 2d);
            mark.Children.Add(core);
            TextBlock label = Text("SEAN", SecondaryBrush, narrow ? 9 : 12, FontWeights.Medium);
            label.Width = narrow ? 43d : 58d;
            label.TextAlignment = TextAlignment.Center;
            Canvas.SetLeft(label, 0d);
            Canvas.SetTop(label, narrow ? 57d : 66d);
            mark.Children.Add(label);
            return mark;
        }

        /// <summary>
        /// Draws a smooth curve with a travelling dash and five pulsing dots.
        /// </summary>
        private static FrameworkElement CreateMotion()
        {
            Canvas canvas = new Canvas { Height = 34d, ClipToBounds = true };
            // The curve is made of three cubic Bézier segments that span about 338 units, and the
            // canvas clips it like the Gardadex strips.
            Geometry curve = Geometry.Parse("M 2,24 C 48,8 83,29 125,17 C 170,5 211,27 255,15 C 290,5 319,18 338,10");
            Path cyan = new Path { Data = curve, Stroke = CyanBrush, StrokeThickness = 2d, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round };
            canvas.Children.Add(cyan);
            // Drawn over the cyan curve and, with thickness 3, shows a dash of about 42 units
            // followed by a gap of about 270.
            Path green = new Path { Data = curve, Stroke = GreenBrush, StrokeThickness = 3d, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round, StrokeDashArray = new DoubleCollection { 14d, 90d } };
            canvas.Children.Add(green);
            green.BeginAnimation(Path.StrokeDashOffsetProperty, new DoubleAnimation(18d, -86d, TimeSpan.FromMilliseconds(2600d)) { RepeatBehavior = RepeatBehavior.Forever });
            // These x positions, together with the alternating tops below, place the dots near the
            // curve.
            double[] positions = { 43d, 107d, 172d, 238d, 304d };
            for (int index = 0; index < positions.Length; index++)
            {
                Ellipse point = new Ellipse { Width = 6.8d, Height = 6.8d, Fill = CyanBrush, Opacity = 0.75d };
                Canvas.SetLeft(point, positions[index]);
                // Even-indexed dots sit at 12 and odd ones at 18, giving a zigzag row.
                Canvas.SetTop(point, 12d + (index % 2) * 6d);
                canvas.Children.Add(point);
                // Durations grow by 70 ms per dot, from 650 to 930 ms, so the dots drift out of
                // phase instead of blinking together.
                DoubleAnimation pulse = new DoubleAnimation(0.35d, 1d, TimeSpan.FromMilliseconds(650 + index * 70))
                {
                    AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever
                };
                point.BeginAnimation(UIElement.OpacityProperty, pulse);
            }
            return canvas;
        }

        /// <summary>
        /// Every text block uses Segoe UI and is centred vertically within its grid cell.
        /// </summary>
        private static TextBlock Text(string value, Brush brush, double size, FontWeight weight)
        {
            return new TextBlock
            {
                Text = value, Foreground = brush, FontFamily = new FontFamily("Segoe UI"), FontSize = size,
                FontWeight = weight, VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Freezing makes the brush read-only so one static instance can be shared by every panel.
        /// </summary>
        private static SolidColorBrush Brush(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Runs horizontally across the middle, from start on the left to end on the right, and is
        /// frozen like the solid brushes.
        /// </summary>
        private static LinearGradientBrush Gradient(Color start, Color end)
        {
            LinearGradientBrush brush = new LinearGradientBrush(start, end, new Point(0d, 0.5d), new Point(1d, 0.5d));
            brush.Freeze();
            return brush;
        }
    }
}
