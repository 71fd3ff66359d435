/*
 * Checks the material paint session. It covers painting resolved cells, the duplicate and
 * reassignment outcomes, when preview callbacks run, and undo order. It also checks that a cell
 * which disagrees with earlier paints is rejected. A seed flood fill works only when a barrier set
 * is given, and the preview planner splits large regions into batches and refuses sets past its
 * limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanraLor.Gardadex.Core.Materials;
using LanraLor.Gardadex.Core.PaintMap;
using LanraLor.Gardadex.Core.Topology;
using Xunit;
using static LanraLor.Tests.Gardadex.Core.PaintMap.SquareSite;

namespace LanraLor.Tests.Gardadex.Core.PaintMap;

public class MaterialPaintSessionTests
{
    /// <summary>
    /// Parsing "GRAVEL, WATER" gives two materials, with GRAVEL at index 0 and WATER at index 1;
    /// the tests pick them by those positions.
    /// </summary>
    private static readonly IReadOnlyList<GardadexMaterialDefinition> Materials = GardadexMaterialCatalog.Parse("GRAVEL, WATER");

    [Fact]
    public void PicksArePaintedDuplicatedReassignedAndUndone()
    {
        var graph = Graph();
        var map = GardadexPaintMapBuilder.Build(Linework(), Policy);
        var session = new GardadexMaterialPaintSession(graph, Materials);
        // The west cell is found at (2, 6) and the east cell at (8, 3). Select turns each cell
        // into its cell id and triangle ids.
        var west = GardadexPlanTriangleClassifier.Select(graph, map, map.Locate(Q(2, 6)).Cell!.Id);
        var east = GardadexPlanTriangleClassifier.Select(graph, map, map.Locate(Q(8, 3)).Cell!.Id);
        GardadexMaterialDefinition gravel = Materials[0], water = Materials[1];
        var previewed = new List<int>();
        // Every paint records the region number sent to the preview callback and returns only the
        // outcome kind.
        GardadexMaterialPaintKind Paint(GardadexPlanTriangleSelection cell, GardadexMaterialDefinition material, bool confirm = false) =>
            session.PaintResolvedCellWithPreview(cell.Cell.Id, cell.TriangleIds, material, confirm, region => previewed.Add(region.RegionNumber)).Kind;

        Assert.Equal(GardadexMaterialPaintKind.Assigned, Paint(west, gravel));
        Assert.Equal(GardadexMaterialPaintKind.Duplicate, Paint(west, gravel));
        // Without confirmation, a different material is only reported, so GRAVEL still owns
        // triangles 0 and 1.
        Assert.Equal(GardadexMaterialPaintKind.ReassignmentRequired, Paint(west, water));
        Assert.Equal(new[] { 0, 1 }, session.GetTriangleIds(gravel));
        Assert.Equal(GardadexMaterialPaintKind.Reassigned, Paint(west, water, confirm: true));
        Assert.Equal(GardadexMaterialPaintKind.Assigned, Paint(east, gravel));
        // Duplicate and ReassignmentRequired send no preview. The west region keeps number 1
        // through its reassignment, and the east cell becomes region 2.
        Assert.Equal(new[] { 1, 1, 2 }, previewed);
        // West and east give 4 classified triangles with none left unclassified. One duplicate
        // pick and one confirmed reassignment were counted.
        Assert.Equal((4, 0, 1, 1), (session.ClassifiedTriangleCount, session.UnclassifiedTriangleCount, session.DuplicateRegionPickCount, session.MaterialReassignmentCount));
        Assert.True(session.TriangleOwnershipIsValid());

        var undone = new List<GardadexMaterialUndoResult>();
        // The preview undo removes the east paint (region 2). The next UndoLast reverses the
        // reassignment, removing WATER and restoring GRAVEL. After both, 2 triangles are still
        // classified.
        session.UndoLastWithPreview(undone.Add);
        var restored = session.UndoLast();
        Assert.Equal((water, gravel), (restored.RemovedMaterial, restored.RestoredMaterial));
        Assert.Equal((2, 2), (session.ClassifiedTriangleCount, undone.Single().Region.RegionNumber));
        Assert.Equal(new[] { 0, 1 }, session.GetTriangleIds(gravel));
        // The third undo removes the first west paint, the fourth finds nothing to undo, and the
        // undo action counter reads 3.
        session.UndoLast();
        Assert.False(session.UndoLast().HasAction);
        Assert.Equal(3, session.GardadexUndoActionCount);
    }

    [Fact]
    public void APreviewThatFailsLeavesTheSessionUnchanged()
    {
        var session = new GardadexMaterialPaintSession(Graph(), Materials);

        // The exception from the preview callback reaches the caller. No region is painted and
        // nothing is left to undo.
        Assert.Throws<InvalidOperationException>(() => session.PaintResolvedCellWithPreview(1, new[] { 0, 1 }, Materials[0], false, _ => throw new InvalidOperationException()));
        Assert.Equal(0, session.PaintedRegionCount);
        Assert.False(session.UndoLast().HasAction);
    }

    /// <summary>
    /// Cell 1 is first painted with triangles 0 and 1. The second paint is then refused in five
    /// ways: a new cell reusing triangle 1 overlaps region 1; cell 1 given other triangles no
    /// longer resolves; a triangle listed twice; a triangle id the graph lacks; and an empty list.
    /// </summary>
    [Theory]
    [InlineData(2, new[] { 1, 2 }, "overlaps Gardadex Region 1")]
    [InlineData(1, new[] { 0 }, "no longer resolves")]
    [InlineData(2, new[] { 2, 2 }, "duplicate TIN triangle")]
    [InlineData(2, new[] { 9 }, "unknown TIN triangle 9")]
    [InlineData(2, new int[0], "no source TIN triangle")]
    public void CellsThatDisagreeWithTheSessionAreRejected(int cellId, int[] triangleIds, string message)
    {
        var session = new GardadexMaterialPaintSession(Graph(), Materials);
        session.PaintResolvedCell(1, new[] { 0, 1 }, Materials[0]);

        var error = Assert.Throws<GardadexTopologyValidationException>(() => session.PaintResolvedCell(cellId, triangleIds, Materials[1]));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void SeedsFloodFillUpToBarriersOnlyInABarrierSession()
    {
        // With a barrier on edge 1, seed triangle 0 fills out to triangles 0 and 1. Without a
        // barrier set, a seed paint throws. A material outside the session's list, here SAND,
        // throws ArgumentException.
        var barrierSession = new GardadexMaterialPaintSession(Graph(), new GardadexBarrierEdgeSet(new[] { 1 }), Materials);

        Assert.Equal(new[] { 0, 1 }, barrierSession.Paint(0, Materials[0]).Region.TriangleIds.OrderBy(id => id));
        Assert.Throws<GardadexTopologyValidationException>(() => new GardadexMaterialPaintSession(Graph(), Materials).Paint(0, Materials[0]));
        Assert.Throws<ArgumentException>(() => barrierSession.Paint(2, GardadexMaterialCatalog.CreateDefault("SAND")));
    }

    [Fact]
    public void PreviewPlansDrawOneFaceForASingleTriangleAndMeshBatchesOtherwise()
    {
        // Region 1 has a single triangle and is drawn as faces. Region 2 has 5000 triangles and is
        // split into mesh batches of at most 4096: 0..4096, then 4096 + 904 = 5000.
        var plans = GardadexPreviewSetPlanner.Plan(new Dictionary<int, int> { [1] = 1, [2] = 5000 }, new Dictionary<int, GardadexTransientPreviewPlan>(), 0);

        Assert.Equal(GardadexTransientPreviewRepresentation.FaceBatches, plans[1].Representation);
        Assert.Equal(GardadexTransientPreviewRepresentation.TriangleMeshBatches, plans[2].Representation);
        Assert.Equal(new[] { new GardadexTransientPreviewBatch(0, 4096), new GardadexTransientPreviewBatch(4096, 904) }, plans[2].Batches);
    }

    /// <summary>
    /// One region of 2,097,153 triangles (513 batches of 4096) is past the triangle limit, and 1025
    /// regions are past the region limit of 1024.
    /// </summary>
    [Theory]
    [InlineData(1, 2097153, "triangle limit")]
    [InlineData(1025, 1, "verified limit is 1024")]
    public void PreviewsBeyondTheLimitsAreRefused(int regions, int trianglesEach, string message)
    {
        // Region numbers run from 1 to the given count, and each region has the same triangle
        // count.
        var counts = Enumerable.Range(1, regions).ToDictionary(region => region, _ => trianglesEach);

        var error = Assert.Throws<InvalidOperationException>(() => GardadexPreviewSetPlanner.Plan(counts, new Dictionary<int, GardadexTransientPreviewPlan>(), 0));
        Assert.Contains(message, error.Message);
    }
}
