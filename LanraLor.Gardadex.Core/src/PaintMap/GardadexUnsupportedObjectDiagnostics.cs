/*
 * Reads five text fields of an object through accessor delegates and replaces any null, blank,
 * control-only or throwing read with the "<unavailable>" marker. Group normalizes each record
 * again and buckets records whose four descriptive fields match without regard to case. It then
 * counts each bucket and keeps up to three sorted handles from it. Groups are sorted
 * case-insensitively first, with ordinal order breaking ties, so the output order does not depend
 * on the input order. Format renders each group as one indented, pipe-separated line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanraLor.Gardadex.Core.PaintMap;

/// <summary>
/// Immutable description of an unsupported modelspace object. Values are copied final strings.
/// </summary>
public sealed record GardadexUnsupportedObjectDiagnostic(
    string DxfName,
    string ObjectClassName,
    string ManagedTypeName,
    string Layer,
    string Handle);

/// <summary>
/// The four display fields hold one spelling chosen from the group's members, and
/// RepresentativeHandles is a sorted sample of the handles, not all of them.
/// </summary>
public sealed record GardadexUnsupportedObjectDiagnosticGroup(
    string DxfName,
    string ObjectClassName,
    string ManagedTypeName,
    string Layer,
    int Count,
    IReadOnlyList<string> RepresentativeHandles);

/// <summary>
/// Pure grouping/formatting for unsupported-object diagnostics.
/// </summary>
public static class GardadexUnsupportedObjectDiagnostics
{
    public const string Unavailable = "<unavailable>";
    /// <summary>
    /// A group with Count 10 still lists only its first 3 handles in sorted order.
    /// </summary>
    public const int RepresentativeHandleLimit = 3;

    /// <summary>
    /// Each accessor is invoked once inside CaptureValue, so a failing property read becomes the
    /// marker instead of escaping from Capture.
    /// </summary>
    public static GardadexUnsupportedObjectDiagnostic Capture(
        Func<string?> dxfName,
        Func<string?> objectClassName,
        Func<string?> managedTypeName,
        Func<string?> layer,
        Func<string?> handle) => new(
            CaptureValue(dxfName),
            CaptureValue(objectClassName),
            CaptureValue(managedTypeName),
            CaptureValue(layer),
            CaptureValue(handle));

    public static IReadOnlyList<GardadexUnsupportedObjectDiagnosticGroup> Group(
        IReadOnlyList<GardadexUnsupportedObjectDiagnostic> diagnostics)
    {
        if (diagnostics is null)
        {
            throw new ArgumentNullException(nameof(diagnostics));
        }

        // Normalize is applied here as well because a diagnostic can be constructed directly with
        // raw or null values without going through Capture.
        return diagnostics
            .Select(Normalize)
            .GroupBy(item => new GroupKey(
                item.DxfName.ToUpperInvariant(),
                item.ObjectClassName.ToUpperInvariant(),
                item.ManagedTypeName.ToUpperInvariant(),
                item.Layer.ToUpperInvariant()))
            .Select(group =>
            {
                // Handles are ordered ignoring case, with ordinal order as the tie-breaker, so
                // "a1" and "A1" always come out in the same order before the list is cut to the
                // limit.
                return new GardadexUnsupportedObjectDiagnosticGroup(
                    StableDisplay(group.Select(item => item.DxfName)),
                    StableDisplay(group.Select(item => item.ObjectClassName)),
                    StableDisplay(group.Select(item => item.ManagedTypeName)),
                    StableDisplay(group.Select(item => item.Layer)),
                    group.Count(),
                    group.Select(item => item.Handle)
                        .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(value => value, StringComparer.Ordinal)
                        .Take(RepresentativeHandleLimit)
                        .ToArray());
            })
            .OrderBy(group => group.DxfName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.DxfName, StringComparer.Ordinal)
            .ThenBy(group => group.ObjectClassName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.ObjectClassName, StringComparer.Ordinal)
            .ThenBy(group => group.ManagedTypeName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.ManagedTypeName, StringComparer.Ordinal)
            .ThenBy(group => group.Layer, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.Layer, StringComparer.Ordinal)
            .ToArray();
    }

    public static IReadOnlyList<string> Format(
        IReadOnlyList<GardadexUnsupportedObjectDiagnostic> diagnostics)
    {
        var groups = Group(diagnostics);
        // An empty or all-filtered input returns an empty array rather than a header or
        // placeholder line.
        return groups.Count == 0
            ? Array.Empty<string>()
            : groups.Select(Format).ToArray();
    }

    public static string Format(GardadexUnsupportedObjectDiagnosticGroup group)
    {
        if (group is null)
        {
            throw new ArgumentNullException(nameof(group));
        }

        // For example, a group of 2 with handles "1F" and "2A" ends in "Count=2 | Handles=1F,2A";
        // the count uses the invariant culture so its digits never vary by locale.
        return "  DXF=" + group.DxfName +
               " | ObjectClass=" + group.ObjectClassName +
               " | Managed=" + group.ManagedTypeName +
               " | Layer=" + group.Layer +
               " | Count=" + group.Count.ToString(CultureInfo.InvariantCulture) +
               " | Handles=" + string.Join(",", group.RepresentativeHandles);
    }

    private static GardadexUnsupportedObjectDiagnostic Normalize(
        GardadexUnsupportedObjectDiagnostic diagnostic)
    {
        // A null entry becomes an all-marker record, so null entries gather into one group instead
        // of throwing.
        if (diagnostic is null)
        {
            return new GardadexUnsupportedObjectDiagnostic(
                Unavailable,
                Unavailable,
                Unavailable,
                Unavailable,
                Unavailable);
        }

        return new GardadexUnsupportedObjectDiagnostic(
            NormalizeValue(diagnostic.DxfName),
            NormalizeValue(diagnostic.ObjectClassName),
            NormalizeValue(diagnostic.ManagedTypeName),
            NormalizeValue(diagnostic.Layer),
            NormalizeValue(diagnostic.Handle));
    }

    private static string CaptureValue(Func<string?> accessor)
    {
        if (accessor is null)
        {
            return Unavailable;
        }

        // Every exception from the accessor is swallowed, so one unreadable property cannot abort
        // the capture of the other fields.
        try
        {
            return NormalizeValue(accessor());
        }
        catch (Exception)
        {
            return Unavailable;
        }
    }

    private static string NormalizeValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Unavailable;
        }

        // Trimming removes only whitespace, so a lone "\0" survives it and becomes " ", which the
        // check below then turns into the marker; an interior tab in "A\tB" gives "A B".
        var chars = value.Trim()
            .Select(character => char.IsControl(character) ? ' ' : character)
            .ToArray();
        var normalized = new string(chars);
        return string.IsNullOrWhiteSpace(normalized) ? Unavailable : normalized;
    }

    private static string StableDisplay(IEnumerable<string> values)
    {
        // First cannot fail here because every LINQ group holds at least one item.
        return values
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ThenBy(value => value, StringComparer.Ordinal)
            .First();
    }

    /// <summary>
    /// Record value equality lets GroupBy treat keys with equal uppercased fields as the same
    /// group.
    /// </summary>
    private sealed record GroupKey(
        string DxfName,
        string ObjectClassName,
        string ManagedTypeName,
        string Layer);
}
