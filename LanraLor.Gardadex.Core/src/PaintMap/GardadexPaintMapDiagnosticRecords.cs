using System.Collections.Generic;
using System.Linq;

using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.PaintMap;

public sealed record GardadexLocalPlanEdgeDiagnostic(
    int CellId,
    GardadexPoint2 Start,
    GardadexPoint2 End,
    GardadexPlanSourceKey Source,
    bool IsFeatureLine,
    bool IsCurveChord,
    bool IsAutomaticClosure,
    bool TouchesTriangle,
    double DistanceToTriangle);

public sealed record GardadexNearbyClosureDiagnostic(
    int ClosureNumber,
    GardadexGapClosureType Type,
    GardadexPoint2 Start,
    GardadexPoint2 End,
    double DistanceToTriangle);

public sealed record GardadexTinPerimeterDiagnostic(
    int EdgeId,
    GardadexPoint2 Start,
    GardadexPoint2 End,
    double DistanceFromCentroid,
    double DistanceToTriangle);

public sealed record GardadexNearbyDanglingEndpointDiagnostic(
    GardadexPoint2 Position,
    IReadOnlyList<GardadexPlanEndpointReference> SourceReferences,
    double DistanceToTriangle);

public sealed class GardadexUnclassifiedTriangleDiagnostic
{
    /// <summary>
    /// The constructor is internal, so instances are created only within this assembly. The lists
    /// are stored as the references passed in, without copying.
    /// </summary>
    internal GardadexUnclassifiedTriangleDiagnostic(
        int triangleId,
        GardadexTriangle triangle,
        double triangleArea,
        GardadexPlanCellLocation centroidOwner,
        IReadOnlyList<GardadexTriangleCellOverlap> cells,
        IReadOnlyList<GardadexLocalPlanEdgeDiagnostic> localPlanEdges,
        GardadexTinPerimeterDiagnostic? nearestTinPerimeterEdge,
        IReadOnlyList<GardadexTinPerimeterDiagnostic> nearbyPerimeterEdges,
        IReadOnlyList<GardadexNearbyDanglingEndpointDiagnostic> nearbyDanglingEndpoints,
        IReadOnlyList<GardadexNearbyClosureDiagnostic> nearbyClosures,
        double localSearchRadius,
        bool triangleTouchesTinPerimeter,
        bool? tinPerimeterContributesEffectiveLocalBoundary)
    {
        TriangleId = triangleId;
        Triangle = triangle;
        TriangleArea = triangleArea;
        CentroidOwner = centroidOwner;
        Cells = cells;
        LocalPlanEdges = localPlanEdges;
        NearestTinPerimeterEdge = nearestTinPerimeterEdge;
        NearbyPerimeterEdges = nearbyPerimeterEdges;
        NearbyDanglingEndpoints = nearbyDanglingEndpoints;
        NearbyClosures = nearbyClosures;
        LocalSearchRadius = localSearchRadius;
        TriangleTouchesTinPerimeter = triangleTouchesTinPerimeter;
        TinPerimeterContributesEffectiveLocalBoundary =
            tinPerimeterContributesEffectiveLocalBoundary;
    }

    public int TriangleId { get; }

    public GardadexTriangle Triangle { get; }

    /// <summary>
    /// Derived from Triangle on every access rather than stored.
    /// </summary>
    public GardadexPoint2 Centroid => Triangle.Centroid2D;

    public double TriangleArea { get; }

    public GardadexPlanCellLocation CentroidOwner { get; }

    public IReadOnlyList<GardadexTriangleCellOverlap> Cells { get; }

    public IReadOnlyList<GardadexLocalPlanEdgeDiagnostic> LocalPlanEdges { get; }

    public GardadexTinPerimeterDiagnostic? NearestTinPerimeterEdge { get; }

    public IReadOnlyList<GardadexTinPerimeterDiagnostic> NearbyPerimeterEdges { get; }

    public IReadOnlyList<GardadexNearbyDanglingEndpointDiagnostic>
        NearbyDanglingEndpoints
    { get; }

    public IReadOnlyList<GardadexNearbyClosureDiagnostic> NearbyClosures { get; }

    public double LocalSearchRadius { get; }

    public bool TriangleTouchesTinPerimeter { get; }

    /// <summary>
    /// Nullable, so null is a third state that is kept separate from false.
    /// </summary>
    public bool? TinPerimeterContributesEffectiveLocalBoundary { get; }

    /// <summary>
    /// Only cells with positive overlap area qualify, so a cell that merely touches the triangle is
    /// never chosen. Ties on area go to the lowest CellId, which keeps the choice stable. The
    /// result is null when no cell has positive overlap.
    /// </summary>
    public GardadexTriangleCellOverlap? MaximumOverlapCell
    {
        get
        {
            return Cells
                .Where(static item => item.OverlapArea > 0d)
                .OrderByDescending(item => item.OverlapArea)
                .ThenBy(item => item.CellId)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// Selects by TouchesTriangle rather than by area, so this can include cells that
    /// MaximumOverlapCell skips. Each access builds a new array ordered by CellId.
    /// </summary>
    public IReadOnlyList<GardadexTriangleCellOverlap> AnyOverlapCells =>
        Cells
            .Where(static item => item.TouchesTriangle)
            .OrderBy(item => item.CellId)
            .ToArray();
}
