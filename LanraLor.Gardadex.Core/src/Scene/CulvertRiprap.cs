using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LanraLor.Gardadex.Core.Scene;

/// <summary>
/// A persisted request to produce one mouth-local culvert riprap treatment.
/// </summary>
/// <param name="RunId">Globally unique requested run identifier.</param>
/// <param name="SourceRunId">Source culvert run under which the treatment will be nested.</param>
/// <param name="Axis">Derived culvert axis recorded with the source.</param>
/// <param name="Culvert">Resolved culvert diameters and end-wall parameters.</param>
/// <param name="End">Zero-based mouth index; zero is the start and one is the end.</param>
/// <param name="Settings">Validated riprap treatment settings.</param>
public sealed record CulvertRiprapRunRecipe(
    string RunId,
    string SourceRunId,
    CulvertAxis Axis,
    CulvertSettings Culvert,
    int End,
    CulvertRiprapSettings Settings)
{
    /// <summary>Validates that every nested request contract can be replayed by the host.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(RunId) || RunId.Length > 128 ||
            End < 0 || End > 1)
            throw new ArgumentException("Invalid culvert riprap run metadata.");
        Culvert.Validate();
        CulvertGeometry.Describe(Axis.Points);
        Settings.Validate(Culvert.OutsideDiameter);
    }

    /// <summary>Generates the deterministic preview triangles without changing terrain or deleting rock.</summary>
    public CulvertRiprapPlan Build(Func<double, double, double?> terrain,
        CancellationToken token = default)
    {
        // Validation runs before every build, so a replayed recipe with bad metadata fails before
        // any terrain is queried.
        Validate();
        return CulvertRiprapGeometry.Build(Axis, Culvert, End, Settings, terrain, token);
    }
}

/// <summary>Generates the separate mouth-local stone-treatment mass.</summary>
public static class CulvertRiprapGeometry
{
    /// <summary>Horizontal receding step between the setout point and treatment outfall.</summary>
    public const double TreatmentInsetMetres = 0.4;

    /// <summary>
    /// Forward extension of the rectangular base beyond the configured apron length.
    /// </summary>
    public const double ForwardBaseApronExtensionMetres = 0.6;

    /// <summary>
    /// Population multiplier for the ground-apron infill rocks.
    /// </summary>
    public const double GroundApronInfillPopulationMultiplier = 3.95;

