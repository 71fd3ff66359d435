using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanraLor.Gardadex.Core.PaintMap;

/// <summary>
/// Describes one selected supported road object that AutoCAD returned but Gardadex could not make usable.
/// The diagnostic is deliberately bounded so a remote screenshot remains readable while still naming representative handles and reason codes.
/// </summary>
public sealed record GardadexSupportedObjectRejectionDiagnostic(
    string Handle,
    string DisplayType,
    string DxfName,
    string ObjectClassName,
    string ManagedTypeName,
    string Layer,
    int? PiPointCount,
    int? ElevationPointCount,
    int? AllPointCount,
    string Corridor,
    string Baseline,
    string Region,
    string Code,
    string Side,
    string RejectionClass,
    string UserReason,
    string TechnicalDetail);

/// <summary>
/// Normalises supported-object rejection diagnostics for the AutoCAD command line, diagnostic log and user support copy.
/// </summary>
public static class GardadexSupportedObjectRejectionDiagnostics
{
    /// <summary>Sentinel used when evidence is missing, unreadable or intentionally redacted.</summary>
    public const string Unavailable = "<unavailable>";

    /// <summary>Sentinel used for fields which are valid only for a narrower object class.</summary>
    public const string NotApplicable = "<not-applicable>";

    /// <summary>The normal number of representative handles printed directly into AutoCAD's command line.</summary>
    public const int CommandLineDetailLimit = 10;

    /// <summary>Invokes a single optional backend accessor and converts exceptions into an unavailable evidence marker.</summary>
    public static string CaptureValue(Func<string?> accessor)
    {
        if (accessor is null)
        {
            return Unavailable;
        }

        try
        {
            // A null or blank result from the accessor becomes the unavailable marker, the same as
            // a thrown exception.
            return NormalizeValue(accessor());
        }
        // One hostile or unsupported optional field accessor must never suppress the rest of the rejection evidence.
        catch (Exception)
        {
            return Unavailable;
        }
    }

