/*
 * Exercises fence plan building along a route: post stations and their meshes, gates that are
 * placed, replaced and validated, pinned posts, closed routes, the security style, grade-following
 * paths and the saved run state. Each test calls the static builders directly with the shared
 * one-unit settings. Station results are read through the Layout string.
 */
using System;
using System.Linq;
using LanraLor.Gardadex.Core.Scene;
using Xunit;

namespace LanraLor.Tests.Gardadex.Core.Scene;

public class FenceTests
{
    private static readonly ScenePoint[] Line10 = { new(0, 0, 0), new(10, 0, 0) };
    private static readonly ScenePoint[] Line20 = { new(0, 0, 0), new(20, 0, 0) };
    private static readonly ScenePoint[] Square5 = { new(0, 0, 0), new(5, 0, 0), new(5, 5, 0), new(0, 5, 0) };
    private static readonly FenceSettings Metres = FenceSettings.InUnits(1);

    /// <summary>
    /// Writes each station as its distance rounded to two places, with P for a post and c when it
    /// connects to the previous station; for example, 3Pc is a connected post at 3.
    /// </summary>
    private static string Layout(FencePlan plan) =>
        string.Join(" ", plan.Stations.Select(s => Math.Round(s.Distance, 2) + (s.Post ? "P" : "") + (s.ConnectPrevious ? "c" : "")));

    private static FenceGate Gate(double centre, FenceGateType type = FenceGateType.SingleSwing, FenceGateSwingSide swing = FenceGateSwingSide.Left) =>
        new("g1", centre, 4, FenceGateHingeSide.Left, Math.PI / 4, swing, type, FenceGateRollingDirection.Left);

    [Fact]
    public void StraightLineGetsPostsAtSpacingWithTopRailsAndFabric()
    {
        var plan = FenceGeometry.Build(Line10, Metres);

        // Posts fall every 3 units, with a short last bay from 9 to 10. The 13 meshes are the five
        // posts plus a top rail and a fabric panel for each of the four bays.
        Assert.Equal("0P 3Pc 6Pc 9Pc 10Pc", Layout(plan));
        Assert.Equal(new[] { "POST", "POST", "TOP", "FABRIC", "POST", "TOP", "FABRIC" }, plan.Meshes.Take(7).Select(m => m.Role));
        Assert.Equal((13, 508), (plan.Meshes.Count, plan.Meshes.Sum(m => m.Faces.Count)));
        var post = plan.Meshes[0].Vertices;
        Assert.Equal((0, 0.03, -0.15), (Math.Round(post[0].X, 9), Math.Round(post[0].Y, 9), post[0].Z));
        Assert.Equal(1.8, post[8].Z);
    }

    [Fact]
    public void GatePlacedFromAPostFaceOpensBetweenTwoPostsAndCarriesItsId()
    {
        // The post at 6 is picked with the side toward 7: the opening starts at that post's centre.
        var centre = FenceGateWorkflow.CentreFromPostEdge(6, 7, 4, Metres.PostDiameter);
        var plan = FenceGeometry.Build(Line20, Metres, false, new[] { Gate(centre) });

        // 8.03 is the picked post at 6, plus 0.03 (half the post diameter), plus 2 (half the clear
        // width of 4). From 8 toward 7, the same sum runs the other way and gives 5.97.
        Assert.Equal(8.03, centre, 9);
        // The post after the opening stands at 10.06 without c, so nothing joins it to the post at
        // 6 across the gate. Bays then carry on at 12, 15 and 18.
        Assert.Equal("0P 3Pc 6Pc 10.06P 12Pc 15Pc 18Pc 20Pc", Layout(plan));
        Assert.Equal(
            new[] { "GATE-BOTTOM", "GATE-TOP", "GATE-VERTICAL", "GATE-VERTICAL", "GATE-MID", "GATE-BRACE", "GATE-FABRIC" },
            plan.Meshes.Where(m => m.GateId == "g1").Select(m => m.Role));
        Assert.Equal(5.97, FenceGateWorkflow.CentreFromPostEdge(8, 7, 4, Metres.PostDiameter), 9);
    }

