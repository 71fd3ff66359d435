/*
 * Stores a fence run, and separately a fence preset, as binary records and reads them back.
 * Serialize writes a magic string, format version 10, the source identity, points, closed flag,
 * settings, gates, pinned posts and output identities, then Base64-encodes the bytes. Deserialize
 * reads in the same order and uses the stored version to fill defaults for fields that older
 * records lack. A preset uses its own magic string and version 9, followed by a SHA-256 checksum
 * of its payload. Both formats share WriteSettings and ReadSettings, so a field change there
 * affects both, and Count bounds each collection length before anything is allocated.
 */
namespace LanraLor.Gardadex.Core.Scene;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>Exact replayable state for a Fence macro executed from one Scene selection.</summary>
public sealed record FenceRunState(
    string Id,
    string SourceHandle,
    string SourceFingerprint,
    IReadOnlyList<ScenePoint> SourcePoints,
    FenceSettings Settings,
    IReadOnlyList<FenceOutputIdentity> Outputs,
    bool SourceClosed = false,
    IReadOnlyList<FenceGate>? Gates = null,
    IReadOnlyList<FencePinnedPost>? PinnedPosts = null)
{
    /// <summary>
    /// Bound on the encoded byte length of a run record; Deserialize checks the Base64 text against
    /// twice this value, which leaves room for Base64's 4/3 growth.
    /// </summary>
    private const int MaximumPayloadBytes = 4 * 1024 * 1024;

    public static byte[] SerializePreset(FenceSettings settings)
    {
        using var stream = new MemoryStream();
        // The writer is disposed in its own block so its output is flushed before ToArray, and
        // leaveOpen keeps the stream open for appending the checksum.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true)) { WritePresetPayload(writer, settings); }
        byte[] payload = stream.ToArray();
        using var sha = SHA256.Create();
        byte[] checksum = sha.ComputeHash(payload);
        // The checksum goes after the payload, giving payload followed by 32 hash bytes;
        // DeserializePreset depends on exactly that tail.
        stream.Write(checksum, 0, checksum.Length);
        return stream.ToArray();
    }

    public static FenceSettings DeserializePreset(byte[] bytes)
    {
        // 33 bytes is the smallest input that holds a 32-byte SHA-256 tail plus at least one
        // payload byte; 16 KiB is the preset ceiling.
        if (bytes is null || bytes.Length < 33 || bytes.Length > 16 * 1024) throw new InvalidDataException("Invalid or oversized fence preset.");
        int payloadLength = bytes.Length - 32;
        using var sha = SHA256.Create();
        byte[] actual = sha.ComputeHash(bytes, 0, payloadLength);
        // Compares the recomputed hash with the stored tail byte by byte; any mismatch rejects the
        // preset before any field is parsed.
        for (int i = 0; i < 32; i++) if (actual[i] != bytes[payloadLength + i]) throw new InvalidDataException("Fence preset checksum failed.");
        using var stream = new MemoryStream(bytes, 0, payloadLength, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        // A run record handed in here fails this check because its magic string differs.
        if (reader.ReadString() != "GARDADEX-FENCE-PRESET") throw new InvalidDataException("Unsupported fence preset version.");
        var version = Version(reader);
        FenceSettings settings = ReadSettings(reader, version);
        // Leftover bytes between the settings and the checksum are rejected, so the payload must
        // be consumed exactly.
        if (stream.Position != payloadLength) throw new InvalidDataException("Unexpected fence preset content.");
        return settings;
    }

    /// <summary>Encodes a versioned, bounded, validated immutable run record.</summary>
    public string Serialize()
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            // The writer always stamps version 10, so the field order below must match the
            // version-10 path in Deserialize.
            writer.Write("GARDADEX-FENCE"); writer.Write(10);
            writer.Write(Id); writer.Write(SourceHandle); writer.Write(SourceFingerprint);
            writer.Write(SourcePoints.Count);
            foreach (var point in SourcePoints) { writer.Write(point.X); writer.Write(point.Y); writer.Write(point.Z); }
            writer.Write(SourceClosed);
            WriteSettings(writer, Settings);
            // Null gates are written as an empty list, and each gate is validated so that an
            // invalid gate throws before a string is returned.
            var gates = (Gates ?? Array.Empty<FenceGate>()).ToArray();
            writer.Write(gates.Length);
            foreach (FenceGate gate in gates)
            {
                gate.Validate();
                writer.Write(gate.Id); writer.Write(gate.CentreStation); writer.Write(gate.ClearWidth);
                writer.Write((int)gate.HingeSide); writer.Write(gate.DisplayAngleRadians);
                writer.Write((int)gate.SwingSide);
                writer.Write((int)gate.GateType);
                writer.Write((int)gate.RollingDirection);
            }
            // Pins pass the same checks used on load (count, nulls, duplicate IDs, coincident
            // stations), so a written record can be read back.
            var pins = ValidatePinnedPosts(PinnedPosts, Settings);
            writer.Write(pins.Length);
            foreach (FencePinnedPost pin in pins) { writer.Write(pin.Id); writer.Write(pin.Station); }
            writer.Write(Outputs.Count);
            foreach (var output in Outputs) { writer.Write(output.Handle); writer.Write(output.Fingerprint); }
        }
        // Checked after the writer block has flushed, so the length includes every field.
        if (stream.Length > MaximumPayloadBytes) throw new InvalidOperationException("Run metadata exceeds the supported bound.");
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>Restores and validates a persisted run record.</summary>
    public static FenceRunState Deserialize(string payload)
    {
        if (payload is null) throw new ArgumentNullException(nameof(payload));
        // Oversized text is rejected before decoding; 4 MiB of bytes is about 5.6 million Base64
        // characters, under the limit of about 8.4 million.
        if (payload.Length > MaximumPayloadBytes * 2) throw new InvalidDataException("Run metadata exceeds the supported bound.");
        using var stream = new MemoryStream(Convert.FromBase64String(payload), writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        if (reader.ReadString() != "GARDADEX-FENCE") throw new InvalidDataException("Unsupported fence metadata version.");
        int version = Version(reader);
        var id = reader.ReadString(); var handle = reader.ReadString(); var hash = reader.ReadString();
        // The point count is capped at FenceGeometry.MaximumStations before the array is
        // allocated, so a corrupt length cannot force a huge allocation.
        int pointCount = Count(reader, FenceGeometry.MaximumStations);
        var points = new ScenePoint[pointCount];
        for (int i = 0; i < pointCount; i++) points[i] = new ScenePoint(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
        // The closed flag exists only from version 3 on; for older records the && skips the read
        // and the run is treated as open.
        bool closed = version >= 3 && reader.ReadBoolean();
        var settings = ReadSettings(reader, version);
        // Gates exist from version 4 and pins from version 10. Pins need the settings for their
        // station tolerance, so the settings must be read first.
        var gates = version >= 4 ? ReadGates(reader, version) : Array.Empty<FenceGate>();
        var pins = version >= 10 ? ReadPinnedPosts(reader, settings) : Array.Empty<FencePinnedPost>();
        int count = Count(reader, 200_000);
        var outputs = new FenceOutputIdentity[count];
        for (int i = 0; i < count; i++) outputs[i] = new FenceOutputIdentity(reader.ReadString(), reader.ReadString());
        // The stream must be fully consumed, there must be at least two points, and the id must
        // not be blank.
        if (stream.Position != stream.Length || points.Length < 2 || string.IsNullOrWhiteSpace(id)) throw new InvalidDataException("Invalid fence run record.");
        return new FenceRunState(id, handle, hash, points, settings, outputs, closed, gates, pins);
    }
    /// <summary>Computes a stable SHA-256 hash for an ordered polyline.</summary>
    public static string SourceHash(IReadOnlyList<ScenePoint> points) => SourceHash(points, false);
    /// <summary>Computes a stable SHA-256 hash for an ordered or explicitly closed polyline.</summary>
    public static string SourceHash(IReadOnlyList<ScenePoint> points, bool closed)
    {
        if (points is null) throw new ArgumentNullException(nameof(points));
        using var stream = new MemoryStream();
        // The hash covers the point count, the closed flag, then each X, Y and Z as raw doubles.
        // The same points with a different closed flag therefore hash differently, and any bit
        // change in a coordinate changes the hash.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        { writer.Write(points.Count); writer.Write(closed); foreach (var p in points) { writer.Write(p.X); writer.Write(p.Y); writer.Write(p.Z); } }
        return Hash(stream.ToArray());
    }
    /// <summary>Computes a SHA-256 hash for deterministic metadata assertions.</summary>
    public static string Hash(byte[] data)
    {
        using var sha = SHA256.Create();
        // Yields 64 uppercase hex characters for the 32-byte digest, with BitConverter's dashes
        // removed.
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty);
    }

    private static void WritePresetPayload(BinaryWriter w, FenceSettings s)
    {
        w.Write("GARDADEX-FENCE-PRESET");
        // Presets are stamped version 9, but DeserializePreset reads settings using whatever
        // version is stored, so any version from 1 to 10 is accepted there.
        w.Write(9);
        WriteSettings(w, s);
    }

    private static void WriteSettings(BinaryWriter w, FenceSettings s)
    {
        // Settings are validated before their fields are written, so invalid settings throw
        // instead of being persisted.
        s.Validate(); w.Write(s.Schema); w.Write(s.UnitsPerMetre); w.Write(s.Height); w.Write(s.Spacing);
        w.Write(s.Offset); w.Write(s.Clearance); w.Write(s.Embedment); w.Write(s.PostDiameter);
        w.Write(s.RailDiameter); w.Write(s.Detailed); w.Write(s.BottomRail);
        // The gap list is a count followed by start/end pairs; ReadSettings caps the count at 100
        // when reading.
        w.Write(s.Gaps.Count);
        foreach (var g in s.Gaps) { w.Write(g.Start); w.Write(g.End); }
        w.Write((int)s.PathMode);
        w.Write((int)s.Style);
        w.Write((int)s.SecuritySide);
    }
    private static FenceSettings ReadSettings(BinaryReader r, int version)
    {
        var settings = new FenceSettings
        {
            Schema = r.ReadInt32(), UnitsPerMetre = r.ReadDouble(), Height = r.ReadDouble(), Spacing = r.ReadDouble(),
            Offset = r.ReadDouble(), Clearance = r.ReadDouble(), Embedment = r.ReadDouble(),
            PostDiameter = r.ReadDouble(), RailDiameter = r.ReadDouble(), Detailed = r.ReadBoolean(), BottomRail = r.ReadBoolean()
        };
        int gapCount = Count(r, 100);
        var gaps = new FenceGap[gapCount];
        for (int i = 0; i < gapCount; i++) gaps[i] = new FenceGap(r.ReadDouble(), r.ReadDouble());
        // Fills fields by version: version 1 has no path mode and gets FollowGrade, style is read
        // from version 5 on (otherwise StandardChainLink), and security side from version 9 on
        // (otherwise Left). For example, a version 4 record reads a path mode but defaults its
        // style and security side.
        settings = settings with
        {
            Gaps = gaps,
            PathMode = version == 1 ? FencePathMode.FollowGrade : (FencePathMode)r.ReadInt32(),
            Style = version >= 5 ? (FenceStyle)r.ReadInt32() : FenceStyle.StandardChainLink,
            SecuritySide = version >= 9 ? (FenceSecuritySide)r.ReadInt32() : FenceSecuritySide.Left
        };
        // Validated again once defaults are filled, so old records must also satisfy the current
        // rules.
        settings.Validate();
        return settings;
    }
    private static int Version(BinaryReader reader)
    {
        int version = reader.ReadInt32();
        // Only versions 1 through 10 are accepted; anything else stops the read before
        // version-dependent branching begins.
        if (version is not (1 or 2 or 3 or 4 or 5 or 6 or 7 or 8 or 9 or 10)) throw new InvalidDataException("Unsupported fence payload version.");
        return version;
    }
    private static FenceGate[] ReadGates(BinaryReader reader, int version)
    {
        int count = Count(reader, 100);
        var gates = new FenceGate[count];
        for (int i = 0; i < count; i++)
        {
            var id = reader.ReadString();
            double centre = reader.ReadDouble();
            double width = reader.ReadDouble();
            var side = (FenceGateHingeSide)reader.ReadInt32();
            double angle = reader.ReadDouble();
            // Versions before 6 load every gate as swinging to its hinge side; before 7 as single hinged
            // rolling right.
            var swing = (FenceGateSwingSide)(version >= 6 ? reader.ReadInt32() : (int)FenceGateSwingSide.LegacyFromHinge);
            var gateType = (FenceGateType)(version >= 7 ? reader.ReadInt32() : (int)FenceGateType.SingleSwing);
            var rollingDirection = (FenceGateRollingDirection)(version >= 7 ? reader.ReadInt32() : (int)FenceGateRollingDirection.Right);
            // Version 8 records carry one extra int per gate, which is read and discarded to keep
            // the stream aligned.
            if (version == 8) reader.ReadInt32();
            var gate = new FenceGate(id, centre, width, side, angle, swing, gateType, rollingDirection);
            gate.Validate();
            gates[i] = gate;
        }
        // Gate IDs must be unique under ordinal (case-sensitive) comparison.
        if (gates.Select(g => g.Id).Distinct(StringComparer.Ordinal).Count() != gates.Length) throw new InvalidDataException("Duplicate fence gate ID.");
        return gates;
    }

    private static FencePinnedPost[] ReadPinnedPosts(BinaryReader reader, FenceSettings settings)
    {
        int count = Count(reader, FenceGeometry.MaximumStations);
        var pins = new FencePinnedPost[count];
        try
        {
            for (int i = 0; i < count; i++) pins[i] = new FencePinnedPost(reader.ReadString(), reader.ReadDouble());
            return ValidatePinnedPosts(pins, settings);
        }
        catch (ArgumentException ex)
        {
            // ArgumentException from the pin constructor or ValidatePinnedPosts is rewrapped so
            // that load failures surface as InvalidDataException.
            throw new InvalidDataException("Invalid persisted fence pin.", ex);
        }
    }

    private static FencePinnedPost[] ValidatePinnedPosts(IReadOnlyList<FencePinnedPost>? pins, FenceSettings settings)
    {
        // Returns the caller's order rather than the sorted copy; sorting is used only for the
        // neighbour check.
        var array = (pins ?? Array.Empty<FencePinnedPost>()).ToArray();
        if (array.Length > FenceGeometry.MaximumStations) throw new ArgumentException("Pinned post count exceeds the fence station bound.", nameof(pins));
        if (array.Any(pin => pin is null)) throw new ArgumentException("Pinned post metadata cannot contain null records.", nameof(pins));
        if (array.Select(pin => pin.Id).Distinct(StringComparer.Ordinal).Count() != array.Length) throw new ArgumentException("Duplicate fence pin ID.", nameof(pins));
        var tolerance = FenceStationTolerance.For(settings);
        // After sorting by station only adjacent pairs need testing: stations 5.0, 2.0, 5.0001
        // sort to 2.0, 5.0, 5.0001, and the last pair is checked against the tolerance.
        var ordered = array.OrderBy(pin => pin.Station).ToArray();
        for (int i = 1; i < ordered.Length; i++)
            if (tolerance.Coincides(ordered[i - 1].Station, ordered[i].Station)) throw new ArgumentException("Fence pins cannot occupy coincident stations.", nameof(pins));
        return array;
    }

    private static int Count(BinaryReader reader, int maximum)
    {
        int count = reader.ReadInt32();
        // Negative lengths and lengths above the given maximum are rejected before the caller
        // allocates.
        if (count < 0 || count > maximum) throw new InvalidDataException("Invalid metadata collection length.");
        return count;
    }
}
