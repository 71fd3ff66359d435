/*
 * Selects the triangles of a TIN graph whose 2D centroid falls inside one paint-map cell,
 * returning their ids in ascending order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanraLor.Gardadex.Core.Topology;

namespace LanraLor.Gardadex.Core.PaintMap;

public sealed record GardadexPlanTriangleSelection(
    GardadexPlanCell Cell,
    IReadOnlyList<int> TriangleIds);

public static class GardadexPlanTriangleClassifier
{
    public static GardadexPlanTriangleSelection Select(
        GardadexTinGraph graph,
        GardadexPaintMap map,
        int cellId)
    {
        if (graph == null)
            throw new ArgumentNullException(nameof(graph));
        if (map == null)
            throw new ArgumentNullException(nameof(map));

        var cell = map.GetCell(cellId);
        // A centroid that Locate places in no cell yields a null id, which never equals the cell's
        // id, so that triangle is left out.
        var triangleIds = graph.Triangles.Values
            .Where(triangle =>
                map.Locate(triangle.Geometry.Centroid2D).Cell?.Id
                    == cell.Id)
            .Select(triangle => triangle.Id)
            .OrderBy(id => id)
            .ToArray();

        return new GardadexPlanTriangleSelection(cell, triangleIds);
    }
}
