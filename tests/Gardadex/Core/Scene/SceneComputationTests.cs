/*
 * Checks the scene builders for guardrails, riprap mats, culverts with their riprap aprons, and
 * bollards against fixed counts and coordinates. Riprap runs use seed 42 and a surface of height
 * 0, so placements repeat exactly. SignedVolume proves that mesh faces wind outward.
 */
using System;
using System.Linq;
using LanraLor.Gardadex.Core.Scene;
using Xunit;

namespace LanraLor.Tests.Gardadex.Core.Scene;

public class SceneComputationTests
{
    private static readonly ScenePoint[] Square4 = { new(0, 0, 0), new(4, 0, 0), new(4, 4, 0), new(0, 4, 0) };

    private static (double, double, double) Rounded(ScenePoint p) => (Math.Round(p.X, 3), Math.Round(p.Y, 3), Math.Round(p.Z, 3));

    [Fact]
    public void GuardrailHasABoxPostAtEachStationAndAWBeamPerBay()
    {
        var plan = GuardrailGeometry.Build(new ScenePoint[] { new(0, 0, 0), new(10, 0, 0) }, GuardrailSettings.InUnits(1));

        // Posts stand every 2 units on the 10-unit line, so six posts bound five bays with one
        // beam each.
        Assert.Equal(new double[] { 0, 2, 4, 6, 8, 10 }, plan.Stations.Where(s => s.Post).Select(s => Math.Round(s.Distance, 9)));
        Assert.Equal((6, 5), (plan.Meshes.Count(m => m.Role == "GUARDRAIL-POST"), plan.Meshes.Count(m => m.Role == "GUARDRAIL-BEAM")));
        Assert.Equal((-0.075, -0.05, -0.6), Rounded(plan.Meshes[0].Vertices[0]));
        // The first five beam vertices at x = 0 zigzag between 0.05 and 0.13 off the route while
        // rising from 0.44 to 0.75.
        Assert.Equal(
            new[] { (0d, 0.05, 0.44), (0d, 0.13, 0.518), (0d, 0.05, 0.595), (0d, 0.13, 0.672), (0d, 0.05, 0.75) },
            plan.Meshes.First(m => m.Role == "GUARDRAIL-BEAM").Vertices.Take(5).Select(Rounded));
        // Post and beam faces wind outward, so each mesh encloses a positive signed volume.
        Assert.All(plan.Meshes.Take(3), mesh => Assert.True(SignedVolume(mesh) > 0, mesh.Role));
    }

    [Fact]
    public void ClosedGuardrailBeamsMeetAtTheSeamMitre()
    {
        var beams = GuardrailGeometry.Build(Square4, GuardrailSettings.InUnits(1), true).Meshes.Where(m => m.Role == "GUARDRAIL-BEAM").ToArray();
        // For these sequences to match, the last beam must hold 20 vertices, ten at each end.
        var perimeter = 5;

        // The last beam's end ring is the first beam's start ring, as at every interior corner.
        Assert.Equal(beams[0].Vertices.Take(2 * perimeter).Select(Rounded), beams.Last().Vertices.Skip(2 * perimeter).Select(Rounded));
        // At the seam corner (0, 0), the first vertex is offset 0.05 along x as well as y, whereas
        // on the open run it sat at x = 0.
        Assert.Equal((0.05, 0.05, 0.44), Rounded(beams[0].Vertices[0]));
    }

    [Fact]
    public void GuardrailBeamSideMustBeLeftOrRight() =>
        Assert.Throws<ArgumentException>(() => GuardrailGeometry.Build(Square4, GuardrailSettings.InUnits(1) with { Side = 0 }));

    /// <summary>
    /// Fans each face from its first vertex and sums v0 · (vi × vi+1) over the fan. By the
    /// divergence theorem, a sixth of that sum is the enclosed volume, which is positive when faces
    /// wind counter-clockwise seen from outside.
    /// </summary>
    private static double SignedVolume(SceneMesh mesh) =>
        mesh.Faces.Sum(face => Enumerable.Range(1, face.Length - 2).Sum(i => mesh.Vertices[face[0]].Dot(mesh.Vertices[face[i]].Cross(mesh.Vertices[face[i + 1]])))) / 6;

    /// <summary>
    /// Builds a mat over the outline (Square4 by default) with no holes, a support plane through
    /// the origin, and a surface height of 0 everywhere.
    /// </summary>
    private static RiprapPlan Riprap(RiprapSettings settings, ScenePoint[]? outline = null) =>
        RiprapGeometry.Build(new RiprapInputs(outline ?? Square4, Array.Empty<ScenePoint[]>(), new RiprapSupportPlane(new ScenePoint(0, 0, 0), 0, 0), Array.Empty<RiprapSourceIdentity>()).Domain(),
            settings, (x, y) => 0);

