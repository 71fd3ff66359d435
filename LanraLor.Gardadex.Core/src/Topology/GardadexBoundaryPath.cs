/*
 * Describes a 2D boundary polyline as ordered vertices with a closed flag.
 */
using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.Topology;

public sealed record GardadexBoundaryPath(
    IReadOnlyList<GardadexPoint2> Vertices,
    bool IsClosed);
