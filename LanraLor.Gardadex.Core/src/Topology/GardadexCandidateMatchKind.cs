/*
 * Three candidate match outcomes, numbered 0 to 2 from fully matched to unmatched.
 */
namespace LanraLor.Gardadex.Core.Topology
{
    public enum GardadexCandidateMatchKind
    {
        FullyMatched = 0,
        PartiallyMatched = 1,
        Unmatched = 2
    }
}
