/*
 * Builds batched preview plans for a proposed set of regions and checks them against fixed limits
 * before anything is replaced. Each region's triangle count becomes a plan split into fixed-size
 * batches. The planner compares each plan with the active plans to count what must be newly
 * created. Because old and new previews coexist during replacement, the in-flight check adds that
 * new work to everything currently active. On any breach it throws, and the active plans are not
 * modified.
 */
using LanraLor.Gardadex.Core.Topology;

namespace LanraLor.Gardadex.Core.Materials;

internal static class GardadexPreviewSetPlanner
{
    internal static IReadOnlyDictionary<int, GardadexTransientPreviewPlan> Plan(
        IReadOnlyDictionary<int, int> proposedRegionTriangleCounts,
        IReadOnlyDictionary<int, GardadexTransientPreviewPlan> activePlans,
        int replacedRegionNumber)
    {
        if (proposedRegionTriangleCounts is null)
            throw new ArgumentNullException(nameof(proposedRegionTriangleCounts));
        if (activePlans is null)
            throw new ArgumentNullException(nameof(activePlans));
        // Region numbers and triangle counts must both be positive.
        if (proposedRegionTriangleCounts.Any(item => item.Key <= 0 || item.Value <= 0))
            throw new ArgumentOutOfRangeException(nameof(proposedRegionTriangleCounts));

        var proposed = new SortedDictionary<int, GardadexTransientPreviewPlan>();
        // Summing as long keeps large counts from overflowing before the triangle limit is
        // checked.
        var proposedTriangles = proposedRegionTriangleCounts.Values.Sum(count => (long)count);
        if (proposedTriangles > GardadexTransientPreviewPlanner.MaximumPreviewTriangleCount)
            throw new InvalidOperationException(
                "The exact Gardadex preview exceeds the verified triangle limit. The previous preview and classifications were retained.");

        long proposedObjects = 0;
        long addedObjects = 0;
        long addedTriangles = 0;
        // Regions are processed in ascending number, and the SortedDictionary keeps that order in
        // the result.
        foreach (var item in proposedRegionTriangleCounts.OrderBy(item => item.Key))
        {
            var batches = new List<GardadexTransientPreviewBatch>();
            // With batch size B and 2B+1 triangles, batches are (0,B), (B,B) and (2B,1).
            for (var start = 0;
                start < item.Value;
                start += GardadexTransientPreviewPlanner.MeshTrianglesPerBatch)
            {
                batches.Add(new GardadexTransientPreviewBatch(
                    start,
                    Math.Min(
                        GardadexTransientPreviewPlanner.MeshTrianglesPerBatch,
                        item.Value - start)));
            }
            // A single triangle is represented as face batches. Larger regions use triangle mesh
            // batches.
            var plan = new GardadexTransientPreviewPlan(
                item.Value == 1
                    ? GardadexTransientPreviewRepresentation.FaceBatches
                    : GardadexTransientPreviewRepresentation.TriangleMeshBatches,
                item.Value,
                batches);
            proposed.Add(item.Key, plan);
            proposedObjects += plan.TransientObjectCount;
            // A plan counts as new when its region is being replaced, has no active plan, or
            // differs in representation, triangle count or batches. Unchanged plans add nothing.
            if (item.Key == replacedRegionNumber
                || !(activePlans.TryGetValue(item.Key, out var active)
                    && active.Representation == plan.Representation
                    && active.TriangleCount == plan.TriangleCount
                    && active.Batches.SequenceEqual(plan.Batches)))
            {
                addedObjects += plan.TransientObjectCount;
                addedTriangles += plan.TriangleCount;
            }
        }

        // Checks the total size of the proposed preview on its own.
        if (proposedObjects > GardadexTransientPreviewPlanner.MaximumTransientObjectCount)
            throw new InvalidOperationException(
                $"The exactly compacted Gardadex preview requires {proposedObjects} objects; " +
                "the verified limit is 1024. " +
                "The previous preview and classifications were retained.");
        var activeObjects = activePlans.Values.Sum(plan => (long)plan.TransientObjectCount);
        var activeTriangles = activePlans.Values.Sum(plan => (long)plan.TriangleCount);
        // Active totals include regions that may not appear in the proposal, because those remain
        // in flight until the replacement completes.
        if (activeObjects + addedObjects
                > GardadexTransientPreviewPlanner.MaximumInFlightTransientObjectCount
            || activeTriangles + addedTriangles
                > GardadexTransientPreviewPlanner.MaximumInFlightPreviewTriangleCount)
            throw new InvalidOperationException(
                "The exact preview replacement exceeds the verified in-flight limit. The previous preview and classifications were retained.");
        return proposed;
    }
}
