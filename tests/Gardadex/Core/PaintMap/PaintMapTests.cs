/*
 * Builds paint maps from SquareSite linework and checks the cells, gap closures and point
 * locations they report, and that a cell's id selects the TIN triangles beneath it. Each test
 * builds its own map, so no state passes between tests.
 */
using System;
using System.Linq;
using LanraLor.Gardadex.Core.Classification;
using LanraLor.Gardadex.Core.PaintMap;
using LanraLor.Gardadex.Core.Topology;
using Xunit;
using static LanraLor.Tests.Gardadex.Core.PaintMap.SquareSite;

namespace LanraLor.Tests.Gardadex.Core.PaintMap;

public class PaintMapTests
{
    [Fact]
    public void SquareSplitByLineGivesTwoCellsWhosePicksSelectTheirTriangles()
    {
        var graph = Graph();
        // The line at x = 5 meets the square's bottom and top edges. That gives two plan
        // intersections and two halves of area 50.
        var map = GardadexPaintMapBuilder.Build(Linework(), Policy);

        Assert.Equal(new[] { 50d, 50d }, map.Cells.Select(cell => Math.Round(cell.Area, 9)));
        Assert.Equal(2, map.Diagnostics.PlanIntersectionCount);
        Assert.Equal(0, map.Diagnostics.TotalAutomaticGapClosureCount);
        var west = map.Locate(Q(2, 6));
        var east = map.Locate(Q(8, 3));
        Assert.Equal(GardadexPlanPointLocation.Interior, west.Location);
        Assert.NotEqual(west.Cell!.Id, east.Cell!.Id);
        Assert.Equal(new[] { 0, 1 }, GardadexPlanTriangleClassifier.Select(graph, map, west.Cell.Id).TriangleIds);
        Assert.Equal(new[] { 2, 3 }, GardadexPlanTriangleClassifier.Select(graph, map, east.Cell.Id).TriangleIds);
        Assert.Equal(GardadexPlanPointLocation.Boundary, map.Locate(Q(5, 5)).Location);
        Assert.Equal(GardadexPlanPointLocation.Outside, map.Locate(Q(11, 5)).Location);
        // (2, 6) lies above the diagonal from (0, 0) to (5, 10), where y = 4 at x = 2, so it falls
        // in triangle 1 rather than triangle 0.
        Assert.Equal(1, new GardadexTriangleLocator(graph, 1e-6).Locate(Q(2, 6)));
    }

    /// <summary>
    /// Gaps of 0.1 at both ends close onto the square as two endpoint-segment closures. A middle
    /// gap of 0.2 joins the two pieces once, endpoint to endpoint. Gaps of 0.5 stay open, leaving
    /// one cell and two dangling ends.
    /// </summary>
    [Theory]
    [InlineData(0.1, 9.9, 0d, 2, 0, 2)]
    [InlineData(0d, 10d, 0.2, 2, 1, 0)]
    [InlineData(0.5, 9.5, 0d, 1, 0, 0)]
    public void GapsUpToTheToleranceAreClosedAndWiderOnesLeaveTheLineDangling(
        double bottom, double top, double middleGap, int cells, int endpointClosures, int segmentClosures)
    {
        var map = GardadexPaintMapBuilder.Build(Linework(bottom, top, middleGap), Policy);

        Assert.Equal(cells, map.Cells.Count);
        Assert.Equal(endpointClosures, map.Diagnostics.EndpointEndpointClosureCount);
        Assert.Equal(segmentClosures, map.Diagnostics.EndpointSegmentClosureCount);
        Assert.Equal(cells == 1 ? 2 : 0, map.Diagnostics.UnresolvedDanglingEndpointCount);
    }

    [Fact]
    public void LineworkThatBoundsNoCellIsRejected()
    {
        Assert.Throws<GardadexTopologyValidationException>(() => GardadexPaintMapBuilder.Build(Linework().Take(3).ToArray(), Policy));
        Assert.Throws<GardadexTopologyValidationException>(() => GardadexPaintMapBuilder.Build(Array.Empty<GardadexPlanPrimitive>(), Policy));
    }

    /// <summary>
    /// (5, 5) is on the TIN edge shared by triangles 0 and 3, and (20, 5) is past the TIN's east
    /// side at x = 10.
    /// </summary>
    [Theory]
    [InlineData(5d, 5d, "away from TIN edges")]
    [InlineData(20d, 5d, "not on a visible TIN triangle")]
    public void PicksOnATinEdgeOrOffTheTinAreRejected(double x, double y, string message)
    {
        var error = Assert.Throws<GardadexTopologyValidationException>(() => new GardadexTriangleLocator(Graph(), 1e-6).Locate(Q(x, y)));
        Assert.Contains(message, error.Message);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FeatureLineReturningToItsStartBuildsOneCellOpenOrClosed(bool isClosed)
    {
        var points = new[] { Q(0, 0), Q(10, 0), Q(10, 10), Q(0, 10), Q(0, 0) };
        // The repeated start point adds no fifth segment, whether or not the line is flagged
        // closed.
        var result = GardadexFeatureLinePlanExtractor.Extract(points, isClosed, 0, 1e-6, 0, "FL", _ => 0d);

        Assert.Equal(4, result.Primitives.Count);
        Assert.Equal(100d, GardadexPaintMapBuilder.Build(result.Primitives, Policy).Cells.Single().Area, 9);
    }
}
