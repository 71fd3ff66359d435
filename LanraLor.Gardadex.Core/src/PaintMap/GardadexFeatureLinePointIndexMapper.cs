/*
 * Proves how a feature line's PI vertices and elevation points line up inside one combined point
 * list, then reads bulge values only for the PI spans named as curves. Map matches every PI and
 * elevation point to exactly one combined point within a 3D tolerance. It then checks that the PIs
 * appear in ascending order starting at index 0, and derives for each PI span the API segment
 * where it starts and the API segments it owns. Resolve takes that mapping plus a candidate list,
 * turns each candidate PI span into its starting API segment index and calls the supplied reader
 * once per candidate. Both methods report refusals as result objects carrying a reason code, and
 * throw only for null or out-of-range arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.PaintMap;

/// <summary>
/// Creates a proved mapping between PI segment numbering and feature line
/// ApiSegment numbering. ApiSegments also include elevation points, so this
/// type refuses every ambiguous candidate mapping.
/// </summary>
public static class GardadexFeatureLinePointIndexMapper
{
    /// <summary>
    /// Maps PI spans to API segments and elevation points to their owning PI
    /// spans. Coordinates are matched with an explicit finite 3D tolerance.
    /// </summary>
    public static GardadexFeatureLinePointIndexMapping Map(
        IReadOnlyList<GardadexPoint3> piPoints,
        IReadOnlyList<GardadexPoint3> elevationPoints,
        IReadOnlyList<GardadexPoint3> allPoints,
        bool isClosed,
        double tolerance)
    {
        if (piPoints == null)
        {
            throw new ArgumentNullException(nameof(piPoints));
        }

        if (elevationPoints == null)
        {
            throw new ArgumentNullException(nameof(elevationPoints));
        }

        if (allPoints == null)
        {
            throw new ArgumentNullException(nameof(allPoints));
        }

        // The tolerance must be a finite positive distance. It is squared in Matches, so NaN would
        // make every comparison false and infinity would make every finite comparison true.
        if (!IsFinite(tolerance) || tolerance <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance));
        }

        // A closed line may repeat its first point at the end. Dropping that copy from both lists
        // stops it from matching index 0 a second time, which would trip the ambiguity checks
        // below.
        var pis = NormalizeClosingPoint(piPoints, isClosed, tolerance);
        var all = NormalizeClosingPoint(allPoints, isClosed, tolerance);
        var piSegmentCount = SegmentCount(pis.Count, isClosed);
        var apiSegmentCount = SegmentCount(all.Count, isClosed);
        if (piSegmentCount == 0 || apiSegmentCount == 0)
        {
            return Failed("INSUFFICIENT_POINT_SEQUENCE", piSegmentCount, apiSegmentCount);
        }

        // Every combined point must be either a PI or an elevation point, so the counts must add
        // up; for example, 3 PIs plus 2 elevation points require 5 combined points.
        if (pis.Count + elevationPoints.Count != all.Count)
        {
            return Failed("POINT_COUNT_RECONCILIATION_FAILED", piSegmentCount, apiSegmentCount);
        }

        var piToAll = new int[pis.Count];
        var classificationCounts = new int[all.Count];
        // Each PI must match exactly one combined point. piToAll records where each PI sits, and
        // classificationCounts tallies how many input points claimed each combined point.
        for (var piIndex = 0; piIndex < pis.Count; piIndex++)
        {
            var matches = MatchingIndices(pis[piIndex], all, tolerance);
            if (matches.Length == 0)
            {
                return Failed("PI_POINT_NOT_FOUND_IN_ALLPOINTS", piSegmentCount, apiSegmentCount);
            }

            if (matches.Length != 1)
            {
                return Failed("AMBIGUOUS_PI_POINT_IN_ALLPOINTS", piSegmentCount, apiSegmentCount);
            }

            piToAll[piIndex] = matches[0];
            classificationCounts[matches[0]]++;
        }

        // Elevation points are only counted, not stored. Their positions follow later from the
        // gaps between consecutive PIs.
        foreach (var elevationPoint in elevationPoints)
        {
            var matches = MatchingIndices(elevationPoint, all, tolerance);
            if (matches.Length == 0)
            {
                return Failed(
                    "ELEVATION_POINT_NOT_FOUND_IN_ALLPOINTS",
                    piSegmentCount,
                    apiSegmentCount);
            }

            if (matches.Length != 1)
            {
                return Failed(
                    "AMBIGUOUS_ELEVATION_POINT_IN_ALLPOINTS",
                    piSegmentCount,
                    apiSegmentCount);
            }

            classificationCounts[matches[0]]++;
        }

        // A combined point claimed by both a PI and an elevation point, or claimed by neither,
        // leaves a count other than 1.
        if (classificationCounts.Any(count => count != 1))
        {
            return Failed(
                "ALLPOINT_CLASSIFICATION_NOT_UNIQUE",
                piSegmentCount,
                apiSegmentCount);
        }

        // Span numbering has to begin at API segment 0, so the first PI must be the first combined
        // point.
        if (piToAll[0] != 0)
        {
            return Failed(
                "PI_AND_ALLPOINT_SEQUENCE_ORIGINS_DIFFER",
                piSegmentCount,
                apiSegmentCount);
        }

        // Strictly increasing positions mean the PIs appear in the combined list in the same
        // order. The elevation points lying between two PIs then belong to the span that the first
        // of them opens.
        for (var piIndex = 1; piIndex < piToAll.Length; piIndex++)
        {
            if (piToAll[piIndex] <= piToAll[piIndex - 1])
            {
                return Failed(
                    "PI_ORDER_DOES_NOT_MATCH_ALLPOINT_ORDER",
                    piSegmentCount,
                    apiSegmentCount);
            }
        }

        // An open line has no span after its last PI, so that PI must be the final combined point;
        // otherwise trailing points would have no owner.
        if (!isClosed && piToAll[piToAll.Length - 1] != all.Count - 1)
        {
            return Failed(
                "OPEN_SEQUENCE_DOES_NOT_END_AT_FINAL_PI",
                piSegmentCount,
                apiSegmentCount);
        }

        var spans = new List<GardadexFeatureLinePiSpanIndexMapping>(piSegmentCount);
        var owners = Enumerable.Repeat(-1, apiSegmentCount).ToArray();
        var reconciledElevationPoints = 0;
        // Worked example, open line: PIs A,B,C and combined points A,E1,B,E2,C give piToAll
        // [0,2,4], two PI spans and four API segments. Span 0 owns API 0 to 1 and span 1 owns API
        // 2 to 3, each with one elevation point.
        for (var piIndex = 0; piIndex < piSegmentCount; piIndex++)
        {
            var apiStart = piToAll[piIndex];
            // This wraps to 0 only for the closing span of a closed line, because an open line
            // never iterates from its last PI.
            var nextPiIndex = (piIndex + 1) % pis.Count;
            // The closing span of a closed line runs to all.Count, the return to index 0. For
            // example, combined points A,E1,B,C,E2 give span 2 from API 3 to 5 with one elevation
            // point.
            var apiEnd = piIndex + 1 < pis.Count ? piToAll[piIndex + 1] : all.Count;
            var elevationPointCount = apiEnd - apiStart - 1;
            if (elevationPointCount < 0)
            {
                return Failed("INVALID_PI_SPAN_ORDER", piSegmentCount, apiSegmentCount);
            }

            reconciledElevationPoints += elevationPointCount;
            spans.Add(new GardadexFeatureLinePiSpanIndexMapping(
                piIndex,
                apiStart,
                elevationPointCount,
                pis[piIndex],
                pis[nextPiIndex]));
            // Each API segment in the half-open range from apiStart to apiEnd is owned by this
            // span. A second claim on a segment, or an index past the segment count, fails.
            for (var apiIndex = apiStart; apiIndex < apiEnd; apiIndex++)
            {
                if (apiIndex >= owners.Length || owners[apiIndex] != -1)
                {
                    return Failed("API_SEGMENT_OWNERSHIP_NOT_UNIQUE", piSegmentCount, apiSegmentCount);
                }

                owners[apiIndex] = piIndex;
            }
        }

        // The elevation points implied by the PI gaps must equal the number supplied.
        if (reconciledElevationPoints != elevationPoints.Count)
        {
            return Failed(
                "ELEVATION_POINT_SPAN_RECONCILIATION_FAILED",
                piSegmentCount,
                apiSegmentCount);
        }

        // Any API segment still at -1 was not covered by any span.
        if (owners.Any(owner => owner < 0))
        {
            return Failed("API_SEGMENT_WITHOUT_PI_OWNER", piSegmentCount, apiSegmentCount);
        }

        // On success, Spans has one entry per PI segment in order, and ApiSegmentOwners maps each
        // API segment index to its PI segment index.
        return new GardadexFeatureLinePointIndexMapping(
            true,
            null,
            piSegmentCount,
            apiSegmentCount,
            spans,
            owners);
    }

    /// <summary>
    /// A failure result keeps both segment counts but carries empty spans and owners, so callers
    /// must check Succeeded before indexing them.
    /// </summary>
    private static GardadexFeatureLinePointIndexMapping Failed(
        string reason,
        int piSegmentCount,
        int allPointSegmentCount)
    {
        return new GardadexFeatureLinePointIndexMapping(
            false,
            reason,
            piSegmentCount,
            allPointSegmentCount,
            Array.Empty<GardadexFeatureLinePiSpanIndexMapping>(),
            Array.Empty<int>());
    }

    /// <summary>
    /// Works on a copy, so the caller's list is not changed. It removes only one trailing
    /// duplicate, and only when the line is closed.
    /// </summary>
    private static List<GardadexPoint3> NormalizeClosingPoint(
        IReadOnlyList<GardadexPoint3> source,
        bool isClosed,
        double tolerance)
    {
        var normalized = new List<GardadexPoint3>(source);
        if (isClosed && normalized.Count > 1 &&
            Matches(normalized[0], normalized[normalized.Count - 1], tolerance))
        {
            normalized.RemoveAt(normalized.Count - 1);
        }

        return normalized;
    }

    /// <summary>
    /// Returns every candidate index within tolerance, in ascending order. Callers treat no match
    /// as not found and more than one as ambiguous, so any two combined points closer than the
    /// tolerance cause refusal.
    /// </summary>
    private static int[] MatchingIndices(
        GardadexPoint3 point,
        List<GardadexPoint3> candidates,
        double tolerance)
    {
        var matches = new List<int>();
        for (var index = 0; index < candidates.Count; index++)
        {
            if (Matches(point, candidates[index], tolerance))
            {
                matches.Add(index);
            }
        }

        return matches.ToArray();
    }

    /// <summary>
    /// Compares squared 3D distance against squared tolerance, with no square root. The boundary is
    /// inclusive: offsets (0.3, 0.4, 0) match at tolerance 0.5 because 0.25 ≤ 0.25.
    /// </summary>
    private static bool Matches(GardadexPoint3 first, GardadexPoint3 second, double tolerance)
    {
        var dx = second.X - first.X;
        var dy = second.Y - first.Y;
        var dz = second.Z - first.Z;
        return dx * dx + dy * dy + dz * dz <= tolerance * tolerance;
    }

    /// <summary>
    /// Fewer than two points gives no segments. A closed line of n points has n segments, counting
    /// the one back to the start; an open line has n - 1.
    /// </summary>
    private static int SegmentCount(int pointCount, bool isClosed)
    {
        return pointCount < 2 ? 0 : isClosed ? pointCount : pointCount - 1;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}

/// <summary>
/// Proven geometry indexing between the logical PI sequence and the
/// ApiSegment numbering.
/// </summary>
public sealed class GardadexFeatureLinePointIndexMapping
{
    /// <summary>
    /// Values are stored exactly as given. FailureReason is null when Succeeded is true and holds
    /// one of Map's reason codes otherwise.
    /// </summary>
    internal GardadexFeatureLinePointIndexMapping(
        bool succeeded,
        string failureReason,
        int piSegmentCount,
        int allPointSegmentCount,
        IReadOnlyList<GardadexFeatureLinePiSpanIndexMapping> spans,
        IReadOnlyList<int> apiSegmentOwners)
    {
        Succeeded = succeeded;
        FailureReason = failureReason;
        PiSegmentCount = piSegmentCount;
        AllPointSegmentCount = allPointSegmentCount;
        Spans = spans;
        ApiSegmentOwners = apiSegmentOwners;
    }

    public bool Succeeded { get; }
    public string? FailureReason { get; }
    public int PiSegmentCount { get; }
    public int AllPointSegmentCount { get; }
    public IReadOnlyList<GardadexFeatureLinePiSpanIndexMapping> Spans { get; }
    /// <summary>
    /// Indexed by API segment; each value is the index of the owning PI segment.
    /// </summary>
    public IReadOnlyList<int> ApiSegmentOwners { get; }
}

/// <summary>
/// One zero-based PI span and the zero-based ApiSegment at which that span
/// starts.
/// </summary>
public sealed record GardadexFeatureLinePiSpanIndexMapping(
    int PiSegmentIndex,
    int ApiSegmentIndex,
    int ElevationPointCount,
    GardadexPoint3 Start,
    GardadexPoint3 End);

/// <summary>
/// Result of discovering which PI segments are curve candidates.
/// </summary>
public sealed record GardadexFeatureLineCurveCandidateDiscovery(
    bool Succeeded,
    string? FailureReason,
    IReadOnlyList<int> CandidatePiSegments)
{
    /// <summary>
    /// A passing discovery must supply a list, even an empty one. A null list throws rather than
    /// counting as a success with no candidates.
    /// </summary>
    public static GardadexFeatureLineCurveCandidateDiscovery Passed(
        IReadOnlyList<int> candidatePiSegments)
    {
        return new GardadexFeatureLineCurveCandidateDiscovery(
            true,
            null,
            candidatePiSegments ?? throw new ArgumentNullException(nameof(candidatePiSegments)));
    }

    /// <summary>
    /// A failed discovery always carries a reason and an empty candidate list.
    /// </summary>
    public static GardadexFeatureLineCurveCandidateDiscovery Failed(string reason)
    {
        return new GardadexFeatureLineCurveCandidateDiscovery(
            false,
            reason ?? throw new ArgumentNullException(nameof(reason)),
            Array.Empty<int>());
    }
}

/// <summary>
/// One proved nonzero curve. Indices are zero-based.
/// </summary>
public sealed record GardadexFeatureLineResolvedCurve(
    int PiSegmentIndex,
    int ApiSegmentIndex,
    double Bulge);

/// <summary>
/// Selective GetBulge result. Only candidate ApiSegments are queried and no
/// bulges are attributed to other segments.
/// </summary>
public sealed class GardadexFeatureLineSelectiveBulgeResolution
{
    /// <summary>
    /// PiSegmentBulges is indexed by PI segment and is empty on failure. CompletedGetBulgeCalls
    /// counts the reader calls that returned before any refusal.
    /// </summary>
    internal GardadexFeatureLineSelectiveBulgeResolution(
        bool succeeded,
        string failureReason,
        IReadOnlyList<double> piSegmentBulges,
        IReadOnlyList<GardadexFeatureLineResolvedCurve> curves,
        int completedGetBulgeCalls)
    {
        Succeeded = succeeded;
        FailureReason = failureReason;
        PiSegmentBulges = piSegmentBulges;
        Curves = curves;
        CompletedGetBulgeCalls = completedGetBulgeCalls;
    }

    public bool Succeeded { get; }
    public string? FailureReason { get; }
    public IReadOnlyList<double> PiSegmentBulges { get; }
    public IReadOnlyList<GardadexFeatureLineResolvedCurve> Curves { get; }
    public int CompletedGetBulgeCalls { get; }
}

/// <summary>
/// Calls GetBulge only for proved candidate segments. The resolver refuses
/// incomplete, non-one-to-one, duplicate, high-index, or zero-bulge evidence.
/// It never calls GetBulge on PiSegmentIndex + 1 as a fallback.
/// </summary>
public static class GardadexFeatureLineSelectiveBulgeResolver
{
    /// <summary>
    /// A bulge whose magnitude is at or below this value counts as zero and is refused, because
    /// every candidate must resolve to a nonzero curve.
    /// </summary>
    private const double NonzeroBulgeTolerance = 1e-12;

    public static GardadexFeatureLineSelectiveBulgeResolution Resolve(
        int declaredCurveCount,
        GardadexFeatureLinePointIndexMapping pointMapping,
        GardadexFeatureLineCurveCandidateDiscovery discovery,
        Func<int, double> readBulge)
    {
        if (declaredCurveCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(declaredCurveCount));
        }

        if (pointMapping == null)
        {
            throw new ArgumentNullException(nameof(pointMapping));
        }

        if (discovery == null)
        {
            throw new ArgumentNullException(nameof(discovery));
        }

        if (readBulge == null)
        {
            throw new ArgumentNullException(nameof(readBulge));
        }

        // Upstream failures pass through as the prefix followed by the original reason code.
        if (!pointMapping.Succeeded)
        {
            return Failed("PI_TO_API_ORDERED_POINT_MAP_FAILED:" + pointMapping.FailureReason);
        }

        if (!discovery.Succeeded)
        {
            return Failed("TRANSIENT_CURVE_DISCOVERY_FAILED:" + discovery.FailureReason);
        }

        // Duplicates are found by comparing the raw count with the distinct count; candidates [2,
        // 2, 5] give 2 distinct values out of 3 and are refused. The sorted distinct list also
        // fixes the reader calls to ascending PI order.
        var orderedCandidates = discovery.CandidatePiSegments.ToArray();
        var candidateIndices = orderedCandidates.Distinct().OrderBy(index => index).ToArray();
        if (candidateIndices.Length != orderedCandidates.Length)
        {
            return Failed("CURVE_CANDIDATE_MAPPING_NOT_UNIQUE");
        }

        // The number of unique candidates must equal the declared curve count exactly, neither
        // more nor fewer.
        if (candidateIndices.Length != declaredCurveCount)
        {
            return Failed("UNIQUE_CANDIDATE_COUNT_MISMATCH");
        }

        var bulgeCalls = new List<(int PiIndex, int ApiIndex)>(candidateIndices.Length);
        foreach (var index in candidateIndices)
        {
            // A candidate must name an existing PI span. A negative or too-high index is refused
            // before any reader call is made.
            if (index < 0 || index >= pointMapping.Spans.Count)
            {
                return Failed("CURVE_CANDIDATE_PI_INDEX_OUT_OF_RANGE");
            }

            // The reader receives the API segment where the PI span starts, not the PI index. With
            // spans starting at API 0 and 2, candidate PI 1 is read at API 2.
            bulgeCalls.Add((index, pointMapping.Spans[index].ApiSegmentIndex));
        }

        // No two candidates may resolve to the same API segment, so each reader call is attributed
        // to exactly one PI span.
        if (bulgeCalls.Select(mapping => mapping.ApiIndex).Distinct().Count() != bulgeCalls.Count)
        {
            return Failed("PI_TO_API_MAPPING_NOT_UNIQUE");
        }

        // Segments that are not candidates keep a bulge of 0 in this array.
        var perSegmentBulges = new double[pointMapping.PiSegmentCount];
        var curves = new List<GardadexFeatureLineResolvedCurve>(bulgeCalls.Count);
        var completed = 0;
        foreach (var call in bulgeCalls)
        {
            double bulge;
            // An exception from the reader stops resolution. Its message is added to the reason,
            // and completed reports how many earlier calls returned.
            try
            {
                bulge = readBulge(call.ApiIndex);
                completed++;
            }
            catch (Exception exception)
            {
                return Failed(
                    "SELECTIVE_GETBULGE_FAILED_AT_API_INDEX_" +
                    call.ApiIndex + ":" + exception.Message,
                    completed);
            }

            if (double.IsNaN(bulge) || double.IsInfinity(bulge))
            {
                return Failed(
                    "SELECTIVE_GETBULGE_NONFINITE_RESULT_AT_API_INDEX_" +
                    call.ApiIndex,
                    completed);
            }

            // A candidate that reads as straight is refused rather than recorded as a curve with
            // no bulge.
            if (Math.Abs(bulge) <= NonzeroBulgeTolerance)
            {
                return Failed(
                    "SELECTIVE_GETBULGE_ZERO_RESULT_AT_API_INDEX_" + call.ApiIndex,
                    completed);
            }

            perSegmentBulges[call.PiIndex] = bulge;
            curves.Add(new GardadexFeatureLineResolvedCurve(
                call.PiIndex,
                call.ApiIndex,
                bulge));
        }

        // Confirms that every declared curve produced both a completed call and a resolved curve
        // before success is reported.
        if (completed != declaredCurveCount ||
            curves.Count != declaredCurveCount)
        {
            return Failed("SELECTIVE_GETBULGE_INCOMPLETE", completed);
        }

        return new GardadexFeatureLineSelectiveBulgeResolution(
            true,
            null,
            perSegmentBulges,
            curves,
            completed);
    }

    /// <summary>
    /// The completed count defaults to 0 for refusals that happen before any reader call is made.
    /// </summary>
    private static GardadexFeatureLineSelectiveBulgeResolution Failed(
        string reason,
        int completedCalls = 0)
    {
        return new GardadexFeatureLineSelectiveBulgeResolution(
            false,
            reason,
            Array.Empty<double>(),
            Array.Empty<GardadexFeatureLineResolvedCurve>(),
            completedCalls);
    }
}
