using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Gardadex.Core.Topology
{
    /// <summary>Contains confirmed barriers and the recorded supplemental closures.</summary>
    public sealed class GardadexJunctionClosureResult
    {
        /// <summary>Creates a topology closure result.</summary>
        public GardadexJunctionClosureResult(
            GardadexBarrierEdgeSet barriers,
            IReadOnlyList<GardadexJunctionClosure> closures,
            int normalBarrierEdgeCount,
            double horizontalTolerance,
            double verticalTolerance)
        {
            // Barriers is expected to hold the normal barrier edges plus every closure edge, so
            // ConfirmedBarrierEdgeCount minus NormalBarrierEdgeCount equals the closure count when
            // the sets do not overlap.
            Barriers = barriers
                ?? throw new ArgumentNullException(nameof(barriers));
            // Closures keeps the order in which edges were accepted, which is ascending edge id,
            // so reports built from it are repeatable.
            Closures = closures
                ?? throw new ArgumentNullException(nameof(closures));
            // This count is stored as passed and is not recomputed from Barriers.
            NormalBarrierEdgeCount = normalBarrierEdgeCount;
            // Both tolerances are stored only so the report can show the limits the closures were
            // tested against.
            HorizontalTolerance = horizontalTolerance;
            VerticalTolerance = verticalTolerance;
        }

        /// <summary>Gets the original constrained barriers and supplemental closure edges.</summary>
        public GardadexBarrierEdgeSet Barriers
        {
            get;
        }

        /// <summary>Gets supplemental edges in deterministic acceptance order.</summary>
        public IReadOnlyList<GardadexJunctionClosure> Closures
        {
            get;
        }

        /// <summary>Gets the number of source barriers already joined by the normal TIN edge graph.</summary>
        public int NormalBarrierEdgeCount
        {
            get;
        }

        /// <summary>Gets the number of supplemental boundaries needed to finish source intersections.</summary>
        public int JunctionClosureEdgeCount => Closures.Count;

        /// <summary>Gets the total confirmed barrier boundaries.</summary>
        public int ConfirmedBarrierEdgeCount => Barriers.Count;

        /// <summary>Gets the widest retained two-dimensional endpoint gap.</summary>
        public double MaximumJunctionXyGap => Closures.Count == 0
            ? 0d
            : Closures.Max(closure => closure.SourceEndpointXyGap);

        /// <summary>Gets the border-inclusive horizontal tolerance.</summary>
        public double HorizontalTolerance
        {
            get;
        }

        /// <summary>Gets the border-inclusive vertical tolerance.</summary>
        public double VerticalTolerance
        {
            get;
        }
    }
}