    /// <summary>Invokes an optional point-count accessor and converts a missing or unreadable count into null.</summary>
    public static int? CaptureCount(Func<int?> accessor)
    {
        if (accessor is null)
        {
            return null;
        }

        try
        {
            int? count = accessor();
            // Negative counts are treated as unreadable and become null, and a null count also
            // returns null, so callers only ever see zero or a positive count.
            return count >= 0 ? count : null;
        }
        // A single unreadable count remains unavailable rather than masking the selected object and its rejection reason.
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Expose a deterministic order so the command line, log and support bundle describe the same examples.</summary>
    public static IReadOnlyList<GardadexSupportedObjectRejectionDiagnostic> Order(
        IReadOnlyList<GardadexSupportedObjectRejectionDiagnostic> diagnostics)
    {
        if (diagnostics is null)
        {
            throw new ArgumentNullException(nameof(diagnostics));
        }

        return diagnostics
            .Select(Normalize)
            .OrderBy(item => item.Handle, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Handle, StringComparer.Ordinal)
            .ThenBy(item => item.DisplayType, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.DisplayType, StringComparer.Ordinal)
            .ThenBy(item => item.Layer, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Layer, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Formats the bounded command-line explanation. Support code should separately keep the complete diagnostic list.
    /// </summary>
    public static IReadOnlyList<string> FormatCommandLine(
        IReadOnlyList<GardadexSupportedObjectRejectionDiagnostic> diagnostics,
        string? correlationReference = null,
        int detailLimit = CommandLineDetailLimit)
    {
        if (diagnostics is null)
        {
            throw new ArgumentNullException(nameof(diagnostics));
        }

        // A limit of zero is allowed and prints only the summary line, with every diagnostic
        // counted as hidden.
        if (detailLimit < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(detailLimit));
        }

        IReadOnlyList<GardadexSupportedObjectRejectionDiagnostic> ordered = Order(diagnostics);
        // An empty selection produces no lines at all, not even a summary.
        if (ordered.Count == 0)
        {
            return Array.Empty<string>();
        }

        List<string> lines = new();
        foreach (GardadexSupportedObjectRejectionDiagnostic diagnostic in ordered.Take(detailLimit))
        {
            lines.Add($"  Handle {diagnostic.Handle} | {diagnostic.DisplayType} | Layer={diagnostic.Layer} | Class={diagnostic.ObjectClassName}");

            // Corridor context prints only when Corridor is not the not-applicable sentinel;
            // Baseline, Region, Code and Side are not checked on their own.
            if (!string.Equals(diagnostic.Corridor, NotApplicable, StringComparison.Ordinal))
            {
                lines.Add($"    Corridor={diagnostic.Corridor} | Baseline={diagnostic.Baseline} | Region={diagnostic.Region} | Code={diagnostic.Code} | Side={diagnostic.Side}");
            }

            // The points line is skipped only when all three counts are null; otherwise each
            // missing count shows as the unavailable marker.
            if (diagnostic.PiPointCount is not null || diagnostic.ElevationPointCount is not null || diagnostic.AllPointCount is not null)
            {
                lines.Add($"    Points: PI={Count(diagnostic.PiPointCount)} | Elevation={Count(diagnostic.ElevationPointCount)} | All={Count(diagnostic.AllPointCount)}");
            }

            lines.Add($"    Rejection={diagnostic.RejectionClass} | Reason: {diagnostic.UserReason}");
        }

        // Math.Min keeps the hidden count at zero when the limit exceeds the list; for example, 14
        // diagnostics with a limit of 10 give 4 hidden, and 3 with a limit of 10 give 0.
        int hidden = ordered.Count - Math.Min(detailLimit, ordered.Count);
        if (hidden > 0)
        {
            // The correlation reference goes through the same sanitising, so a supplied reference
            // cannot inject line breaks into the summary.
            string location = string.IsNullOrWhiteSpace(correlationReference)
                ? "the complete diagnostic log"
                : $"reference {NormalizeValue(correlationReference)}";
            lines.Add($"  Additional rejected supported objects = {hidden.ToString(CultureInfo.InvariantCulture)}; full detail recorded under {location}.");
        }

        return lines;
    }

    /// <summary>A stable compact row used by operational logs and support bundles.</summary>
    public static string FormatMachineReadable(GardadexSupportedObjectRejectionDiagnostic diagnostic)
    {
        GardadexSupportedObjectRejectionDiagnostic normalized = Normalize(diagnostic);
        return
            $"Handle={normalized.Handle}|DisplayType={normalized.DisplayType}|DXF={normalized.DxfName}|ObjectClass={normalized.ObjectClassName}|ManagedType={normalized.ManagedTypeName}|Layer={normalized.Layer}|" +
            $"PIPoints={Count(normalized.PiPointCount)}|ElevationPoints={Count(normalized.ElevationPointCount)}|AllPoints={Count(normalized.AllPointCount)}|" +
            $"Corridor={normalized.Corridor}|Baseline={normalized.Baseline}|Region={normalized.Region}|Code={normalized.Code}|Side={normalized.Side}|" +
            $"RejectionClass={normalized.RejectionClass}|UserReason={normalized.UserReason}|TechnicalDetail={normalized.TechnicalDetail}";
    }

    /// <summary>Returns true when the operator-facing count equation can be reconciled exactly.</summary>
    public static bool Reconciles(int selected, int usable, int unsupported, int rejected)
        => selected >= 0
            && usable >= 0
            && unsupported >= 0
            && rejected >= 0
            && selected == usable + unsupported + rejected;

    private static GardadexSupportedObjectRejectionDiagnostic Normalize(GardadexSupportedObjectRejectionDiagnostic diagnostic)
    {
        // A null entry still produces a complete row of sentinels, so one missing diagnostic
        // cannot throw while the list is being ordered or formatted.
        if (diagnostic is null)
        {
            return new GardadexSupportedObjectRejectionDiagnostic(
                Unavailable,
                Unavailable,
                Unavailable,
                Unavailable,
                Unavailable,
                Unavailable,
                null,
                null,
                null,
                NotApplicable,
                NotApplicable,
                NotApplicable,
                NotApplicable,
                NotApplicable,
                Unavailable,
                Unavailable,
                Unavailable);
        }

        // Point counts are left unchanged because CaptureCount has already limited them to null or
        // a non-negative value.
        return diagnostic with
        {
            Handle = NormalizeValue(diagnostic.Handle),
            DisplayType = NormalizeValue(diagnostic.DisplayType),
            DxfName = NormalizeValue(diagnostic.DxfName),
            ObjectClassName = NormalizeValue(diagnostic.ObjectClassName),
            ManagedTypeName = NormalizeValue(diagnostic.ManagedTypeName),
            Layer = NormalizeValue(diagnostic.Layer),
            Corridor = NormalizeOptionalValue(diagnostic.Corridor),
            Baseline = NormalizeOptionalValue(diagnostic.Baseline),
            Region = NormalizeOptionalValue(diagnostic.Region),
            Code = NormalizeOptionalValue(diagnostic.Code),
            Side = NormalizeOptionalValue(diagnostic.Side),
            RejectionClass = NormalizeValue(diagnostic.RejectionClass),
            UserReason = NormalizeValue(diagnostic.UserReason),
            TechnicalDetail = NormalizeValue(diagnostic.TechnicalDetail)
        };
    }

    private static string Count(int? value)
        => value is null ? Unavailable : value.Value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// NotApplicable passes through unchanged, but null or blank corridor fields become
    /// Unavailable, so the corridor line is printed for them and suppressed only for the explicit
    /// not-applicable sentinel.
    /// </summary>
    private static string NormalizeOptionalValue(string value)
        => string.Equals(value, NotApplicable, StringComparison.Ordinal) ? NotApplicable : NormalizeValue(value);

    private static string NormalizeValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Unavailable;
        }

        // Control characters become spaces so a stray newline or tab in a value cannot split one
        // diagnostic across command-line or log lines or break the pipe-separated row.
        string safe = new string(value.Trim().Select(character => char.IsControl(character) ? ' ' : character).ToArray());
        // A value made only of control characters trims to nothing visible, so it falls back to
        // the unavailable marker instead of printing blanks.
        return string.IsNullOrWhiteSpace(safe) ? Unavailable : safe;
    }
}