    /// <summary>Builds the rock bed, end structure outline and rocks from an origin at the setout.</summary>
    /// <param name="axis">Resolved culvert centreline retained for lateral metadata.</param>
    /// <param name="culvert">Validated source culvert settings.</param>
    /// <param name="end">Selected structure end.</param>
    /// <param name="settings">Validated riprap settings.</param>
    /// <param name="terrain">Existing terrain elevation query; samples without a finite elevation are rejected.</param>
    /// <param name="token">Optional cancellation token checked during deterministic generation.</param>
    /// <returns>The mouth-local treatment preview.</returns>
    public static CulvertRiprapPlan Build(CulvertAxis axis, CulvertSettings culvert,
        int end, CulvertRiprapSettings settings, Func<double, double, double?> terrain,
        CancellationToken token = default)
    {
        culvert.Validate();
        settings.Validate(culvert.OutsideDiameter);
        var mouth = end switch { 0 => axis.Start, 1 => axis.End, _ => throw new ArgumentOutOfRangeException(nameof(end)) };
        var outward = CulvertGeometry.EndDirection(axis, end);
        var side = Unit(new ScenePoint(-outward.Y, outward.X, 0));
        // A zero-length outward direction would give a zero side vector, so world X is used
        // instead.
        if (side.Length <= 1e-10) side = new ScenePoint(1, 0, 0);
        // The inset is in metres and is converted to scene units. The treatment origin sits that
        // far back inside the mouth.
        var inset = TreatmentInsetMetres * settings.Rocks.UnitsPerMetre;
        var treatmentOrigin = mouth - outward * inset;
        ScenePoint TreatmentPoint(double forward, double lateral) =>
            treatmentOrigin + outward * forward + side * lateral;
        ScenePoint MouthPoint(double forward, double lateral) => mouth + outward * forward + side * lateral;
        // The rear depth is at least half a metre in scene units, or 35% of the outside diameter
        // if that is larger.
        var rear = Math.Max(0.5 * settings.Rocks.UnitsPerMetre,
            culvert.OutsideDiameter * 0.35);
        // The bed half-width is never less than twice the outside diameter, whatever the
        // configured width.
        var half = Math.Max(settings.TreatmentWidth / 2,
            culvert.OutsideDiameter * 2);
        // The rectangular bed runs from behind the setout point to just beyond the apron.
        var baseApronLength = settings.ApronLength + inset + ForwardBaseApronExtensionMetres * settings.Rocks.UnitsPerMetre;
        var apron = new[]
        {
            TreatmentPoint(-rear, -half), TreatmentPoint(baseApronLength, -half),
            TreatmentPoint(baseApronLength, half), TreatmentPoint(-rear, half)
        };
        // The end-structure outline is anchored at the mouth, not at the inset treatment origin.
        var aperture = Math.Min(rear * 0.45, culvert.OutsideDiameter * 0.2);
        var opening = culvert.OutsideDiameter * 0.28;
        var lateralProtrusion = culvert.OutsideDiameter * 0.58;
        var concreteStructure = new[]
        {
            MouthPoint(-aperture, -lateralProtrusion), MouthPoint(opening, -lateralProtrusion),
            MouthPoint(opening, lateralProtrusion), MouthPoint(-aperture, lateralProtrusion)
        };
        var mass = BuildMass(treatmentOrigin, mouth, outward, side, rear, half, baseApronLength,
            culvert, settings, terrain, token);
        return new CulvertRiprapPlan(end, apron, concreteStructure, mass);
    }

