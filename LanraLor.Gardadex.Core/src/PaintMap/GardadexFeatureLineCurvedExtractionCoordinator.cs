/*
 * Merges a primary selective bulge resolution and an optional all-points fallback into one result.
 * When the primary succeeds, its bulges pass through with the TransientExplodeSelective path and
 * zero fallback candidates. The fallback delegate is invoked only when the primary failure reason
 * exactly matches UNIQUE_CANDIDATE_COUNT_MISMATCH, and then only once; every other primary failure
 * is returned unchanged. Whenever the fallback runs, the result keeps the primary failure reason.
 */
using System;
using System.Collections.Generic;

namespace LanraLor.Gardadex.Core.PaintMap
{
    /// <summary>Immutable product of either authoritative extraction path, or the failure that ended it.</summary>
    public sealed record GardadexFeatureLineCurvedExtractionResolution(
        bool Succeeded,
        string? FailureReason,
        IReadOnlyList<double> PiSegmentBulges,
        GardadexFeatureLineCurveExtractionPath? Path,
        int FallbackCandidateCount,
        int CompletedGetBulgeCalls,
        string? PrimaryFailureReason);

    /// <summary>
    /// Synchronously chooses the primary extractor and permits automatic all-points fallback only
    /// when the primary reports a unique candidate count mismatch. Every other primary failure remains terminal.
    /// </summary>
    public static class GardadexFeatureLineCurvedExtractionCoordinator
    {
        /// <summary>
        /// The comparison is ordinal and exact, so a reason that only contains or extends this text
        /// does not trigger the fallback.
        /// </summary>
        private const string EligiblePrimaryFailure = "UNIQUE_CANDIDATE_COUNT_MISMATCH";

        public static GardadexFeatureLineCurvedExtractionResolution Resolve(
            GardadexFeatureLineSelectiveBulgeResolution primary,
            Func<GardadexFeatureLineAllPointsFallbackResolution> fallback)
        {
            if (primary is null) throw new ArgumentNullException(nameof(primary));
            if (fallback is null) throw new ArgumentNullException(nameof(fallback));
            if (primary.Succeeded)
            {
                return new GardadexFeatureLineCurvedExtractionResolution(
                    true, null, primary.PiSegmentBulges, GardadexFeatureLineCurveExtractionPath.TransientExplodeSelective,
                    0, primary.CompletedGetBulgeCalls, null);
            }
            // A null primary reason is also ineligible, and Failed replaces it with
            // UNKNOWN_CURVE_EXTRACTION_FAILURE.
            if (!string.Equals(primary.FailureReason, EligiblePrimaryFailure, StringComparison.Ordinal))
                return Failed(primary.FailureReason, primary.FailureReason);

            // The fallback is only built here, after eligibility is confirmed; there is no catch,
            // so an exception from it propagates to the caller.
            var all = fallback();
            if (!all.Succeeded)
            {
                // The combined reason keeps both failures, for example
                // PRIMARY=UNIQUE_CANDIDATE_COUNT_MISMATCH;ALLPOINTS_FALLBACK= followed by the
                // fallback's own reason.
                return Failed(
                    "PRIMARY=" + primary.FailureReason + ";ALLPOINTS_FALLBACK=" + all.FailureReason,
                    primary.FailureReason, all.CandidateCount, all.CompletedGetBulgeCalls);
            }
            return new GardadexFeatureLineCurvedExtractionResolution(
                true, null, all.PiSegmentBulges, GardadexFeatureLineCurveExtractionPath.AllPointsCircularSpanFallback,
                all.CandidateCount, all.CompletedGetBulgeCalls, primary.FailureReason);
        }

        /// <summary>
        /// On failure Path is null and the bulge list is empty.
        /// </summary>
        private static GardadexFeatureLineCurvedExtractionResolution Failed(
            string? reason, string? primaryReason, int fallbackCandidateCount = 0, int completedBulgeCalls = 0)
            => new GardadexFeatureLineCurvedExtractionResolution(
                false, reason ?? "UNKNOWN_CURVE_EXTRACTION_FAILURE", Array.Empty<double>(), null,
                fallbackCandidateCount, completedBulgeCalls, primaryReason);
    }
}
