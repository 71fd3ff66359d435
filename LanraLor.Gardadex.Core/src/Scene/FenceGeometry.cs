/*
 * Builds a fence along a polyline route as simple meshes: posts, rails, diagonal mesh fabric,
 * optional barbed-wire security tops and gates. Build validates gates and pinned posts, turns each
 * gate opening into an extra gap, samples the route into stations, optionally reduces them to
 * straight post-to-post bays, and then emits tube and fabric meshes. A station holds a route
 * distance measured along the 3D source length, a point on the offset path, a post flag and
 * whether it connects to the previous station. Gaps are open intervals of route distance that
 * remove stations and bays. Gate drawing depends on the sampler having placed a post at each gap
 * end, and every mesh goes through one callback that checks cancellation and the face budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LanraLor.Gardadex.Core.Scene;

public static class FenceGeometry
{
    /// <summary>
    /// Caps the source vertex count, the pinned post count and the number of generated posts.
    /// </summary>
    public const int MaximumStations = 20_000;
    /// <summary>
    /// Face budget for the whole plan, gates included; each tube adds 20 faces and each fabric
    /// strand adds 2.
    /// </summary>
    public const int MaximumFaces = 200_000;

    /// <summary>
    /// Treats the route as open.
    /// </summary>
    public static FencePlan Build(
        IReadOnlyList<ScenePoint> source,
        FenceSettings settings,
        CancellationToken cancellationToken) =>
        Build(source, settings, false, cancellationToken);

    /// <summary>
    /// Builds with no gates.
    /// </summary>
    public static FencePlan Build(
        IReadOnlyList<ScenePoint> source,
        FenceSettings settings,
        bool isClosed = false,
        CancellationToken cancellationToken = default) =>
        Build(source, settings, isClosed, Array.Empty<FenceGate>(), cancellationToken);

    /// <summary>
    /// Builds with no pinned posts.
    /// </summary>
    public static FencePlan Build(
        IReadOnlyList<ScenePoint> source,
        FenceSettings settings,
        bool isClosed,
        IReadOnlyList<FenceGate> gates,
        CancellationToken cancellationToken = default) =>
        Build(
            source,
            settings,
            isClosed,
            gates,
            Array.Empty<FencePinnedPost>(),
            cancellationToken);

    /// <summary>
    /// All validation runs and can throw before any sampling. Meshes are then emitted per station,
    /// followed by the security tops and finally the gates. The returned plan holds the stations
    /// actually used, which after StraightBays are the post-only list.
    /// </summary>
    public static FencePlan Build(
        IReadOnlyList<ScenePoint> source,
        FenceSettings settings,
        bool isClosed,
        IReadOnlyList<FenceGate> gates,
        IReadOnlyList<FencePinnedPost> pinnedPosts,
        CancellationToken cancellationToken = default)
    {
        // A null gate or pin list is treated the same as an empty one.
        gates ??= Array.Empty<FenceGate>();
        pinnedPosts ??= Array.Empty<FencePinnedPost>();
        foreach (var gate in gates)
            gate.Validate();
        // Runs before the gate gaps are merged into settings.Gaps, so its overlap check sees only
        // the caller's gaps.
        ValidateGates(source, settings, isClosed, gates);
        ValidatePinnedPosts(source, settings, isClosed, gates, pinnedPosts);
        // Also rejects a null or too-short source; its value is the far end used to snap gate gaps
        // on open routes.
        var routeLength = RouteLength(source, isClosed);
        var tolerance = FenceStationTolerance.For(settings);
        var gateGaps = gates
            .Select(g => {
                // The gap spans the clear width plus half a post diameter on each side, so its
                // ends are the gate post centres. Example: centre 10, clear width 4, post 0.1
                // gives 7.95 to 12.05.
                var start = g.CentreStation - g.ClearWidth / 2 - settings.PostDiameter / 2;
                var end = g.CentreStation + g.ClearWidth / 2 + settings.PostDiameter / 2;
                // Snapping to exactly 0 or the route length keeps a gap that is within tolerance
                // of an end from failing Sample's range check, which throws on a start below 0 or
                // an end past the total.
                if (!isClosed && tolerance.Coincides(start, 0)) start = 0;
                if (!isClosed && tolerance.Coincides(end, routeLength)) end = routeLength;
                return new FenceGap(start, end);
            })
            .ToArray();
        // Sample requires gaps ordered by start and strictly disjoint, so the merged list is
        // sorted here.
        settings = settings with { Gaps = settings.Gaps.Concat(gateGaps).OrderBy(g => g.Start).ToArray() };
        // Pinned posts need their own sampler, which places posts at the pins and splits each
        // interval evenly.
        var stations = pinnedPosts.Count == 0
            ? Sample(source, settings, isClosed, cancellationToken)
            : SampleWithPinnedPosts(source, settings, isClosed, pinnedPosts, cancellationToken);
        // In this mode only post stations survive, and bays become straight chords between them.
        if (settings.PathMode == FencePathMode.StraightBetweenPosts)
            stations = StraightBays(stations, settings, isClosed, cancellationToken);
        var meshes = new List<SceneMesh>();
        // Checks cancellation, adds the mesh's face count and throws once the running total passes
        // MaximumFaces, so the mesh that crosses the bound is never stored. Security tops and
        // gates use the same callback and share one budget.
        var faces = 0; void Add(SceneMesh mesh) { cancellationToken.ThrowIfCancellationRequested(); faces += mesh.Faces.Count; if (faces > MaximumFaces) throw new InvalidOperationException("Fence exceeds the 200,000-face bound; split the run or use Lightweight."); meshes.Add(mesh); }
        for (var i = 0; i < stations.Count; i++) {
            var s = stations[i];
            // A post runs from Embedment below the station point up to the full fence height.
            if (s.Post) Add(Tube(s.Point.Up(-settings.Embedment), s.Point.Up(settings.Height), settings.PostDiameter, "POST", s.Distance));
            // A bay is drawn only where the station connects back, so no rails or fabric cross a
            // gap. The bay meshes carry the left station's distance.
            if (i > 0 && s.ConnectPrevious) {
                var p = stations[i - 1];
                Add(Tube(p.Point.Up(settings.Height), s.Point.Up(settings.Height), settings.RailDiameter, "TOP", p.Distance));
                if (settings.BottomRail) Add(Tube(p.Point.Up(settings.Clearance), s.Point.Up(settings.Clearance), settings.RailDiameter, "BOTTOM", p.Distance));
                Add(Fabric(p, s, settings));
            }
        }
        // Added after all bays, because arms and strands need the final post list on both sides of
        // each bay.
        if (settings.Style == FenceStyle.SecurityBarbedWire) AddSecurityTop(stations, settings, Add);
        // Gates come last; AddGate looks up the gap-end posts in the finished station list.
        foreach (var gate in gates) AddGate(gate, stations, settings, Add);
        return new FencePlan(stations, meshes);
    }
    /// <summary>
    /// Puts one arm on every post, rising from the fabric height and leaning outward. Strands run
    /// between arm pairs on every connected bay whose two ends both have arms.
    /// </summary>
    static void AddSecurityTop(IReadOnlyList<FenceStation> stations, FenceSettings settings, Action<SceneMesh> add)
    {
        var profile = SecurityFenceProfile.For(settings);
        var roots = new Dictionary<int, (ScenePoint Root, ScenePoint Tip)>();
        for (var i = 0; i < stations.Count; i++) {
            var s = stations[i];
            if (!s.Post) continue;
            var root = s.Point.Up(profile.FabricHeight);
            // Tip equals root plus the outward plan normal scaled by ArmOutward, plus ArmRise
            // straight up.
            var tip = root + SecurityArmOutwardNormal(settings, stations, i) * profile.ArmOutward + new ScenePoint(0, 0, profile.ArmRise);
            roots.Add(i, (root, tip));
            add(Tube(root, tip, settings.RailDiameter, "SECURITY-ARM", s.Distance));
        }
        for (var i = 1; i < stations.Count; i++) {
            var left = stations[i - 1]; var right = stations[i];
            // A closed route ends on a non-post copy of the first station. That seam station
            // borrows the first post's arm (index 0) so the last bay still gets strands; any other
            // non-post end gives -1, and the bay is skipped.
            var rightIndex = right.Post ? i : i == stations.Count - 1 && right.Point == stations[0].Point && stations[0].Post ? 0 : -1;
            if (!right.ConnectPrevious || !left.Post || rightIndex < 0) continue;
            // Both keys exist: the left station is a post, and rightIndex is a post index.
            var a = roots[i - 1]; var b = roots[rightIndex];
            foreach (var offset in profile.StrandOffsets) {
                // The offset is a height above the root, and t is the fraction of ArmRise it
                // reaches. Example: ArmRise 0.4 and offset 0.2 put the strand halfway along both
                // arms.
                var t = offset / profile.ArmRise;
                var from = a.Root + (a.Tip - a.Root) * t;
                var to = b.Root + (b.Tip - b.Root) * t;
                add(Tube(from, to, settings.RailDiameter / 3, "SECURITY-STRAND", left.Distance));
            }
        }
    }

    /// <summary>
    /// Picks the plan direction an arm leans for the station at index. It averages the outward
    /// normals of the connected bays on either side and wraps across the seam when the first and
    /// last stations share a point.
    /// </summary>
    static ScenePoint SecurityArmOutwardNormal(
        FenceSettings settings,
        IReadOnlyList<FenceStation> stations,
        int index)
    {
        var station = stations[index];
        var previousIndex = index - 1;
        var nextIndex = index + 1;
        // On a closed route the last station repeats the first, so the real previous neighbour is
        // the one before it.
        if (index == 0 && stations.Count > 1 && stations[^1].Point == station.Point)
            previousIndex = stations.Count - 2;
        if (index == stations.Count - 1 && stations[0].Point == station.Point)
            nextIndex = 1;
        // A first station on a seam counts as connected backward when the seam station connects to
        // its predecessor.
        var previousConnected = previousIndex >= 0 &&
                                (station.ConnectPrevious ||
                                 (index == 0 &&
                                  stations.Count > 1 &&
                                  stations[^1].Point == station.Point &&
                                  stations[^1].ConnectPrevious));
        var nextConnected = nextIndex < stations.Count && stations[nextIndex].ConnectPrevious;
        var previousNormal = previousConnected
            ? SecurityNormal(settings, (station.Point - stations[previousIndex].Point).Plan.Unit())
            : default;
        var nextNormal = nextConnected
            ? SecurityNormal(settings, (stations[nextIndex].Point - station.Point).Plan.Unit())
            : default;
        // At a corner the arm follows the unit bisector of the two bay normals. Example: bays +X
        // then +Y on the left side give normals +Y and -X, so the arm leans along (-0.707, 0.707).
        if (previousConnected && nextConnected) {
            var bisector = (previousNormal + nextNormal).Plan;
            // The normals cancel only when the route doubles back on itself, and then no bisector
            // exists.
            if (bisector.Length <= 1e-8)
                throw new ArgumentException(
                    "Security fence cannot create a corner arm at a reversing route vertex.");
            return bisector.Unit();
        }
        if (nextConnected) return nextNormal;
        if (previousConnected) return previousNormal;
        // A post with no connected bay on either side leans as if the route ran along +X.
        return SecurityNormal(settings, new ScenePoint(1, 0, 0));
    }

    /// <summary>
    /// Rotates a plan direction 90 degrees anticlockwise, so (1, 0) becomes (0, 1); Z is dropped.
    /// </summary>
    static ScenePoint Left(ScenePoint direction) =>
        new(-direction.Y, direction.X, 0);

    /// <summary>
    /// Left security side uses the left perpendicular of the travel direction and any other side
    /// uses the right one.
    /// </summary>
    static ScenePoint SecurityNormal(FenceSettings settings, ScenePoint direction)
    {
        var side = settings.SecuritySide == FenceSecuritySide.Left ? 1d : -1d;
        return Left(direction) * side;
    }

    /// <summary>
    /// Every gate opening must fit inside a single straight section of the route and avoid the
    /// caller's gaps and the other gates. Rolling gates also need enough straight run beside the
    /// opening to receive the open leaf.
    /// </summary>
    static void ValidateGates(
        IReadOnlyList<ScenePoint> source,
        FenceSettings settings,
        bool closed,
        IReadOnlyList<FenceGate> gates)
    {
        if (gates.Count == 0) return;
        var straightSections = new List<FenceGap>();
        var sectionStart = 0d;
        var length = 0d;
        ScenePoint? previousDirection = null;
        var segmentCount = closed ? source.Count : source.Count - 1;
        // Any change in plan direction starts a new section, even a bend far below the 10 degree
        // corner threshold Sample uses for corner posts. Lengths are 3D, matching station
        // distances.
        for (var i = 0; i < segmentCount; i++) {
            var segment = source[(i + 1) % source.Count] - source[i];
            var direction = segment.Plan.Unit();
            if (previousDirection is { } previous &&
                previous.Dot(direction) < 1 - 1e-10) {
                straightSections.Add(new FenceGap(sectionStart, length));
                sectionStart = length;
            }
            length += segment.Length;
            previousDirection = direction;
        }
        // Closes the final section, so there is at least one section even on a route with no
        // bends.
        straightSections.Add(new FenceGap(sectionStart, length));
        var tolerance = FenceStationTolerance.For(settings);
        var eps = tolerance.StationCoincidence;
        var spans = gates
            .Select(g => {
                // Must stay identical to the gap formula in Build and the post offsets in AddGate;
                // all three locate the same gate posts.
                var start = g.CentreStation - g.ClearWidth / 2 - settings.PostDiameter / 2;
                var end = g.CentreStation + g.ClearWidth / 2 + settings.PostDiameter / 2;
                if (!closed && tolerance.Coincides(start, 0)) start = 0;
                if (!closed && tolerance.Coincides(end, length)) end = length;
                return (Gate: g, Start: start, End: end);
            })
            .OrderBy(x => x.Start)
            .ToArray();
        foreach (var span in spans) {
            // Interior section boundaries must be cleared by more than the tolerance. The route
            // start and end of an open route may be touched exactly. On a closed route every
            // boundary, the seam included, needs the margin.
            var containing = straightSections
                .Where((section, index) =>
                    (index > 0 || closed ? span.Start > section.Start + eps : span.Start >= section.Start) &&
                    (index < straightSections.Count - 1 || closed ? span.End < section.End - eps : span.End <= section.End))
                .ToArray();
            // A span touching zero sections or more than one crosses a corner or the seam.
            if (span.Start < 0 || span.End > length || containing.Length != 1)
                throw new ArgumentException(
                    "Gate opening crosses a Fence corner or closed-route seam. Pick within one straight route section.");
            // Gaps are open intervals, so a gate that only touches an existing gap's end passes.
            if (settings.Gaps.Any(g => span.Start < g.End && span.End > g.Start))
                throw new ArgumentException("Gate opening overlaps an existing Fence gap.");
            if (span.Gate.GateType == FenceGateType.Rolling) {
                var section = containing[0];
                // A Left-rolling leaf parks toward lower stations, so the space is measured back
                // to the section start. Example: clear width 4, rail 0.05, post 0.1 need a leaf of
                // 3.9 plus a clearance of 0.1, which is 4.0.
                var receiving = span.Gate.RollingDirection == FenceGateRollingDirection.Left
                    ? span.Start - section.Start
                    : section.End - span.End;
                var required = RollingLeafLength(span.Gate, settings) + RollingClearance(settings);
                if (receiving < required)
                    throw new ArgumentException(
                        "Rolling Gate receiving space is too short for the actual leaf length. Choose the other direction or a longer straight Fence section.");
            }
            if (span.Gate.GateType == FenceGateType.DoubleRolling) {
                var section = containing[0];
                var required = DoubleRollingLeafLength(span.Gate, settings) + RollingClearance(settings);
                // Each of the two half leaves parks on its own side, so both sides need the full
                // requirement.
                if (span.Start - section.Start < required || section.End - span.End < required)
                    throw new ArgumentException(
                        "Double Rolling Gate requires adequate receiving space on both sides for the actual leaf length.");
            }
        }
        // The spans are sorted by start, so comparing neighbours finds every overlap.
        for (var i = 1; i < spans.Length; i++)
            if (spans[i].Start < spans[i - 1].End)
                throw new ArgumentException("Gate opening overlaps another Gate.");
    }

    /// <summary>
    /// Single throws unless exactly one post coincides with each gate edge. Those posts exist
    /// because Sample makes every gap end a mandatory post.
    /// </summary>
    static void AddGate(FenceGate gate, IReadOnlyList<FenceStation> stations, FenceSettings settings, Action<SceneMesh> add)
    {
        var half = gate.ClearWidth / 2 + settings.PostDiameter / 2;
        var tolerance = FenceStationTolerance.For(settings);
        var first = stations.Single(s => s.Post && tolerance.Coincides(s.Distance, gate.CentreStation - half));
        var last = stations.Single(s => s.Post && tolerance.Coincides(s.Distance, gate.CentreStation + half));
        // Every gate mesh is tagged with the gate's Id before it reaches the shared budget
        // callback.
        void AddGateMesh(SceneMesh mesh) => add(mesh with { GateId = gate.Id });
        if (gate.GateType == FenceGateType.SingleSwing) {
            AddSingleSwingGate(gate, first, last, settings, AddGateMesh);
            return;
        }
        if (gate.GateType == FenceGateType.DoubleSwing) {
            AddDoubleSwingGate(gate, first, last, settings, AddGateMesh);
            return;
        }
        if (gate.GateType == FenceGateType.Rolling) {
            AddRollingGate(gate, first, last, settings, AddGateMesh);
            return;
        }
        if (gate.GateType == FenceGateType.DoubleRolling) {
            AddDoubleRollingGate(gate, first, last, settings, AddGateMesh);
            return;
        }
        throw new ArgumentException("This Fence Gate type is not available in the current Gardadex build.");
    }
    /// <summary>
    /// Draws the leaf only in its open position, slid sideways along the path by travel.
    /// </summary>
    static void AddRollingGate(FenceGate gate, FenceStation first, FenceStation last, FenceSettings settings, Action<SceneMesh> add)
    {
        var direction = (last.Point - first.Point).Plan.Unit();
        var leafLength = RollingLeafLength(gate, settings);
        // Trace for Left: the leaf hangs back from the last post, and moving it back by travel
        // puts its near end one clearance beyond the first post. That is why the receiving space
        // check in ValidateGates is leaf length plus clearance.
        var travel = gate.ClearWidth + settings.PostDiameter + RollingClearance(settings);
        var closedHinge = gate.RollingDirection == FenceGateRollingDirection.Left ? last.Point : first.Point;
        var opposite = closedHinge + direction * (gate.RollingDirection == FenceGateRollingDirection.Left ? -leafLength : leafLength);
        var aside = direction * (gate.RollingDirection == FenceGateRollingDirection.Left ? -travel : travel);
        var open = closedHinge + aside;
        var openOpposite = opposite + aside;
        AddGateLeaf(gate, open, openOpposite, settings, "GATE-ROLLING", SecurityNormal(settings, direction), add);
        AddRollingWheels(gate, open, openOpposite, direction, settings, "GATE-ROLLING", add);
    }
    /// <summary>
    /// Adds two wheels under the leaf at its quarter points. Each wheel is a short tube across the
    /// path, two rail diameters wide.
    /// </summary>
    static void AddRollingWheels(
        FenceGate gate,
        ScenePoint leafStart,
        ScenePoint leafEnd,
        ScenePoint path,
        FenceSettings settings,
        string rolePrefix,
        Action<SceneMesh> add)
    {
        // The diameter never drops below 150 mm in scene units. Example: a rail of 0.04 m gives
        // max(0.16, 0.15) = 0.16.
        var wheelDiameter = Math.Max(settings.RailDiameter * 4, 0.150 * settings.UnitsPerMetre);
        var side = Left(path).Unit() * (settings.RailDiameter * 2);
        foreach (var t in new[] { 0.25d, 0.75d }) {
            // Lifting the centre by half the diameter puts the wheel's bottom at the leaf's base
            // level.
            var center = leafStart + (leafEnd - leafStart) * t + new ScenePoint(0, 0, wheelDiameter / 2);
            add(Tube(center - side * .5, center + side * .5, wheelDiameter, rolePrefix + "-WHEEL", gate.CentreStation));
        }
    }
    /// <summary>
    /// Leaf length is the clear width minus two rail diameters.
    /// </summary>
    static double RollingLeafLength(FenceGate gate, FenceSettings settings) =>
        gate.ClearWidth - 2 * settings.RailDiameter;
    static void AddDoubleRollingGate(FenceGate gate, FenceStation first, FenceStation last, FenceSettings settings, Action<SceneMesh> add)
    {
        var direction = (last.Point - first.Point).Plan.Unit();
        // Both half leaves start closed at the midpoint between the gate posts and slide outward
        // in opposite directions.
        var closedHinge = (first.Point + last.Point) * .5;
        var leafLength = DoubleRollingLeafLength(gate, settings);
        // Moves each inner end past its gate post by one clearance, which the both-sides check in
        // ValidateGates allows for.
        var travel = gate.ClearWidth / 2 + settings.PostDiameter / 2 + RollingClearance(settings);
        foreach (var sign in new[] { -1, 1 }) {
            var opposite = closedHinge + direction * (sign * leafLength);
            var aside = direction * (sign * travel);
            var open = closedHinge + aside;
            var oppositeOpen = opposite + aside;
            AddGateLeaf(gate, open, oppositeOpen, settings, "GATE-DOUBLE-ROLLING", SecurityNormal(settings, direction), add);
            AddRollingWheels(gate, open, oppositeOpen, direction, settings, "GATE-DOUBLE-ROLLING", add);
        }
    }
    static double DoubleRollingLeafLength(FenceGate gate, FenceSettings settings) =>
        gate.ClearWidth / 2 - 2 * settings.RailDiameter;
    /// <summary>
    /// Gap kept between a post and a parked leaf: the post diameter or two rail diameters,
    /// whichever is larger.
    /// </summary>
    static double RollingClearance(FenceSettings settings) =>
        Math.Max(settings.PostDiameter, settings.RailDiameter * 2);
    static void AddSingleSwingGate(FenceGate gate, FenceStation first, FenceStation last, FenceSettings settings, Action<SceneMesh> add)
    {
        // The hinge sits at the first gate post for Left and at the last post otherwise; the leaf
        // reaches toward the other one.
        var hinge = gate.HingeSide == FenceGateHingeSide.Left ? first : last;
        var opposite = gate.HingeSide == FenceGateHingeSide.Left ? last : first;
        // The leaf is shorter than the clear width by two rail diameters, and only its plan
        // direction is kept.
        var closedLeaf = (opposite.Point - hinge.Point).Plan.Unit() * (gate.ClearWidth - settings.RailDiameter * 2);
        var path = (last.Point - first.Point).Plan.Unit();
        var angle = OpenLeafAngle(closedLeaf, path, gate);
        var latch = Rotate(closedLeaf, angle);
        AddGateLeaf(
            gate,
            hinge.Point,
            hinge.Point + latch,
            settings,
            "GATE",
            SecurityArmDirection(settings, path, angle),
            add);
    }
    /// <summary>
    /// Hangs one half leaf from each gate post, both pointing at the midpoint when closed.
    /// </summary>
    static void AddDoubleSwingGate(FenceGate gate, FenceStation first, FenceStation last, FenceSettings settings, Action<SceneMesh> add)
    {
        var path = (last.Point - first.Point).Plan.Unit();
        var center = (first.Point + last.Point) * 0.5;
        var leafLength = gate.ClearWidth / 2 - settings.RailDiameter * 2;
        foreach (var hinge in new[] { first, last }) {
            // The two closed leaves point in opposite directions, so OpenLeafAngle picks the
            // rotation sign for each one separately.
            var closed = (center - hinge.Point).Plan.Unit() * leafLength;
            var angle = OpenLeafAngle(closed, path, gate);
            var latch = Rotate(closed, angle);
            AddGateLeaf(
                gate,
                hinge.Point,
                hinge.Point + latch,
                settings,
                "GATE-DOUBLE",
                SecurityArmDirection(settings, path, angle),
                add);
        }
    }

    /// <summary>
    /// Returns the display angle with the sign that swings the leaf to the requested side of the
    /// path.
    /// </summary>
    static double OpenLeafAngle(ScenePoint closedLeaf, ScenePoint path, FenceGate gate)
    {
        var requestedSign = gate.EffectiveSwingSide == FenceGateSwingSide.Left ? 1d : -1d;
        // Tries the positive rotation and reads which side of the path the leaf lands on. Example:
        // with path +X, a leaf along +X turned +90° points +Y (left), while a leaf along -X points
        // -Y, so that leaf gets -90° to reach the left side too.
        var centreOfWidthSign = Math.Sign(Rotate(closedLeaf, gate.DisplayAngleRadians).Dot(Left(path)));
        return (centreOfWidthSign == requestedSign ? 1 : -1) * gate.DisplayAngleRadians;
    }
    /// <summary>
    /// Turns the fence's security normal by the same angle as the leaf, so the arms keep their
    /// place relative to the opened leaf.
    /// </summary>
    static ScenePoint SecurityArmDirection(FenceSettings settings, ScenePoint path, double transformAngle) =>
        Rotate(SecurityNormal(settings, path), transformAngle).Plan.Unit();

    /// <summary>
    /// Draws one leaf as a framed panel from hinge to latch: bottom, top and mid rails, an upright
    /// at each end and one diagonal brace, with fabric filling the frame.
    /// </summary>
    static void AddGateLeaf(
        FenceGate gate,
        ScenePoint hinge,
        ScenePoint latch,
        FenceSettings settings,
        string rolePrefix,
        ScenePoint securityArmDirection,
        Action<SceneMesh> add)
    {
        add(Tube(hinge.Up(settings.Clearance), latch.Up(settings.Clearance), settings.RailDiameter, rolePrefix + "-BOTTOM", gate.CentreStation));
        add(Tube(hinge.Up(settings.Height), latch.Up(settings.Height), settings.RailDiameter, rolePrefix + "-TOP", gate.CentreStation));
        add(Tube(hinge.Up(settings.Clearance), hinge.Up(settings.Height), settings.RailDiameter, rolePrefix + "-VERTICAL", gate.CentreStation));
        add(Tube(latch.Up(settings.Clearance), latch.Up(settings.Height), settings.RailDiameter, rolePrefix + "-VERTICAL", gate.CentreStation));
        var middleHeight = (settings.Clearance + settings.Height) / 2;
        add(Tube(hinge.Up(middleHeight), latch.Up(middleHeight), settings.RailDiameter, rolePrefix + "-MID", gate.CentreStation));
        // The brace runs from the bottom of the hinge end to the top of the latch end.
        add(Tube(hinge.Up(settings.Clearance), latch.Up(settings.Height), settings.RailDiameter, rolePrefix + "-BRACE", gate.CentreStation));
        // Two temporary, non-post stations at the gate centre let the bay fabric generator fill
        // the leaf; the role is then renamed for the gate.
        add(Fabric(
                new FenceStation(gate.CentreStation, hinge, false, true),
                new FenceStation(gate.CentreStation, latch, false, true),
                settings) with { Role = rolePrefix + "-FABRIC" });
        if (settings.Style == FenceStyle.SecurityBarbedWire)
            AddGateSecurityTop(
                gate,
                hinge,
                latch,
                securityArmDirection,
                settings,
                rolePrefix,
                add);
    }

    /// <summary>
    /// Same arm and strand geometry as the fence security top, but both arms lean in one shared
    /// direction because a leaf is a single straight panel.
    /// </summary>
    static void AddGateSecurityTop(
        FenceGate gate,
        ScenePoint hinge,
        ScenePoint latch,
        ScenePoint armDirection,
        FenceSettings settings,
        string rolePrefix,
        Action<SceneMesh> add)
    {
        var profile = SecurityFenceProfile.For(settings);
        var outward = armDirection * profile.ArmOutward;
        var hingeTop = hinge.Up(profile.FabricHeight);
        var latchTop = latch.Up(profile.FabricHeight);
        var hingeArm = hingeTop + outward + new ScenePoint(0, 0, profile.ArmRise);
        var latchArm = latchTop + outward + new ScenePoint(0, 0, profile.ArmRise);
        add(Tube(hingeTop, hingeArm, settings.RailDiameter, rolePrefix + "-SECURITY-ARM", gate.CentreStation));
        add(Tube(latchTop, latchArm, settings.RailDiameter, rolePrefix + "-SECURITY-ARM", gate.CentreStation));
        foreach (var offset in profile.StrandOffsets) {
            // Strands sit the same fraction along both arms, so each strand stays parallel to the
            // leaf.
            var t = offset / profile.ArmRise;
            var from = hingeTop + (hingeArm - hingeTop) * t;
            var to = latchTop + (latchArm - latchTop) * t;
            add(Tube(from, to, settings.RailDiameter / 3, rolePrefix + "-SECURITY-STRAND", gate.CentreStation));
        }
    }
    /// <summary>
    /// Rotates anticlockwise about the Z axis and leaves Z unchanged.
    /// </summary>
    static ScenePoint Rotate(ScenePoint p, double angle) =>
        new(p.X * Math.Cos(angle) - p.Y * Math.Sin(angle),
            p.X * Math.Sin(angle) + p.Y * Math.Cos(angle), p.Z);
    /// <summary>
    /// Keeps only post stations, joining consecutive posts with straight chords. PlanPhase becomes
    /// the running chord length, so the fabric lattice follows the straightened layout.
    /// </summary>
    static List<FenceStation> StraightBays(IReadOnlyList<FenceStation> sampled, FenceSettings settings, bool isClosed, CancellationToken token)
    {
        var result = new List<FenceStation>();
        var start = -1;
        var phase = 0d;
        for (var i = 0; i < sampled.Count; i++) {
            token.ThrowIfCancellationRequested();
            var s = sampled[i];
            if (!s.Post) continue;
            // A bay joins two posts only when every sampled station between them connects, so a
            // gap anywhere in the run removes the whole chord.
            var connected = start >= 0;
            if (start >= 0) {
                var chord = (s.Point - sampled[start].Point).Plan;
                // The threshold is 1e-8 metres in scene units.
                if (chord.Length <= 1e-8 * settings.UnitsPerMetre) throw new ArgumentException("Straight fence bay collapses in plan.");
                phase += chord.Length;
                for (var j = start + 1; j <= i; j++) connected &= sampled[j].ConnectPrevious;
                if (connected)
                    for (var j = start + 1; j <= i; j++) {
                        var source = (sampled[j].Point - sampled[j - 1].Point).Plan;
                        // A source step that points against the chord means the curve turns back
                        // within the bay, and a straight bay would cut across it.
                        if (chord.Dot(source) <= 0) throw new ArgumentException("Straight bay would reverse across a curved path; reduce spacing or use Follow grade.");
                    }
            }
            result.Add(s with { ConnectPrevious = connected, PlanPhase = phase });
            start = i;
        }
        // A closed route gets a closing copy of the first post at the seam distance. It is not a
        // post, which lets the security top reuse the first post's arm.
        if (isClosed && result.Count > 1) {
            var first = result[0];
            var last = result[^1];
            var closing = (first.Point - last.Point).Plan;
            if (closing.Length <= 1e-8 * settings.UnitsPerMetre)
                throw new ArgumentException("Closed straight fence seam collapses in plan.");
            // The closing bay connects only if every sampled station after the last post connects
            // back.
            var closingConnected = sampled
                .Where(station => station.Distance > last.Distance)
                .All(station => station.ConnectPrevious);
            phase += closing.Length;
            result.Add(first with {
                Distance = sampled[^1].Distance,
                Post = false,
                ConnectPrevious = closingConnected,
                PlanPhase = phase
            });
        }
        // Throws when gaps remove every bay.
        if (!result.Any(s => s.ConnectPrevious)) throw new ArgumentException("No straight fence bay remains outside the gaps.");
        return result;
    }

    /// <summary>
    /// Places posts at the pins and at the route's own mandatory posts, then splits each interval
    /// between them into equal bays no longer than Spacing.
    /// </summary>
    static List<FenceStation> SampleWithPinnedPosts(
        IReadOnlyList<ScenePoint> source,
        FenceSettings settings,
        bool isClosed,
        IReadOnlyList<FencePinnedPost> pins,
        CancellationToken token)
    {
        var sourceLength = RouteLength(source, isClosed);
        // Raising Spacing past the route length stops Sample from adding fillers. It still returns
        // the corner, endpoint and gap-end posts and every vertex station used for interpolation.
        var continuous = settings with { Spacing = Math.Max(settings.Spacing, sourceLength + settings.UnitsPerMetre) };
        var stations = Sample(source, continuous, isClosed, token);
        var tolerance = FenceStationTolerance.For(settings);
        // Where a pin coincides with a route post, the route post wins (priority 2 over 1) and
        // keeps its exact station.
        var mandatory = stations.Where(station => station.Post).Select(station => (Station: station.Distance, Priority: 2))
            .Concat(pins.Select(pin => (pin.Station, Priority: 1)))
            .OrderBy(candidate => candidate.Station)
            .ToArray();
        var deduplicated = new List<(double Station, int Priority)>();
        foreach (var candidate in mandatory) {
            if (deduplicated.Count == 0 ||
                !tolerance.Coincides(deduplicated[^1].Station, candidate.Station))
                deduplicated.Add(candidate);
            else if (candidate.Priority > deduplicated[^1].Priority)
                deduplicated[^1] = candidate;
        }
        var result = new List<double>();
        for (var i = 0; i < deduplicated.Count; i++) {
            var station = deduplicated[i].Station;
            if (result.Count == 0 || !tolerance.Coincides(result[^1], station))
                result.Add(station);
            if (i == deduplicated.Count - 1 && !isClosed) continue;
            // On a closed route the last bay runs on to the seam station at the route length,
            // which is not a post, so it is split like every other interval.
            var next = i == deduplicated.Count - 1 ? stations[^1].Distance : deduplicated[i + 1].Station;
            // An interval whose midpoint is inside a gap gets no filler posts.
            if (Inside((station + next) / 2, settings.Gaps)) continue;
            // Example: posts at 0 and 7 with Spacing 2.5 need ceil(2.8) = 3 bays, adding fillers
            // at about 2.333 and 4.667.
            var bays = (int)Math.Ceiling((next - station) / settings.Spacing);
            for (var step = 1; step < bays; step++)
                result.Add(station + (next - station) * step / bays);
        }
        if (result.Count > MaximumStations)
            throw new ArgumentException("Post count exceeds limit.");
        // Merges the posts with the continuous sample's stations, so every route vertex is still
        // present for the path shape.
        var sortedStations = result.Concat(stations.Select(station => station.Distance)).OrderBy(station => station).ToArray();
        var points = new List<FenceStation>();
        var previousStation = double.NegativeInfinity;
        var cumulative = 0d;
        ScenePoint? previousPoint = null;
        ScenePoint? nextPhysicalPost = null;
        foreach (var stationValue in sortedStations) {
            token.ThrowIfCancellationRequested();
            if (tolerance.Coincides(previousStation, stationValue)) continue;
            var point = PointAt(stations, stationValue, tolerance);
            if (previousPoint is { } previousPointValue)
                cumulative += (point - previousPointValue).Plan.Length;
            // Every station in result is a post, fillers included.
            var mandatoryPost = result.Any(station => tolerance.Coincides(station, stationValue));
            if (mandatoryPost) {
                // The variable holds the most recent post; consecutive posts closer in plan than
                // 1.1 post diameters are rejected.
                if (nextPhysicalPost is { } nextPost &&
                    (point - nextPost).Plan.Length < settings.PostDiameter * 1.1)
                    throw new ArgumentException("Physical posts overlap in plan.");
                nextPhysicalPost = point;
            }
            // As in Sample, a station connects back unless the midpoint with its predecessor falls
            // inside a gap.
            var connected = points.Count > 0 &&
                            !Inside((stationValue + points[^1].Distance) / 2, settings.Gaps);
            points.Add(new FenceStation(stationValue, point, mandatoryPost, connected, cumulative));
            previousStation = stationValue;
            previousPoint = point;
        }
        if (!points.Any(station => station.ConnectPrevious))
            throw new ArgumentException("No fence bay remains outside the gaps.");
        return points;
    }

    /// <summary>
    /// Finds the path point for a station from the continuous sample. It takes the point of a
    /// coinciding station, otherwise it interpolates linearly between the two stations that bracket
    /// it.
    /// </summary>
    static ScenePoint PointAt(
        IReadOnlyList<FenceStation> stations,
        double station,
        FenceStationTolerance tolerance)
    {
        for (var i = 0; i < stations.Count; i++)
            if (tolerance.Coincides(stations[i].Distance, station)) return stations[i].Point;
        // A station past the last sampled distance has no bracket and throws.
        for (var i = 1; i < stations.Count; i++)
            if (station < stations[i].Distance) {
                var previous = stations[i - 1];
                var next = stations[i];
                var ratio = (station - previous.Distance) /
                            (next.Distance - previous.Distance);
                return previous.Point + (next.Point - previous.Point) * ratio;
            }
        throw new ArgumentException("Pinned post station lies outside the source route.");
    }

    /// <summary>
    /// Checks pins before sampling: count, unique ordinal Ids, upper route bound within tolerance,
    /// no two at coincident stations and none inside a gate opening.
    /// </summary>
    static void ValidatePinnedPosts(
        IReadOnlyList<ScenePoint> source,
        FenceSettings settings,
        bool isClosed,
        IReadOnlyList<FenceGate> gates,
        IReadOnlyList<FencePinnedPost> pins)
    {
        var tolerance = FenceStationTolerance.For(settings);
        var routeLength = RouteLength(source, isClosed);
        if (pins.Count > MaximumStations)
            throw new ArgumentException("Pinned post count exceeds limit.");
        if (pins.Select(pin => pin.Id).Distinct(StringComparer.Ordinal).Count() != pins.Count)
            throw new ArgumentException("Duplicate fence pin ID.");
        var ordered = pins.OrderBy(pin => pin.Station).ToArray();
        for (var i = 0; i < ordered.Length; i++) {
            var pin = ordered[i];
            if (pin.Station > routeLength + tolerance.StationCoincidence)
                throw new ArgumentException("Pinned post station lies outside the source route.");
            if (i > 0 && tolerance.Coincides(ordered[i - 1].Station, pin.Station))
                throw new ArgumentException("Fence pins cannot occupy coincident stations.");
            foreach (var gate in gates) {
                var half = gate.ClearWidth / 2 + settings.PostDiameter / 2;
                // The opening is shrunk by the tolerance, so a pin exactly on a gate post station
                // is allowed.
                if (pin.Station > gate.CentreStation - half + tolerance.StationCoincidence &&
                    pin.Station < gate.CentreStation + half - tolerance.StationCoincidence)
                    throw new ArgumentException("Pinned post lies inside a Gate opening.");
            }
        }
    }

    /// <summary>
    /// Sums 3D segment lengths and adds the closing segment on a closed route. Open routes need 2
    /// points and closed routes 3.
    /// </summary>
    static double RouteLength(IReadOnlyList<ScenePoint> source, bool isClosed)
    {
        if (source == null || source.Count < (isClosed ? 3 : 2))
            throw new ArgumentException("Source route is too short.");
        var segmentCount = isClosed ? source.Count : source.Count - 1;
        var length = 0d;
        for (var i = 0; i < segmentCount; i++)
            length += (source[(i + 1) % source.Count] - source[i]).Length;
        return length;
    }

    public static IReadOnlyList<FenceStation> Sample(IReadOnlyList<ScenePoint> source, FenceSettings settings, CancellationToken cancellationToken) =>
        Sample(source, settings, false, cancellationToken);

    /// <summary>
    /// Turns a route into stations. It builds an offset path with mitred corners, then collects
    /// post candidates (ends, corners, gap ends, regular fillers) and merges nearby ones by
    /// priority. It also adds every vertex so the path shape survives, and drops stations strictly
    /// inside gaps.
    /// </summary>
    public static IReadOnlyList<FenceStation> Sample(IReadOnlyList<ScenePoint> source, FenceSettings settings, bool isClosed = false, CancellationToken cancellationToken = default) {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        settings.Validate();
        if (source.Count < (isClosed ? 3 : 2) || source.Count > MaximumStations) throw new ArgumentException("Source must have 2 to 20,000 vertices (three for a closed path).");
        // Checks every pair of edges, so the cost grows with the square of the vertex count.
        if (isClosed) RejectSelfIntersection(source);
        // Repeating the first vertex makes the closing segment an ordinary segment. The tolerance
        // is 1e-8 metres in scene units.
        var effective = source.ToList(); if (isClosed) effective.Add(source[0]); var tol = 1e-8 * settings.UnitsPerMetre;
        var cum = new double[effective.Count]; var offsetVertices = new ScenePoint[effective.Count];
        var candidates = new List<(double Station, bool Mandatory)>();
        for (var i = 0; i < effective.Count; i++) {
            cancellationToken.ThrowIfCancellationRequested();
            var p = effective[i]; if (new[] { p.X, p.Y, p.Z }.Any(v => double.IsInfinity(v) || double.IsNaN(v))) throw new ArgumentException("Non-finite source coordinates.");
            // cum holds 3D lengths, so stations are measured along the slope. A segment with no
            // plan length is rejected because it has no plan direction.
            if (i > 0) { var chord = p - effective[i - 1]; if (chord.Plan.Length <= tol) throw new ArgumentException("Coincident or vertical source segment."); cum[i] = cum[i - 1] + chord.Length; }
            // At the ends of an open route both tangents come from the single adjacent segment, so
            // the bend is just the unit left perpendicular.
            var prev = i == 0 ? (isClosed ? effective.Count - 2 : 0) : i - 1; var next = i == effective.Count - 1 ? (isClosed? 1:i) : i + 1;
            var tIn = i > 0 || isClosed ? (p - effective[prev]).Plan.Unit() : (effective[1] - p).Plan.Unit(); var tOut = i < effective.Count - 1 || isClosed ? (effective[next] - p).Plan.Unit() : tIn;
            // den is one plus the cosine of the turn and approaches zero as the route reverses.
            var den = 1 + tIn.Dot(tOut); if (den < 1.0e-4) throw new ArgumentException("Source reverses at a vertex.");
            // The miter vector has length 1/cos(half the turn). Example: a 90° turn gives tangents
            // (1,0) and (0,1), den 1, and bend (-1,1) of length √2.
            var bend = new ScenePoint(-tIn.Y - tOut.Y, tIn.X + tOut.X, 0) * (1.0 / den);
            // A limit of 4 means cos(half turn) of 0.25, a turn of about 151°.
            if (settings.Offset != 0 && bend.Length > 4) throw new ArgumentException("Offset exceeds the bounded corner miter.");
            // Mandatory candidates: the first vertex, the last vertex of an open route, and
            // interior vertices turning more than 10° (π/18). On a closed route i == 0 covers the
            // seam.
            offsetVertices[i] = p + bend * settings.Offset; if (i == 0 || (!isClosed && i == effective.Count - 1) || (i < effective.Count - 1 && tIn.Dot(tOut) < Math.Cos(Math.PI / 18))) candidates.Add((cum[i], true));
        }
        // touching gaps are rejected because Start must exceed the previous End. Both gap ends
        // become mandatory candidates, which is where gate posts come from.
        var total = cum[^1]; var previousEnd = -1d; foreach (var g in settings.Gaps) { if (double.IsNaN(g.Start) || double.IsNaN(g.End) || g.Start < 0 || g.End > total || g.End <= g.Start || g.Start <= previousEnd) throw new ArgumentException("Gaps must be ordered, disjoint intervals within source length."); previousEnd = g.End; candidates.Add((g.Start, true)); candidates.Add((g.End, true)); }
        // Bounds the filler count before any fillers are generated.
        if (total / settings.Spacing > MaximumStations) throw new ArgumentException("Post count exceeds limit.");
        // Fillers fall at whole multiples of Spacing; none at 0 or at the route end, which the
        // endpoint candidates cover.
        for (var station = settings.Spacing; station < total; station += settings.Spacing) candidates.Add((station, false));
        candidates.Sort((a, b) => a.Station.CompareTo(b.Station)); var physical = new List<(double Station, bool Mandatory)>();
        // Example: spacing 2.5 and post 0.1 give a minimum separation of 0.11 and a filler
        // clearance of 0.625.
        var minimumPostSeparation = settings.PostDiameter * 1.1; var fillerClearance = Math.Max(minimumPostSeparation, settings.Spacing / 4);
        foreach (var candidate in candidates) {
            if (Inside(candidate.Station, settings.Gaps)) continue;
            if (physical.Count == 0) { physical.Add(candidate); continue; }
            var previous = physical[^1]; var distance = candidate.Station - previous.Station;
            // Candidates within tolerance merge, and a mandatory one replaces whatever was there.
            if (distance <= tol) { if (candidate.Mandatory) physical[^1] = candidate; continue; }
            // A filler close to a mandatory post yields to it. Example: a filler at 5.0 followed
            // by a corner at 5.3, with clearance 0.625, leaves only the corner.
            if (distance < fillerClearance && candidate.Mandatory != previous.Mandatory) { if (candidate.Mandatory) physical[^1] = candidate; continue; }
            // Within the minimum separation a filler is dropped or replaced, but two mandatory
            // posts that close cannot be resolved and throw.
            if (distance < minimumPostSeparation) { if (!candidate.Mandatory) continue; if (!previous.Mandatory) { physical[^1] = candidate; continue; } throw new ArgumentException("Mandatory corner/endpoint/gap posts overlap; revise the gap or source."); }
            physical.Add(candidate);
        }
        // Adding every vertex distance makes interpolation pass through each bend. The cap of
        // 40,000 allows 20,000 posts plus 20,000 vertices.
        var stations = physical.Select(p => p.Station).Concat(cum).OrderBy(s => s).ToList(); if (stations.Count > 40_000) throw new ArgumentException("Station count exceeds limit.");
        var result = new List<FenceStation>(); var seg = 0; var post = 0; var cumulative = 0.0; var lastStation = -1.0; ScenePoint? last = null; ScenePoint? lastPost = null;
        for (var k = 0; k < stations.Count; k++) {
            // Skips stations within tolerance of the previous one, such as a post landing on a
            // vertex; lastStation starts at -1 so the first station is kept.
            cancellationToken.ThrowIfCancellationRequested(); var s = stations[k]; if (lastStation >= 0 && s - lastStation <= tol) continue;
            while (seg + 1 < cum.Length - 1 && s > cum[seg + 1]) seg++; var f = (s - cum[seg]) / (cum[seg + 1] - cum[seg]);
            // Exact equality selects the offset vertex itself; otherwise the point is interpolated
            // by the station's fraction of the segment's 3D length.
            var point = s == cum[seg] ? offsetVertices[seg] : s == cum[seg + 1] ? offsetVertices[seg + 1] : offsetVertices[seg] + (offsetVertices[seg + 1] - offsetVertices[seg]) * f;
            // An offset step that vanishes or runs against its source segment means the offset has
            // folded the path. The running plan length along the offset path becomes the station's
            // last value.
            if (last is { } prev) { var delta = point - prev; var d = delta.Plan; if (d.Length <= tol || d.Dot((effective[seg + 1] - effective[seg]).Plan) <= 0) throw new ArgumentException("Offset creates a collapsed or reversed segment."); cumulative += d.Length; }
            while (post < physical.Count && physical[post].Station < s - tol) post++;
            // Stations strictly inside a gap are dropped, so the first station after a gap sees
            // the gap across its midpoint and does not connect. Posts must also clear 1.1
            // diameters in plan, which offsets can shrink at inside corners.
            var accepted = post < physical.Count && Math.Abs(physical[post].Station - s) <= tol; if (!Inside(s, settings.Gaps)) { if (accepted) { if (lastPost is { } prior) { var layout = (point - prior).Plan; if (layout.Length < minimumPostSeparation) throw new ArgumentException("Physical posts overlap in plan."); } lastPost = point; } result.Add(new FenceStation(s, point, accepted, result.Count > 0 && !Inside((s + result[^1].Distance) / 2, settings.Gaps), cumulative)); }
            last = point; lastStation = s;
        }
        if (!result.Any(r => r.ConnectPrevious)) throw new ArgumentException("No fence bay remains outside the gaps.");
        return result;
    }

    /// <summary>
    /// Open interval: a station exactly on a gap end is outside, which is what lets gap ends carry
    /// posts.
    /// </summary>
    static bool Inside(double station, IReadOnlyList<FenceGap> gaps) => gaps.Any(g => station > g.Start && station < g.End);

    static void RejectSelfIntersection(IReadOnlyList<ScenePoint> source)
    {
        // Skips adjacent edge pairs, including the first edge with the closing edge, because they
        // always share a vertex.
        for (var first = 0; first < source.Count; first++)
            for (var second = first + 1; second < source.Count; second++)
                if (second != first + 1 && !(first == 0 && second == source.Count - 1) &&
                    SegmentsIntersect(
                        source[first],
                        source[(first + 1) % source.Count],
                        source[second],
                        source[(second + 1) % source.Count]))
                    throw new ArgumentException(
                        "Closed source self-intersects in plan; split it into simple paths.");
    }

    /// <summary>
    /// Plan-only test that treats a proper crossing, a touch, or a collinear overlap as an
    /// intersection.
    /// </summary>
    static bool SegmentsIntersect(
        ScenePoint a,
        ScenePoint b,
        ScenePoint c,
        ScenePoint d)
    {
        // Signed plan area: positive when point lies to the left of start→end.
        static double Cross(ScenePoint start, ScenePoint end, ScenePoint point) =>
            (end.X - start.X) * (point.Y - start.Y) -
            (end.Y - start.Y) * (point.X - start.X);
        static bool Between(double value, double low, double high) =>
            value >= Math.Min(low, high) - 1e-10 && value <= Math.Max(low, high) + 1e-10;
        bool On(ScenePoint first, ScenePoint second, ScenePoint point) =>
            Math.Abs(Cross(first, second, point)) <= 1e-10 &&
            Between(point.X, first.X, second.X) &&
            Between(point.Y, first.Y, second.Y);
        // Strictly opposite signs on both pairs mean a proper crossing; the On checks catch
        // endpoints lying on the other segment within 1e-10.
        var firstSide = Cross(a, b, c);
        var secondSide = Cross(a, b, d);
        var thirdSide = Cross(c, d, a);
        var fourthSide = Cross(c, d, b);
        return ((firstSide > 0 && secondSide < 0) ||
                (firstSide < 0 && secondSide > 0)) &&
               ((thirdSide > 0 && fourthSide < 0) ||
                (thirdSide < 0 && fourthSide > 0)) ||
               On(a, b, c) ||
               On(a, b, d) ||
               On(c, d, a) ||
               On(c, d, b);
    }
    /// <summary>
    /// Builds an octagonal prism of the given diameter from a to b: 16 vertices and 20 faces.
    /// </summary>
    static SceneMesh Tube(ScenePoint a, ScenePoint b, double diameter, string role, double station)
    {
        // The cross-section frame uses Z as the helper axis unless the tube is nearly vertical
        // (|d.Z| ≥ 0.9), like a post, where X is used so the cross product cannot vanish.
        var d = (b - a).Unit(); var r = d.Cross(Math.Abs(d.Z) < 0.9 ? new ScenePoint(0, 0, 1) : new ScenePoint(1, 0, 0)).Unit(); var u = d.Cross(r);
        var v = new List<ScenePoint>(16); var f = new List<int[]>(20);
        foreach (var c in new[] { a, b }) for (var i = 0; i < 8; i++) v.Add(c + (r * Math.Cos(i * Math.PI / 4) + u * Math.Sin(i * Math.PI / 4)) * (diameter / 2));
        // Eight side quads join ring vertex i at a to vertex i + 8 at b.
        for (var i = 0; i < 8; i++) f.Add(new[] { i, (i + 1) % 8, (i + 1) % 8 + 8, i + 8 });
        // Each end is capped by a fan of six triangles from its first vertex, wound in opposite
        // directions at the two ends.
        for (var i = 1; i < 7; i++) { f.Add(new[] { 0, i + 1, i }); f.Add(new[] { 8, i + 8, i + 9 }); }
        return new SceneMesh(role, station, v, f);
    }

    /// <summary>
    /// Fills a bay with two families of diagonal wires, each wire a thin two-sided band. Wires are
    /// laid in the bay's plan length and the height between Clearance and Height, then mapped onto
    /// the segment from a to b.
    /// </summary>
    static SceneMesh Fabric(FenceStation a, FenceStation b, FenceSettings settings)
    {
        // Diagonal pitch is 0.2 m when Detailed and 0.6 m otherwise; wire gauge is 10 mm.
        var length = (b.Point - a.Point).Plan.Length; var height = settings.Height - settings.Clearance; var diagonal = (settings.Detailed ? 0.2 : 0.6) * settings.UnitsPerMetre; var gauge = 0.010 * settings.UnitsPerMetre;
        // Each family has about (length + height) / pitch wires, so this caps the panel near 2,000
        // wires.
        if (2 * (length + height) / diagonal > 2000) throw new InvalidOperationException("Panel lattice limit exceeded.");
        // A horizontal perpendicular of half the gauge, used to give the band its two faces.
        var normal = (b.Point - a.Point).Cross(new ScenePoint(0, 0, 1)).Unit() * (gauge / 2);
        var vertices = new List<ScenePoint>();
        var faces = new List<int[]>();
        foreach (var sign in new[] { 1, -1 })
        {
            // Wires follow height = local + sign·x. Starting from sign·PlanPhase modulo the pitch
            // keeps local ≡ sign·phase, so in plan distance each wire continues into the next bay.
            var first = (Math.Floor((-length - sign * a.PlanPhase) / diagonal) * diagonal) + sign * a.PlanPhase;
            for (var local = first; local < height + length; local += diagonal)
            {
                // Clips each wire to the panel: rising wires need 0 ≤ local + x ≤ height, and
                // falling ones need 0 ≤ local - x ≤ height.
                var startLocal = sign > 0 ? Math.Max(0, -local) : Math.Max(0, local - height);
                var endLocal = sign > 0 ? Math.Min(length, height - local) : Math.Min(length, local);
                // Wires that only touch a panel corner are skipped.
                if (endLocal - startLocal <= 1e-10 * settings.UnitsPerMetre) continue;
                var p0 = sign * startLocal + local; var p1 = sign * endLocal + local;
                var sourceStart = a.Point + (b.Point - a.Point) * (startLocal / length);
                var sourceEnd = a.Point + (b.Point - a.Point) * (endLocal / length);
                // The band is two gauges tall, clamped to the panel's bottom and top.
                var quad = new[] { sourceStart.Up(settings.Clearance + Math.Max(0, p0 - gauge)), sourceEnd.Up(settings.Clearance + Math.Max(0, p1 - gauge)), sourceEnd.Up(settings.Clearance + Math.Min(height, p1 + gauge)), sourceStart.Up(settings.Clearance + Math.Min(height, p0 + gauge)) };
                var i = vertices.Count;
                // Eight vertices per wire: the front quad shifted by +normal and the back quad by
                // -normal, and the back face's reversed winding makes it face the other way.
                vertices.AddRange(quad.Select(p => p + normal)); vertices.AddRange(quad.Select(p => p - normal));
                faces.Add(new[] { i, i + 1, i + 2, i + 3 }); faces.Add(new[] { i + 7, i + 6, i + 5, i + 4 });
            }
        }
        return new SceneMesh("FABRIC", a.Distance, vertices, faces);
    }

}
