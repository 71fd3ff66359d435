/*
 * Parses a "minimum/maximum" text pair and applies it to RiprapSettings. The checks run in a fixed
 * order and the first failure sets the error. On any failure, updated stays equal to current.
 */
using System;
using System.Globalization;

namespace LanraLor.Gardadex.Core.Scene;

/// <summary>
/// Parses and validates the minimum/maximum pair of the Rock Size Range command.
/// </summary>
public static class RiprapSizeRange
{
    public static bool TryParse(string value, out double minimum, out double maximum)
    {
        // Null parses as empty, which gives one part and so fails. A third "/" also fails.
        var parts = (value ?? string.Empty).Split('/');
        minimum = maximum = 0.0;
        // Both outs start at zero. A failed parse can still leave minimum set, so callers should
        // read them only when this returns true.
        return parts.Length == 2 && TryParseNumber(parts[0], out minimum) && TryParseNumber(parts[1], out maximum);
    }

    public static bool TryUpdate(
        RiprapSettings current,
        double minimum,
        double maximum,
        out RiprapSettings updated,
        out string error)
    {
        if (current is null) throw new ArgumentNullException(nameof(current));
        updated = current;
        // Example: minimum 0.5 allows a maximum up to 2. A maximum of 2.1 fails with "(2)" in the
        // message.
        if (double.IsNaN(minimum) || double.IsInfinity(minimum) ||
            double.IsNaN(maximum) || double.IsInfinity(maximum)) error = "Rock Size Range values must be finite.";
        else if (minimum <= 0.0) error = "Minimum Rock Size must be greater than zero.";
        else if (maximum <= 0.0) error = "Maximum Rock Size must be greater than zero.";
        else if (maximum < minimum) error = "Maximum Rock Size cannot be below Minimum Rock Size.";
        else if (maximum > 4.0 * minimum)
            error = "Maximum Rock Size must not exceed 4 × Minimum Rock Size (" + Format(4.0 * minimum) + ").";
        else
        {
            // The copy is checked by RiprapSettings.Validate. An ArgumentException from it
            // restores current and returns its message as the error.
            updated = current with { MinimumDiameter = minimum, MaximumDiameter = maximum };
            try { updated.Validate(); error = null; }
            catch (ArgumentException exception) { updated = current; error = exception.Message; }
        }
        return error is null;
    }

    private static string Format(double value) =>
        value.ToString("G6", CultureInfo.InvariantCulture);

    /// <summary>
    /// The current culture is tried before the invariant culture, so "0,5" parses where comma is
    /// the decimal separator.
    /// </summary>
    private static bool TryParseNumber(string value, out double number) =>
        double.TryParse(
            value.Trim(),
            NumberStyles.Float,
            CultureInfo.CurrentCulture,
            out number) ||
        double.TryParse(
            value.Trim(),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out number);
}
