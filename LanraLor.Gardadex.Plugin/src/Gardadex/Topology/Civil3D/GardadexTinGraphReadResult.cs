using LanraLor.Gardadex.Core.Topology;
namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

/// <summary>Topology evidence read from one selected TIN.</summary>
internal sealed record GardadexTinGraphReadResult(GardadexTinGraph Graph, double Tolerance);
