using LanraLor.Gardadex.Core.Topology;
namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

/// <summary>Topology and exterior-boundary evidence read from one selected TIN.</summary>
internal sealed record GardadexTopologyReadResult(
    GardadexTinGraph Graph,
    GardadexBoundaryPath Boundary,
    int SeedTriangleId,
    double Tolerance);