    private static RiprapPlan BuildMass(ScenePoint treatmentOrigin, ScenePoint mouth, ScenePoint outward,
        ScenePoint side, double rear, double half, double baseApronLength,
        CulvertSettings culvert, CulvertRiprapSettings settings,
        Func<double, double, double?> terrain, CancellationToken token)
    {
        // A fixed seed makes the main passes repeatable. All draws come from this one stream, in
        // loop order.
        var random = new Random(settings.Rocks.Seed);
        var templates = Enumerable.Range(0, RiprapGeometry.VariantCount)
            .Select(variant => RiprapGeometry.Template(variant, settings.Rocks.Detailed)).ToArray();
        var placements = new List<RockPlacement>();
        double diameter = culvert.OutsideDiameter;
        double min = settings.Rocks.MinimumDiameter, max = settings.Rocks.MaximumDiameter;
        double c = settings.Rocks.Coverage;
        // Grid pitch shrinks as coverage rises. For example, with max = 0.6 and coverage 0.75 the
        // pitch is 0.6 × 1.0 = 0.6. Coverage 0.5 gives 0.75.
        double pitch = max * (1.75 - c);
        int attempted = 0, terrainRejected = 0;
        double openingRadius = culvert.InsideDiameter > 0 ? culvert.InsideDiameter / 2 : diameter * 0.38;

        ScenePoint Point(double forward, double lateral, double elevation) =>
            new(treatmentOrigin.X + outward.X * forward + side.X * lateral,
                treatmentOrigin.Y + outward.Y * forward + side.Y * lateral, elevation);
        // Allowed half-width tapers from a neck near the setout. Behind it the width widens toward
        // 88% of half over the rear length. Ahead of it the width widens to the full half at
        // apronLength. Example: diameter 1, half 4 gives a neck of max(1.25, 1.92) = 1.92.
        double AllowedHalf(double forward, double apronLength)
        {
            double neck = Math.Max(diameter * 1.25, half * 0.48);
            if (forward < 0) return neck + (half * 0.88 - neck) * Math.Min(1, -forward / rear);
            // The 1e-8 floor prevents division by zero when the apron length is zero.
            return neck + (half - neck) * Math.Min(1, forward / Math.Max(apronLength, 1e-8));
        }
        bool OpeningClear(ScenePoint centre, double transformedExtent)
        {
            double behindClearance = Math.Max(diameter * 0.85, transformedExtent + diameter * 0.3);
            double aheadClearance = Math.Max(diameter * 0.55, transformedExtent + diameter * 0.2);
            var delta = centre - mouth;
            double forward = delta.Dot(outward);
            // A rock is clear if its extent lies wholly behind the opening region or wholly ahead
            // of it along the axis. Otherwise it must sit radially outside the pipe opening plus a
            // small margin.
            if (forward + transformedExtent < -behindClearance || forward - transformedExtent > aheadClearance) return true;
            double radial = (delta - outward * forward).Length;
            return radial > openingRadius + transformedExtent + diameter * 0.04;
        }
        bool Add(Random source, double forward, double lateral, double layer, bool requireOpeningClear)
        {
            token.ThrowIfCancellationRequested();
            attempted++;
            // The random draws are taken in a fixed order: size, variant, layer jitter, then
            // rotation. Reordering them changes every later placement for the same seed.
            double target = min + source.NextDouble() * (max - min);
            int variant = source.Next(templates.Length);
            // The extent is the template's farthest vertex scaled by the target size. This serves
            // as a bounding radius for the opening test.
            double transformedExtent = templates[variant].Vertices.Max(vertex => vertex.Length) * target;
            // The layer is jittered by ±22.5% of the rock size, then lowered by the embedment
            // fraction so rocks sink into the ground.
            double layerOffset = layer + (source.NextDouble() - 0.5) * target * 0.45 -
                settings.Rocks.EmbedmentFraction * target;
            var ground = Point(forward, lateral, 0);
            var elevation = terrain(ground.X, ground.Y);
            // The draws for this rock are already spent when the terrain rejects it. Rejected
            // samples still advance the stream, which keeps the outcome repeatable.
            if (!elevation.HasValue || double.IsNaN(elevation.Value) || double.IsInfinity(elevation.Value)) {
                terrainRejected++;
                return false;
            }
            var centre = Point(forward, lateral, elevation.Value + layerOffset);
            if (requireOpeningClear && !OpeningClear(centre, transformedExtent)) return false;
            // If maximum coverage cannot fit, fail deterministically rather than returning a partial treatment.
            if (placements.Count >= RiprapGeometry.MaximumRocks) throw new ArgumentException(
                "Culvert riprap exceeds 5,000 rocks.");
            placements.Add(new RockPlacement(variant, centre, target,
                source.NextDouble() * 2 * Math.PI));
            return true;
        }

        // The base layer is a jittered grid over the whole bed.
        for (double y = -rear; y <= baseApronLength; y += pitch) {
            for (double x = -half; x <= half; x += pitch) {
                double forward = y + (random.NextDouble() - 0.5) * pitch * 0.55;
                double lateral = x + (random.NextDouble() - 0.5) * pitch * 0.55;
                if (forward >= -rear && forward <= baseApronLength &&
                    Math.Abs(lateral) <= AllowedHalf(forward, baseApronLength))
                    Add(random, forward, lateral, 0, true);
            }
        }
        int baseLayerCount = placements.Count;
        // Raised rocks flanking the mouth on both sides.
        int flankCount = Math.Max(14, (int)Math.Ceiling((settings.ApronLength + rear) / max * (2 + 8 * c)));
        for (int index = 0; index < flankCount; index++) {
            double forward = -rear + random.NextDouble() * (Math.Min(settings.ApronLength, diameter * 1.5) + rear);
            double lateral = diameter * (0.55 + random.NextDouble() * 1.15) * (random.Next(2) == 0 ? -1 : 1);
            Add(random, forward, lateral, max * (0.35 + random.NextDouble() * 0.65), true);
        }
        // Raised rocks across the mouth itself.
        int mouthCount = Math.Max(10, (int)Math.Ceiling((settings.ApronLength + rear) / max * (1 + 6 * c)));
        for (int index = 0; index < mouthCount; index++) {
            double forward = -rear + random.NextDouble() * (Math.Min(settings.ApronLength, diameter * 0.8) + rear);
            double lateral = (random.NextDouble() - 0.5) * diameter * 1.5;
            Add(random, forward, lateral, diameter * (0.75 + random.NextDouble() * 0.75), true);
        }
        // Further rocks stacked on top of the raised rocks.
        int stackCount = Math.Max(12, (int)Math.Ceiling((placements.Count - baseLayerCount) * c * 1.2));
        // Stacking needs at least one raised rock to sit on. If the flank and mouth passes placed
        // nothing, the loop ends at once.
        for (int index = 0; index < stackCount && placements.Count > baseLayerCount; index++) {
            // Only rocks placed after the base grid are chosen as supports, so stacked rocks rise
            // above the flank, mouth or earlier stacked rocks.
            var below = placements[baseLayerCount + random.Next(placements.Count - baseLayerCount)];
            var offset = below.Centre - treatmentOrigin;
            double forward = offset.Dot(outward) + (random.NextDouble() - 0.5) * max;
            double lateral = offset.Dot(side) + (random.NextDouble() - 0.5) * max;
            // Stacked rocks are bounded by the configured apron length, not the extended bed
            // length. This keeps them off the forward extension.
            if (forward >= -rear && forward <= settings.ApronLength &&
                Math.Abs(lateral) <= AllowedHalf(forward, settings.ApronLength))
                Add(random, forward, lateral, Math.Max(min * 0.35,
                    below.Centre.Z - terrain(below.Centre.X, below.Centre.Y).Value +
                    below.Diameter * (0.35 + random.NextDouble() * 0.45)), true);
        }
        // The ground apron infill draws from its own random stream.
        var infillRandom = new Random(settings.Rocks.Seed ^ 94469277);
        double infillArea = baseApronLength * half * 2;
        int infillCount = Math.Max(12, (int)Math.Ceiling(infillArea / (max * max) *
            (0.18 + 0.72 * c) *
            GroundApronInfillPopulationMultiplier));
        // Infill rocks skip the first 15% of the outside diameter past the setout point, so this
        // band is covered by the base grid only.
        double infillStart = Math.Max(0, diameter * 0.15);
        for (int index = 0; index < infillCount; index++) {
            double draw = infillRandom.NextDouble();
            // Depth fractions are split 55/30/15: the near band [0, 0.4), the middle band [0.4,
            // 0.75), and the far band [0.75, 1.0]. The 0.4 here is the inset constant used as a
            // plain fraction, not metres.
            double depthFraction = draw < 0.55
                ? infillRandom.NextDouble() * TreatmentInsetMetres
                : draw < 0.85
                    ? TreatmentInsetMetres + infillRandom.NextDouble() * 0.35
                    : 0.75 + infillRandom.NextDouble() * 0.25;
            double forward = infillStart + (baseApronLength - infillStart) * depthFraction;
            double lateral = (infillRandom.NextDouble() * 2 - 1) * AllowedHalf(forward, baseApronLength);
            double layer = infillRandom.NextDouble() < 0.16
                ? min * (0.12 + infillRandom.NextDouble() * 0.18)
                : 0;
            Add(infillRandom, forward, lateral, layer, true);
        }

        // Fill ratio is the summed circular rock footprint over the rectangular bed area, measured
        // from -rear to baseApronLength.
        double solidFootprint = placements.Sum(p => Math.PI * p.Diameter * p.Diameter / 4);
        var plan = new RiprapPlan(placements, templates, attempted, terrainRejected,
            solidFootprint / ((baseApronLength + rear) * half * 2), 0);
        // The triangle limit is checked only after all rocks are placed. Exceeding it throws, so
        // no partial plan is returned.
        if (plan.TriangleCount > RiprapGeometry.MaximumTriangles)
            throw new ArgumentException("Culvert riprap exceeds 200,000 triangles.");
        return plan;
    }

    private static ScenePoint Unit(ScenePoint point) =>
        point.Length <= 1e-10 ? point : point * (1 / point.Length);
}
