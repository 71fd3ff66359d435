using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Gardadex.Core.Scene;

/// <summary>
/// An observable culvert block candidate, reduced to its handle, saved
/// culvert-run id, and whether the block currently exists in the model.
/// </summary>
public sealed record CulvertRunLink(string Handle, string RunId, bool IsLive);

/// <summary>
/// Resolves a saved culvert link to the live replacement block, even after the
/// operator has copy/pasted it. The previous handle wins whenever it is still
/// live and still names the run; otherwise the run id alone can reclaim a
/// relocated copy. Ambiguity is always a refusal, never a guess.
/// </summary>
public static class CulvertRunLinkResolver
{
    public static string ResolveHandle(
        string linkedHandle,
        string expectedRunId,
        IEnumerable<CulvertRunLink> candidates)
    {
        // Blank or whitespace run ids are refused before the candidates are read.
        if (string.IsNullOrWhiteSpace(expectedRunId))
        {
            throw new ArgumentException("The saved Gardadex culvert run is missing.");
        }

        // Materialised because both lookups below walk the candidates.
        var links = candidates.ToArray();
        // Duplicate linked handles make SingleOrDefault throw InvalidOperationException.
        var exact = links.SingleOrDefault(link => link.Handle == linkedHandle);
        if (exact is { IsLive: true } && exact.RunId == expectedRunId)
        {
            return exact.Handle;
        }

        // After a paste, two live copies with the run id refuse; a single one wins even under a
        // new handle.
        var live = links.Where(link => link.IsLive && link.RunId == expectedRunId).ToArray();
        return live.Length == 1
            ? live[0].Handle
            : live.Length == 0
                ? throw new ArgumentException("The linked Gardadex culvert replacement is missing.")
                : throw new ArgumentException("The linked Gardadex culvert replacement is ambiguous.");
    }
}
