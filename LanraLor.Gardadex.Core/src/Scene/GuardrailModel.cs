/*
 * Stores guardrail run records and settings presets as versioned binary payloads, and checks
 * planar riprap regions for disk placement. GuardrailRunState writes a header string and version
 * number, then its fields, through BinaryWriter. Presets end with a SHA-256 of their content,
 * which is checked before parsing. Run records are returned as Base64 text under a size limit.
 * Both formats share WriteSettings and ReadSettings, which call Validate on the writing and
 * reading side, and Count limits every collection length that is read. RiprapDomain copies and
 * validates its boundary and exclusion rings once, in its constructor, so that FitsDisk can then
 * test a centre and radius for containment and edge clearance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LanraLor.Gardadex.Core.Scene
{
    /// <summary>Scene-backed settings finalised for one output operation.</summary>
    public sealed record GuardrailRunState(
        string Id,
        string SourceHandle,
        string SourceFingerprint,
        IReadOnlyList<ScenePoint> SourcePoints,
        GuardrailSettings Settings,
        IReadOnlyList<GuardrailOutputIdentity> Outputs,
        bool SourceClosed = false)
    {
        /// <summary>
        /// Limit on the raw byte size. Deserialize compares the Base64 text against twice this
        /// value (8,388,608 chars). Base64 grows data by 4/3, so the largest payload Serialize
        /// accepts, about 5,592,406 chars, always passes that check.
        /// </summary>
        private const int MaximumPayloadBytes = 4 * 1024 * 1024;

        /// <summary>
        /// Layout: header string, version 1, the settings, then a 32-byte SHA-256 of all the bytes
        /// before it.
        /// </summary>
        public static byte[] SerializePreset(GuardrailSettings settings)
        {
            using var stream = new MemoryStream();
            // The writer leaves the stream open, so the stream can still be read and appended to
            // after the writer is disposed and flushed.
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write("GARDADEX-GUARDRAIL-PRESET");
                writer.Write(1);
                WriteSettings(writer, settings);
            }
            // The content is captured before the checksum is appended, so the hash covers only the
            // header, version and settings.
            byte[] content = stream.ToArray();
            using var hash = SHA256.Create();
            byte[] checksum = hash.ComputeHash(content);
            stream.Write(checksum, 0, checksum.Length);
            return stream.ToArray();
        }

        public static GuardrailSettings DeserializePreset(byte[] bytes)
        {
            // 33 is the smallest useful size: a 32-byte checksum plus at least one content byte.
            // The 16 KiB cap rejects oversized input before any hashing.
            if (bytes == null || bytes.Length < 33 || bytes.Length > 16 * 1024)
                throw new InvalidDataException("Invalid or oversized guardrail preset.");
            // The content is everything except the trailing 32-byte checksum.
            int contentLength = bytes.Length - 32;
            using var hash = SHA256.Create();
            byte[] checksum = hash.ComputeHash(bytes, 0, contentLength);
            // Any mismatch rejects the preset before a single field is parsed.
            for (int i = 0; i < 32; i++)
            {
                if (checksum[i] != bytes[contentLength + i])
                    throw new InvalidDataException("Guardrail preset checksum failed.");
            }
            // The view stops at contentLength, so reads can never reach the checksum bytes.
            using var stream = new MemoryStream(bytes, 0, contentLength, false);
            using var reader = new BinaryReader(stream, Encoding.UTF8);
            // The check short-circuits, so the version is read only after the header matches.
            // Truncated input makes BinaryReader throw EndOfStreamException here or later.
            if (reader.ReadString() != "GARDADEX-GUARDRAIL-PRESET" || reader.ReadInt32() != 1)
                throw new InvalidDataException("Unsupported guardrail preset version.");
            GuardrailSettings settings = ReadSettings(reader);
            // Leftover bytes between the settings and the checksum are rejected.
            if (stream.Position != contentLength)
                throw new InvalidDataException("Unexpected guardrail preset content.");
            return settings;
        }

        /// <summary>
        /// Field order must stay in step with Deserialize, which reads the same sequence.
        /// </summary>
        public string Serialize()
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write("GARDADEX-GUARDRAIL");
                writer.Write(2); // version 2 adds SourceClosed
                writer.Write(Id);
                writer.Write(SourceHandle);
                writer.Write(SourceFingerprint);
                writer.Write(SourcePoints.Count);
                foreach (ScenePoint p in SourcePoints)
                {
                    writer.Write(p.X);
                    writer.Write(p.Y);
                    writer.Write(p.Z);
                }
                // Written after the points, where Deserialize reads it only for version 2 and
                // later.
                writer.Write(SourceClosed);
                WriteSettings(writer, Settings);
                writer.Write(Outputs.Count);
                foreach (GuardrailOutputIdentity output in Outputs)
                {
                    writer.Write(output.Handle);
                    writer.Write(output.Fingerprint);
                }
            }
            // The size is checked after all fields are written. An oversized record throws rather
            // than being cut short.
            if (stream.Length > MaximumPayloadBytes)
                throw new InvalidOperationException("Run metadata exceeds the supported bound.");
            return Convert.ToBase64String(stream.ToArray());
        }

        public static GuardrailRunState Deserialize(string payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            // This cheap length check runs before Base64 decoding allocates anything.
            if (payload.Length > MaximumPayloadBytes * 2)
                throw new InvalidDataException("Run metadata exceeds the supported bound.");
            // Invalid Base64 makes Convert.FromBase64String throw FormatException.
            using var stream = new MemoryStream(Convert.FromBase64String(payload), false);
            using var reader = new BinaryReader(stream, Encoding.UTF8);
            if (reader.ReadString() != "GARDADEX-GUARDRAIL")
                throw new InvalidDataException("Unsupported guardrail metadata version.");
            int version = reader.ReadInt32();
            if (version != 1 && version != 2)
                throw new InvalidDataException("Unsupported guardrail metadata version.");
            string id = reader.ReadString();
            string sourceHandle = reader.ReadString();
            string sourceFingerprint = reader.ReadString();
            // Each count is checked against its limit before the array is allocated, so a
            // corrupted length cannot cause a huge allocation.
            int count = Count(reader, GuardrailGeometry.MaximumStations);
            var points = new ScenePoint[count];
            for (int i = 0; i < count; i++) points[i] = new ScenePoint(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
            // Version 1 records have no flag. Because && short-circuits, no byte is read for them
            // and closed stays false.
            bool closed = version >= 2 && reader.ReadBoolean();
            GuardrailSettings settings = ReadSettings(reader);
            count = Count(reader, 200000);
            var outputs = new GuardrailOutputIdentity[count];
            for (int i = 0; i < count; i++) outputs[i] = new GuardrailOutputIdentity(reader.ReadString(), reader.ReadString());
            // Rejects trailing bytes, paths with fewer than two points and blank ids. These checks
            // run only after every field has been parsed.
            if (stream.Position != stream.Length || points.Length < 2 || string.IsNullOrWhiteSpace(id))
                throw new InvalidDataException("Invalid guardrail run record.");
            return new GuardrailRunState(id, sourceHandle, sourceFingerprint, points, settings, outputs, closed);
        }

        /// <summary>
        /// Treats the points as an open path.
        /// </summary>
        public static string SourceHash(IReadOnlyList<ScenePoint> points)
        {
            return SourceHash(points, false);
        }

        /// <summary>
        /// The hash covers the count, the closed flag and each coordinate in order. Reordering the
        /// points or toggling closed on the same points gives a different hash.
        /// </summary>
        public static string SourceHash(IReadOnlyList<ScenePoint> points, bool closed)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(points.Count);
                writer.Write(closed);
                foreach (ScenePoint point in points)
                {
                    writer.Write(point.X);
                    writer.Write(point.Y);
                    writer.Write(point.Z);
                }
            }
            return Hash(stream.ToArray());
        }

        /// <summary>
        /// Returns 64 uppercase hex characters, with the dashes that BitConverter inserts removed.
        /// </summary>
        public static string Hash(byte[] data)
        {
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty);
        }

        /// <summary>
        /// Validate runs first, so invalid settings throw instead of being written. The write order
        /// must match ReadSettings field for field.
        /// </summary>
        private static void WriteSettings(BinaryWriter w, GuardrailSettings s)
        {
            s.Validate(); w.Write(s.Schema); w.Write(s.UnitsPerMetre); w.Write(s.Height); w.Write(s.Spacing);
            w.Write(s.Offset); w.Write(s.Embedment); w.Write(s.PostWidth); w.Write(s.PostDepth);
            w.Write(s.BeamHeight); w.Write(s.BeamDepth); w.Write(s.Thickness); w.Write(s.Side);
            // The gap count comes first, then a start and end pair for each gap.
            w.Write(s.Gaps.Count); foreach (FenceGap gap in s.Gaps) { w.Write(gap.Start); w.Write(gap.End); }
        }

        private static GuardrailSettings ReadSettings(BinaryReader r)
        {
            // Object initialisers run in textual order, so these reads consume the fields in the
            // order WriteSettings wrote them.
            var s = new GuardrailSettings
            {
                Schema = r.ReadInt32(), UnitsPerMetre = r.ReadDouble(), Height = r.ReadDouble(),
                Spacing = r.ReadDouble(), Offset = r.ReadDouble(), Embedment = r.ReadDouble(),
                PostWidth = r.ReadDouble(), PostDepth = r.ReadDouble(), BeamHeight = r.ReadDouble(),
                BeamDepth = r.ReadDouble(), Thickness = r.ReadDouble(), Side = r.ReadInt32()
            };
            // At most 100 gaps are accepted.
            int gaps = Count(r, 100); var values = new FenceGap[gaps];
            for (int i = 0; i < gaps; i++) values[i] = new FenceGap(r.ReadDouble(), r.ReadDouble());
            // The gaps are attached through a with-copy, and Validate runs again so that decoded
            // values face the same checks as written ones.
            s = s with { Gaps = values }; s.Validate(); return s;
        }

        private static int Count(BinaryReader reader, int maximum)
        {
            int value = reader.ReadInt32();
            // Negative lengths and lengths above the caller's limit are both rejected.
            if (value < 0 || value > maximum) throw new InvalidDataException("Invalid metadata collection length.");
            return value;
        }
    }

    /// <summary>Immutable planar boundary whose disk placements must lie inside the mat and outside its exclusions.</summary>
    public sealed class RiprapDomain
    {
        /// <summary>
        /// Serves as the zero-length edge threshold, the distance at which segments count as
        /// touching, and the extra clearance FitsDisk demands.
        /// </summary>
        private readonly double tolerance;
        public IReadOnlyList<ScenePoint> Boundary { get; }
        public IReadOnlyList<IReadOnlyList<ScenePoint>> Exclusions { get; }
        public double MinX { get; } public double MinY { get; }
        public double MaxX { get; } public double MaxY { get; }
        public double Area { get; }

        public RiprapDomain(
            IReadOnlyList<ScenePoint> boundary,
            IReadOnlyList<IReadOnlyList<ScenePoint>> exclusions = null,
            double tolerance = 1e-8)
        {
            // Tolerance is checked first because every later geometric check depends on it.
            if (!Finite(tolerance) || tolerance <= 0d) throw new ArgumentException("Invalid boundary tolerance.");
            this.tolerance = tolerance;
            if (boundary == null) throw new ArgumentNullException(nameof(boundary));
            Boundary = boundary.ToArray();
            // A null exclusion list becomes empty. Each ring is copied to an array, so later
            // changes to the caller's lists have no effect here.
            Exclusions = (exclusions ?? Array.Empty<IReadOnlyList<ScenePoint>>()).Select(ring => ring.ToArray()).ToArray();
            // Allows at most 20 exclusions and 2000 vertices across all rings.
            if (Exclusions.Count > 20 || Boundary.Count + Exclusions.Sum(ring => ring.Count) > 2000)
                throw new ArgumentException("Riprap boundary/exclusions exceed the supported bound.");
            ValidateRing(Boundary);
            foreach (IReadOnlyList<ScenePoint> exclusion in Exclusions)
            {
                ValidateRing(exclusion);
                // Each exclusion vertex must lie inside the boundary and more than tolerance from
                // its edges. No exclusion edge may meet a boundary edge, and touching within
                // tolerance counts as meeting.
                if (exclusion.Any(point => !Contains(Boundary, point) || EdgeDistance(Boundary, point) <= tolerance) || Crosses(Boundary, exclusion))
                    throw new ArgumentException("Each exclusion must lie strictly inside the mat boundary.");
            }
            // Edge tests catch crossing and touching. The first-vertex containment tests catch one
            // ring nested wholly inside another without any edges meeting.
            for (int i = 0; i < Exclusions.Count; i++)
            {
                for (int j = i + 1; j < Exclusions.Count; j++)
                    if (Crosses(Exclusions[i], Exclusions[j]) || Contains(Exclusions[i], Exclusions[j][0]) || Contains(Exclusions[j], Exclusions[i][0]))
                        throw new ArgumentException("Riprap exclusions must not overlap, nest or touch.");
            }
            // The bounding box comes from the outer boundary only, since the exclusions lie inside
            // it.
            MinX = Boundary.Min(p => p.X); MaxX = Boundary.Max(p => p.X);
            MinY = Boundary.Min(p => p.Y); MaxY = Boundary.Max(p => p.Y);
            // Subtracting hole areas is valid because the exclusions were proven to be inside the
            // boundary and disjoint from each other.
            Area = RingArea(Boundary) - Exclusions.Sum(RingArea);
            if (!Finite(Area) || Area <= tolerance * tolerance) throw new ArgumentException("Riprap area is empty or invalid.");
        }

        /// <summary>
        /// Example: square boundary from 0 to 10, centre (5,5). Radius 4.9 fits, since the edge
        /// distance 5 is at least 4.9 + 1e-8. Radius 5 fails.
        /// </summary>
        public bool FitsDisk(ScenePoint centre, double radius)
        {
            return radius > 0d && Finite(radius) && Contains(Boundary, centre) &&
                EdgeDistance(Boundary, centre) >= radius + tolerance &&
                Exclusions.All(hole => !Contains(hole, centre) && EdgeDistance(hole, centre) >= radius + tolerance);
        }

        private void ValidateRing(IReadOnlyList<ScenePoint> ring)
        {
            // Z must be finite even though every geometric test uses only X and Y.
            if (ring.Count < 3 || ring.Count > 500 || ring.Any(p => !Finite(p.X) || !Finite(p.Y) || !Finite(p.Z)))
                throw new ArgumentException("Use a finite polygon with 3 to 500 vertices.");
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[i]; var b = ring[(i + 1) % ring.Count];
                if (((b - a).Plan).Length <= tolerance) throw new ArgumentException("Boundary contains a zero-length edge.");
                for (int j = i + 1; j < ring.Count; j++)
                {
                    // Neighbouring edges share a vertex and would always count as touching, so
                    // they are skipped. The pair of edge 0 and the last edge are neighbours
                    // through the wraparound.
                    if (j == i + 1 || (i == 0 && j == ring.Count - 1)) continue;
                    if (Intersects(a, b, ring[j], ring[(j + 1) % ring.Count]))
                        throw new ArgumentException("Boundary self-intersects or touches itself.");
                }
            }
            if (RingArea(ring) <= tolerance * tolerance) throw new ArgumentException("Boundary has no area.");
        }

        private bool Crosses(IReadOnlyList<ScenePoint> first, IReadOnlyList<ScenePoint> second)
        {
            for (int i = 0; i < first.Count; i++)
                for (int j = 0; j < second.Count; j++)
                    if (Intersects(first[i], first[(i + 1) % first.Count], second[j], second[(j + 1) % second.Count])) return true;
            return false;
        }

        private bool Intersects(ScenePoint a, ScenePoint b, ScenePoint c, ScenePoint d)
        {
            // An endpoint within tolerance of the other segment counts as intersecting. This
            // covers touching and collinear overlap, which the sign test below can miss.
            if (Distance(a, b, c) <= tolerance || Distance(a, b, d) <= tolerance || Distance(c, d, a) <= tolerance || Distance(c, d, b) <= tolerance) return true;
            // The orientation signs show on which side of each segment the other segment's
            // endpoints lie. The segments cross when both pairs of signs differ.
            double o1 = Cross(b - a, c - a), o2 = Cross(b - a, d - a), o3 = Cross(d - c, a - c), o4 = Cross(d - c, b - c);
            return Math.Sign(o1) != Math.Sign(o2) && Math.Sign(o3) != Math.Sign(o4);
        }

        /// <summary>
        /// Even-odd ray casting towards +X in plan. The Y-straddle test guarantees b.Y differs from
        /// a.Y, so the division is never by zero. Points exactly on an edge may fall either way,
        /// which is why callers also check EdgeDistance.
        /// </summary>
        private static bool Contains(IReadOnlyList<ScenePoint> ring, ScenePoint point)
        {
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                var a = ring[i]; var b = ring[j];
                if ((a.Y > point.Y) != (b.Y > point.Y) && point.X - a.X < (b.X - a.X) * ((point.Y - a.Y) / (b.Y - a.Y))) inside = !inside;
            }
            return inside;
        }

        private static double EdgeDistance(IReadOnlyList<ScenePoint> ring, ScenePoint point)
        {
            double best = double.PositiveInfinity;
            // Includes the closing edge from the last vertex back to the first.
            for (int i = 0; i < ring.Count; i++) best = Math.Min(best, Distance(ring[i], ring[(i + 1) % ring.Count], point));
            return best;
        }
        private static double Distance(ScenePoint a, ScenePoint b, ScenePoint p)
        {
            var segment = (b - a).Plan;
            // Projects the point onto the segment in plan, clamping t to the range 0 to 1, so the
            // nearest point may be an endpoint.
            double t = Math.Max(0d, Math.Min(1d, (p - a).Plan.Dot(segment) / segment.Dot(segment)));
            return ((p - a).Plan - segment * t).Length;
        }
        private static double RingArea(IReadOnlyList<ScenePoint> ring)
        {
            double sum = 0d;
            // Fan triangulation from vertex 0. Example: square (0,0),(2,0),(2,2),(0,2) gives 4 + 4
            // = 8, so the area is 4. Taking the absolute value makes the result independent of
            // winding order.
            for (int i = 1; i + 1 < ring.Count; i++) sum += Cross(ring[i] - ring[0], ring[i + 1] - ring[0]);
            return Math.Abs(sum) / 2d;
        }
        /// <summary>
        /// The plan cross product is positive when b turns counterclockwise from a.
        /// </summary>
        private static double Cross(ScenePoint a, ScenePoint b) { return a.X * b.Y - a.Y * b.X; }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
