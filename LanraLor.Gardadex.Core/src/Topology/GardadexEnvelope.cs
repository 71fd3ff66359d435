using LanraLor.Gardadex.Core.Classification;

namespace LanraLor.Gardadex.Core.Topology
{
    /// <summary>A two-dimensional envelope.</summary>
    internal readonly record struct GardadexEnvelope(
        double MinX,
        double MinY,
        double MaxX,
        double MaxY)
    {
        /// <summary>Expands the envelope equally in both horizontal directions.</summary>
        public GardadexEnvelope Inflate(double amount) =>
            new GardadexEnvelope(
                MinX - amount,
                MinY - amount,
                MaxX + amount,
                MaxY + amount);
    }
}
