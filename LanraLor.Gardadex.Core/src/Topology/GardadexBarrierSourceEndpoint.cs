using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.Topology
{
    /// <summary>
    /// One open end of a selected barrier source object: endpoint 0 is its start and 1 its end.
    /// Elevation is validated only for sources that carry real elevations.
    /// </summary>
    public sealed record GardadexBarrierSourceEndpoint(
        int SourceObjectIndex,
        string SourceObjectHandle,
        int SourceEndpointIndex,
        GardadexPoint3 Position,
        bool ValidateElevation);
}
