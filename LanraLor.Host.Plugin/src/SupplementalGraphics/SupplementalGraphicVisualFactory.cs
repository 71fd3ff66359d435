/*
 * Builds small animated WPF cards for a SupplementalGraphicProfile. Create picks one of four
 * builders by profile.Visual. Each builder lays out a clipped Grid holding a Canvas of text, paths
 * and shapes, then wraps it in a rounded card Border. No animation starts while the tree is built:
 * helpers add lambdas to a shared starters list instead of calling BeginAnimation, and the
 * finished element and that list go together into a SupplementalGraphicScene. Elements are created
 * in their pre-animation state, such as zero opacity or zero scale, and all timing is a
 * millisecond delay from the moment a starter runs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace LanraLor.Host.Plugin.SupplementalGraphics
{
    internal static class SupplementalGraphicVisualFactory
    {
        /// <summary>
        /// Each shared brush is frozen once at type initialization, so it is read-only and can be
        /// reused by every scene built here. PanelBrush fills the card and also the label and
        /// marker backgrounds, so those shapes mask whatever is drawn beneath them.
        /// </summary>
        private static readonly SolidColorBrush PanelBrush = FrozenBrush(
            Color.FromArgb(238, 20, 29, 40));
        private static readonly SolidColorBrush PanelBorderBrush = FrozenBrush(
            Color.FromRgb(61, 79, 101));
        private static readonly SolidColorBrush PrimaryTextBrush = FrozenBrush(
            Color.FromRgb(240, 245, 250));
        private static readonly SolidColorBrush SecondaryTextBrush = FrozenBrush(
            Color.FromRgb(151, 167, 184));
        private static readonly SolidColorBrush SeanGreenBrush = FrozenBrush(
            Color.FromRgb(55, 177, 74));
        private static readonly SolidColorBrush CyanBrush = FrozenBrush(
            Color.FromRgb(76, 190, 212));
        private static readonly SolidColorBrush NukeRedBrush = FrozenBrush(
            Color.FromRgb(226, 66, 66));

        /// <summary>
        /// Throws ArgumentNullException on a null profile, and ArgumentOutOfRangeException carrying
        /// the offending value for any Visual outside the four handled cases. Only the chosen
        /// builder fills the starters list, so it reaches the scene holding just that visual's
        /// animation actions.
        /// </summary>
        internal static SupplementalGraphicScene Create(
            SupplementalGraphicProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            List<Action> starters = new List<Action>();
            FrameworkElement content;

            switch (profile.Visual)
            {
                case SupplementalGraphicVisual.SeanHybrid:
                    content = BuildSeanHybrid(starters);
                    break;

                case SupplementalGraphicVisual.RestorePreSeanState:
                    content = BuildRestore(starters);
                    break;

                case SupplementalGraphicVisual.NukeElevationPoints:
                    content = BuildNuke(starters);
                    break;

                case SupplementalGraphicVisual.SnowflakeCleanup:
                    content = BuildSnowflakeCleanup(starters);
                    break;

                default:
                    throw new ArgumentOutOfRangeException(
                        "profile",
                        profile.Visual,
                        "Unknown supplemental graphic visual.");
            }

            return new SupplementalGraphicScene(content, starters);
        }

        /// <summary>
        /// A green pulse, then a cyan line that draws itself left to right, then seven green points
        /// popping in along it. The line grows over 260 ms starting at 190 ms. The points start at
        /// 360 ms, 52 ms apart, so the seventh begins at 360 + 6 × 52 = 672 ms and finishes scaling
        /// at 822 ms.
        /// </summary>
        private static Border BuildSeanHybrid(List<Action> starters)
        {
            Grid root = CreatePanel();
            Canvas canvas = new Canvas();
            root.Children.Add(canvas);

            AddSignature(canvas, "SEAN", "FEATURE LINE TOOLS", 80, 9, 29, PrimaryTextBrush);
            // The optional pulse arguments are left out, so the defaults apply: two rings of 420
            // ms, starting at 100 ms and 270 ms.
            AddPulse(canvas, new Point(43, 38), SeanGreenBrush, starters);

            Path featureLine = CreateFeatureLine(
                "M 82,78 C 124,63 161,84 203,71 C 247,57 278,80 312,67",
                CyanBrush,
                1.7);
            // CreateFeatureLine sets the render origin to (0, 0.5). Scaling X from 0 to 1 about
            // that origin makes the line grow from its left edge rather than its middle. Starting
            // at 0 also keeps the line invisible until its starter runs.
            ScaleTransform lineScale = new ScaleTransform(0, 1);
            featureLine.RenderTransform = lineScale;
            canvas.Children.Add(featureLine);
            starters.Add(() =>
                lineScale.BeginAnimation(ScaleTransform.ScaleXProperty, Ease(0, 1, 190, 260)));

            AddAppearingPoints(
                canvas,
                new Point[]
                {
                    new Point(105, 71),
                    new Point(137, 69),
                    new Point(170, 76),
                    new Point(203, 71),
                    new Point(241, 63),
                    new Point(277, 73),
                    new Point(306, 68)
                },
                360,
                52,
                SeanGreenBrush,
                5.5,
                starters);

            return WrapInCard(root);
        }

        /// <summary>
        /// A cyan line with three diamond markers and two cyan points that stay, over which seven
        /// green points fade and shrink away. Children draw in the order they are added, so the
        /// line goes in first and the markers and points cover it. Disappearing points start at 300
        /// ms, 42 ms apart, and each takes 280 ms, so the last starts at 300 + 6 × 42 = 552 ms and
        /// is gone at 832 ms.
        /// </summary>
        private static Border BuildRestore(List<Action> starters)
        {
            Grid root = CreatePanel();
            Canvas canvas = new Canvas();
            root.Children.Add(canvas);

            AddSignature(canvas, "RESTORE", "RETURN TO PRE-SEAN STATE", 67, 6, 23, PrimaryTextBrush);
            // A single ring lasting 420 ms, starting 100 ms after its starter runs.
            AddPulse(canvas, new Point(35, 33), CyanBrush, starters, 1, 420);

            canvas.Children.Add(CreateFeatureLine(
                "M 70,78 C 119,64 158,82 201,70 C 250,57 298,84 350,70",
                CyanBrush,
                1.8));

            Point[] piPoints = new Point[]
            {
                new Point(70, 78),
                new Point(201, 70),
                new Point(350, 70)
            };
            Point[] staticPoints = new Point[]
            {
                new Point(137, 71),
                new Point(276, 70)
            };

            AddPiMarkers(canvas, piPoints, PrimaryTextBrush, 8);
            AddStaticPoints(canvas, staticPoints, CyanBrush, 5.5);
            AddDisappearingPoints(
                canvas,
                new Point[]
                {
                    new Point(100, 70),
                    new Point(119, 67),
                    new Point(161, 76),
                    new Point(181, 74),
                    new Point(226, 64),
                    new Point(250, 60),
                    new Point(302, 79)
                },
                300,
                42,
                SeanGreenBrush,
                6,
                280,
                starters);

            return WrapInCard(root);
        }

        /// <summary>
        /// Uses the same line and diamond markers as the restore scene, but eight red points vanish
        /// and no cyan points remain. Points start at 250 ms with a 32 ms step and a 170 ms
        /// duration, so the eighth starts at 250 + 7 × 32 = 474 ms and ends at 644 ms.
        /// </summary>
        private static Border BuildNuke(List<Action> starters)
        {
            Grid root = CreatePanel();
            Canvas canvas = new Canvas();
            root.Children.Add(canvas);

            AddSignature(canvas, "NUKE", "REMOVE NON-PI ELEVATION POINTS", 67, 6, 23, PrimaryTextBrush);
            // One red ring shortened to 300 ms, so its opacity peaks 75 ms after its 100 ms delay.
            AddPulse(canvas, new Point(35, 33), NukeRedBrush, starters, 1, 300);

            canvas.Children.Add(CreateFeatureLine(
                "M 70,78 C 119,64 158,82 201,70 C 250,57 298,84 350,70",
                CyanBrush,
                1.8));

            AddPiMarkers(
                canvas,
                new Point[]
                {
                    new Point(70, 78),
                    new Point(201, 70),
                    new Point(350, 70)
                },
                PrimaryTextBrush,
                8);

            AddDisappearingPoints(
                canvas,
                new Point[]
                {
                    new Point(96, 71),
                    new Point(120, 67),
                    new Point(145, 71),
                    new Point(171, 77),
                    new Point(229, 64),
                    new Point(257, 62),
                    new Point(289, 75),
                    new Point(320, 78)
                },
                250,
                32,
                NukeRedBrush,
                6,
                170,
                starters);

            return WrapInCard(root);
        }

        /// <summary>
        /// Three stacked contours at different opacities, each carrying one group of a retained
        /// label and two duplicates. The groups are identified at 190, 260 and 330 ms, a 70 ms
        /// stagger, so the cleanup sweeps left to right across the card. The contours are added
        /// first, so the labels draw over them.
        /// </summary>
        private static Border BuildSnowflakeCleanup(List<Action> starters)
        {
            Grid root = CreatePanel();
            Canvas canvas = new Canvas();
            root.Children.Add(canvas);

            AddSignature(canvas, "SNOWFLAKE", "CLEAN DUPLICATE CONTOUR LABELS", 67, 6, 23, PrimaryTextBrush);
            AddPulse(canvas, new Point(35, 33), CyanBrush, starters, 2, 390);

            // Only opacity tells the three contours apart; the cyan stroke and the 1.25 thickness
            // come from AddContour.
            AddContour(canvas, "M 62,67 C 112,56 164,69 216,61 C 271,52 310,61 354,55", 0.58);
            AddContour(canvas, "M 62,84 C 114,73 161,88 217,78 C 269,69 311,79 354,72", 0.76);
            AddContour(canvas, "M 62,101 C 115,91 165,103 219,95 C 274,86 314,97 354,89", 0.5);

            AddDuplicateCleanupGroup(canvas, new Point(117, 60), "102.0", 190, starters);
            AddDuplicateCleanupGroup(canvas, new Point(218, 77), "104.0", 260, starters);
            AddDuplicateCleanupGroup(canvas, new Point(311, 88), "106.0", 330, starters);

            return WrapInCard(root);
        }

        /// <summary>
        /// Wraps CreateFeatureLine with a fixed cyan, 1.25-thick stroke and the given opacity; the
        /// path is added without any animation.
        /// </summary>
        private static void AddContour(
            Canvas canvas,
            string geometry,
            double opacity)
        {
            Path contour = CreateFeatureLine(geometry, CyanBrush, 1.25);
            contour.Opacity = opacity;
            canvas.Children.Add(contour);
        }

        /// <summary>
        /// Stacks a dim cyan label at center with two green copies offset by (−7, −5) and (+7, +5);
        /// the copies are added later, so they draw over it. A halo pulses to identify the group.
        /// Then, 270 ms after identifyDelay, the copies fade and shrink about their own centres
        /// while the retained label brightens. With identifyDelay 190, the halo runs 190–530 ms,
        /// the upper copy starts at 460 ms, the lower at 505 ms, and the retained label runs
        /// 590–800 ms.
        /// </summary>
        private static void AddDuplicateCleanupGroup(
            Canvas canvas,
            Point center,
            string label,
            int identifyDelay,
            List<Action> starters)
        {
            Border retained = CreateContourLabel(label, CyanBrush, 0.52);
            PositionLabel(retained, center.X, center.Y);
            canvas.Children.Add(retained);

            Border upperDuplicate = CreateContourLabel(label, SeanGreenBrush, 0.96);
            PositionLabel(upperDuplicate, center.X - 7, center.Y - 5);
            ScaleTransform upperScale = new ScaleTransform(1, 1);
            upperDuplicate.RenderTransform = upperScale;
            upperDuplicate.RenderTransformOrigin = new Point(0.5, 0.5);
            canvas.Children.Add(upperDuplicate);

            Border lowerDuplicate = CreateContourLabel(label, SeanGreenBrush, 0.9);
            PositionLabel(lowerDuplicate, center.X + 7, center.Y + 5);
            ScaleTransform lowerScale = new ScaleTransform(1, 1);
            lowerDuplicate.RenderTransform = lowerScale;
            lowerDuplicate.RenderTransformOrigin = new Point(0.5, 0.5);
            canvas.Children.Add(lowerDuplicate);

            // The 64 × 28 halo is placed at center minus half its size, so its own centre sits on
            // the label's centre. Its Opacity of 0 is the value it falls back to when PulseOpacity
            // stops.
            Ellipse halo = new Ellipse
            {
                Width = 64,
                Height = 28,
                Stroke = SeanGreenBrush,
                StrokeThickness = 1.2,
                Opacity = 0,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            ScaleTransform haloScale = new ScaleTransform(0.72, 0.72);
            halo.RenderTransform = haloScale;
            Canvas.SetLeft(halo, center.X - 32);
            Canvas.SetTop(halo, center.Y - 14);
            canvas.Children.Add(halo);

            // The halo scales from 0.72 to 1.08 while its opacity rises and falls over the same
            // 340 ms, so it seems to expand outward as it fades.
            starters.Add(() =>
                halo.BeginAnimation(UIElement.OpacityProperty, PulseOpacity(identifyDelay, 340)));
            starters.Add(() =>
                haloScale.BeginAnimation(ScaleTransform.ScaleXProperty, Ease(0.72, 1.08, identifyDelay, 340)));
            starters.Add(() =>
                haloScale.BeginAnimation(ScaleTransform.ScaleYProperty, Ease(0.72, 1.08, identifyDelay, 340)));

            // Cleanup begins while the halo is still fading, because 270 ms is less than the 340
            // ms pulse, so the two phases overlap by 70 ms.
            int cleanDelay = identifyDelay + 270;
            // The from values 0.96 and 0.9 equal the opacities passed to CreateContourLabel, so
            // each fade starts without a jump; changing one means changing the other.
            starters.Add(() =>
                upperDuplicate.BeginAnimation(UIElement.OpacityProperty, Ease(0.96, 0, cleanDelay, 190)));
            starters.Add(() =>
                lowerDuplicate.BeginAnimation(UIElement.OpacityProperty, Ease(0.9, 0, cleanDelay + 45, 190)));

            starters.Add(() =>
                upperScale.BeginAnimation(ScaleTransform.ScaleXProperty, Ease(1.0, 0.45, cleanDelay, 210)));
            starters.Add(() =>
                upperScale.BeginAnimation(ScaleTransform.ScaleYProperty, Ease(1.0, 0.45, cleanDelay, 210)));
            starters.Add(() =>
                lowerScale.BeginAnimation(ScaleTransform.ScaleXProperty, Ease(1.0, 0.45, cleanDelay + 45, 210)));
            starters.Add(() =>
                lowerScale.BeginAnimation(ScaleTransform.ScaleYProperty, Ease(1.0, 0.45, cleanDelay + 45, 210)));
            // The retained label rises from its initial 0.52 to full opacity starting 130 ms after
            // cleanup, after both copies have begun fading.
            starters.Add(() =>
                retained.BeginAnimation(UIElement.OpacityProperty, Ease(0.52, 1, cleanDelay + 130, 210)));
        }

        /// <summary>
        /// PositionLabel relies on the fixed 46 × 17 size to centre the label, so changing either
        /// dimension requires changing the offsets there. The PanelBrush background hides the
        /// contour line behind the label.
        /// </summary>
        private static Border CreateContourLabel(
            string label,
            Brush borderBrush,
            double opacity)
        {
            return new Border
            {
                Width = 46,
                Height = 17,
                Background = PanelBrush,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Opacity = opacity,
                Child = new TextBlock
                {
                    Text = label,
                    FontFamily = new FontFamily("Segoe UI Semibold"),
                    FontSize = 9,
                    Foreground = PrimaryTextBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
        }

        /// <summary>
        /// Subtracts half of the 46 × 17 label size, so a centre of (117, 60) puts the top-left
        /// corner at (94, 51.5).
        /// </summary>
        private static void PositionLabel(
            FrameworkElement element,
            double centerX,
            double centerY)
        {
            Canvas.SetLeft(element, centerX - 23);
            Canvas.SetTop(element, centerY - 8.5);
        }

        /// <summary>
        /// The text formatting and rendering settings are inherited by every TextBlock added
        /// beneath the grid. ClipToBounds stops any shape drawn past the grid's bounds from
        /// showing.
        /// </summary>
        private static Grid CreatePanel()
        {
            Grid root = new Grid { ClipToBounds = true };
            TextOptions.SetTextFormattingMode(root, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(root, TextRenderingMode.ClearType);
            return root;
        }

        /// <summary>
        /// The padding insets the clipped grid inside the rounded border. The card shares the
        /// PanelBrush background with the labels and markers, so their fills match it.
        /// </summary>
        private static Border WrapInCard(UIElement content)
        {
            return new Border
            {
                Background = PanelBrush,
                BorderBrush = PanelBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20, 15, 20, 13),
                Child = content
            };
        }

        /// <summary>
        /// The subtitle is placed relative to the title: two units to the right, and titleSize + 5
        /// below the title's top. With top 6 and size 23, the subtitle lands at 34, so changing the
        /// title size moves the subtitle with it.
        /// </summary>
        private static void AddSignature(
            Canvas canvas,
            string title,
            string subtitle,
            double left,
            double top,
            double titleSize,
            Brush titleBrush)
        {
            TextBlock titleText = new TextBlock
            {
                Text = title,
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = titleSize,
                Foreground = titleBrush
            };
            Canvas.SetLeft(titleText, left);
            Canvas.SetTop(titleText, top);
            canvas.Children.Add(titleText);

            TextBlock subtitleText = new TextBlock
            {
                Text = subtitle,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 9.5,
                Foreground = SecondaryTextBrush
            };
            Canvas.SetLeft(subtitleText, left + 2);
            Canvas.SetTop(subtitleText, top + titleSize + 5);
            canvas.Children.Add(subtitleText);
        }

        /// <summary>
        /// Draws a 12-unit solid dot at center and ringCount 42-unit rings around it. Each ring's
        /// opacity pulses while its scale grows from 0.35 to 1.25 over pulseDuration. Rings start
        /// 170 ms apart from 100 ms, and a ringCount of zero or less leaves just the dot.
        /// </summary>
        private static void AddPulse(
            Canvas canvas,
            Point center,
            Brush brush,
            List<Action> starters,
            int ringCount = 2,
            int pulseDuration = 420)
        {
            Ellipse dot = new Ellipse { Width = 12, Height = 12, Fill = brush };
            Canvas.SetLeft(dot, center.X - 6);
            Canvas.SetTop(dot, center.Y - 6);
            canvas.Children.Add(dot);

            for (int index = 0; index < ringCount; index++)
            {
                Ellipse ring = new Ellipse
                {
                    Width = 42,
                    Height = 42,
                    Stroke = brush,
                    StrokeThickness = 1.5,
                    Opacity = 0,
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };
                ScaleTransform scale = new ScaleTransform(0.35, 0.35);
                ring.RenderTransform = scale;
                Canvas.SetLeft(ring, center.X - 21);
                Canvas.SetTop(ring, center.Y - 21);
                canvas.Children.Add(ring);

                // ring, scale and delay are declared inside the loop, so each lambda captures its
                // own ring's objects and delay. Declaring them outside the loop would leave all
                // the lambdas sharing one set of variables.
                int delay = 100 + (index * 170);
                starters.Add(() =>
                    ring.BeginAnimation(UIElement.OpacityProperty, PulseOpacity(delay, pulseDuration)));
                starters.Add(() =>
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, Ease(0.35, 1.25, delay, pulseDuration)));
                starters.Add(() =>
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, Ease(0.35, 1.25, delay, pulseDuration)));
            }
        }

        /// <summary>
        /// Geometry.Parse reads WPF path markup and throws on malformed text. The render origin at
        /// the left edge and vertical middle lets BuildSeanHybrid's ScaleX animation reveal the
        /// line left to right. The other callers set no transform, so the origin has no effect for
        /// them.
        /// </summary>
        private static Path CreateFeatureLine(string geometry, Brush brush, double thickness)
        {
            return new Path
            {
                Data = Geometry.Parse(geometry),
                Stroke = brush,
                StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                RenderTransformOrigin = new Point(0, 0.5)
            };
        }

        /// <summary>
        /// Draws unanimated squares rotated 45 degrees about their centres, so they show as
        /// diamonds centred on each point. Their PanelBrush fill masks the line beneath them, which
        /// works because callers add the line first. An empty array adds nothing.
        /// </summary>
        private static void AddPiMarkers(
            Canvas canvas,
            Point[] points,
            Brush brush,
            double diameter)
        {
            foreach (Point point in points)
            {
                Rectangle marker = new Rectangle
                {
                    Width = diameter,
                    Height = diameter,
                    Fill = PanelBrush,
                    Stroke = brush,
                    StrokeThickness = 1.35,
                    RenderTransform = new RotateTransform(45),
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };
                Canvas.SetLeft(marker, point.X - (diameter / 2));
                Canvas.SetTop(marker, point.Y - (diameter / 2));
                canvas.Children.Add(marker);
            }
        }

        /// <summary>
        /// Draws unanimated filled circles centred on each point; the restore scene uses them for
        /// the points that remain.
        /// </summary>
        private static void AddStaticPoints(
            Canvas canvas,
            Point[] points,
            Brush brush,
            double diameter)
        {
            foreach (Point point in points)
            {
                Ellipse marker = new Ellipse { Width = diameter, Height = diameter, Fill = brush };
                Canvas.SetLeft(marker, point.X - (diameter / 2));
                Canvas.SetTop(marker, point.Y - (diameter / 2));
                canvas.Children.Add(marker);
            }
        }

        /// <summary>
        /// Each marker starts invisible at 0.45 scale. From firstDelay + index × delayStep, it
        /// fades in over 120 ms and grows to full size over 150 ms, so the scale settles 30 ms
        /// after the fade. Points appear in array order, so the order of the array sets the sweep
        /// direction.
        /// </summary>
        private static void AddAppearingPoints(
            Canvas canvas,
            Point[] points,
            int firstDelay,
            int delayStep,
            Brush brush,
            double diameter,
            List<Action> starters)
        {
            for (int index = 0; index < points.Length; index++)
            {
                Point point = points[index];
                Ellipse marker = new Ellipse
                {
                    Width = diameter,
                    Height = diameter,
                    Fill = brush,
                    Opacity = 0,
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };
                ScaleTransform scale = new ScaleTransform(0.45, 0.45);
                marker.RenderTransform = scale;
                Canvas.SetLeft(marker, point.X - (diameter / 2));
                Canvas.SetTop(marker, point.Y - (diameter / 2));
                canvas.Children.Add(marker);

                int delay = firstDelay + (index * delayStep);
                starters.Add(() =>
                    marker.BeginAnimation(UIElement.OpacityProperty, Ease(0, 1, delay, 120)));
                starters.Add(() =>
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, Ease(0.45, 1, delay, 150)));
                starters.Add(() =>
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, Ease(0.45, 1, delay, 150)));
            }
        }

        /// <summary>
        /// Each marker starts fully visible at scale 1, then fades to 0 while shrinking to 0.25
        /// over the same duration. Because Ease holds its end value, the markers stay hidden
        /// afterwards while remaining in the canvas.
        /// </summary>
        private static void AddDisappearingPoints(
            Canvas canvas,
            Point[] points,
            int firstDelay,
            int delayStep,
            Brush brush,
            double diameter,
            int duration,
            List<Action> starters)
        {
            for (int index = 0; index < points.Length; index++)
            {
                Point point = points[index];
                Ellipse marker = new Ellipse
                {
                    Width = diameter,
                    Height = diameter,
                    Fill = brush,
                    Opacity = 1,
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };
                ScaleTransform scale = new ScaleTransform(1, 1);
                marker.RenderTransform = scale;
                Canvas.SetLeft(marker, point.X - (diameter / 2));
                Canvas.SetTop(marker, point.Y - (diameter / 2));
                canvas.Children.Add(marker);

                int delay = firstDelay + (index * delayStep);
                starters.Add(() =>
                    marker.BeginAnimation(UIElement.OpacityProperty, Ease(1, 0, delay, duration)));
                starters.Add(() =>
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, Ease(1, 0.25, delay, duration)));
                starters.Add(() =>
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, Ease(1, 0.25, delay, duration)));
            }
        }

        /// <summary>
        /// Builds a one-shot from/to animation whose delay comes from BeginTime, so running all
        /// starters together still gives staggered motion. The quadratic ease-out moves fast at
        /// first and slows at the end. HoldEnd keeps the final value after completion instead of
        /// reverting to the property's base value.
        /// </summary>
        private static DoubleAnimation Ease(
            double from,
            double to,
            int delayMilliseconds,
            int durationMilliseconds)
        {
            return new DoubleAnimation(
                from,
                to,
                TimeSpan.FromMilliseconds(durationMilliseconds))
            {
                BeginTime = TimeSpan.FromMilliseconds(delayMilliseconds),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            };
        }

        /// <summary>
        /// Ramps opacity from 0 to 0.7 in the first quarter of the duration, then back to 0 by the
        /// end; for 420 ms the peak comes at 105 ms. FillBehavior.Stop removes the animation when
        /// it finishes, so the property returns to its base value. Both callers set that base to 0,
        /// matching the last key frame, so nothing reappears when the pulse ends.
        /// </summary>
        private static DoubleAnimationUsingKeyFrames PulseOpacity(
            int delayMilliseconds,
            int durationMilliseconds)
        {
            return new DoubleAnimationUsingKeyFrames
            {
                BeginTime = TimeSpan.FromMilliseconds(delayMilliseconds),
                FillBehavior = FillBehavior.Stop,
                KeyFrames =
                {
                    new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                    new EasingDoubleKeyFrame(
                        0.7,
                        KeyTime.FromTimeSpan(
                            TimeSpan.FromMilliseconds(durationMilliseconds * 0.25))),
                    new EasingDoubleKeyFrame(
                        0,
                        KeyTime.FromTimeSpan(
                            TimeSpan.FromMilliseconds(durationMilliseconds)))
                }
            };
        }

        /// <summary>
        /// Freezing makes the brush immutable, so one instance can be shared by every element and
        /// scene without any of them changing it.
        /// </summary>
        private static SolidColorBrush FrozenBrush(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
