/*
 * Converts a riprap run record, or a settings preset alone, to and from a compact binary layout
 * that ends in a SHA-256 checksum, rejecting anything out of bounds. Serialize validates the
 * record and writes a marker string, a format number, the geometry version, the id, the inputs,
 * the settings and two identity lists, then Seal appends the sum and the bytes become Base64.
 * Deserialize undoes this: Open checks and strips the sum, the readers consume fields in the order
 * they were written, and trailing bytes are refused. Presets reuse the settings encoding under
 * their own marker and a 16 KiB cap, and InputHash digests only the encoded inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanraLor.Gardadex.Core.Scene;

/// <summary>Exact native-object identity recorded on a generated riprap run.</summary>
public sealed record RiprapObjectIdentity(string Handle, string Fingerprint);

/// <summary>Small host-neutral riprap boundary, exclusions, support plane, and exterior source identities.</summary>
public sealed record RiprapInputs(IReadOnlyList<ScenePoint> Boundary, IReadOnlyList<IReadOnlyList<ScenePoint>> Exclusions, RiprapSupportPlane Support, IReadOnlyList<RiprapSourceIdentity> Sources, double BoundaryTolerance = .00000001)
{
   /// <summary>
   /// ValidateInputs calls this and discards the result, so any exception raised while building the
   /// RiprapDomain rejects the inputs.
   /// </summary>
   public RiprapDomain Domain() => new(Boundary, Exclusions, BoundaryTolerance);
}

/// <summary>Durable run fence.  Geometry remains native; this small result identifies it.</summary>
public sealed record RiprapRunState(string Id, RiprapInputs Inputs, RiprapSettings Settings, IReadOnlyList<RiprapObjectIdentity> Outputs, IReadOnlyList<RiprapObjectIdentity> Definitions)
{
   /// <summary>
   /// This 4 MiB cap (4,194,304 bytes) covers the sealed bytes, including the 32-byte sum.
   /// </summary>
   const int MaximumBytes = 4194304;
   /// <summary>
   /// Serialize always writes this value, while Deserialize accepts 1 or 2 because version 1
   /// records lack the population-mode field.
   /// </summary>
   public const int GeometryVersion = 2;

   public string Serialize()
   {
      Validate();
      using var stream = new MemoryStream();
      using(var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
      {
         // BinaryWriter writes strings with a length prefix and ints as four little-endian bytes,
         // so the reader must use ReadString and ReadInt32 in exactly this order.
         writer.Write("GARDADEX-RIPRAP-RUN");
         writer.Write(1);
         writer.Write(GeometryVersion);
         writer.Write(Id);
         WriteInputs(writer, Inputs);
         WriteSettings(writer, Settings);
         WriteIdentities(writer, Outputs);
         WriteIdentities(writer, Definitions);
      }
      // Seal throws if the encoded record plus its 32-byte sum would exceed MaximumBytes.
      return Convert.ToBase64String(Seal(stream.ToArray(), MaximumBytes));
   }

   public static RiprapRunState Deserialize(string payload)
   {
      // A limit of twice the byte cap (8,388,608 characters) is a loose check made before
      // decoding, since Base64 only inflates by about four thirds; Open enforces the exact byte
      // limit afterwards.
      if(payload == null || payload.Length > MaximumBytes * 2) throw new InvalidDataException("Invalid or oversized riprap metadata.");
      using var stream = Open(Convert.FromBase64String(payload), MaximumBytes);
      using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8);
      if(reader.ReadString() != "GARDADEX-RIPRAP-RUN" || reader.ReadInt32() != 1) throw new InvalidDataException("Unsupported riprap metadata or geometry version.");
      int version = reader.ReadInt32();
      if(version != 1 && version != GeometryVersion) throw new InvalidDataException("Unsupported riprap metadata or geometry version.");
      // C# evaluates constructor arguments left to right, so the reads happen in write order. The
      // read caps are upper bounds only, and Validate later requires at least one output and
      // exactly VariantCount definitions.
      var result = new RiprapRunState(reader.ReadString(), ReadInputs(reader), ReadSettings(reader, version), ReadIdentities(reader, RiprapGeometry.MaximumRocks), ReadIdentities(reader, RiprapGeometry.VariantCount));
      // Leftover bytes after the last identity mean the layout does not match and the record is
      // refused.
      if(stream.Position != stream.Length) throw new InvalidDataException("Unexpected trailing riprap metadata.");
      // Reading checks only counts and settings, so text lengths, handle and fingerprint formats
      // and duplicate handles are checked here.
      result.Validate();
      return result;
   }

   /// <summary>Portable user preset.  It deliberately carries settings, not an identity or result geometry snapshot.</summary>
   public static byte[] SerializePreset(RiprapSettings settings)
   {
      // Presets carry no id, inputs or identities, and are always written as preset version 2.
      using var stream = new MemoryStream();
      using(var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
      {
         writer.Write("GARDADEX-RIPRAP-PRESET");
         writer.Write(2);
         WriteSettings(writer, settings);
      }
      // The result stays raw bytes, with no Base64 step, and the sealed size is capped at 16,384
      // bytes.
      return Seal(stream.ToArray(), 16 * 1024);
   }

   public static RiprapSettings DeserializePreset(byte[] bytes)
   {
      using var stream = Open(bytes, 16 * 1024);
      using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8);
      if(reader.ReadString() != "GARDADEX-RIPRAP-PRESET") throw new InvalidDataException("Unsupported riprap preset version.");
      int version = reader.ReadInt32();
      if(version != 1 && version != 2) throw new InvalidDataException("Unsupported riprap preset version.");
      // Preset version 1 maps to geometry version 1, so its population mode is inferred from
      // RequestedCount.
      var settings = ReadSettings(reader, version == 1 ? 1 : 2);
      if(stream.Position != stream.Length) throw new InvalidDataException("Unexpected riprap preset content.");
      return settings;
   }

   public static string InputHash(RiprapInputs inputs)
   {
      ValidateInputs(inputs);
      using var stream = new MemoryStream();
      using(var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true)) WriteInputs(writer, inputs);
      // Only the encoded inputs are hashed, so the id, settings and identities do not affect the
      // digest, and invalid inputs throw before anything is hashed.
      return FenceRunState.Hash(stream.ToArray());
   }

   void Validate()
   {
      Text(Id, 128);
      ValidateInputs(Inputs);
      Settings.Validate();
      ValidateIdentities(Outputs, 1, RiprapGeometry.MaximumRocks);
      ValidateIdentities(Definitions, RiprapGeometry.VariantCount, RiprapGeometry.VariantCount);
      // Handles are compared case-insensitively across both lists, so "1A" as an output and "1a"
      // as a definition count as a duplicate.
      if(Outputs.Concat(Definitions).Select(item => item.Handle).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Outputs.Count + Definitions.Count)
         throw new InvalidDataException("Duplicate riprap native object identity.");
   }

   static void ValidateInputs(RiprapInputs inputs)
   {
      if(inputs == null || inputs.Support == null || inputs.Sources == null || inputs.Exclusions == null) throw new InvalidDataException("Incomplete riprap inputs.");
      inputs.Domain(); inputs.Support.Validate();
      // The cap of 21 matches the count that ReadInputs accepts for sources.
      if(inputs.Sources.Count > 21) throw new InvalidDataException("Too many riprap source identities.");
      foreach(var source in inputs.Sources){ Text(source.Role, 128); Handle(source.Handle); Fingerprint(source.Fingerprint); }
      // Handles must be unique ignoring case, whereas roles are compared ordinally and so are
      // case-sensitive.
      if(inputs.Sources.Select(source => source.Handle).Distinct(StringComparer.OrdinalIgnoreCase).Count() != inputs.Sources.Count || inputs.Sources.Select(source => source.Role).Distinct(StringComparer.Ordinal).Count() != inputs.Sources.Count) throw new InvalidDataException("Duplicate riprap source identity or role.");
   }

   static void ValidateIdentities(IReadOnlyList<RiprapObjectIdentity> identities, int minimum, int maximum)
   {
      // For definitions the minimum equals the maximum, which demands exactly VariantCount
      // entries.
      if(identities == null || identities.Count < minimum || identities.Count > maximum) throw new InvalidDataException("Invalid riprap output count.");
      foreach(var item in identities){ Handle(item.Handle); Fingerprint(item.Fingerprint); }
   }

   /// <summary>
   /// Null, empty, whitespace-only and over-length text is rejected.
   /// </summary>
   static void Text(string value, int maximum){ if(string.IsNullOrWhiteSpace(value) || value.Length > maximum) throw new InvalidDataException("Invalid riprap identity text."); }

   static void Handle(string value)
   {
      // Text runs first, so the character checks below never see null and handles stay at 16
      // characters or fewer.
      Text(value, 16);
      // An all-zero handle is rejected, as is any handle that is not hexadecimal.
      if(value.All(c => c == '0') || value.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Invalid native handle.");
   }

   static void Fingerprint(string value)
   {
      Text(value, 64);
      // Both hex cases pass, since Uri.IsHexDigit accepts upper and lower case.
      if(value.Length != 64 || value.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Invalid riprap fingerprint.");
   }

   static void WriteInputs(BinaryWriter writer, RiprapInputs inputs)
   {
      WriteRing(writer, inputs.Boundary);
      writer.Write(inputs.Exclusions.Count);
      foreach(var ring in inputs.Exclusions) WriteRing(writer, ring);
      // The support plane is stored as its origin followed by the X and Y slopes, and ReadInputs
      // rebuilds it in that order.
      WritePoint(writer, inputs.Support.Origin); writer.Write(inputs.Support.SlopeX); writer.Write(inputs.Support.SlopeY);
      writer.Write(inputs.BoundaryTolerance);
      writer.Write(inputs.Sources.Count);
      foreach(var source in inputs.Sources){ writer.Write(source.Role); writer.Write(source.Handle); writer.Write(source.Fingerprint); }
   }

   static RiprapInputs ReadInputs(BinaryReader reader)
   {
      var boundary = ReadRing(reader);
      // Count rejects more than 20 exclusion rings before the array is allocated, so a corrupt
      // length cannot force a huge allocation.
      var exclusions = new IReadOnlyList<ScenePoint>[Count(reader, 20)];
      for(int i = 0; i < exclusions.Length; i++) exclusions[i] = ReadRing(reader);
      var support = new RiprapSupportPlane(ReadPoint(reader), reader.ReadDouble(), reader.ReadDouble());
      double boundaryTolerance = reader.ReadDouble();
      var sources = new RiprapSourceIdentity[Count(reader, 21)];
      for(int i = 0; i < sources.Length; i++) sources[i] = new RiprapSourceIdentity(reader.ReadString(), reader.ReadString(), reader.ReadString());
      return new RiprapInputs(boundary, exclusions, support, sources, boundaryTolerance);
   }

   static void WriteSettings(BinaryWriter writer, RiprapSettings settings)
   {
      settings.Validate();
      // Invalid settings throw before any bytes are written. PopulationMode is written last as an
      // int, which is the field that version 1 lacks.
      writer.Write(settings.Schema); writer.Write(settings.UnitsPerMetre); writer.Write(settings.Seed); writer.Write(settings.MinimumDiameter); writer.Write(settings.MaximumDiameter); writer.Write(settings.Coverage); writer.Write(settings.EmbedmentFraction); writer.Write(settings.Detailed); writer.Write(settings.RequestedCount); writer.Write((int)settings.PopulationMode);
   }

   static RiprapSettings ReadSettings(BinaryReader reader, int geometryVersion)
   {
      // Object initializer assignments run in textual order, matching the write order in
      // WriteSettings.
      var settings = new RiprapSettings { Schema = reader.ReadInt32(), UnitsPerMetre = reader.ReadDouble(), Seed = reader.ReadInt32(), MinimumDiameter = reader.ReadDouble(), MaximumDiameter = reader.ReadDouble(), Coverage = reader.ReadDouble(), EmbedmentFraction = reader.ReadDouble(), Detailed = reader.ReadBoolean(), RequestedCount = reader.ReadInt32() };
      // Geometry version 1 has no population-mode field, so the mode is inferred from the count:
      // RequestedCount 0 gives FillMat, anything else Count. Version 2 reads it as the trailing int.
      settings = settings with { PopulationMode = (RiprapPopulationMode)(geometryVersion == 1 ? settings.RequestedCount == 0 ? (int)RiprapPopulationMode.FillMat : (int)RiprapPopulationMode.Count : reader.ReadInt32()) };
      // Settings are validated after the population mode is set, so an inferred or stored mode
      // that fails validation rejects the data.
      settings.Validate();
      return settings;
   }

   static void WriteIdentities(BinaryWriter writer, IReadOnlyList<RiprapObjectIdentity> identities)
   {
      writer.Write(identities.Count);
      foreach(var item in identities){ writer.Write(item.Handle); writer.Write(item.Fingerprint); }
   }

   static RiprapObjectIdentity[] ReadIdentities(BinaryReader reader, int maximum)
   {
      // The count is bounds-checked before allocation, and each entry is read as a handle followed
      // by a fingerprint.
      var identities = new RiprapObjectIdentity[Count(reader, maximum)];
      for(int i = 0; i < identities.Length; i++) identities[i] = new RiprapObjectIdentity(reader.ReadString(), reader.ReadString());
      return identities;
   }

   static void WriteRing(BinaryWriter writer, IReadOnlyList<ScenePoint> ring){ writer.Write(ring.Count); foreach(var point in ring) WritePoint(writer, point); }

   static ScenePoint[] ReadRing(BinaryReader reader)
   {
      // A ring holds at most 500 points of 24 bytes each, which is 12,000 bytes of coordinates.
      var ring = new ScenePoint[Count(reader, 500)];
      for(int i = 0; i < ring.Length; i++) ring[i] = ReadPoint(reader);
      return ring;
   }

   static void WritePoint(BinaryWriter writer, ScenePoint point){ writer.Write(point.X); writer.Write(point.Y); writer.Write(point.Z); }
   static ScenePoint ReadPoint(BinaryReader reader) => new(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
   /// <summary>
   /// A negative count or one above the maximum throws, so a corrupt length never reaches an array
   /// allocation.
   /// </summary>
   static int Count(BinaryReader reader, int maximum)
   {
      int count = reader.ReadInt32();
      if(count < 0 || count > maximum) throw new InvalidDataException("Invalid riprap collection length.");
      return count;
   }

   static byte[] Seal(byte[] payload, int maximum)
   {
      // With the 16,384-byte preset cap, for example, the encoded payload may be at most 16,352
      // bytes.
      if(payload.Length + 32 > maximum) throw new InvalidDataException("Riprap metadata exceeds the supported bound.");
      // A trailing SHA-256 sum detects accidental corruption or truncation; it is unkeyed,
      // so it does not authenticate the payload against deliberate replacement.
      using var hash = System.Security.Cryptography.SHA256.Create(); byte[] sum = hash.ComputeHash(payload);
      // The sealed layout is the payload followed directly by its 32-byte sum.
      byte[] result = new byte[payload.Length + sum.Length];
      Buffer.BlockCopy(payload, 0, result, 0, payload.Length); Buffer.BlockCopy(sum, 0, result, payload.Length, sum.Length);
      return result;
   }

   static MemoryStream Open(byte[] bytes, int maximum)
   {
      // Thirty-three bytes is the smallest input that holds the 32-byte sum and at least one
      // payload byte.
      if(bytes == null || bytes.Length < 33 || bytes.Length > maximum) throw new InvalidDataException("Invalid or oversized riprap payload.");
      // The sum is disclosed by construction and must be paired with fixed-schema decoding.
      // It is not a cryptographic seal and should not be described as tamper-proof.
      int length = bytes.Length - 32; using var hash = System.Security.Cryptography.SHA256.Create(); var calculated = hash.ComputeHash(bytes, 0, length);
      // The first mismatching byte of the sum rejects the whole payload.
      for (int i = 0; i < 32; i++) if (calculated[i] != bytes[length + i]) throw new InvalidDataException("Riprap payload checksum failed.");
      // The read-only stream excludes the sum, so the callers' Position and Length checks compare
      // against the payload end only.
      return new MemoryStream(bytes, 0, length, writable: false);
   }
}
