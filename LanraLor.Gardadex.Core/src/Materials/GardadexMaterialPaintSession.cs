/*
 * Groups TIN triangles into numbered regions and tracks which material owns each region, with an
 * undo history. Regions come from one of two sources: flood fills from a seed triangle, when the
 * session was built with barriers, or caller-resolved plan cells. Every resolved region is cached
 * per triangle, so a later pick on any of its triangles returns the same region. Paint calls pass
 * a region to ApplyMaterial, which records an assignment and pushes an action. UndoLast pops
 * actions in reverse order and restores the prior material or removes the assignment.
 */
using LanraLor.Gardadex.Core.Topology;

namespace LanraLor.Gardadex.Core.Materials;

public sealed class GardadexMaterialPaintSession
{
    private readonly GardadexTinGraph _graph;
    private readonly GardadexBarrierEdgeSet _barriers;
    private readonly IReadOnlyList<GardadexMaterialDefinition> _materials;
    /// <summary>
    /// Built from the constructor's material list with case-insensitive keys, so identities such as
    /// "Grass" and "grass" collide and are rejected as duplicates.
    /// </summary>
    private readonly Dictionary<string, GardadexMaterialDefinition> _materialsByIdentity;
    /// <summary>
    /// Maps every triangle of every resolved region to that region. It serves as the flood-fill
    /// cache and as the overlap check for both region sources. Entries are never removed, so an
    /// undone region keeps its number when picked again.
    /// </summary>
    private readonly Dictionary<int, GardadexMaterialRegion> _regionsByTriangleId = [];
    /// <summary>
    /// Plan-cell cache, so the same plan cell id always maps to one region number as long as its
    /// triangle set is unchanged.
    /// </summary>
    private readonly Dictionary<int, GardadexMaterialRegion> _regionsByPlanCellId = [];
    /// <summary>
    /// At most one assignment per region. Keys come from region numbers, not from triangles.
    /// </summary>
    private readonly Dictionary<int, GardadexMaterialAssignment> _assignmentsByRegionNumber = [];
    /// <summary>
    /// Undo history with one entry per Assigned or Reassigned paint. Duplicate and
    /// ReassignmentRequired picks push nothing.
    /// </summary>
    private readonly Stack<GardadexMaterialAction> _actions = new();
    /// <summary>
    /// Starts at 1 and only increases, matching ResolvePlanCell's rejection of plan cell ids below
    /// 1.
    /// </summary>
    private int _nextRegionNumber = 1;

    /// <summary>
    /// Flood-fill mode: seed-based Paint works and barriers are required.
    /// </summary>
    public GardadexMaterialPaintSession(
        GardadexTinGraph graph,
        GardadexBarrierEdgeSet barriers,
        IReadOnlyList<GardadexMaterialDefinition> materials)
        : this(graph, barriers ?? throw new ArgumentNullException(nameof(barriers)), materials, true)
    {
    }

    /// <summary>
    /// Plan-cell mode: only PaintResolvedCell and its preview variant work. Paint throws because
    /// _barriers stays null.
    /// </summary>
    public GardadexMaterialPaintSession(
        GardadexTinGraph graph,
        IReadOnlyList<GardadexMaterialDefinition> materials)
        : this(graph, null, materials, false)
    {
    }

