/*
 * Builds PI-indexed bulge and curve arrays from AllPoints only when geometry, declared radii and
 * bulges all agree; otherwise it returns a failed resolution with empty arrays. Resolve runs the
 * plan-span analyzer and requires exactly the declared number of circular candidates, each with a
 * fitted radius. It then reads every declared radius through the callback, matches fitted to
 * declared radii as multisets, and hands both to the bounded bulge resolver. The resolution
 * records how far it got: candidate count and completed radius and bulge calls, on failure too.
 */
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.PaintMap;

/// <summary>All-or-nothing PI-indexed radius and bulge arrays from the AllPoints fallback.</summary>
public sealed class GardadexFeatureLineAllPointsFallbackResolution
{
    internal GardadexFeatureLineAllPointsFallbackResolution(
        bool succeeded, string? failureReason,
        IReadOnlyList<double> piSegmentBulges, IReadOnlyList<GardadexFeatureLineResolvedCurve> curves,
        int candidateCount, int completedGetCurveRadiusCalls, int completedGetBulgeCalls)
    {
        Succeeded = succeeded;
        FailureReason = failureReason;
        PiSegmentBulges = piSegmentBulges;
        Curves = curves;
        CandidateCount = candidateCount;
        CompletedGetCurveRadiusCalls = completedGetCurveRadiusCalls;
        CompletedGetBulgeCalls = completedGetBulgeCalls;
    }
    /// <summary>
    /// Results built by Failed pair false with a reason and empty arrays, while the counters still
    /// report progress.
    /// </summary>
    public bool Succeeded { get; }
    public string? FailureReason { get; }
    public IReadOnlyList<double> PiSegmentBulges { get; }
    public IReadOnlyList<GardadexFeatureLineResolvedCurve> Curves { get; }
    public int CandidateCount { get; }
    public int CompletedGetCurveRadiusCalls { get; }
    public int CompletedGetBulgeCalls { get; }
}

/// <summary>Resolves the independent PI-indexed fallback only after full AllPoints/radius/bulge agreement.</summary>
public static class GardadexFeatureLineAllPointsFallbackResolver
{
    public static GardadexFeatureLineAllPointsFallbackResolution Resolve(
        int declaredCurveCount, IReadOnlyList<GardadexPoint3> allPoints,
        GardadexFeatureLinePointIndexMapping pointMapping, bool isClosed, double pointTolerance,
        Func<int, double> readCurveRadius, Func<int, double> readBulge)
    {
        // Only argument errors throw; every later problem becomes a failed resolution.
        if (declaredCurveCount <= 0) throw new ArgumentOutOfRangeException(nameof(declaredCurveCount));
        if (allPoints is null) throw new ArgumentNullException(nameof(allPoints));
        if (pointMapping is null) throw new ArgumentNullException(nameof(pointMapping));
        if (readCurveRadius is null) throw new ArgumentNullException(nameof(readCurveRadius));
        if (readBulge is null) throw new ArgumentNullException(nameof(readBulge));

        var geometry = GardadexFeatureLinePlanSpanCurveAnalyzer.Analyze(
            allPoints, pointMapping, isClosed, pointTolerance);
        // The analyzer's own reason follows a prefix, so the failing stage stays visible.
        if (!geometry.Succeeded)
            return Failed("ALLPOINTS_PI_SPAN_ANALYSIS_FAILED:" + geometry.FailureReason);
        // Candidates are put in PI-span order, and the fitted radii passed on below follow that
        // order; the declared radii follow getter ordinals.
        var candidates = geometry.CurveCandidates
            .OrderBy(candidate => candidate.PiSegmentIndex)
            .ToArray();
        // These checks run before any callback, so failures here report zero completed calls.
        if (candidates.Length != declaredCurveCount)
            return Failed("ALLPOINTS_CIRCULAR_CANDIDATE_COUNT_MISMATCH", candidates.Length);
        if (candidates.Any(candidate => !candidate.FittedRadius.HasValue))
            return Failed("ALLPOINTS_FITTED_RADIUS_NOT_AVAILABLE", candidates.Length);

        var declaredRadii = new double[declaredCurveCount];
        int completedRadiusCalls = 0;
        // Ordinals run from 0 to declaredCurveCount - 1, and the counter rises only after a call
        // returns. An exception at ordinal 2 therefore reports 2 completed calls and a reason
        // ending in that exception's message.
        for (int ordinal = 0; ordinal < declaredCurveCount; ordinal++)
        {
            try
            {
                declaredRadii[ordinal] = readCurveRadius(ordinal);
                completedRadiusCalls++;
            }
            catch (Exception exception)
            {
                return Failed(
                    "GETCURVERADIUS_FAILED_AT_ORDINAL_" + ordinal + ":" + exception.Message,
                    candidates.Length, completedRadiusCalls);
            }
        }

        // The radii are matched by value, not position, because nothing here ties getter ordinals
        // to PI order.
        var radiusMatching = GardadexFeatureLineRadiusMultisetReconciler.Reconcile(
            candidates.Select(candidate => candidate.FittedRadius!.Value).ToArray(), declaredRadii);
        if (!radiusMatching.Succeeded)
        {
            return Failed(
                radiusMatching.FailureReason ?? "UNKNOWN_RADIUS_RECONCILIATION_FAILURE",
                candidates.Length, completedRadiusCalls);
        }

        // Bulges are read only after the radii reconcile. The bulge resolver's completed call
        // count is carried into a failure as well.
        var bounded = GardadexFeatureLineBoundedBulgeResolver.Resolve(
            allPoints, pointMapping, isClosed, pointTolerance, candidates, radiusMatching, readBulge);
        if (!bounded.Succeeded)
        {
            return Failed(
                "ALLPOINTS_BOUNDED_AUTHORITATIVE_" + bounded.FailureReason,
                candidates.Length, completedRadiusCalls, bounded.CompletedGetBulgeCalls);
        }

        return new GardadexFeatureLineAllPointsFallbackResolution(
            true, null, bounded.PiSegmentBulges, bounded.Curves,
            candidates.Length, completedRadiusCalls, bounded.CompletedGetBulgeCalls);
    }

    private static GardadexFeatureLineAllPointsFallbackResolution Failed(
        string reason, int candidateCount = 0,
        int completedRadiusCalls = 0, int completedBulgeCalls = 0) =>
        new(false, reason, Array.Empty<double>(), Array.Empty<GardadexFeatureLineResolvedCurve>(),
            candidateCount, completedRadiusCalls, completedBulgeCalls);
}
