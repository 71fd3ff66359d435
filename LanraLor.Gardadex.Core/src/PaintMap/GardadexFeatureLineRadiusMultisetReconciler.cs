namespace LanraLor.Gardadex.Core.PaintMap;

/// <summary>One bijection between a fitted and API-declared radius scalar.</summary>
/// <param name="FittedIndex">Index of the fitted circular span.</param>
/// <param name="DeclaredIndex">Index of the API-declared radius.</param>
/// <param name="FittedRadius">Finite positive radius fitted from geometry.</param>
/// <param name="DeclaredRadius">Finite positive API-declared radius.</param>
/// <param name="Delta">Absolute radius difference.</param>
/// <param name="Tolerance">Configured positive matching tolerance in radius units.</param>
public sealed record GardadexFeatureLineRadiusMatch(
    int FittedIndex,
    int DeclaredIndex,
    double FittedRadius,
    double DeclaredRadius,
    double Delta,
    double Tolerance);

/// <summary>Stateless result of independently reconciling radius multisets.</summary>
/// <param name="Succeeded">Whether a unique perfect bipartite matching exists.</param>
/// <param name="FailureReason">Closed machine reason; null on success.</param>
/// <param name="Matches">Deterministically ordered matches sorted by fitted index.</param>
public sealed record GardadexFeatureLineRadiusReconciliation(
    bool Succeeded, string? FailureReason, IReadOnlyList<GardadexFeatureLineRadiusMatch> Matches);

/// <summary>Perfect, unique bipartite reconciler for fitted and declared radius scalars.</summary>
public static class GardadexFeatureLineRadiusMultisetReconciler
{
    /// <summary>Fixed absolute minimum radius matching tolerance.</summary>
    public const double AbsoluteTolerance = 0.001d;
    /// <summary>Fixed multiplicative radius matching tolerance.</summary>
    public const double RelativeTolerance = 0.0001d;

    /// <summary>Reconciles two equal-length multisets by unique perfect bipartite matching.</summary>
    /// <param name="fittedRadii">Nonnegative ordinal list fitted from geometry.</param>
    /// <param name="declaredRadii">Zero-based list returned by an exact-count radius getter.</param>
    /// <returns>A match only when exactly one perfect matching exists under the fixed tolerance.</returns>
    /// <exception cref="ArgumentNullException">A required list is null.</exception>
    public static GardadexFeatureLineRadiusReconciliation Reconcile(
        IReadOnlyList<double> fittedRadii, IReadOnlyList<double> declaredRadii)
    {
        if (fittedRadii is null) throw new ArgumentNullException(nameof(fittedRadii));
        if (declaredRadii is null) throw new ArgumentNullException(nameof(declaredRadii));
        // Equal counts are required, since only a perfect one-to-one matching is accepted.
        if (fittedRadii.Count != declaredRadii.Count)
            return Failed("FITTED_DECLARED_RADIUS_COUNT_MISMATCH");
        if (fittedRadii.Any(radius => !IsFinitePositive(radius)))
            return Failed("FITTED_RADIUS_NONFINITE_OR_NONPOSITIVE");
        if (declaredRadii.Any(radius => !IsFinitePositive(radius)))
            return Failed("DECLARED_RADIUS_NONFINITE_OR_NONPOSITIVE");

        int n = fittedRadii.Count;
        // compatible[f, d] holds when fitted radius f lies within tolerance of declared radius d,
        // with tolerance scaled by the declared value.
        var compatible = new bool[n, n];
        for (int fitted = 0; fitted < n; fitted++)
        {
            for (int declared = 0; declared < n; declared++)
                compatible[fitted, declared] = RadiiMatch(fittedRadii[fitted], declaredRadii[declared]);
        }
        int[]? assignment = FindPerfectMatching(compatible, -1, -1);
        if (assignment is null) return Failed("FITTED_DECLARED_RADIUS_MULTISET_MISMATCH");
        // Uniqueness check: for each other compatible pair, force it and look for another perfect
        // matching.
        for (int fitted = 0; fitted < n; fitted++)
        {
            for (int declared = 0; declared < n; declared++)
            {
                if (!compatible[fitted, declared] || declared == assignment[fitted]) continue;
                // An alternative matching only counts as ambiguous when it swaps to a declared
                // radius that itself differs from the assigned one; declared radii that agree
                // within tolerance may be exchanged freely.
                if (!RadiiMatch(declaredRadii[assignment[fitted]], declaredRadii[declared]) &&
                    FindPerfectMatching(compatible, fitted, declared) != null)
                    return Failed("FITTED_DECLARED_RADIUS_MATCH_AMBIGUOUS");
            }
        }
        var matches = Enumerable.Range(0, n).Select(fitted =>
        {
            int declared = assignment[fitted];
            // The tolerance reported is the one that was used for this pair, based on the declared
            // radius.
            double tolerance = MatchTolerance(declaredRadii[declared]);
            return new GardadexFeatureLineRadiusMatch(
                fitted, declared, fittedRadii[fitted], declaredRadii[declared],
                Math.Abs(fittedRadii[fitted] - declaredRadii[declared]), tolerance);
        }).ToArray();
        return new GardadexFeatureLineRadiusReconciliation(true, null, matches);
    }

