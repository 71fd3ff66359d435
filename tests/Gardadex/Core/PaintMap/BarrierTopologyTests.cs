/*
 * Checks barrier topology on the shared square site with 0.01 tolerances. It covers three things:
 * which local edges a junction of two candidate segments accepts from each source, how much of a
 * segment the accepted edges cover, and how open barrier ends are closed along an edge. It also
 * checks that a source endpoint index of 2 is refused.
 */
using System;
using System.Linq;
using LanraLor.Gardadex.Core.Topology;
using Xunit;
using static LanraLor.Tests.Gardadex.Core.PaintMap.SquareSite;

namespace LanraLor.Tests.Gardadex.Core.PaintMap;

public class BarrierTopologyTests
{
    /// <summary>
    /// Only middleZ changes between the cases, and it is passed to Graph. At 0 the first segment
    /// accepts edge 1, and at 1 it accepts nothing. The second segment accepts edge 8 in both
    /// cases, so the elevation alone decides what the first source accepts.
    /// </summary>
    [Theory]
    [InlineData(0d, new[] { 1 })]
    [InlineData(1d, new int[0])]
    public void JunctionEdgesAreAcceptedOnlyAlongTheirSourceAndAtItsElevationWhenValidated(double middleZ, int[] acceptedByLine)
    {
        // The two segments meet at (5, 10). The first runs up x = 5 with its last argument true,
        // and the second runs along y = 10 with it false.
        var line = new GardadexCandidateSegment(0, 0, P(5, 0), P(5, 10), true);
        var top = new GardadexCandidateSegment(1, 0, P(5, 10), P(10, 10), false);

        var junction = GardadexBarrierJunctionAnalyzer.Analyze(Graph(middleZ), line, top, 0.01, 0.01);

        // The local edge list is 1, 2, 3, 8 in both cases; only the acceptance decisions differ.
        Assert.Equal(new[] { 1, 2, 3, 8 }, junction.LocalEdges.Select(edge => edge.EdgeId));
        Assert.Equal(acceptedByLine, junction.LocalEdges.Where(edge => edge.FirstSourceDecision.AcceptedByProduction).Select(edge => edge.EdgeId));
        Assert.Equal(new[] { 8 }, junction.LocalEdges.Where(edge => edge.SecondSourceDecision.AcceptedByProduction).Select(edge => edge.EdgeId));
    }

    /// <summary>
    /// A segment lying on x = 5 from 0 to 10 is fully matched. Stretched to start at y = -10, only
    /// part of it is covered. A horizontal segment across y = 5 is unmatched.
    /// </summary>
    [Theory]
    [InlineData(5, 0, 5, 10, GardadexCandidateMatchKind.FullyMatched)]
    [InlineData(5, -10, 5, 10, GardadexCandidateMatchKind.PartiallyMatched)]
    [InlineData(0, 5, 10, 5, GardadexCandidateMatchKind.Unmatched)]
    public void CoverageTellsHowMuchOfTheSegmentAcceptedEdgesCover(double x1, double y1, double x2, double y2, GardadexCandidateMatchKind expected)
    {
        var segment = new GardadexCandidateSegment(0, 0, P(x1, y1), P(x2, y2), false);

        Assert.Equal(expected, GardadexBarrierMapBuilder.DiagnoseCandidate(Graph(), segment, 0.01, 0.01).CoverageResult);
    }

    [Fact]
    public void OpenEndsOfTwoBarriersOnOppositeEndsOfAnEdgeAreClosedAlongIt()
    {
        // A lies 0.005 off (5, 0), which is inside the 0.01 tolerance. B sits exactly on (5, 10),
        // so the two ends face each other across edge 1.
        var endpoints = new[] { new GardadexBarrierSourceEndpoint(0, "A", 1, P(5, 0.005), false), new GardadexBarrierSourceEndpoint(1, "B", 0, P(5, 10), true) };

        var result = GardadexJunctionClosureBuilder.Build(Graph(), new GardadexBarrierEdgeSet(new[] { 8 }), endpoints, 0.01, 0.01);

        // One closure is added on edge 1, and the barrier set grows from {8} to {1, 8}.
        Assert.Equal(1, result.Closures.Single().EdgeId);
        Assert.Equal(new[] { 1, 8 }, result.Barriers.EdgeIds.OrderBy(id => id));
        // With SourceEndpointIndex set to 2, Build throws ArgumentOutOfRangeException before doing
        // anything else, even though the barrier set is empty.
        Assert.Throws<ArgumentOutOfRangeException>(() => GardadexJunctionClosureBuilder.Build(
            Graph(), new GardadexBarrierEdgeSet(new int[0]), new[] { endpoints[0] with { SourceEndpointIndex = 2 } }, 0.01, 0.01));
    }
}
