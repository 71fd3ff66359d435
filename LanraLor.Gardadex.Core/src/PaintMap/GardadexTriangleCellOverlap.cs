namespace LanraLor.Gardadex.Core.PaintMap;

/// <summary>
/// One classified paint-map grid cell reported for a TIN triangle.
/// </summary>
/// <param name="CellId">The model cell identifier.</param>
/// <param name="OverlapArea">The area of the triangle inside the cell.</param>
/// <param name="TrianglePercent">The overlap shown as a percentage of the triangle area.</param>
/// <param name="CentroidLocation">Where the cell centroid lies relative to the TIN footprint.</param>
/// <param name="DistanceFromCentroidToBoundary">The distance from the cell centroid to the boundary.</param>
/// <param name="TouchesTriangle">True when the cell contributes positive area to the triangle.</param>
/// <param name="CellFullyInsideTinFootprint">True when the whole cell lies inside the TIN footprint.</param>
public sealed record GardadexTriangleCellOverlap(
    int CellId,
    double OverlapArea,
    double TrianglePercent,
    GardadexPlanPointLocation CentroidLocation,
    double DistanceFromCentroidToBoundary,
    bool TouchesTriangle,
    bool CellFullyInsideTinFootprint);
