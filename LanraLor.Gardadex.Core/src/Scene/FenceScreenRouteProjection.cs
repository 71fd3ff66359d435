/*
 * Finds where on a Fence route a screen pick lands, as a station (distance along the source
 * route). It clamps the pick onto every screen-space segment of every presentation, and maps each
 * fraction linearly into that segment's source length, which is accumulated from the source point
 * deltas. It keeps the closest candidate, along with the candidates that tie with it. The pick is
 * rejected if the closest candidate is farther than maximumScreenDistance, or if the tied
 * candidates disagree on station. The single-presentation overload wraps its points into a
 * one-item list.
 */
namespace LanraLor.Gardadex.Core.Scene;

/// <summary>Result of projecting a screen pick onto a visible Fence route.</summary>
public readonly record struct FenceScreenRouteProjectionResult(double Station, int SegmentIndex, double ScreenDistance);

/// <summary>Projects a screen-space pick onto the nearest segment of a Fence route.</summary>
public static class FenceScreenRouteProjection
{
    /// <summary>Resolves the unambiguous route location nearest the screen pick.</summary>
    public static FenceScreenRouteProjectionResult Resolve(
        IReadOnlyList<ScenePoint> source,
        IReadOnlyList<FenceScreenPoint> screenPoints,
        bool closed,
        FenceScreenPoint pick,
        double maximumScreenDistance = 24)
        => Resolve(source, [screenPoints], closed, pick, maximumScreenDistance);

    /// <summary>Resolves one route location shared by all non-contradictory visible presentations.</summary>
    public static FenceScreenRouteProjectionResult Resolve(
        IReadOnlyList<ScenePoint> source,
        IReadOnlyList<IReadOnlyList<FenceScreenPoint>> presentations,
        bool closed,
        FenceScreenPoint pick,
        double maximumScreenDistance = 24)
    {
        if (source is null || source.Count < 2)
            throw new ArgumentException("Fence route requires at least two source points.", nameof(source));
        if (presentations is null || presentations.Count == 0)
            throw new ArgumentException("At least one visible Fence route presentation is required.", nameof(presentations));
        if (!Finite(pick) || !Finite(maximumScreenDistance) || maximumScreenDistance <= 0)
            throw new ArgumentException("Fence screen pick values must be finite and positive.", nameof(pick));
        // Each presentation must have one screen point per source point, so that index i refers to
        // the same vertex in the source and in every presentation.
        foreach (var presentation in presentations)
            if (presentation is null || presentation.Count != source.Count)
                throw new ArgumentException("Every visible Fence route presentation must match the source-point count.", nameof(presentations));
        Candidate? best = null;
        var winners = new List<Candidate>();
        double station = 0;
        // A closed route adds a closing segment from the last point back to the first: four points
        // give four segments when closed and three when open.
        int segmentCount = closed ? source.Count : source.Count - 1;
        for (int i = 0; i < segmentCount; i++)
        {
            // The modulo only wraps on the closing segment of a closed route.
            var delta = source[(i + 1) % source.Count] - source[i];
            double nextStation = station + delta.Length;
            foreach (var presentation in presentations)
            {
                // A segment collapsed on screen yields null and is skipped, but station still
                // advances so later stations stay correct.
                var candidate = ProjectSegment(presentation[i], presentation[(i + 1) % presentation.Count], pick, station, nextStation, i);
                if (!candidate.HasValue)
                    continue;
                // A strictly closer candidate resets the tie list, so winners only holds
                // candidates gathered since the last new best.
                if (!best.HasValue || candidate.Value.ScreenDistance < best.Value.ScreenDistance)
                {
                    best = candidate;
                    winners.Clear();
                    winners.Add(candidate.Value);
                }
                else if (NearlyEqual(candidate.Value.ScreenDistance, best.Value.ScreenDistance))
                    winners.Add(candidate.Value);
            }
            // After the loop, station holds the full route length, which the seam test below uses.
            station = nextStation;
        }
        // Only the best distance is compared with the limit, which defaults to 24 screen units.
        if (!best.HasValue || best.Value.ScreenDistance > maximumScreenDistance)
            throw new ArgumentException("Fence screen pick is not near the visible route. Refine the pick.", nameof(pick));
        var selected = best.Value;
        // Ties only count as ambiguous when their stations differ. Adjacent segments meeting at a
        // shared vertex give the same station, so they pass, as do the start and full length that
        // meet at a closed route's seam.
        if (winners.Exists(candidate => Math.Abs(candidate.Station - selected.Station) > 1e-7
            && (!closed || Math.Abs(Math.Abs(candidate.Station - selected.Station) - station) > 1e-7)))
            throw new ArgumentException("Fence screen pick is ambiguous between route locations. Refine the pick.", nameof(pick));
        return new FenceScreenRouteProjectionResult(selected.Station, selected.SegmentIndex, selected.ScreenDistance);
    }

    private static Candidate? ProjectSegment(
        FenceScreenPoint start,
        FenceScreenPoint end,
        FenceScreenPoint pick,
        double startStation,
        double endStation,
        int segmentIndex)
    {
        var delta = end - start;
        double denominator = delta.Dot(delta);
        if (denominator <= 1e-8)
            return null;
        // Clamping keeps the projection on the segment. For start (0,0), end (10,0) and pick
        // (15,3), the ratio 150/100 = 1.5 clamps to 1, the projection is (10,0), the distance is
        // about 5.83, and the station equals endStation.
        double fraction = Math.Max(0, Math.Min(1, (pick - start).Dot(delta) / denominator));
        var projected = start + delta * fraction;
        return new Candidate(
            startStation + (endStation - startStation) * fraction,
            segmentIndex,
            (pick - projected).Length);
    }

    private static bool Finite(FenceScreenPoint point)
        => !double.IsNaN(point.X) && !double.IsInfinity(point.X) && !double.IsNaN(point.Y) && !double.IsInfinity(point.Y);

    private static bool Finite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Screen distances within half a unit count as a tie.
    /// </summary>
    private static bool NearlyEqual(double first, double second)
        => Math.Abs(first - second) <= 0.5;

    private readonly record struct Candidate(double Station, int SegmentIndex, double ScreenDistance);
}
