/*
 * Checks each proven circular Pi span against the point mapping and its radius match, then reads
 * API bulges through the caller's reader and checks every nonzero bulge against the span geometry,
 * returning an all-or-nothing result. Resolve first validates all inputs and builds one
 * BoundedSpan per candidate, adding up the span lengths as the exhaustive read count. If that
 * total is above 64, ResolveAtDistinctProvenSpanStarts takes over and reads only one bulge per
 * span, at its start. Each failure goes through Failed, which returns empty bulges and curves
 * together with the number of reads that had completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.PaintMap
{
    /// <summary>Immutable all-or-nothing result of bounded API-bulge reconciliation.</summary>
    public sealed class GardadexFeatureLineBoundedBulgeResolution
    {
        internal GardadexFeatureLineBoundedBulgeResolution(
            bool succeeded,
            string? failureReason,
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
        /// <summary>
        /// On success this has PiSegmentCount entries, with each resolved bulge stored at its
        /// candidate's Pi index and 0.0 at every other index; on failure it is empty.
        /// </summary>
        public IReadOnlyList<double> PiSegmentBulges { get; }
        public IReadOnlyList<GardadexFeatureLineResolvedCurve> Curves { get; }
        /// <summary>
        /// Counts only reads that returned a value; a read that throws is not included.
        /// </summary>
        public int CompletedGetBulgeCalls { get; }
    }

    /// <summary>
    /// Resolves only already-proven circular Pi spans. Each API bulge is read once through the
    /// supplied reader, without retry; when the exhaustive read would exceed the call cap, only
    /// the distinct proven span starts are read.
    /// </summary>
    public static class GardadexFeatureLineBoundedBulgeResolver
    {
        /// <summary>
        /// In the exhaustive path this cap is compared with the summed span lengths; in the
        /// start-only path it is compared with the number of spans.
        /// </summary>
        public const int MaximumGetBulgeCalls = 64;
        /// <summary>
        /// Bulges with an absolute value at or below this count as zero, meaning a straight API
        /// segment.
        /// </summary>
        private const double NonzeroBulgeTolerance = 1e-12;

        public static GardadexFeatureLineBoundedBulgeResolution Resolve(
            IReadOnlyList<GardadexPoint3> allPoints,
            GardadexFeatureLinePointIndexMapping pointMapping,
            bool isClosed,
            double pointTolerance,
            IReadOnlyList<GardadexFeatureLinePlanSpanCurveAnalysis> candidates,
            GardadexFeatureLineRadiusReconciliation radiusReconciliation,
            Func<int, double> readBulge)
        {
            if (allPoints is null) throw new ArgumentNullException(nameof(allPoints));
            if (pointMapping is null) throw new ArgumentNullException(nameof(pointMapping));
            if (candidates is null) throw new ArgumentNullException(nameof(candidates));
            if (radiusReconciliation is null) throw new ArgumentNullException(nameof(radiusReconciliation));
            if (readBulge is null) throw new ArgumentNullException(nameof(readBulge));

            // Upstream failures end the run at once, and the returned reason carries the upstream
            // reason after a colon.
            if (!pointMapping.Succeeded)
                return Failed("PI_TO_API_ORDERED_POINT_MAP_FAILED:" + pointMapping.FailureReason);
            if (!radiusReconciliation.Succeeded)
                return Failed("RADIUS_RECONCILIATION_NOT_AVAILABLE:" + radiusReconciliation.FailureReason);
            if (candidates.Count == 0)
                return Failed("NO_PROVEN_CIRCULAR_PI_SPANS");
            // Candidates and radius matches must pair one to one: below, each candidate must own
            // exactly one match whose FittedIndex equals the candidate's position in the list.
            if (radiusReconciliation.Matches.Count != candidates.Count)
                return Failed("CANDIDATE_RADIUS_MATCH_COUNT_MISMATCH");

            var spans = new List<BoundedSpan>(candidates.Count);
            var locatedIndices = new HashSet<int>();
            int exhaustiveCallCount = 0;
            for (int candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
            {
                var candidate = candidates[candidateIndex];
                if (candidate.PiSegmentIndex < 0 || candidate.PiSegmentIndex >= pointMapping.Spans.Count)
                    return Failed("CANDIDATE_PI_INDEX_OUT_OF_RANGE");
                // HashSet.Add returns false for a Pi index already seen, so two candidates that
                // name the same Pi span fail the run.
                if (!locatedIndices.Add(candidate.PiSegmentIndex))
                    return Failed("DUPLICATE_PROVEN_CIRCULAR_PI_SPAN_" + candidate.PiSegmentIndex);

                var matches = radiusReconciliation.Matches.Where(match => match.FittedIndex == candidateIndex).ToArray();
                if (matches.Length != 1)
                    return Failed("CANDIDATE_RADIUS_MATCH_NOT_UNIQUE_" + candidate.PiSegmentIndex);

                var mappedSpan = pointMapping.Spans[candidate.PiSegmentIndex];
                int start = mappedSpan.ApiSegmentIndex;
                // A span covers its elevation points plus one more API segment; for example,
                // ApiSegmentIndex 5 with 2 elevation points gives length 3, so it covers API
                // segments 5, 6 and 7, and endExclusive is 8.
                int length = mappedSpan.ElevationPointCount + 1;
                int endExclusive = start + length;
                // The range must fit inside the API segment count, so the owner lookups below stay
                // in bounds.
                if (start < 0 || length <= 0 || endExclusive > pointMapping.AllPointSegmentCount)
                    return Failed("INVALID_PROVEN_CIRCULAR_PI_SPAN_RANGE_" + candidate.PiSegmentIndex);
                for (int index = start; index < endExclusive; index++)
                {
                    // Every API segment in the range must belong to this candidate's Pi span, so
                    // no read lands on a segment of another span.
                    if (pointMapping.ApiSegmentOwners[index] != candidate.PiSegmentIndex)
                        return Failed("PROVEN_CIRCULAR_PI_SPAN_OWNERSHIP_MISMATCH_" + candidate.PiSegmentIndex);
                }
                // The exhaustive count is the total of all span lengths; for example, 10 spans of
                // length 7 give 70, which is above 64 and selects the start-only path.
                exhaustiveCallCount += length;
                spans.Add(new BoundedSpan(candidate, matches[0], start, endExclusive));
            }

            if (exhaustiveCallCount > MaximumGetBulgeCalls)
                return ResolveAtDistinctProvenSpanStarts(
                    allPoints,
                    pointMapping,
                    isClosed,
                    pointTolerance,
                    spans,
                    exhaustiveCallCount,
                    readBulge);

            // Filled only at candidate Pi indices; every other entry keeps its default of 0.0.
            var bulges = new double[pointMapping.PiSegmentCount];
            var curves = new List<GardadexFeatureLineResolvedCurve>(candidates.Count);
            int completedCalls = 0;
            foreach (var span in spans)
            {
                var nonzero = new List<(int ApiSegmentIndex, double Bulge)>();
                for (int index = span.Start; index < span.EndExclusive; index++)
                {
                    double bulge;
                    // Each index is read once, with no retry; an exception becomes a failure that
                    // includes the exception message, and the failed read is not counted.
                    try
                    {
                        bulge = readBulge(index);
                        completedCalls++;
                    }
                    catch (Exception exception)
                    {
                        return Failed(
                            "BOUNDED_GETBULGE_FAILED_AT_API_INDEX_" + index + ":" + exception.Message,
                            completedCalls);
                    }
                    if (double.IsNaN(bulge) || double.IsInfinity(bulge))
                        return Failed(
                            "BOUNDED_GETBULGE_NONFINITE_RESULT_AT_API_INDEX_" + index,
                            completedCalls);
                    // Near-zero bulges are skipped, because exactly one nonzero bulge must mark
                    // the arc inside the span.
                    if (Math.Abs(bulge) <= NonzeroBulgeTolerance) continue;
                    nonzero.Add((index, bulge));
                    // A second nonzero bulge ends the run at once, and the rest of the span is not
                    // read.
                    if (nonzero.Count > 1)
                        return Failed(
                            "MULTIPLE_NONZERO_AUTHORITATIVE_BULGES_IN_PI_SPAN_" + span.Candidate.PiSegmentIndex,
                            completedCalls);
                }
                if (nonzero.Count == 0)
                    return Failed(
                        "NO_NONZERO_AUTHORITATIVE_BULGE_IN_PI_SPAN_" + span.Candidate.PiSegmentIndex,
                        completedCalls);

                // Exactly one nonzero bulge remains here, together with the API index where it was
                // read.
                var selected = nonzero[0];
                // The bulge must agree with the candidate's plan geometry and with the declared
                // radius of its match before it is accepted.
                var geometry = GardadexFeatureLineBulgeGeometryReconciler.Reconcile(
                    allPoints,
                    pointMapping,
                    isClosed,
                    pointTolerance,
                    span.Candidate,
                    span.RadiusMatch.DeclaredRadius,
                    selected.Bulge);
                if (!geometry.Succeeded)
                    return Failed(
                        "AUTHORITATIVE_BULGE_GEOMETRY_MISMATCH_AT_API_INDEX_" + selected.ApiSegmentIndex + ":" + geometry.FailureReason,
                        completedCalls);

                bulges[span.Candidate.PiSegmentIndex] = selected.Bulge;
                // The curve records both the Pi span and the API segment that carried the bulge.
                curves.Add(new GardadexFeatureLineResolvedCurve(
                    span.Candidate.PiSegmentIndex, selected.ApiSegmentIndex, selected.Bulge));
            }

            // Success requires that every planned read completed and that every candidate produced
            // one curve.
            if (completedCalls != exhaustiveCallCount || curves.Count != candidates.Count)
                return Failed("BOUNDED_AUTHORITATIVE_BULGE_RECONCILIATION_INCOMPLETE", completedCalls);
            return new GardadexFeatureLineBoundedBulgeResolution(true, null, bulges, curves, completedCalls);
        }

        /// <summary>
        /// Gives up exhaustive reading and reads one bulge per span, at its Start, so the number of
        /// reads equals the number of spans; each span's arc must then begin at its first API
        /// segment.
        /// </summary>
        private static GardadexFeatureLineBoundedBulgeResolution ResolveAtDistinctProvenSpanStarts(
            IReadOnlyList<GardadexPoint3> allPoints,
            GardadexFeatureLinePointIndexMapping pointMapping,
            bool isClosed,
            double pointTolerance,
            IReadOnlyList<BoundedSpan> spans,
            int exhaustiveCallCount,
            Func<int, double> readBulge)
        {
            // When one read per span would still be above the cap, the run fails before any read;
            // the reason records both the span count and the exhaustive count.
            if (spans.Count > MaximumGetBulgeCalls)
                return Failed(
                    "PROVEN_SPAN_START_GETBULGE_CALL_CAP_EXCEEDED:" + spans.Count +
                    ">" + MaximumGetBulgeCalls + ";EXHAUSTIVE_CALL_COUNT=" + exhaustiveCallCount);

            // Each span start must be distinct, so no API index is read twice.
            var starts = new HashSet<int>();
            foreach (var span in spans)
                if (!starts.Add(span.Start))
                    return Failed("DUPLICATE_PROVEN_CIRCULAR_API_SPAN_START_" + span.Start);

            var bulges = new double[pointMapping.PiSegmentCount];
            var curves = new List<GardadexFeatureLineResolvedCurve>(spans.Count);
            int completedCalls = 0;
            foreach (var span in spans)
            {
                double bulge;
                try
                {
                    bulge = readBulge(span.Start);
                    completedCalls++;
                }
                catch (Exception exception)
                {
                    return Failed(
                        "PROVEN_SPAN_START_GETBULGE_FAILED_AT_API_INDEX_" + span.Start + ":" + exception.Message,
                        completedCalls);
                }
                if (double.IsNaN(bulge) || double.IsInfinity(bulge))
                    return Failed(
                        "PROVEN_SPAN_START_GETBULGE_NONFINITE_RESULT_AT_API_INDEX_" + span.Start,
                        completedCalls);
                // A zero bulge at the start cannot show where the span's arc is without reading
                // the whole span, and that read is over the cap, so the run fails with a
                // cap-exceeded reason.
                if (Math.Abs(bulge) <= NonzeroBulgeTolerance)
                    return Failed(
                        "BOUNDED_GETBULGE_CALL_CAP_EXCEEDED:" + exhaustiveCallCount +
                        ">" + MaximumGetBulgeCalls + ";NO_NONZERO_AUTHORITY_AT_PROVEN_SPAN_START_" + span.Start,
                        completedCalls);

                var geometry = GardadexFeatureLineBulgeGeometryReconciler.Reconcile(
                    allPoints,
                    pointMapping,
                    isClosed,
                    pointTolerance,
                    span.Candidate,
                    span.RadiusMatch.DeclaredRadius,
                    bulge);
                if (!geometry.Succeeded)
                    return Failed(
                        "PROVEN_SPAN_START_BULGE_GEOMETRY_MISMATCH_AT_API_INDEX_" +
                        span.Start + ":" + geometry.FailureReason,
                        completedCalls);

                bulges[span.Candidate.PiSegmentIndex] = bulge;
                // The span start is recorded as the API segment that carries the bulge.
                curves.Add(new GardadexFeatureLineResolvedCurve(
                    span.Candidate.PiSegmentIndex, span.Start, bulge));
            }

            // Success requires one completed read and one curve for each span.
            if (completedCalls != spans.Count || curves.Count != spans.Count)
                return Failed("PROVEN_SPAN_START_AUTHORITATIVE_BULGE_RECONCILIATION_INCOMPLETE", completedCalls);
            return new GardadexFeatureLineBoundedBulgeResolution(true, null, bulges, curves, completedCalls);
        }

        /// <summary>
        /// The call count defaults to 0 for failures that occur before any read.
        /// </summary>
        private static GardadexFeatureLineBoundedBulgeResolution Failed(string reason, int completedCalls = 0)
            => new GardadexFeatureLineBoundedBulgeResolution(
                false, reason, Array.Empty<double>(), Array.Empty<GardadexFeatureLineResolvedCurve>(), completedCalls);

        /// <summary>
        /// Pairs a candidate with its single radius match and the half-open API segment range
        /// [Start, EndExclusive) it owns.
        /// </summary>
        private sealed record BoundedSpan(
            GardadexFeatureLinePlanSpanCurveAnalysis Candidate,
            GardadexFeatureLineRadiusMatch RadiusMatch,
            int Start,
            int EndExclusive);
    }
}
