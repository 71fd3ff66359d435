// Stand-in for AutoCAD's Autodesk.AutoCAD.Colors (Color, ColorMethod, Transparency): written from LanraLor's callers only.
using System;

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// This stub has only these four methods; AutoCAD's ColorMethod also has others, such as ByPen,
    /// Foreground and None, and gives these four the same values.
    /// </summary>
    public enum ColorMethod
    {
        ByLayer = 192,
        ByBlock = 193,
        ByColor = 194,
        ByAci = 195,
    }

    public sealed partial class Color : IDisposable
    {
        private Color(ColorMethod method, short index, System.Drawing.Color value)
        {
            ColorMethod = method;
            ColorIndex = index;
            ColorValue = value;
        }

        public ColorMethod ColorMethod { get; }

        public short ColorIndex { get; }

        public System.Drawing.Color ColorValue { get; }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) =>
            new Color(colorMethod, colorIndex, Aci(colorIndex));

        public static Color FromRgb(byte red, byte green, byte blue) =>
            new Color(ColorMethod.ByColor, -1, System.Drawing.Color.FromArgb(red, green, blue));

        public void Dispose()
        {
        }

        /// <summary>The AutoCAD Color Index palette: 1-9 fixed, 10-249 by hue (24 steps of 15 degrees) and shade, 250-255 greys.</summary>
        private static System.Drawing.Color Aci(short index)
        {
            int[][] fixedColors = { new[] { 0, 0, 0 }, new[] { 255, 0, 0 }, new[] { 255, 255, 0 }, new[] { 0, 255, 0 }, new[] { 0, 255, 255 },
                new[] { 0, 0, 255 }, new[] { 255, 0, 255 }, new[] { 255, 255, 255 }, new[] { 128, 128, 128 }, new[] { 192, 192, 192 } };
            if (index >= 0 && index <= 9)
                return System.Drawing.Color.FromArgb(fixedColors[index][0], fixedColors[index][1], fixedColors[index][2]);
            if (index >= 250 && index <= 255)
            {
                int grey = 51 + ((index - 250) * 204 / 5);
                return System.Drawing.Color.FromArgb(grey, grey, grey);
            }
            if (index < 10 || index > 255)
                return System.Drawing.Color.Black;
            double hue = (index / 10 - 1) * 15d;
            double value = new[] { 1d, 0.8, 0.6, 0.5, 0.3 }[(index % 10) / 2];
            double saturation = index % 2 == 0 ? 1d : 0.5;
            double Channel(double n)
            {
                double k = (n + (hue / 60d)) % 6d;
                return value * (1 - (saturation * Math.Max(0, Math.Min(k, Math.Min(4 - k, 1)))));
            }
            return System.Drawing.Color.FromArgb((int)Math.Round(Channel(5) * 255), (int)Math.Round(Channel(3) * 255), (int)Math.Round(Channel(1) * 255));
        }
    }

    public readonly partial struct Transparency
    {
        private readonly byte method;

        public Transparency(byte alpha)
        {
            method = 2;
            Alpha = alpha;
        }

        public bool IsByLayer => method == 0;

        public bool IsByBlock => method == 1;

        public bool IsByAlpha => method == 2;

        public byte Alpha { get; }
    }
}