    private GardadexMaterialPaintSession(
        GardadexTinGraph graph,
        GardadexBarrierEdgeSet? barriers,
        IReadOnlyList<GardadexMaterialDefinition> materials,
        bool supportsFloodFill)
    {
        _graph = graph ?? throw new ArgumentNullException(nameof(graph));
        // The null! in plan-cell mode is deliberate. ResolveRegion tests _barriers for null to
        // refuse seed picks.
        _barriers = supportsFloodFill
            ? barriers ?? throw new ArgumentNullException(nameof(barriers))
            : null!;
        _materials = materials ?? throw new ArgumentNullException(nameof(materials));
        if (materials.Count == 0)
            throw new ArgumentException("At least one material is required.", nameof(materials));
        _materialsByIdentity = new Dictionary<string, GardadexMaterialDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var material in materials)
        {
            if (_materialsByIdentity.ContainsKey(material.Identity))
                throw new ArgumentException(
                    $"Duplicate material identity '{material.Identity}'.", nameof(materials));
            _materialsByIdentity.Add(material.Identity, material);
        }
    }

    public int PaintedRegionCount => _assignmentsByRegionNumber.Count;

    /// <summary>
    /// Counts picks that asked for the material a region already had. Such picks change nothing
    /// else.
    /// </summary>
    public int DuplicateRegionPickCount
    {
        get;
        private set;
    }

    public int MaterialReassignmentCount
    {
        get;
        private set;
    }

    public int GardadexUndoActionCount
    {
        get;
        private set;
    }

    /// <summary>
    /// Sums triangles over assigned regions only. Resolved but unassigned regions, for example
    /// after an undo, are not counted.
    /// </summary>
    public int ClassifiedTriangleCount =>
        _assignmentsByRegionNumber.Values.Sum(item => item.Region.TriangleIds.Count);

    public int VoidTriangleCount =>
        _assignmentsByRegionNumber.Values
            .Where(item => item.Material.IsVoid)
            .Sum(item => item.Region.TriangleIds.Count);

    /// <summary>
    /// Void-material regions are classified but excluded from output. For example, 10 classified
    /// triangles of which 4 are void gives 6.
    /// </summary>
    public int OutputTriangleCount => ClassifiedTriangleCount - VoidTriangleCount;

    /// <summary>
    /// Graph triangles minus classified ones. For example, 50 triangles with 10 classified gives
    /// 40.
    /// </summary>
    public int UnclassifiedTriangleCount =>
        _graph.Triangles.Count - ClassifiedTriangleCount;

    /// <summary>
    /// Counts assigned regions whose region reports TerminatesAtVisiblePerimeter.
    /// </summary>
    public int PerimeterTerminatingRegionCount =>
        _assignmentsByRegionNumber.Values
            .Count(item => item.Region.TerminatesAtVisiblePerimeter);

    /// <summary>
    /// Returns a snapshot array ordered by region number, so later paints do not change a list
    /// already handed out.
    /// </summary>
    public IReadOnlyList<GardadexMaterialAssignment> Assignments =>
        _assignmentsByRegionNumber.Values
            .OrderBy(item => item.Region.RegionNumber)
            .ToArray();

    /// <summary>
    /// Seed triangle to flood-fill region to material assignment. Repeated seeds inside one region
    /// resolve to the cached region.
    /// </summary>
    public GardadexMaterialPaintResult Paint(
        int seedTriangleId,
        GardadexMaterialDefinition requestedMaterial,
        bool confirmReassignment = false)
    {
        var region = ResolveRegion(seedTriangleId);
        return ApplyMaterial(region, requestedMaterial, confirmReassignment);
    }

    /// <summary>
    /// The caller supplies the plan cell's triangles. They are validated and sorted before use.
    /// </summary>
    public GardadexMaterialPaintResult PaintResolvedCell(
        int planCellId,
        IReadOnlyList<int> triangleIds,
        GardadexMaterialDefinition requestedMaterial,
        bool confirmReassignment = false)
    {
        var region = ResolvePlanCell(planCellId, triangleIds);
        return ApplyMaterial(region, requestedMaterial, confirmReassignment);
    }

    /// <summary>
    /// The callback runs only when state is about to change, after validation and before the
    /// assignment is written.
    /// </summary>
    internal GardadexMaterialPaintResult PaintResolvedCellWithPreview(
        int planCellId,
        IReadOnlyList<int> triangleIds,
        GardadexMaterialDefinition requestedMaterial,
        bool confirmReassignment,
        Action<GardadexMaterialRegion> preparePreview)
    {
        if (preparePreview is null)
            throw new ArgumentNullException(nameof(preparePreview));
        var region = ResolvePlanCell(planCellId, triangleIds);
        return ApplyMaterial(region, requestedMaterial, confirmReassignment, preparePreview);
    }

    /// <summary>
    /// Returns one of four outcomes: Assigned for an unowned region, Duplicate for the same
    /// material, ReassignmentRequired for a different material without confirmation, or Reassigned
    /// with confirmation.
    /// </summary>
    private GardadexMaterialPaintResult ApplyMaterial(
        GardadexMaterialRegion region,
        GardadexMaterialDefinition requestedMaterial,
        bool confirmReassignment,
        Action<GardadexMaterialRegion>? preparePreview = null)
    {
        if (requestedMaterial is null)
            throw new ArgumentNullException(nameof(requestedMaterial));
        // Looks the material up again by identity so the session stores its own definition
        // instance. Materials outside the session throw.
        var material = ResolveMaterial(requestedMaterial.Identity);

        if (_assignmentsByRegionNumber.TryGetValue(region.RegionNumber, out var existing))
        {
            if (string.Equals(existing.Material.Identity, material.Identity,
                StringComparison.OrdinalIgnoreCase))
            {
                // A duplicate reports the existing material as both applied and previous.
                DuplicateRegionPickCount++;
                return new GardadexMaterialPaintResult(
                    GardadexMaterialPaintKind.Duplicate,
                    region,
                    existing.Material,
                    existing.Material);
            }

            // Without confirmation nothing is stored. The result carries both materials so the
            // caller can ask before repeating the call with confirmReassignment.
            if (!confirmReassignment)
                return new GardadexMaterialPaintResult(
                    GardadexMaterialPaintKind.ReassignmentRequired,
                    region,
                    material,
                    existing.Material);
            // The preview runs before any mutation, so if it throws, the old assignment and
            // history stay intact.
            preparePreview?.Invoke(region);
            _assignmentsByRegionNumber[region.RegionNumber] = new GardadexMaterialAssignment(
                region, material);
            _actions.Push(new GardadexMaterialAction(region, material, existing.Material));
            MaterialReassignmentCount++;
            return new GardadexMaterialPaintResult(
                GardadexMaterialPaintKind.Reassigned,
                region,
                material,
                existing.Material);
        }

        preparePreview?.Invoke(region);
        _assignmentsByRegionNumber.Add(
            region.RegionNumber,
            new GardadexMaterialAssignment(region, material));
        // A null previous material marks a first assignment, which tells undo to remove the
        // assignment rather than restore one.
        _actions.Push(new GardadexMaterialAction(region, material, null));
        return new GardadexMaterialPaintResult(
            GardadexMaterialPaintKind.Assigned,
            region,
            material,
            null);
    }

    public GardadexMaterialUndoResult UndoLast() => UndoLastWithPreview(null);

    internal GardadexMaterialUndoResult UndoLastWithPreview(
        Action<GardadexMaterialUndoResult>? preparePreview)
    {
        // An empty history returns an unsuccessful result instead of throwing.
        if (_actions.Count == 0)
            return new GardadexMaterialUndoResult(false, null, null, null);

        var action = _actions.Peek();
        // Peeks first and checks that the region still holds the applied material. A mismatch
        // throws while the stack is still unchanged.
        if (!_assignmentsByRegionNumber.TryGetValue(action.Region.RegionNumber, out var current)
            || !string.Equals(
                current.Material.Identity,
                action.AppliedMaterial.Identity,
                StringComparison.OrdinalIgnoreCase))
            throw new GardadexTopologyValidationException(
                "Gardadex material action history no longer matches session ownership.");

        var undoResult = new GardadexMaterialUndoResult(
            true,
            action.Region,
            action.AppliedMaterial,
            action.PreviousMaterial);
        // The preview sees the result before the pop, so a throwing preview leaves the history and
        // assignments as they were.
        preparePreview?.Invoke(undoResult);

        _actions.Pop();
        // After assigning A and then reassigning to B, the first undo restores A and the second
        // removes the assignment.
        if (action.PreviousMaterial is null)
        {
            _assignmentsByRegionNumber.Remove(action.Region.RegionNumber);
        }
        else
        {
            _assignmentsByRegionNumber[action.Region.RegionNumber] = new GardadexMaterialAssignment(
                action.Region,
                action.PreviousMaterial);
        }

        GardadexUndoActionCount++;
        return undoResult;
    }

    /// <summary>
    /// Counts the material's regions and their triangles. A material that no owned region uses
    /// yields zeros.
    /// </summary>
    public GardadexMaterialSummary GetSummary(GardadexMaterialDefinition requestedMaterial)
    {
        var material = ResolveMaterial(requestedMaterial.Identity);
        var owned = _assignmentsByRegionNumber.Values
            .Where(item => string.Equals(
                item.Material.Identity,
                material.Identity,
                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        return new GardadexMaterialSummary(
            material,
            owned.Length,
            owned.Sum(item => item.Region.TriangleIds.Count));
    }

    /// <summary>
    /// Flattens the owned regions' triangles into one ascending list.
    /// </summary>
    public IReadOnlyList<int> GetTriangleIds(GardadexMaterialDefinition requestedMaterial)
    {
        var material = ResolveMaterial(requestedMaterial.Identity);
        return _assignmentsByRegionNumber.Values
            .Where(item => string.Equals(
                item.Material.Identity,
                material.Identity,
                StringComparison.OrdinalIgnoreCase))
            .SelectMany(item => item.Region.TriangleIds)
            .OrderBy(id => id)
            .ToArray();
    }

    /// <summary>
    /// Fails as soon as any triangle appears in two assigned regions.
    /// </summary>
    public bool TriangleOwnershipIsValid()
    {
        var seen = new HashSet<int>();
        foreach (var assignment in _assignmentsByRegionNumber.Values)
        {
            foreach (var triangleId in assignment.Region.TriangleIds)
            {
                if (!seen.Add(triangleId))
                    return false;
            }
        }
        return seen.Count == ClassifiedTriangleCount;
    }

    private GardadexMaterialDefinition ResolveMaterial(string identity)
    {
        if (!_materialsByIdentity.TryGetValue(identity, out var material))
            throw new ArgumentException(
                $"Material '{identity}' is not part of this Gardadex session.",
                nameof(identity));
        return material;
    }

    /// <summary>
    /// Flood-fill resolution excludes barrier edges through the flood fill. A seed already inside a
    /// cached region returns that region without filling again.
    /// </summary>
    private GardadexMaterialRegion ResolveRegion(int seedTriangleId)
    {
        if (_barriers is null)
            throw new GardadexTopologyValidationException(
                "This Gardadex material session accepts resolved plan cells, not TIN flood-fill seeds.");
        if (_regionsByTriangleId.TryGetValue(seedTriangleId, out var cached))
            return cached;

        var fill = GardadexTriangleFloodFill.Fill(
            _graph,
            _barriers,
            seedTriangleId,
            new GardadexFloodFillOptions(false));
        if (fill.TriangleIds.Count == 0)
            throw new GardadexTopologyValidationException(
                "The selected topology cell contains no triangles.");

        // A fill that reaches any triangle already cached throws instead of merging regions.
        foreach (var triangleId in fill.TriangleIds)
        {
            if (_regionsByTriangleId.ContainsKey(triangleId))
                throw new GardadexTopologyValidationException(
                    "The selected topology component overlaps a previously cached component.");
        }

        // Keeps only frontier edges that lack a second triangle, meaning edges on the TIN's outer
        // boundary, ordered by id.
        var perimeterEdges = fill.UnbarrieredFrontierEdgeIds
            .Where(edgeId => !_graph.Edges[edgeId].Triangle2Id.HasValue)
            .OrderBy(edgeId => edgeId)
            .ToArray();
        // The region number is consumed only after every check has passed, so failed picks leave
        // no gaps.
        var region = new GardadexMaterialRegion(
            _nextRegionNumber++,
            fill.TriangleIds,
            perimeterEdges);
        foreach (var triangleId in region.TriangleIds)
            _regionsByTriangleId.Add(triangleId, region);
        return region;
    }

    private GardadexMaterialRegion ResolvePlanCell(int planCellId, IReadOnlyList<int> triangleIds)
    {
        // Validation runs before the cache lookup, so cached cells are still checked for duplicate
        // or unknown triangle ids.
        if (planCellId < 1)
            throw new ArgumentOutOfRangeException(nameof(planCellId));
        if (triangleIds is null)
            throw new ArgumentNullException(nameof(triangleIds));
        if (triangleIds.Count == 0)
            throw new GardadexTopologyValidationException(
                "The selected plan cell contains no source TIN triangle centroids.");

        // Sorting lets input such as [7, 3] match a cached [3, 7] through SequenceEqual.
        var sortedTriangleIds = triangleIds.OrderBy(id => id).ToArray();
        if (sortedTriangleIds.Distinct().Count() != sortedTriangleIds.Length)
            throw new GardadexTopologyValidationException(
                "A resolved plan cell contains duplicate TIN triangle IDs.");
        foreach (var triangleId in sortedTriangleIds)
        {
            if (!_graph.Triangles.ContainsKey(triangleId))
                throw new GardadexTopologyValidationException(
                    $"Resolved plan cell {planCellId} references unknown TIN triangle {triangleId}.");
        }

        if (_regionsByPlanCellId.TryGetValue(planCellId, out var cached))
        {
            if (!cached.TriangleIds.SequenceEqual(sortedTriangleIds))
                throw new GardadexTopologyValidationException(
                    $"Plan cell {planCellId} no longer resolves to the same source TIN triangles.");
            return cached;
        }

        // A new plan cell may not share a triangle with any region already resolved.
        foreach (var triangleId in sortedTriangleIds)
        {
            if (_regionsByTriangleId.TryGetValue(triangleId, out var existing))
                throw new GardadexTopologyValidationException(
                    $"Plan cell {planCellId} overlaps Gardadex Region {existing.RegionNumber} at TIN triangle {triangleId}.");
        }

        var selected = new HashSet<int>(sortedTriangleIds);
        // Collects the distinct edges of the selected triangles that have only one triangle, whose
        // owner is in the selection, ordered by id.
        var perimeterEdges = sortedTriangleIds
            .SelectMany(triangleId => _graph.Triangles[triangleId].EdgeIds)
            .Distinct()
            .Where(edgeId =>
            {
                var edge = _graph.Edges[edgeId];
                return !edge.Triangle2Id.HasValue && selected.Contains(edge.Triangle1Id);
            })
            .OrderBy(edgeId => edgeId)
            .ToArray();
        var region = new GardadexMaterialRegion(
            _nextRegionNumber++,
            sortedTriangleIds,
            perimeterEdges);
        _regionsByPlanCellId.Add(planCellId, region);
        foreach (var triangleId in sortedTriangleIds)
            _regionsByTriangleId.Add(triangleId, region);
        return region;
    }

    /// <summary>
    /// Applied is the material the action set. Previous is null when the region was unowned before.
    /// </summary>
    private sealed record GardadexMaterialAction(
        GardadexMaterialRegion Region,
        GardadexMaterialDefinition AppliedMaterial,
        GardadexMaterialDefinition? PreviousMaterial);
}
