using System;
using System.Collections.Generic;
using System.Linq;

using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.PaintMap;

/// <summary>
/// Describes one topology-derived edge that can be attributed to human-authored source geometry.
/// </summary>
public sealed record GardadexPlanBoundaryEdge(
    GardadexPoint2 Start,
    GardadexPoint2 End,
    GardadexPlanSourceKey Source,
    bool IsCurveChord,
    bool IsAutomaticClosure)
{
}

/// <summary>
/// Describes one ring of a topological plan cell.
/// </summary>
/// <remarks>
/// <see cref="Vertices"/> are stored in a canonical orientation: outer rings
/// are counter-clockwise and inner rings are clockwise. Open rings repeat the
/// first vertex at the end.
/// </remarks>
public sealed record GardadexPlanRing(
    IReadOnlyList<GardadexPoint2> Vertices)
{
    /// <summary>
    /// Gets source-derived edges in the same canonical order as <see cref="Vertices"/>.
    /// </summary>
    public IReadOnlyList<GardadexPlanBoundaryEdge> BoundaryEdges { get; init; } = Array.Empty<GardadexPlanBoundaryEdge>();
}

/// <summary>
/// Describes one closed polygon in the derived paint-map topology.
/// </summary>
/// <remarks>
/// Cells are deliberately generic. A polygon represents a paintable pinboard
/// location even when it has an unusual shape. Explicit interior voids are
/// preserved as inner rings.
/// </remarks>
public sealed record GardadexPlanCell(
    int Id,
    GardadexPlanRing OuterRing,
    IReadOnlyList<GardadexPlanRing> InnerRings,
    double Area);

/// <summary>
/// Identifies a cell together with the nature of the queried location.
/// </summary>
/// <remarks>
/// <see cref="Cell"/> is <see langword="null"/> when the
/// location is outside every cell.
/// </remarks>
public sealed record GardadexPlanCellLocation(
    GardadexPlanPointLocation Location,
    GardadexPlanCell? Cell);

/// <summary>
/// Exposes the derived topology and locates sampled plan points inside it.
/// </summary>
public sealed class GardadexPaintMap
{
    private readonly Dictionary<int, GardadexPlanCell> _cellsById;
    private readonly GardadexPlanSpatialIndex _cellIndex;

    internal GardadexPaintMap(
        IReadOnlyList<GardadexPlanCell> cells,
        GardadexPaintMapDiagnostics diagnostics,
        GardadexPlanSpatialIndex cellIndex)
    {
        Cells = cells ?? throw new ArgumentNullException(nameof(cells));
        Diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
        _cellIndex = cellIndex ?? throw new ArgumentNullException(nameof(cellIndex));
        // ToDictionary throws on a repeated Id, so two cells sharing an id fail construction
        // rather than one silently shadowing the other.
        _cellsById = cells.ToDictionary(cell => cell.Id);
    }

    /// <summary>
    /// Gets the unique altitude-independent topology cells.
    /// </summary>
    public IReadOnlyList<GardadexPlanCell> Cells { get; }

    /// <summary>
    /// Gets non-fatal topology construction observations.
    /// </summary>
    public GardadexPaintMapDiagnostics Diagnostics { get; }

    /// <summary>
    /// Returns the cell with a known topological identity.
    /// </summary>
    public GardadexPlanCell GetCell(int cellId)
    {
        // Unknown ids throw instead of returning null, so callers only pass ids taken from this
        // map.
        if (!_cellsById.TryGetValue(cellId, out var cell))
        {
            throw new ArgumentOutOfRangeException(nameof(cellId));
        }

        return cell;
    }

    /// <summary>
    /// Locates a point against the canonical topology.
    /// </summary>
    /// <remarks>
    /// Interior containment has priority over boundary contact. A point on an
    /// edge shared by adjacent cells therefore resolves to the lowest
    /// topology id, making boundary behaviour deterministic.
    /// </remarks>
    public GardadexPlanCellLocation Locate(GardadexPoint2 point)
    {
        // NaN or infinite coordinates are rejected before querying, since every comparison with
        // NaN is false and the ring tests would report a misleading Outside.
        ValidatePoint(point, nameof(point));

        GardadexPlanCell? boundaryCell = null;
        // The query uses a zero-size envelope at the point itself, so only cells whose indexed
        // extent covers the point are tested; a cell missing from the index is never found.
        foreach (var cellId in _cellIndex.Query(new GardadexPlanEnvelope(point.X, point.Y, point.X, point.Y)))
        {
            var cell = _cellsById[cellId];
            GardadexPlanPointLocation location = GardadexPlanGeometry.LocateInCell(point, cell);
            // An interior hit returns at once, since a point can only lie inside the interior of
            // one cell of a non-overlapping topology.
            if (location == GardadexPlanPointLocation.Interior)
            {
                return new GardadexPlanCellLocation(location, cell);
            }

            // Boundary hits are kept rather than returned, because a later candidate may still
            // contain the point in its interior. Comparing ids makes the result independent of the
            // order the index yields cells.
            if (location == GardadexPlanPointLocation.Boundary &&
                (boundaryCell == null || cell.Id < boundaryCell.Id))
            {
                boundaryCell = cell;
            }
        }

        if (boundaryCell != null)
        {
            return new GardadexPlanCellLocation(
                GardadexPlanPointLocation.Boundary,
                boundaryCell);
        }

        return new GardadexPlanCellLocation(
            GardadexPlanPointLocation.Outside,
            null);
    }

    internal static void ValidatePoint(GardadexPoint2 point, string parameterName)
    {
        // IsFinite rejects both NaN and positive or negative infinity.
        if (!GardadexPlanGeometry.IsFinite(point.X) || !GardadexPlanGeometry.IsFinite(point.Y))
        {
            throw new ArgumentException("Plan coordinates must be finite.", parameterName);
        }
    }
}