    [Theory]
    [InlineData(FenceGateType.DoubleSwing, "GATE-DOUBLE-TOP", 2)]
    [InlineData(FenceGateType.Rolling, "GATE-ROLLING-WHEEL", 2)]
    public void OtherGateTypesBuildTheirLeaves(FenceGateType type, string role, int count)
    {
        var plan = FenceGeometry.Build(Line20, Metres, false, new[] { Gate(10, type) });

        Assert.Equal(count, plan.Meshes.Count(m => m.Role == role && m.GateId == "g1"));
    }

    [Fact]
    public void LegacyGateSwingsToItsHingeSide()
    {
        var legacy = Gate(10, swing: FenceGateSwingSide.LegacyFromHinge);
        // LegacyFromHinge takes the hinge side as its swing side. The legacy gate must therefore
        // build the same meshes as an explicit left swing, compared here by each mesh's vertex 8.
        var mirrored = legacy with { HingeSide = FenceGateHingeSide.Right };

        Assert.Equal(FenceGateSwingSide.Left, legacy.EffectiveSwingSide);
        Assert.Equal(FenceGateSwingSide.Right, mirrored.EffectiveSwingSide);
        Assert.Equal(
            FenceGeometry.Build(Line20, Metres, false, new[] { Gate(10) }).Meshes.Select(m => m.Vertices[8]),
            FenceGeometry.Build(Line20, Metres, false, new[] { legacy }).Meshes.Select(m => m.Vertices[8]));
    }

    [Fact]
    public void GatesAreReplacedAndRemovedByIdOnly()
    {
        var gates = new[] { Gate(5), Gate(15) with { Id = "g2" } };
        // Replace matches by id, so only g2 takes the new clear width of 2. A missing id, a list
        // holding one id twice, and a post edge equal to its direction station each throw.
        var replaced = FenceGateWorkflow.Replace(gates, gates[1] with { ClearWidth = 2 });

        Assert.Equal(new[] { 4d, 2d }, replaced.Select(g => g.ClearWidth));
        Assert.Equal(new[] { "g2" }, FenceGateWorkflow.Remove(gates, "g1").Select(g => g.Id));
        Assert.Throws<ArgumentException>(() => FenceGateWorkflow.Remove(gates, "missing"));
        Assert.Throws<ArgumentException>(() => FenceGateWorkflow.Replace(new[] { gates[0], gates[0] }, gates[0]));
        Assert.Throws<ArgumentException>(() => FenceGateWorkflow.CentreFromPostEdge(6, 6, 4, 0.06));
    }

    /// <summary>
    /// The rows are: a zero clear width; a rolling gate opening from 3 to 7 on a 10-unit line; and
    /// a gate from 3 to 7 on the closed square, whose first corner is at distance 5.
    /// </summary>
    [Theory]
    [InlineData(20, 10, FenceGateType.SingleSwing, 0, "Invalid Fence Gate")]
    [InlineData(10, 5, FenceGateType.Rolling, 4, "Rolling Gate receiving space is too short")]
    [InlineData(0, 5, FenceGateType.SingleSwing, 4, "Gate opening crosses a Fence corner")]
    public void InvalidOrUnfittableGatesAreRejected(double length, double centre, FenceGateType type, double width, string message)
    {
        var route = length == 0 ? Square5 : new[] { new ScenePoint(0, 0, 0), new ScenePoint(length, 0, 0) };
        var gate = Gate(centre, type) with { ClearWidth = width };

        var error = Assert.Throws<ArgumentException>(() => FenceGeometry.Build(route, Metres, length == 0, new[] { gate }));
        Assert.StartsWith(message, error.Message);
    }

