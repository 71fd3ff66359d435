/*
 * Asks in the AutoCAD editor for a riprap rock size range and repeats the prompt until the user
 * keeps the current values, cancels, or enters a pair that RiprapSizeRange both parses and
 * accepts.
 */
using Autodesk.AutoCAD.EditorInput;
using LanraLor.Gardadex.Core.Scene;
using System.Globalization;

namespace LanraLor.Gardadex.Plugin.Features.Scene;

internal static class RiprapSizeRangePrompt
{
    internal static RiprapSettings Ask(Editor editor, RiprapSettings current)
    {
        while (true)
        {
            var result = editor.GetString(new PromptStringOptions(
                $"\nRock Size Range - enter Minimum / Maximum <{Format(current.MinimumDiameter)} / {Format(current.MaximumDiameter)}>: ") { AllowSpaces = true });
            // Pressing Enter (None) or giving a blank answer keeps the current settings.
            if (result.Status == PromptStatus.None ||
                (result.Status == PromptStatus.OK && string.IsNullOrWhiteSpace(result.StringResult)))
                return current;
            // Escape or any other non-OK status ends the prompt by throwing, so callers must
            // handle OperationCanceledException.
            if (result.Status != PromptStatus.OK) throw new OperationCanceledException();
            if (!RiprapSizeRange.TryParse(result.StringResult, out double minimum, out double maximum))
            {
                editor.WriteMessage("\nEnter both visual rock sizes as Minimum / Maximum.");
                continue;
            }
            if (RiprapSizeRange.TryUpdate(current, minimum, maximum, out var updated, out string? rejection))
                return updated;
            // Shows TryUpdate's rejection reason, then the loop prompts again.
            editor.WriteMessage("\n" + rejection);
        }
    }

    /// <summary>
    /// Shows two to four decimals in invariant culture, so 1.5 becomes "1.50" and 0.123456 becomes
    /// "0.1235".
    /// </summary>
    private static string Format(double value) => value.ToString("0.00##", CultureInfo.InvariantCulture);
}