    [Fact]
    public void RiprapFillsTheMatByDefault()
    {
        var plan = Riprap(RiprapSettings.InUnits(1) with { Seed = 42 });

        // Triangle counts are placements times the 32-face template: 542 × 32 = 17,344 here, 10 ×
        // 32 = 320 in count mode, and 930 × 32 = 29,760 for the culvert apron.
        Assert.Equal((542, 20_000, 0.553, 17_344), (plan.Placements.Count, plan.AttemptedCells, Math.Round(plan.DiskCoverage, 3), plan.TriangleCount));
        // A strip from (0,0) to (60,60) has more lattice cells in its bounds than the attempt budget; rocks still reach its far end.
        var strip = new ScenePoint[] { new(0, 0, 0), new(1, 0, 0), new(60, 59, 0), new(60, 60, 0), new(59, 60, 0), new(0, 1, 0) };
        Assert.True(Riprap(RiprapSettings.InUnits(1), strip).Placements.Max(p => p.Centre.Y) > 55);
    }

    [Fact]
    public void RiprapCountModePlacesTheRequestedRocks()
    {
        var plan = Riprap(RiprapSettings.InUnits(1) with { Seed = 42, PopulationMode = RiprapPopulationMode.Count, RequestedCount = 10 });
        var first = plan.Placements[0];

        Assert.Equal((10, 15, 320), (plan.Placements.Count, plan.AttemptedCells, plan.TriangleCount));
        Assert.Equal((0, (1.383, 2.263, 0.027), 0.1092), (first.Variant, Rounded(first.Centre), Math.Round(first.Diameter, 4)));
        Assert.Equal((18, 32), (plan.Templates[0].Vertices.Count, plan.Templates[0].Faces.Count));
        // Count mode with no requested count places nothing.
        Assert.Empty(Riprap(RiprapSettings.InUnits(1) with { PopulationMode = RiprapPopulationMode.Count }).Placements);
    }

    [Fact]
    public void RiprapRejectsASizeRangeWiderThanFourToOne() =>
        Assert.Throws<ArgumentException>(() => Riprap(RiprapSettings.InUnits(1) with { MaximumDiameter = 0.45 }));

    [Fact]
    public void CulvertAxisRunsAlongTheCentrelineAndFacesOutAtEachEnd()
    {
        var axis = CulvertGeometry.Describe(new ScenePoint[] { new(0, 0, 0), new(10, 0, -1) });

        // The centreline from (0, 0, 0) to (10, 0, -1) has length sqrt(101) ≈ 10.05 and start
        // tangent (10, 0, -1) / 10.05. An inside diameter of 0.8 plus two walls of 0.1 gives an
        // outside diameter of 1.0.
        Assert.Equal(10.05, Math.Round(axis.Length, 2));
        Assert.Equal((0.995, 0, -0.1), Rounded(axis.StartTangent));
        Assert.Equal(axis.StartTangent * -1, CulvertGeometry.EndDirection(axis, 0));
        Assert.Equal(1.0, CulvertSettings.FromInsideAndWall(0.8, 0.1).OutsideDiameter, 9);
        Assert.Throws<ArgumentException>(() => CulvertGeometry.Describe(new ScenePoint[] { new(1, 1, 1), new(1, 1, 1) }));
    }

    [Fact]
    public void CulvertRiprapBedsTheMouthAndKeepsThePipeOpeningClear()
    {
        var axis = CulvertGeometry.FallbackAxis(new ScenePoint(0, 0, 0), new ScenePoint(5, 0, 0));
        var culvert = CulvertSettings.FromInsideAndWall(0.8, 0.1);
        var settings = CulvertRiprapSettings.Defaults(culvert.OutsideDiameter) with { Rocks = CulvertRiprapSettings.Defaults(1).Rocks with { Seed = 42 } };

        var plan = CulvertRiprapGeometry.Build(axis, culvert, 0, settings, (x, y) => 0);

        // The apron runs from -0.9 to 3.6 along the axis and 2 to each side of it.
        Assert.Equal(new[] { (-0.9, -2d, 0d), (3.6, -2d, 0d), (3.6, 2d, 0d), (-0.9, 2d, 0d) }, plan.Boundary.Select(Rounded));
        Assert.Equal((-0.2, -0.58, 0d), Rounded(plan.BarrelClearance[0]));
        Assert.Equal((930, 1024, 29_760), (plan.Rocks.Placements.Count, plan.Rocks.AttemptedCells, plan.Rocks.TriangleCount));
        Assert.Throws<ArgumentException>(() => CulvertRiprapGeometry.Build(axis, culvert, 0, settings with { TreatmentWidth = 1 }, (x, y) => 0));
    }

    [Fact]
    public void BollardStandsOnAWiderFoundation()
    {
        var parts = BollardGeometry.Build(new[] { new ScenePoint(1, 2, 3) }, BollardSettings.Defaults()).Parts;

        // Both parts start 0.25 below the point at z = 3. The bollard rises 0.9 above that point,
        // and the wider foundation only 0.05.
        Assert.Equal(
            new[] { ("BOLLARD", 0.075, 2.75, 3.9, "C-BOLL"), ("FOUNDATION", 0.1131, 2.75, 3.05, "C-BOLL-FOUND") },
            parts.Select(p => (p.Role, Math.Round(p.Radius, 4), Math.Round(p.Bottom, 3), Math.Round(p.Top, 3), p.Layer)));
        Assert.Throws<ArgumentException>(() => BollardGeometry.Build(new[] { new ScenePoint(double.NaN, 0, 0) }, BollardSettings.Defaults()));
    }
}