    [Fact]
    public void PinnedPostSplitsEachSideIntoEqualBays()
    {
        // The pin at 4 splits the 0-to-4 stretch into two bays of 2 and the 4-to-10 stretch into
        // two bays of 3. Adding a second pin at 10, where a gate is centred, throws.
        var pins = FencePinnedPostWorkflow.Add(Array.Empty<FencePinnedPost>(), "p1", 4, Metres, Array.Empty<FenceGate>());

        Assert.Equal("0P 2Pc 4Pc 7Pc 10Pc", Layout(FenceGeometry.Build(Line10, Metres, false, Array.Empty<FenceGate>(), pins)));
        Assert.Throws<ArgumentException>(() => FencePinnedPostWorkflow.Add(pins, "p2", 10, Metres, new[] { Gate(10) }));
    }

    [Fact]
    public void ClosedRouteWithAPinSplitsTheBayBeforeTheSeam()
    {
        // The perimeter is 20, with corners at 5, 10 and 15. The pin at 2 splits the first side,
        // each remaining 5-unit side takes two bays of 2.5, and 20 closes onto the post at 0.
        var plan = FenceGeometry.Build(Square5, Metres, true, Array.Empty<FenceGate>(), new[] { new FencePinnedPost("p1", 2) });

        Assert.Equal("0P 2Pc 5Pc 7.5Pc 10Pc 12.5Pc 15Pc 17.5Pc 20c", Layout(plan));
    }

    [Fact]
    public void AScreenPickAtAClosedRoutesSeamIsOneLocation()
    {
        var screen = Square5.Select(p => new FenceScreenPoint(p.X, p.Y)).ToArray();

        Assert.Equal(0, FenceScreenRouteProjection.Resolve(Square5, screen, true, new FenceScreenPoint(-1, -1)).Station);
    }

    [Fact]
    public void ClosedSecurityFenceCarriesArmsAndStrandsRoundTheSeam()
    {
        var plan = FenceGeometry.Build(Square5, Metres with { Style = FenceStyle.SecurityBarbedWire }, true);

        // Corners at 5, 10 and 15 add posts to the 3-unit grid, giving nine posts and nine bays,
        // including the seam bay from 18 to 20. Each post gets one arm and each bay gets three
        // strands.
        Assert.Equal("0P 3Pc 5Pc 6Pc 9Pc 10Pc 12Pc 15Pc 18Pc 20c", Layout(plan));
        Assert.Equal((9, 9, 27), (plan.Meshes.Count(m => m.Role == "POST"), plan.Meshes.Count(m => m.Role == "SECURITY-ARM"), plan.Meshes.Count(m => m.Role == "SECURITY-STRAND")));
    }

    [Fact]
    public void FollowGradeKeepsTheSourceVerticesBetweenPosts()
    {
        // Vertex i sits at (i, 0.01 i², 0.1 i), so the first step measures sqrt(1 + 0.0001 + 0.01)
        // ≈ 1.005 along the three-dimensional path. That vertex stays as a station but is not a
        // post.
        var curve = Enumerable.Range(0, 11).Select(i => new ScenePoint(i, .01 * i * i, .1 * i)).ToArray();

        var plan = FenceGeometry.Build(curve, Metres with { PathMode = FencePathMode.FollowGrade });

        Assert.Equal(new[] { 0, 3, 6, 9, 10.116 }, plan.Stations.Where(s => s.Post).Select(s => Math.Round(s.Distance, 3)));
        Assert.Equal(1.005, Math.Round(plan.Stations[1].Distance, 3));
        Assert.False(plan.Stations[1].Post);
    }

    [Fact]
    public void RunStateRoundTripsGatesAndPins()
    {
        var state = new FenceRunState("r", "2A", FenceRunState.SourceHash(Line20), Line20, Metres, Array.Empty<FenceOutputIdentity>(),
            false, new[] { Gate(10, FenceGateType.DoubleRolling) }, new[] { new FencePinnedPost("p1", 4) });

        var copy = FenceRunState.Deserialize(state.Serialize());

        Assert.Equal(state.Gates, copy.Gates);
        Assert.Equal(("p1", 4d), (copy.PinnedPosts[0].Id, copy.PinnedPosts[0].Station));
    }
}
