/*
 * Carries the plan-curve verdict for each PI span. Each record holds the span's indices, its point
 * counts, its chord and deviation figures, its accumulated turn and the circle-fit values, which
 * stay null when no circle was fitted. The result pairs a success flag and a failure reason with
 * the list of span records.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Gardadex.Core.PaintMap;

public sealed record GardadexFeatureLinePlanSpanCurveAnalysis(
    int PiSegmentIndex,
    int ApiSegmentIndex,
    int ElevationPointCount,
    int DistinctPlanPointCount,
    double ChordLength,
    double MaximumChordDeviation,
    double DeviationTolerance,
    double SignedTurnRadians,
    double? FittedRadius,
    double? MaximumRadialResidual,
    double? RadialResidualTolerance,
    GardadexPlanSpanCurveEvidence Evidence);

public sealed class GardadexFeatureLinePlanSpanCurveAnalysisResult
{
    internal GardadexFeatureLinePlanSpanCurveAnalysisResult(
        bool succeeded,
        string failureReason,
        IReadOnlyList<GardadexFeatureLinePlanSpanCurveAnalysis> spans)
    {
        Succeeded = succeeded;
        FailureReason = failureReason;
        Spans = spans;
    }

    public bool Succeeded { get; }

    public string FailureReason { get; }

    public IReadOnlyList<GardadexFeatureLinePlanSpanCurveAnalysis> Spans { get; }

    /// <summary>
    /// The list is filtered again and a new array built on every access, so a caller that reads it
    /// repeatedly should cache it.
    /// </summary>
    public IReadOnlyList<GardadexFeatureLinePlanSpanCurveAnalysis> CurveCandidates =>
        Spans.Where(span => span.Evidence == GardadexPlanSpanCurveEvidence.CircularCurveCandidate).ToArray();
}
