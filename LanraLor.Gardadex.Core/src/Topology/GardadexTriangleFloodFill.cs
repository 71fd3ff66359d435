/*
 * Checks the graph, barrier set and seed, then grows a set of triangle ids breadth-first from the
 * seed across every edge that is not a barrier and has a second triangle. Barrier edges met during
 * growth are recorded as touched. A second pass over the finished region collects non-barrier
 * edges that have no neighour inside it as the frontier; because growth already crossed every such
 * edge that had a neighbour, these are the edges with no second triangle. When the options require
 * an enclosed region, a non-empty frontier throws; otherwise the sorted region, touched barriers
 * and frontier are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Gardadex.Core.Topology
{
    /// <summary>Deterministically expands a TIN region and reports the open barrier frontier.</summary>
    public static class GardadexTriangleFloodFill
    {
        /// <summary>
        /// Fills from a visible seed triangle until barrier edges stop the expansion.
        /// </summary>
        public static GardadexFloodFillResult Fill(GardadexTinGraph graph, GardadexBarrierEdgeSet barriers, int seedTriangleId,
            GardadexFloodFillOptions options)
        {
            if (graph is null) { throw new ArgumentNullException(nameof(graph)); }
            if (barriers is null) { throw new ArgumentNullException(nameof(barriers)); }
            if (!graph.Triangles.ContainsKey(seedTriangleId))
            { throw new GardadexTopologyValidationException("The seed does not identify a visible TIN triangle."); }
            // Every barrier id must exist in the graph, so an unknown edge id fails before any
            // filling starts.
            foreach (int barrierEdgeId in barriers.EdgeIds)
            {
                if (!graph.Edges.ContainsKey(barrierEdgeId))
                { throw new GardadexTopologyValidationException(
                    $"Barrier edge {barrierEdgeId} is not part of the visible TIN graph."); }
            }

            // The region doubles as the visited set: HashSet.Add returns false for a triangle
            // already owned, so each triangle is queued at most once and the loop ends even though
            // adjacency is cyclic.
            var region = new HashSet<int> { seedTriangleId };
            var queue = new Queue<int>();
            var touchedBarriers = new HashSet<int>();
            queue.Enqueue(seedTriangleId);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                foreach (var edgeId in graph.Triangles[current].EdgeIds)
                {
                    // Growth never crosses a barrier, and a barrier reached from several region
                    // triangles is stored once.
                    if (barriers.Contains(edgeId)) { touchedBarriers.Add(edgeId); continue; }
                    var other = graph.GetOtherTriangleId(graph.Edges[edgeId], current);
                    // An edge with no second triangle lies on the visible TIN boundary, so there
                    // is nothing to expand into.
                    if (!other.HasValue) { continue; }
                    if (region.Add(other.Value)) { queue.Enqueue(other.Value); }
                }
            }

            // Every edge from an owned triangle belongs either to the owned set, a barrier, or the visible boundary.
            var frontier = new HashSet<int>();
            foreach (var triangleId in region)
            {
                foreach (var edgeId in graph.Triangles[triangleId].EdgeIds)
                {
                    if (barriers.Contains(edgeId)) { continue; }
                    var other = graph.GetOtherTriangleId(graph.Edges[edgeId], triangleId);
                    if (!other.HasValue || !region.Contains(other.Value)) { frontier.Add(edgeId); }
                }
            }
            // For example, a region bounded by barriers on all sides except two hull edges has a
            // frontier count of 2, and the fill throws here.
            if (options.RequireEnclosedRegion && frontier.Count > 0)
            {
                throw new GardadexTopologyValidationException(
                    $"The seeded region reaches {frontier.Count} unbarriered exterior or frontier TIN edges.");
            }
            // Sorting the ids keeps the result independent of queue and hash-set order.
            return new GardadexFloodFillResult(region.OrderBy(id => id).ToArray(), touchedBarriers, frontier);
        }
    }
}