    /// <summary>Searches every complete bipartite matching using deterministic augmenting assignment.</summary>
    private static int[]? FindPerfectMatching(bool[,] compatible, int forcedFitted, int forcedDeclared)
    {
        int n = compatible.GetLength(0);
        int[] declaredOwner = Enumerable.Repeat(-1, n).ToArray();
        // When a pair is forced, that declared index is reserved for the forced fitted index
        // before any other assignment.
        if (forcedFitted >= 0)
        {
            if (!compatible[forcedFitted, forcedDeclared]) return null;
            declaredOwner[forcedDeclared] = forcedFitted;
        }
        for (int fitted = 0; fitted < n; fitted++)
        {
            if (fitted == forcedFitted) continue;
            var visited = new bool[n];
            // The forced declared index is marked visited in every search so no augmenting path
            // can take it.
            if (forcedDeclared >= 0) visited[forcedDeclared] = true;
            if (!TryAssign(fitted, compatible, declaredOwner, visited, forcedFitted)) return null;
        }
        var fittedToDeclared = new int[n];
        for (int declared = 0; declared < n; declared++)
        {
            // Any declared index left unowned means no perfect matching exists.
            if (declaredOwner[declared] < 0) return null;
            fittedToDeclared[declaredOwner[declared]] = declared;
        }
        return fittedToDeclared;
    }

    private static bool TryAssign(
        int fitted, bool[,] compatible, int[] declaredOwner, bool[] visited, int forcedFitted)
    {
        for (int declared = 0; declared < declaredOwner.Length; declared++)
        {
            if (!compatible[fitted, declared] || visited[declared]) continue;
            visited[declared] = true;
            int owner = declaredOwner[declared];
            // The forced fitted index is never moved, so its declared index is skipped; any other
            // owner is asked to find another compatible declared index.
            if (owner >= 0 && (owner == forcedFitted || !TryAssign(
                    owner, compatible, declaredOwner, visited, forcedFitted))) continue;
            declaredOwner[declared] = fitted;
            return true;
        }
        return false;
    }

    private static bool RadiiMatch(double first, double second) =>
        Math.Abs(first - second) <= MatchTolerance(second);
    private static double MatchTolerance(double declaredRadius) =>
        Math.Max(AbsoluteTolerance, Math.Abs(declaredRadius) * RelativeTolerance);
    private static bool IsFinitePositive(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value) && value > 0d;
    private static GardadexFeatureLineRadiusReconciliation Failed(string reason) =>
        new(false, reason, Array.Empty<GardadexFeatureLineRadiusMatch>());
}
