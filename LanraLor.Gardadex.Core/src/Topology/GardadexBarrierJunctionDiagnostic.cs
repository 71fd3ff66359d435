/*
 * Records one junction between two source segment endpoints, the nearby TIN edges, and how each
 * source decided on each edge, along with derived endpoint separations. Each edge diagnostic
 * carries one decision per source. The junction object computes its separations once in its
 * constructor, while the spanning and omitted edge counts are recounted from the edge list on
 * every access.
 */
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.Topology;

/// <summary>
/// Outcome from one source for one TIN edge; Match is nullable, so readers must check it before
/// use.
/// </summary>
public sealed record GardadexJunctionSourceDecision(
    bool ProductionSpatiallyConsidered,
    bool AcceptedByProduction,
    GardadexTinEdgeMatchDiagnostic? Match,
    string ProductionDecisionReason);

public sealed record GardadexJunctionTinEdgeDiagnostic(
    int EdgeId,
    GardadexPoint3 TinFirst,
    GardadexPoint3 TinSecond,
    double TinEdgeToSourceGapXyDistance,
    double FirstSourceEndpointToTinEdgeXyDistance,
    double SecondSourceEndpointToTinEdgeXyDistance,
    double FirstSourceToMappedTinEndpointXyDistance,
    double SecondSourceToMappedTinEndpointXyDistance,
    bool TinEndpointsMapToSourceEndpoints,
    bool SpansJunction,
    GardadexJunctionSourceDecision FirstSourceDecision,
    GardadexJunctionSourceDecision SecondSourceDecision)
{
    /// <summary>
    /// True only for an edge that spans the junction and that neither source accepted; an edge that
    /// does not span the junction is never counted here, even if both sources rejected it.
    /// </summary>
    public bool OmittedByBothSelectedSources =>
        SpansJunction
        && !FirstSourceDecision.AcceptedByProduction
        && !SecondSourceDecision.AcceptedByProduction;
}

public sealed class GardadexBarrierJunctionDiagnostic
{
    public GardadexBarrierJunctionDiagnostic(
        GardadexCandidateSegment firstSourceSegment,
        GardadexCandidateSegment secondSourceSegment,
        int firstSourceEndpointNumber,
        int secondSourceEndpointNumber,
        GardadexPoint3 firstSourceEndpoint,
        GardadexPoint3 secondSourceEndpoint,
        double horizontalTolerance,
        double verticalTolerance,
        IReadOnlyList<GardadexJunctionTinEdgeDiagnostic> localEdges)
    {
        FirstSourceSegment = firstSourceSegment;
        SecondSourceSegment = secondSourceSegment;
        FirstSourceEndpointNumber = firstSourceEndpointNumber;
        SecondSourceEndpointNumber = secondSourceEndpointNumber;
        FirstSourceEndpoint = firstSourceEndpoint;
        SecondSourceEndpoint = secondSourceEndpoint;
        HorizontalTolerance = horizontalTolerance;
        VerticalTolerance = verticalTolerance;
        LocalEdges = localEdges;
        // For endpoints (0,0,10) and (3,4,12), the XY separation is 5, the Z delta is +2 (second
        // minus first, so it can be negative), and the 3D separation is sqrt(29), about 5.39.
        double dx = secondSourceEndpoint.X - firstSourceEndpoint.X;
        double dy = secondSourceEndpoint.Y - firstSourceEndpoint.Y;
        SourceEndpointXySeparation = Math.Sqrt((dx * dx) + (dy * dy));
        SourceEndpointZDelta = secondSourceEndpoint.Z - firstSourceEndpoint.Z;
        SourceEndpointAbsoluteZSeparation = Math.Abs(SourceEndpointZDelta);
        SourceEndpoint3dSeparation = Math.Sqrt(
            (SourceEndpointXySeparation * SourceEndpointXySeparation)
            + (SourceEndpointZDelta * SourceEndpointZDelta));
    }

    public GardadexCandidateSegment FirstSourceSegment { get; }

    public GardadexCandidateSegment SecondSourceSegment { get; }

    public int FirstSourceEndpointNumber { get; }

    public int SecondSourceEndpointNumber { get; }

    public GardadexPoint3 FirstSourceEndpoint { get; }

    public GardadexPoint3 SecondSourceEndpoint { get; }

    public double SourceEndpointXySeparation { get; }

    public double SourceEndpointZDelta { get; }

    public double SourceEndpointAbsoluteZSeparation { get; }

    public double SourceEndpoint3dSeparation { get; }

    public double HorizontalTolerance { get; }

    public double VerticalTolerance { get; }

    public IReadOnlyList<GardadexJunctionTinEdgeDiagnostic> LocalEdges { get; }

    /// <summary>
    /// The bound is inclusive, so a separation exactly equal to HorizontalTolerance still counts as
    /// meeting.
    /// </summary>
    public bool SourceEndpointsMeetWithinXyTolerance =>
        SourceEndpointXySeparation <= HorizontalTolerance;

    /// <summary>
    /// Omitted edges must also span the junction, so OmittedSpanningTinEdgeCount never exceeds this
    /// count.
    /// </summary>
    public int SpanningTinEdgeCount =>
        LocalEdges.Count(edge => edge.SpansJunction);

    public int OmittedSpanningTinEdgeCount =>
        LocalEdges.Count(edge => edge.OmittedByBothSelectedSources);
}
