/*
 * Stores distinct edge identifiers, built once from a sequence, and answers count and membership
 * queries.
 */
namespace LanraLor.Gardadex.Core.Topology;

public sealed class GardadexBarrierEdgeSet
{
    private readonly HashSet<int> _edgeIds;

    public GardadexBarrierEdgeSet(IEnumerable<int> edgeIds)
    {
        if (edgeIds == null)
        {
            throw new ArgumentNullException(nameof(edgeIds));
        }

        // Duplicate ids collapse here, so {4, 4, 7} gives Count 2.
        _edgeIds = new HashSet<int>(edgeIds);
    }

    public int Count => _edgeIds.Count;

    public IReadOnlyCollection<int> EdgeIds => _edgeIds;

    public bool Contains(int edgeId) => _edgeIds.Contains(edgeId);
}
