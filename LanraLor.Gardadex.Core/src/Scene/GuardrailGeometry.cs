/*
 * Turns a route into guardrail meshes. FenceGeometry.Sample places stations along the source
 * points. A first pass gives each station a mitred plan normal from its connected neighbours. A
 * second pass emits a box post at each station flagged Post and a beam segment for each station
 * joined to the one before it. Adjacent beam segments take the same station point and normal at
 * their shared station, so their end vertices coincide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LanraLor.Gardadex.Core.Scene
{
    public sealed record GuardrailPlan(IReadOnlyList<FenceStation> Stations, IReadOnlyList<SceneMesh> Meshes);

    public static class GuardrailGeometry
    {
        public const int MaximumStations = 20000;
        /// <summary>
        /// Limit on the summed face count of all meshes. At 6 faces per post and 18 per beam
        /// segment, that is about 8,300 post-and-beam pairs.
        /// </summary>
        public const int MaximumFaces = 200000;
        /// <summary>
        /// Five-point zigzag cross-section: heights run from half a BeamHeight below the beam
        /// centre to half above, with two ridges pushed out by one BeamDepth.
        /// </summary>
        private static readonly double[] ProfileLateral = { 0, 1, 0, 1, 0 };
        private static readonly double[] ProfileHeight = { -0.5, -0.25, 0, 0.25, 0.5 };

        public static GuardrailPlan Build(IReadOnlyList<ScenePoint> source, GuardrailSettings settings, CancellationToken token) => Build(source, settings, false, token);

        public static GuardrailPlan Build(IReadOnlyList<ScenePoint> source, GuardrailSettings settings, bool isClosed = false, CancellationToken token = default)
        {
            if (settings is null)
            {
                throw new ArgumentNullException(nameof(settings));
            }
            settings.Validate();
            var fence = new FenceSettings
            {
                UnitsPerMetre = settings.UnitsPerMetre,
                Height = settings.Height,
                Spacing = settings.Spacing,
                Offset = settings.Offset,
                PostDiameter = settings.PostWidth,
                RailDiameter = settings.Thickness,
                Gaps = settings.Gaps,
            };
            var stations = FenceGeometry.Sample(source, fence, isClosed, token);
            // Each station's normal has length 1 / cos(half the turn angle), so offsets along it
            // stay a constant perpendicular distance from both adjoining segments.
            var beamNormals = new ScenePoint[stations.Count];
            int last = stations.Count - 1;
            // On a closed route the first and last stations share the seam point, so their
            // neighbours wrap across it and the beams meet at the seam mitre like at any corner.
            bool seam = isClosed && last > 1 && stations[0].Point == stations[last].Point;
            for (int index = 0; index < stations.Count; ++index)
            {
                token.ThrowIfCancellationRequested();
                // With a seam, station 0 looks back to the second-last station and the last
                // station looks ahead to station 1, skipping the duplicated seam point.
                int previous = index == 0 && seam ? last - 1 : index - 1;
                int next = index == last && seam ? 1 : index + 1;
                // ConnectPrevious on a station marks the link from the station before it. The link
                // into station 0 across the seam is therefore read from the last station.
                bool hasPrevious = previous >= 0 && stations[index == 0 ? last : index].ConnectPrevious;
                bool hasNext = next <= last && stations[next].ConnectPrevious;
                // A station with no connected neighbour heads along +X, giving the normal (0, 1,
                // 0). An end station reuses its one direction on both sides.
                ScenePoint entering = hasPrevious ? (stations[index].Point - stations[previous].Point).Plan.Unit() : hasNext ? (stations[next].Point - stations[index].Point).Plan.Unit() : new(1, 0, 0);
                ScenePoint leaving = hasNext ? (stations[next].Point - stations[index].Point).Plan.Unit() : entering;
                double denominator = 1 + entering.Dot(leaving);
                // The normal's length is √(2 / denominator), so this bound of 0.125 is the same as
                // a length of 4: a turn sharper than about 151 degrees.
                if (denominator < 0.125)
                {
                    throw new ArgumentException("Guardrail corner exceeds the bounded join; split the run.");
                }
                // This adds the left perpendiculars of both directions and divides by 1 +
                // cos(turn). A straight run (dot 1) gives a unit normal; a right angle (dot 0)
                // gives length √2.
                beamNormals[index] = new ScenePoint(-entering.Y - leaving.Y, entering.X + leaving.X, 0) * (1 / denominator);
                if (beamNormals[index].Length > 4)
                {
                    throw new ArgumentException("Guardrail join exceeds four times the profile depth.");
                }
            }
            var meshes = new List<SceneMesh>();
            int faces = 0;
            // The total is checked before appending, so the mesh that crosses the cap is never
            // added.
            void Add(SceneMesh mesh)
            {
                faces += mesh.Faces.Count;
                if (faces > MaximumFaces)
                {
                    throw new ArgumentException("Guardrail exceeds 200,000 faces; split the run.");
                }
                meshes.Add(mesh);
            }
            for (int index = 0; index < stations.Count; ++index)
            {
                token.ThrowIfCancellationRequested();
                if (stations[index].Post)
                {
                    // The post is turned by the unit normal, so its size does not stretch at
                    // corners the way the beam offsets do.
                    Add(Post(stations[index], beamNormals[index].Unit(), settings));
                }
                if (index > 0 && stations[index].ConnectPrevious)
                {
                    Add(Beam(stations[index - 1], stations[index], beamNormals[index - 1], beamNormals[index], settings));
                }
            }
            return new GuardrailPlan(stations, meshes);
        }

        /// <summary>
        /// Builds an eight-corner box with PostWidth along the route and PostDepth along the
        /// normal, spanning from Embedment below the station point up to Height.
        /// </summary>
        private static SceneMesh Post(FenceStation station, ScenePoint normal, GuardrailSettings settings)
        {
            var transverse = new ScenePoint(normal.Y, -normal.X, 0);
            var points = new List<ScenePoint>();
            foreach (double height in new[] { -settings.Embedment, settings.Height })
            {
                points.Add(station.Point + transverse * (-settings.PostWidth / 2) + normal * (-settings.PostDepth / 2) + new ScenePoint(0, 0, height));
                points.Add(station.Point + transverse * (settings.PostWidth / 2) + normal * (-settings.PostDepth / 2) + new ScenePoint(0, 0, height));
                points.Add(station.Point + transverse * (settings.PostWidth / 2) + normal * (settings.PostDepth / 2) + new ScenePoint(0, 0, height));
                points.Add(station.Point + transverse * (-settings.PostWidth / 2) + normal * (settings.PostDepth / 2) + new ScenePoint(0, 0, height));
            }
            // The bottom ring is listed clockwise and the top ring counter-clockwise when seen
            // from above, so both caps face outward.
            var faces = new[]
            {
                new[] { 3, 2, 1, 0 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
                new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 },
            };
            return new("GUARDRAIL-POST", station.Distance, points, faces);
        }

        /// <summary>
        /// Each end adds two copies of the profile, the inner face and a copy one Thickness further
        /// out. That gives 20 vertices: start-inner 0–4, start-outer 5–9, end-inner 10–14,
        /// end-outer 15–19.
        /// </summary>
        private static SceneMesh Beam(FenceStation start, FenceStation end, ScenePoint startNormal, ScenePoint endNormal, GuardrailSettings settings)
        {
            int perimeter = ProfileHeight.Length;
            var points = new List<ScenePoint>();
            foreach (var (station, normal) in new[] { (start, startNormal), (end, endNormal) })
            {
                var centre = station.Point.Up(settings.Height - settings.BeamHeight / 2);
                for (int side = 0; side < 2; ++side)
                {
                    for (int profile = 0; profile < perimeter; ++profile)
                    {
                        // Side scales and signs the offset, starting at the post face
                        // (PostDepth/2). Because the normal carries the mitre length, the offsets
                        // keep their true perpendicular distance at corners.
                        double lateral = settings.Side * (settings.PostDepth / 2 + ProfileLateral[profile] * settings.BeamDepth + side * settings.Thickness);
                        points.Add(centre + normal * lateral + new ScenePoint(0, 0, ProfileHeight[profile] * settings.BeamHeight));
                    }
                }
            }
            var faces = new List<int[]>();
            // All ten start-to-end vertex pairs must advance along the segment. On a short segment
            // beside a sharp corner, the mitred offsets can meet or cross, which would fold the
            // beam over.
            var alongStart = (end.Point - start.Point).Plan.Unit();
            for (int index = 0; index < 2 * perimeter; ++index)
            {
                var alongSpan = (points[2 * perimeter + index] - points[index]);
                if (alongSpan.Dot(alongStart) <= 1e-8 * settings.UnitsPerMetre)
                {
                    throw new ArgumentException("Guardrail profile overlaps a short corner segment; reduce depth or split the run.");
                }
            }
            // Each of the four profile strips gets an inner quad, an outer quad and an end quad at
            // each end. With the two edge faces below, that makes 18 faces.
            for (int index = 0; index < perimeter - 1; ++index)
            {
                faces.Add(new[] { index, index + 1, 2 * perimeter + index + 1, 2 * perimeter + index });
                faces.Add(new[] { perimeter + index + 1, perimeter + index, 3 * perimeter + index, 3 * perimeter + index + 1 });
                faces.Add(new[] { index + 1, index, perimeter + index, perimeter + index + 1 });
                faces.Add(new[] { 2 * perimeter + index, 2 * perimeter + index + 1, 3 * perimeter + index + 1, 3 * perimeter + index });
            }
            faces.Add(new[] { 0, 2 * perimeter, 3 * perimeter, perimeter });
            faces.Add(new[] { perimeter - 1, 2 * perimeter - 1, 4 * perimeter - 1, 3 * perimeter - 1 });
            // The index order winds inward for a positive Side, and a negative Side mirrors the
            // profile, so a positive Side reverses every face to keep the winding outward.
            if (settings.Side > 0)
            {
                foreach (int[] face in faces)
                {
                    Array.Reverse(face);
                }
            }
            return new("GUARDRAIL-BEAM", start.Distance, points, faces);
        }
    }
}
