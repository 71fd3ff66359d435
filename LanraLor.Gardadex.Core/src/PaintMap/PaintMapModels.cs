/*
 * Declares enumerations for paint-map plan-span curve evidence, point location, feature-line curve
 * extraction paths, unresolved rings and gap closure types. Every member carries an explicit
 * integer value.
 */
using LanraLor.Gardadex.Core.Geometry;

namespace LanraLor.Gardadex.Core.PaintMap
{
    public enum GardadexPlanSpanCurveEvidence
    {
        InsufficientPlanPoints = 0,
        StraightWithinTolerance = 1,
        CircularCurveCandidate = 2,
        NonCircularDeviation = 3
    }

    public enum GardadexPlanPointLocation
    {
        Outside = 0,
        Interior = 1,
        Boundary = 2
    }

    public enum GardadexFeatureLineCurveExtractionPath
    {
        TransientExplodeSelective = 0,
        AllPointsCircularSpanFallback = 1,
        IdentityMappedBoundedScanFallback = 2,
        AutoCorridorNativeSampleFallback = 3
    }

    /// <summary>
    /// Internal, so only this assembly can name it.
    /// </summary>
    internal enum GardadexUnresolvedRingDisposition
    {
        Suppress = 0,
        FailClosed = 1
    }

    /// <summary>
    /// Has two closure kinds, numbered 0 and 1.
    /// </summary>
    public enum GardadexGapClosureType
    {
        EndpointEndpoint = 0,
        EndpointSegment = 1
    }
}
