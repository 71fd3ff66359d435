using System.Collections.Generic;
using System.Linq;
using LanraLor.Gardadex.Core.Classification;
using LanraLor.Gardadex.Core.PaintMap;
using LanraLor.Gardadex.Core.Topology;

namespace LanraLor.Tests.Gardadex.Core.PaintMap;

/// <summary>A 10 x 10 TIN of four triangles with a vertex line at x = 5, and plan linework over it.</summary>
internal static class SquareSite
{
    public static GardadexTinGraph Graph(double middleZ = 0d)
    {
        var p = new[] { P(0, 0, 0), P(5, 0, middleZ), P(10, 0, 0), P(0, 10, 0), P(5, 10, middleZ), P(10, 10, 0) };
        var edges = new[] { (0, 1, 0, (int?)null), (1, 4, 0, 3), (4, 0, 0, 1), (4, 3, 1, null), (3, 0, 1, null), (1, 2, 2, null), (2, 5, 2, null), (5, 1, 2, 3), (5, 4, 3, null) }
            .Select((e, i) => new GardadexTinEdge(i, e.Item1, e.Item2, e.Item3, e.Item4)).ToArray();
        var triangles = new[] { (0, 1, 4, new[] { 0, 1, 2 }), (0, 4, 3, new[] { 2, 3, 4 }), (1, 2, 5, new[] { 5, 6, 7 }), (1, 5, 4, new[] { 7, 8, 1 }) }
            .Select((t, i) => new GardadexTinTriangle(i, new GardadexTriangle(p[t.Item1], p[t.Item2], p[t.Item3]), t.Item4)).ToArray();
        return new GardadexTinGraph(p.Select((v, i) => new GardadexTinVertex(i, v)).ToArray(), edges, triangles);
    }

    /// <summary>
    /// The closed square "B1" and the line from (5, bottom) to (5, top): one line "L1", or two lines
    /// "L1" and "L2" with a gap of <paramref name="middleGap"/> around y = 5.
    /// </summary>
    public static IReadOnlyList<GardadexPlanPrimitive> Linework(double bottom = 0d, double top = 10d, double middleGap = 0d)
    {
        var square = new[] { Q(0, 0), Q(10, 0), Q(10, 10), Q(0, 10) };
        var lines = middleGap == 0d
            ? new[] { (Q(5, bottom), Q(5, top)) }
            : new[] { (Q(5, bottom), Q(5, 5 - middleGap / 2)), (Q(5, 5 + middleGap / 2), Q(5, top)) };
        return square.Select((start, i) => new GardadexPlanPrimitive(new GardadexPlanSourceKey(0, "B1", i), start, square[(i + 1) % 4], 0d))
            .Concat(lines.Select((line, i) => new GardadexPlanPrimitive(new GardadexPlanSourceKey(i + 1, "L" + (i + 1), 0), line.Item1, line.Item2, 0d)))
            .ToArray();
    }

    public static GardadexPaintMapPolicy Policy => GardadexPaintMapPolicy.Default(1e-6);

    public static GardadexPoint3 P(double x, double y, double z = 0d) => new(x, y, z);

    public static GardadexPoint2 Q(double x, double y) => new(x, y);
}
