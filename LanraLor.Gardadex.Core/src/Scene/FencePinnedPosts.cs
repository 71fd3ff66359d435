/*
 * Keeps user-pinned fence posts as stations measured along a fence's source route, and checks them
 * against tolerances derived from the fence settings. A pick in the scene is projected in plan
 * onto both the source polyline and the generated fence path. The nearer of the two supplies the
 * station, and that station is then mapped back onto the source route to give a parent point. The
 * workflow methods add, move or remove pins by id, and each returns a new array rather than
 * changing the list it was given. Add and Move re-check duplicate ids, coincident stations and
 * gate openings; Remove does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Gardadex.Core.Scene;

/// <summary>
/// Construction rejects blank ids and NaN, infinite or negative stations, so every instance holds a
/// usable id and station.
/// </summary>
public sealed record FencePinnedPost
{
    public FencePinnedPost(string id, double station)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("A pinned post requires a persistent identity.", nameof(id));
        if (double.IsNaN(station) || double.IsInfinity(station) || station < 0d)
            throw new ArgumentOutOfRangeException(nameof(station), "A pinned post station must be finite and non-negative.");
        Id = id;
        Station = station;
    }

    public string Id { get; }
    public double Station { get; }
}

public sealed record FenceStationTolerance(double StationCoincidence, double MaximumProjectionDistance)
{
    public static FenceStationTolerance For(FenceSettings settings)
    {
        if (settings is null) throw new ArgumentNullException(nameof(settings));
        settings.Validate();
        // Example: UnitsPerMetre 1000, PostDiameter 100, Spacing 2500 gives a coincidence of
        // max(1e-5, 1) = 1 and a projection limit of max(200, 250) = 250.
        return new(Math.Max(1e-8 * settings.UnitsPerMetre, settings.PostDiameter * 0.01),
            Math.Max(settings.PostDiameter * 2d, settings.Spacing * 0.1));
    }

    /// <summary>
    /// The comparison is inclusive, so stations exactly StationCoincidence apart count as
    /// coincident.
    /// </summary>
    public bool Coincides(double firstStation, double secondStation) =>
        Math.Abs(firstStation - secondStation) <= StationCoincidence;
    public bool AcceptsProjectionDistance(double distance) =>
        !double.IsNaN(distance) && !double.IsInfinity(distance) && distance >= 0d && distance <= MaximumProjectionDistance;
}

public sealed record FencePinnedPostProjectionResult(double Station, double PlanDistance, ScenePoint ParentPoint);

public static class FencePinnedPostProjection
{
    public static FencePinnedPostProjectionResult Resolve(FenceRunState state, ScenePoint pick)
    {
        if (state is null) throw new ArgumentNullException(nameof(state));
        var sourceCandidate = ProjectSourceRoute(state.SourcePoints, state.SourceClosed, pick);
        // Null gates or pins are replaced with empty arrays, so generating the path for projection
        // does not depend on them being present.
        var generated = FenceGeometry.Build(
            state.SourcePoints,
            state.Settings,
            state.SourceClosed,
            state.Gates ?? Array.Empty<FenceGate>(),
            state.PinnedPosts ?? Array.Empty<FencePinnedPost>()).Stations;
        var generatedCandidate = ProjectGeneratedPath(generated, pick);
        // On an exact tie the source-route candidate is kept, because Closest favours its first
        // argument.
        var candidate = Closest(sourceCandidate, generatedCandidate);
        if (candidate is null ||
            !FenceStationTolerance.For(state.Settings).AcceptsProjectionDistance(candidate.Value.PlanDistance))
        {
            throw new ArgumentException("Pinned-post pick is outside the allowed route projection tolerance.", nameof(pick));
        }
        // The parent point always lies on the source route, even when the station came from the
        // generated path.
        return new FencePinnedPostProjectionResult(
            candidate.Value.Station,
            candidate.Value.PlanDistance,
            ParentPointAt(state.SourcePoints, state.SourceClosed, candidate.Value.Station));
    }

    /// <summary>
    /// The station advances by the length of each unflattened segment difference, while the
    /// projection fraction is found in plan, so stations are interpolated along that length.
    /// </summary>
    private static ProjectionCandidate? ProjectSourceRoute(
        IReadOnlyList<ScenePoint> points,
        bool closed,
        ScenePoint pick)
    {
        ProjectionCandidate? best = null;
        var station = 0d;
        // An open route of N points has N-1 segments; a closed route adds the segment from the
        // last point back to the first through the modulo. With fewer points the loop yields
        // nothing and the result is null.
        var count = closed ? points.Count : points.Count - 1;
        for (var index = 0; index < count; index++)
        {
            var start = points[index];
            var end = points[(index + 1) % points.Count];
            var delta = end - start;
            var candidate = ProjectSegment(
                start.PointInPlan(),
                end.PointInPlan(),
                station,
                station + delta.Length,
                pick);
            best = Closest(best, candidate);
            station += delta.Length;
        }
        return best;
    }

    private static ProjectionCandidate? ProjectGeneratedPath(
        IReadOnlyList<FenceStation> stations,
        ScenePoint pick)
    {
        ProjectionCandidate? best = null;
        for (var index = 1; index < stations.Count; index++)
        {
            var start = stations[index - 1];
            var end = stations[index];
            // Pairs not flagged as connected are skipped, so the space between disconnected
            // stations can never be picked.
            if (!end.ConnectPrevious) continue;
            best = Closest(best, ProjectSegment(
                start.Point.PointInPlan(),
                end.Point.PointInPlan(),
                start.Distance,
                end.Distance,
                pick));
        }
        return best;
    }

    private static ProjectionCandidate? ProjectSegment(
        ScenePoint start,
        ScenePoint end,
        double startStation,
        double endStation,
        ScenePoint pick)
    {
        var delta = end - start;
        var lengthSquared = delta.Dot(delta);
        // A zero-length segment gives no candidate instead of dividing by zero.
        if (lengthSquared <= 0d) return null;
        // The fraction is clamped to [0, 1]. Example: start (0,0), end (10,0), pick (4,3) and
        // stations 100 to 110 give fraction 0.4, projected point (4,0), station 104 and distance
        // 3.
        var fraction = Math.Max(0d, Math.Min(1d, (pick.PointInPlan() - start).Dot(delta) / lengthSquared));
        var projected = start + delta * fraction;
        return new ProjectionCandidate(
            startStation + (endStation - startStation) * fraction,
            (pick.PointInPlan() - projected).Length);
    }

    private static ProjectionCandidate? Closest(ProjectionCandidate? first, ProjectionCandidate? second)
    {
        if (first is null) return second;
        if (second is null) return first;
        // Strictly smaller wins, so the earlier candidate survives ties.
        return second.Value.PlanDistance < first.Value.PlanDistance ? second : first;
    }

    private static ScenePoint ParentPointAt(IReadOnlyList<ScenePoint> points, bool closed, double station)
    {
        var current = 0d;
        var count = closed ? points.Count : points.Count - 1;
        for (var index = 0; index < count; index++)
        {
            var start = points[index];
            var delta = points[(index + 1) % points.Count] - start;
            var next = current + delta.Length;
            // The last segment takes any station past the route's end, and the clamp places it at
            // that segment's end point. A station below zero clamps to the first point, and a
            // zero-length segment yields its start.
            if (station <= next || index == count - 1)
            {
                var fraction = delta.Length == 0d ? 0d : Math.Max(0d, Math.Min(1d, (station - current) / delta.Length));
                return start + delta * fraction;
            }
            current = next;
        }
        // This is reached only when the route has no segments.
        throw new ArgumentException("Pinned-post station lies outside the parent route.", nameof(station));
    }

    private static ScenePoint PointInPlan(this ScenePoint point) => point.Plan;

    private readonly record struct ProjectionCandidate(double Station, double PlanDistance);
}

public static class FencePinnedPostWorkflow
{
    /// <summary>
    /// The new pin is appended after the existing ones, and the combined list must pass the same
    /// validation as a move.
    /// </summary>
    public static IReadOnlyList<FencePinnedPost> Add(
        IReadOnlyList<FencePinnedPost> pins,
        string id,
        double station,
        FenceSettings settings,
        IReadOnlyList<FenceGate> gates) =>
        Validate((pins ?? throw new ArgumentNullException(nameof(pins))).Concat(new[] { new FencePinnedPost(id, station) }), settings, gates);

    public static IReadOnlyList<FencePinnedPost> Move(
        IReadOnlyList<FencePinnedPost> pins,
        string id,
        double station,
        FenceSettings settings,
        IReadOnlyList<FenceGate> gates)
    {
        var index = IndexOf(pins, id);
        // The copy keeps the caller's list unchanged and keeps the pin's position in the order.
        var moved = pins.ToArray();
        moved[index] = new FencePinnedPost(id, station);
        return Validate(moved, settings, gates);
    }

    public static IReadOnlyList<FencePinnedPost> Remove(IReadOnlyList<FencePinnedPost> pins, string id)
    {
        var index = IndexOf(pins, id);
        // Removal skips validation, because dropping a pin cannot create a duplicate, a
        // coincidence or a gate conflict.
        return pins.Where((_, current) => current != index).ToArray();
    }

    private static FencePinnedPost[] Validate(
        IEnumerable<FencePinnedPost> pins,
        FenceSettings settings,
        IReadOnlyList<FenceGate> gates)
    {
        if (settings is null) throw new ArgumentNullException(nameof(settings));
        if (gates is null) throw new ArgumentNullException(nameof(gates));
        var ordered = pins.ToArray();
        // Ids are compared ordinally, so ids differing only in case are distinct.
        if (ordered.Select(pin => pin.Id).Distinct(StringComparer.Ordinal).Count() != ordered.Length)
            throw new ArgumentException("Duplicate fence pin ID.");

        var tolerance = FenceStationTolerance.For(settings);
        // Sorting by station means only neighbouring pins need the coincidence check.
        var sorted = ordered.OrderBy(pin => pin.Station).ToArray();
        for (var index = 0; index < sorted.Length; index++)
        {
            if (index > 0 && tolerance.Coincides(sorted[index - 1].Station, sorted[index].Station))
                throw new ArgumentException("Fence pins cannot occupy coincident stations.");
            foreach (var gate in gates)
            {
                // The opening extends half a post beyond the clear width on each side and is
                // shrunk by the coincidence tolerance at both ends. Example: centre 1000,
                // ClearWidth 900, PostDiameter 100 and tolerance 1 reject stations strictly
                // between 501 and 1499.
                var halfOpening = gate.ClearWidth / 2d + settings.PostDiameter / 2d;
                if (sorted[index].Station > gate.CentreStation - halfOpening + tolerance.StationCoincidence &&
                    sorted[index].Station < gate.CentreStation + halfOpening - tolerance.StationCoincidence)
                {
                    throw new ArgumentException("Pinned post lies inside a Gate opening.");
                }
            }
        }
        // The pins are returned in their input order, not in sorted order.
        return ordered;
    }

    private static int IndexOf(IReadOnlyList<FencePinnedPost> pins, string id)
    {
        if (pins is null) throw new ArgumentNullException(nameof(pins));
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Pinned post ID is required.", nameof(id));
        // Ids are matched with ordinal equality, and both a missing id and a duplicated id are
        // reported as errors.
        var matches = pins.Select((pin, index) => (pin, index))
            .Where(value => value.pin.Id == id)
            .Select(value => value.index)
            .ToArray();
        return matches.Length == 1
            ? matches[0]
            : throw new ArgumentException(
                matches.Length == 0 ? "The selected pinned post no longer exists." : "Pinned post metadata contains duplicate IDs.");
    }
}
