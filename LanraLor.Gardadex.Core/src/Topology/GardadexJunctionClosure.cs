using System.Runtime.CompilerServices;

namespace LanraLor.Gardadex.Core.Topology
{
    /// <summary>Describes the TIN boundary that confirms one source-aware barrier closure.</summary>
    /// <param name="EdgeId">The supplemental or confirmed TIN boundary edge.</param>
    /// <param name="FirstSourceEndpoint">The retained source endpoint normally mapped to the first vertex.</param>
    /// <param name="SecondSourceEndpoint">The source endpoint from a different source object mapped to the second vertex.</param>
    /// <param name="TinFirst">The actual first TIN vertex.</param>
    /// <param name="TinSecond">The actual second TIN vertex.</param>
    /// <param name="FirstEndpointXyMappingDistance">The two-dimensional distance from the first source endpoint to the actual TIN grid vertex.</param>
    /// <param name="SecondEndpointXyMappingDistance">The two-dimensional distance from the second source endpoint to the actual TIN grid vertex.</param>
    /// <param name="FirstEndpointZDelta">TIN elevation minus first source endpoint elevation.</param>
    /// <param name="SecondEndpointZDelta">TIN elevation minus second source endpoint elevation.</param>
    /// <param name="SourceEndpointXyGap">Two-dimensional gap between the two opposing endpoint rows.</param>
    /// <param name="SourceEndpointZSeparation">Absolute elevation separation between those opposing endpoint rows.</param>
    public sealed record GardadexJunctionClosure(
        int EdgeId,
        GardadexBarrierSourceEndpoint FirstSourceEndpoint,
        GardadexBarrierSourceEndpoint SecondSourceEndpoint,
        Classification.GardadexPoint3 TinFirst,
        Classification.GardadexPoint3 TinSecond,
        double FirstEndpointXyMappingDistance,
        double SecondEndpointXyMappingDistance,
        double FirstEndpointZDelta,
        double SecondEndpointZDelta,
        double SourceEndpointXyGap,
        double SourceEndpointZSeparation);
}
