/*
 * Classifies TIN triangles into named regions by testing each triangle's plan-view centroid
 * against every region boundary. Classify validates its inputs through ValidateRegions first. It
 * then seeds a case-insensitive count for each region and for the reserved UNASSIGNED bucket, so
 * every name appears in the result even with zero triangles. Each triangle gets the one region
 * containing its centroid, or UNASSIGNED when none does, and a second match aborts the whole run.
 */
using System;
using System.Collections.Generic;
using LanraLor.Gardadex.Core.Geometry;

namespace LanraLor.Gardadex.Core.Classification
{
    /// <summary>
    /// Assigns each TIN triangle to the region whose boundary contains the
    /// plan-view (XY) centroid. Overlapping region boundaries are rejected.
    /// </summary>
    public static class TriangleRegionClassifier
    {
        /// <summary>
        /// Reserved bucket name. ValidateRegions rejects any region using it in any letter case, so
        /// it can be added to the counts without clashing.
        /// </summary>
        public const string UnassignedRegion = "UNASSIGNED";

        public static GardadexClassificationResult Classify(
            IReadOnlyList<GardadexTriangle> triangles,
            IReadOnlyList<GardadexRegion> regions)
        {
            if (triangles == null) throw new ArgumentNullException("triangles");
            if (regions == null) throw new ArgumentNullException("regions");
            // An empty TIN is rejected rather than producing an all-zero result.
            if (triangles.Count == 0)
                throw new ArgumentException("The source TIN contains no triangles.", "triangles");

            // Must run before the counts are seeded, because a duplicate or reserved name would
            // otherwise make Dictionary.Add throw a less specific error.
            ValidateRegions(regions);

            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (GardadexRegion region in regions)
                counts.Add(region.Name, 0);
            counts.Add(UnassignedRegion, 0);

            List<GardadexClassifiedTriangle> classified = new List<GardadexClassifiedTriangle>(triangles.Count);
            foreach (GardadexTriangle triangle in triangles)
            {
                string matchedRegion = null;
                // Every region is tested even after a match so that overlaps are caught. With
                // 1,000 triangles and 4 regions, that is 4,000 containment tests.
                foreach (GardadexRegion region in regions)
                {
                    bool inside = PointInPolygon.ContainsInclusive(triangle.Centroid2D, region.Boundary);

                    if (inside)
                    {
                        if (matchedRegion != null)
                        {
                            throw new InvalidOperationException(
                                "A triangle centroid belongs to both '" + matchedRegion + "' and '" + region.Name +
                                "'. Overlapping boundaries are unsupported.");
                        }
                        matchedRegion = region.Name;
                    }
                }

                string assigned = matchedRegion ?? UnassignedRegion;
                // The key always exists because every region name and UNASSIGNED were seeded
                // above.
                counts[assigned]++;
                classified.Add(new GardadexClassifiedTriangle(triangle, assigned));
            }

            GardadexClassificationResult result = new GardadexClassificationResult(classified, counts);
            // A result whose Reconciled flag is false is never returned.
            if (!result.Reconciled)
                throw new InvalidOperationException("Classification did not reconcile to the source triangle count.");

            return result;
        }

        private static void ValidateRegions(IReadOnlyList<GardadexRegion> regions)
        {
            if (regions.Count == 0)
                throw new ArgumentException("At least one boundary region is required.", "regions");

            // Case-insensitive, so 'North' and 'NORTH' count as duplicates.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (GardadexRegion region in regions)
            {
                if (string.IsNullOrWhiteSpace(region.Name))
                    throw new ArgumentException("Region names cannot be blank.", "regions");
                if (string.Equals(region.Name, UnassignedRegion, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("UNASSIGNED is reserved for unmatched triangles.", "regions");
                if (!names.Add(region.Name))
                    throw new ArgumentException("Duplicate region name '" + region.Name + "'.", "regions");
                // A null boundary or one with fewer than three vertices is rejected, because it
                // cannot enclose an area.
                if (region.Boundary == null || region.Boundary.Count < 3)
                {
                    throw new ArgumentException(
                        "Region '" + region.Name + "' requires at least three boundary vertices.",
                        "regions");
                }
            }
        }
    }
}
