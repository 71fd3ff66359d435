/*
 * Records one riprap run in an AutoCAD drawing: it reads boundary and exclusion polylines, builds
 * rock block definitions and placed references from a geometry plan, and stores the run's
 * serialized state in an Xrecord. Capture turns selected entities into point chains with
 * per-source hashes, and Refresh repeats that from the stored handles. Replace checks in order
 * that the sources are unchanged, that any previous run still matches its fingerprints
 * (VerifyOld), and that the stored metadata is unchanged; it then writes the new definitions,
 * references and state, erases the old objects, and checks the sources again. Each of those steps
 * runs inside one transaction, and Commit is the last call, so any exception thrown before it
 * leaves the drawing untouched. Definitions and references are fingerprinted by hashing their
 * written properties through FenceRunState.Hash, which lets a later rebuild detect edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanraLor.Gardadex.Core.Scene;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;

namespace LanraLor.Gardadex.Plugin.Features.Scene;

/// <summary>Small metadata, owned regular mesh definitions and block placements for one exact riprap run.</summary>
internal static class RiprapDrawingStore
{
    /// <summary>
    /// Key of the sub-dictionary under the named objects dictionary; each run is one Xrecord in it,
    /// keyed by run ID.
    /// </summary>
    private const string DictionaryName = "ET_GARDADEX_RIPRAP_V1";
    /// <summary>
    /// Registered application name for xdata. Each placed reference carries its run ID under this
    /// name, and ReadRunId reads it back.
    /// </summary>
    private const string ApplicationName = "ET_GARDADEX_RIPRAP";
    /// <summary>
    /// Output layer for placed references. If it is missing it is created with ACI colour 8; if it
    /// exists but is locked, frozen or off, the run is rejected.
    /// </summary>
    private const string LayerName = "C-RIPRAP";

    /// <summary>Reads one to 21 selected native boundary and exclusion chains without changing them.</summary>
    internal static RiprapInputs Capture(
        Database database,
        IReadOnlyList<ObjectId> sources,
        RiprapSupportPlane support,
        double tolerance)
    {
        // The first source is the boundary and the rest are exclusions, hence 1 to 21. An empty
        // list is rejected here before chains[0] is read below.
        if (sources.Count < 1 || sources.Count > 21)
        {
            throw new ArgumentException("Select one boundary and at most 20 exclusions.");
        }

        using Transaction transaction = database.TransactionManager.StartTransaction();
        // The two lists run in parallel with the sources, so index 0 is always the boundary.
        List<IReadOnlyList<ScenePoint>> chains = new();
        List<RiprapSourceIdentity> identities = new();
        foreach (ObjectId id in sources)
        {
            // A null or erased id, or an object that is not an Entity (the cast gives null), is
            // reported as a missing source.
            Entity? entity = id.IsNull || id.IsErased
                ? null
                : transaction.GetObject(id, OpenMode.ForRead) as Entity;
            if (entity is null)
            {
                throw new InvalidOperationException("A riprap source is missing.");
            }

            // Only model-space entities are accepted, so chains from blocks or layouts cannot mix
            // into a run.
            if (entity.OwnerId != SymbolUtilityServices.GetBlockModelSpaceId(database))
            {
                throw new InvalidOperationException("Riprap sources must be in model space.");
            }

            ScenePoint[] chain = BoundaryPoints(entity, transaction);
            chains.Add(chain);
            // identities.Count is read before the Add, so roles come out as Boundary, Exclusion1,
            // Exclusion2 and so on; the fourth source becomes Exclusion3. The handle text is what
            // Resolve parses later.
            identities.Add(new RiprapSourceIdentity(
                identities.Count == 0 ? "Boundary" : "Exclusion" + identities.Count.ToString(CultureInfo.InvariantCulture),
                entity.Handle.ToString(),
                FenceRunState.SourceHash(chain)));
        }

        RiprapInputs inputs = new(
            chains[0],
            chains.Skip(1).ToArray(),
            support,
            identities,
            tolerance);
        // The hash is computed and thrown away, so whatever InputHash rejects fails at capture
        // time and not later inside Replace.
        _ = RiprapRunState.InputHash(inputs);
        return inputs;
    }

    /// <summary>Captures the current geometry of the run's source handles again.</summary>
    internal static RiprapInputs Refresh(Database database, RiprapInputs inputs)
    {
        // Each stored handle is resolved and captured again in its original order, with the same
        // support and tolerance. A handle that no longer resolves becomes ObjectId.Null, which
        // Capture reports as a missing source.
        return inputs.Sources.Count == 0
            ? inputs
            : Capture(
                database,
                inputs.Sources.Select(source => Resolve(database, source.Handle)).ToArray(),
                inputs.Support,
                inputs.BoundaryTolerance);
    }

    /// <summary>
    /// Read-only lookup of a saved run. It throws if the run dictionary or the run ID is missing,
    /// and the transaction is disposed without a commit.
    /// </summary>
    internal static RiprapRunState Read(Database database, string id)
    {
        using Transaction tr = database.TransactionManager.StartTransaction();
        DBDictionary root = (DBDictionary)tr.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!root.Contains(DictionaryName))
        {
            throw new InvalidOperationException("No saved Gardadex riprap runs in this drawing.");
        }

        return ReadState((DBDictionary)tr.GetObject(root.GetAt(DictionaryName), OpenMode.ForRead), id, tr);
    }

    /// <summary>
    /// Runs the same protection checks Replace applies to a previous run. It returns false when a
    /// check fails or AutoCAD throws; other exception types still propagate.
    /// </summary>
    internal static bool MatchesDrawing(Database database, RiprapRunState state)
    {
        using Transaction tr = database.TransactionManager.StartTransaction();
        try
        {
            VerifyOld(database, tr, state, CancellationToken.None);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (AcadException)
        {
            return false;
        }
    }

    /// <summary>
    /// Rebuilds or creates a run. previous is null for a new run; when it is set, previous must be
    /// the state last read for runId. checkpoint is passed to the geometry build and is also called
    /// once per placement.
    /// </summary>
    internal static RiprapRunState Replace(
        Database database,
        RiprapInputs inputs,
        RiprapSettings settings,
        string runId,
        RiprapRunState? previous,
        bool acceptEditedInputs,
        CancellationToken token,
        Action? beforeCommit = null,
        Action<int, int>? checkpoint = null)
    {
        token.ThrowIfCancellationRequested();
        string inputHash = RiprapRunState.InputHash(inputs);
        // Sources are checked against the preview before the transaction opens, so a stale
        // selection costs no drawing work.
        if (RiprapRunState.InputHash(Refresh(database, inputs)) != inputHash)
        {
            throw new InvalidOperationException("Riprap sources changed since preview; select them again.");
        }

        using Transaction tr = database.TransactionManager.StartTransaction();
        if (previous is not null)
        {
            // A replacement may change geometry but not which entities play which role. Both the
            // roles and the handles must match in the same order.
            if (previous.Id != runId ||
                !previous.Inputs.Sources.Select(s => (s.Role, s.Handle))
                    .SequenceEqual(inputs.Sources.Select(s => (s.Role, s.Handle))))
            {
                throw new InvalidOperationException("Riprap source identity differs; create a new run for different sources.");
            }

            // The previous run's objects are verified before any edited-input decision, so a
            // tampered drawing is refused even when edits are accepted.
            VerifyOld(database, tr, previous, token);
            // When the source geometry or support differs from the saved run, the caller must pass
            // acceptEditedInputs.
            if (RiprapRunState.InputHash(previous.Inputs) != inputHash && !acceptEditedInputs)
            {
                throw new InvalidOperationException("Boundary, exclusions or support changed; explicit confirmation is required.");
            }
        }

        DBDictionary root = OpenDictionary(database, tr);
        // The dictionary may have just been created by OpenDictionary; that creation is discarded
        // along with everything else if a later step throws.
        if (previous is null && root.Contains(runId))
        {
            throw new InvalidOperationException("Riprap run ID already exists.");
        }

        if (previous is not null)
        {
            // Comparing the serialized forms detects metadata that was rewritten after the caller
            // read the previous state.
            if (!root.Contains(runId) ||
                ReadState(root, runId, tr).Serialize() != previous.Serialize())
            {
                throw new InvalidOperationException("Riprap metadata changed since selection; select the run again.");
            }
        }

        RiprapPlan plan = RiprapGeometry.Build(
            inputs.Domain(),
            settings,
            (x, y) => inputs.Support.Elevation(x, y),
            checkpoint,
            token);
        token.ThrowIfCancellationRequested();
        // An empty plan is an error, so a run never stores zero outputs.
        if (plan.Placements.Count == 0)
        {
            throw new InvalidOperationException("No rocks fit the selected footprint and support.");
        }

        EnsureApplication(database, tr);
        ObjectId outputLayer = EnsureLayer(database, tr);
        BlockTable blocks = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForWrite);
        List<RiprapObjectIdentity> definitions = new();
        List<ObjectId> variants = new();
        // A fresh nonce gives every Replace new definition names, for example ET_RIPRAP_<32 hex
        // digits>_0. The new names cannot clash with the previous run's definitions, which still
        // exist until they are erased further down.
        string nameNonce = Guid.NewGuid().ToString("N");
        for (int index = 0; index < plan.Templates.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            using BlockTableRecord definition = new()
            {
                Name = "ET_RIPRAP_" + nameNonce + "_" + index.ToString(CultureInfo.InvariantCulture)
            };
            // The definition is added to the database before AddTemplate so it can own entities.
            // It is fingerprinted only after its mesh is complete.
            ObjectId id = blocks.Add(definition);
            tr.AddNewlyCreatedDBObject(definition, true);
            variants.Add(id);
            AddTemplate(database, tr, definition, plan.Templates[index]);
            definitions.Add(new RiprapObjectIdentity(
                definition.Handle.ToString(),
                DefinitionFingerprint(definition, tr)));
        }

        BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(
            SymbolUtilityServices.GetBlockModelSpaceId(database),
            OpenMode.ForWrite);
        List<RiprapObjectIdentity> outputs = new();
        foreach (RockPlacement placement in plan.Placements)
        {
            // Reports progress as (done, total) before each placement, for example (0, 40) first
            // and (39, 40) last.
            checkpoint?.Invoke(outputs.Count, plan.Placements.Count);
            token.ThrowIfCancellationRequested();
            using BlockReference reference = new(Point(placement.Centre), variants[placement.Variant]);
            reference.SetDatabaseDefaults(database);
            reference.LayerId = outputLayer;
            // Index 256 with ByLayer makes the reference take its colour from C-RIPRAP; the mesh
            // inside uses ByBlock and so follows it.
            reference.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByLayer, 256);
            // Uniform X, Y and Z scale equal to the placement diameter.
            reference.ScaleFactors = new Scale3d(placement.Diameter);
            reference.Rotation = placement.Yaw;
            modelSpace.AppendEntity(reference);
            tr.AddNewlyCreatedDBObject(reference, true);
            using ResultBuffer xdata = new(
                new TypedValue(1001, ApplicationName),
                new TypedValue(1000, runId));
            // The xdata needs the application registered by EnsureApplication above. The
            // fingerprint is taken after this line because Properties includes the run ID.
            reference.XData = xdata;
            outputs.Add(new RiprapObjectIdentity(reference.Handle.ToString(), ReferenceFingerprint(reference)));
        }

        RiprapRunState state = new(runId, inputs, settings, outputs, definitions);
        string payload = state.Serialize();
        // The state is written and then read back and compared, so a chunking or serialization
        // mismatch aborts the whole transaction.
        WriteState(root, runId, payload, tr);
        if (ReadState(root, runId, tr).Serialize() != payload)
        {
            throw new InvalidOperationException("Riprap metadata readback failed.");
        }

        // Old objects are erased only after the new state is stored. Outputs go before definitions
        // because each output references one of those definitions.
        if (previous is not null)
        {
            foreach (RiprapObjectIdentity output in previous.Outputs)
            {
                tr.GetObject(Resolve(database, output.Handle), OpenMode.ForWrite).Erase();
            }

            foreach (RiprapObjectIdentity definition in previous.Definitions)
            {
                tr.GetObject(Resolve(database, definition.Handle), OpenMode.ForWrite).Erase();
            }
        }

        token.ThrowIfCancellationRequested();
        // The callback runs before the final source check, so any source change made during it
        // still cancels the replacement.
        beforeCommit?.Invoke();
        token.ThrowIfCancellationRequested();
        if (RiprapRunState.InputHash(Refresh(database, inputs)) != inputHash)
        {
            throw new InvalidOperationException("Riprap sources changed during creation; replacement cancelled.");
        }

        // The only commit in the method; every earlier throw discards all of this work.
        tr.Commit();
        return state;
    }

    /// <summary>
    /// Throws InvalidOperationException unless every recorded definition and output still exists
    /// unchanged and no extra object claims the run. The HashSet Add calls reject two records that
    /// resolve to the same object.
    /// </summary>
    private static void VerifyOld(
        Database database,
        Transaction transaction,
        RiprapRunState state,
        CancellationToken token)
    {
        HashSet<ObjectId> acceptedOutputs = new();
        HashSet<ObjectId> acceptedDefinitions = new();
        foreach (RiprapObjectIdentity definition in state.Definitions)
        {
            ObjectId id = Resolve(database, definition.Handle);
            if (!id.IsNull && !id.IsErased &&
                transaction.GetObject(id, OpenMode.ForRead) is BlockTableRecord record &&
                DefinitionFingerprint(record, transaction) == definition.Fingerprint &&
                acceptedDefinitions.Add(id))
            {
                continue;
            }

            throw new InvalidOperationException("Riprap shared rock geometry was edited or removed; protected rebuild refused.");
        }

        foreach (RiprapObjectIdentity output in state.Outputs)
        {
            token.ThrowIfCancellationRequested();
            ObjectId id = Resolve(database, output.Handle);
            // An output must be a model-space reference to an accepted definition, carry this
            // run's ID, and match its fingerprint.
            if (!id.IsNull && !id.IsErased &&
                transaction.GetObject(id, OpenMode.ForRead) is BlockReference reference &&
                reference.OwnerId == SymbolUtilityServices.GetBlockModelSpaceId(database) &&
                acceptedDefinitions.Contains(reference.BlockTableRecord) &&
                ReadRunId(reference) == state.Id &&
                ReferenceFingerprint(reference) == output.Fingerprint &&
                acceptedOutputs.Add(id))
            {
                continue;
            }

            throw new InvalidOperationException("Riprap output was edited or removed; protected rebuild refused.");
        }

        // An unselected same-run copy must stop replacement before old rocks are erased.
        BlockTable blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        // Every block table record is scanned, including model space, layouts and the rock
        // definitions themselves. The cost therefore grows with the whole drawing, which is why
        // the token is checked for each entity.
        foreach (ObjectId recordId in blocks)
        {
            foreach (ObjectId entityId in (BlockTableRecord)transaction.GetObject(recordId, OpenMode.ForRead))
            {
                token.ThrowIfCancellationRequested();
                if (entityId.IsErased || transaction.GetObject(entityId, OpenMode.ForRead) is not Entity entity)
                {
                    continue;
                }

                // An entity counts as unexpected if it carries this run's ID or references one of
                // this run's definitions.
                bool unexpected = ReadRunId(entity) == state.Id ||
                    (entity is BlockReference reference && acceptedDefinitions.Contains(reference.BlockTableRecord));
                if (unexpected && !acceptedOutputs.Contains(entityId))
                {
                    throw new InvalidOperationException("Copied or unexpected riprap output exists; protected rebuild refused.");
                }
            }
        }
    }

    /// <summary>
    /// Builds one PolyFaceMesh on layer 0 with ByBlock colour inside a definition. The mesh is
    /// appended to its owner before its vertices, and vertices before faces, because face records
    /// point to vertex positions.
    /// </summary>
    private static void AddTemplate(
        Database database,
        Transaction transaction,
        BlockTableRecord owner,
        SceneMesh source)
    {
        using PolyFaceMesh mesh = new();
        mesh.SetDatabaseDefaults(database);
        mesh.Layer = "0";
        mesh.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByBlock, 0);
        owner.AppendEntity(mesh);
        transaction.AddNewlyCreatedDBObject(mesh, true);
        foreach (ScenePoint point in source.Vertices)
        {
            using PolyFaceMeshVertex vertex = new(Point(point));
            vertex.Layer = "0";
            mesh.AppendVertex(vertex);
            transaction.AddNewlyCreatedDBObject(vertex, true);
        }

        foreach (int[] face in source.Faces)
        {
            using FaceRecord record = new(checked((short)(face[0] + 1)), checked((short)(face[1] + 1)), checked((short)(face[2] + 1)), 0);
            record.Layer = "0";
            mesh.AppendFaceRecord(record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }
    }

    /// <summary>
    /// Hashes the reference's display properties, its definition's handle and all 16 values of its
    /// block transform. References with attributes are rejected outright.
    /// </summary>
    private static string ReferenceFingerprint(BlockReference reference)
    {
        if (reference.AttributeCollection.Count != 0)
        {
            throw new InvalidOperationException("Unexpected riprap block attributes.");
        }

        using MemoryStream stream = new();
        // leaveOpen is true so the stream can still be read after the writer is disposed and
        // flushed.
        using (BinaryWriter writer = new(stream, Encoding.UTF8, true))
        {
            Properties(writer, reference);
            writer.Write(reference.BlockTableRecord.Handle.ToString());
            foreach (double value in reference.BlockTransform.ToArray())
            {
                writer.Write(value);
            }
        }

        return FenceRunState.Hash(stream.ToArray());
    }

    /// <summary>Names are nonce-owned; mesh spelling identifies the shared rocks.</summary>
    private static string DefinitionFingerprint(BlockTableRecord definition, Transaction transaction)
    {
        using MemoryStream stream = new();
        using (BinaryWriter writer = new(stream, Encoding.UTF8, true))
        {
            writer.Write(definition.Name);
            writer.Write(definition.Origin.X);
            writer.Write(definition.Origin.Y);
            writer.Write(definition.Origin.Z);
            writer.Write(definition.Explodable);
            writer.Write((int)definition.BlockScaling);
            writer.Write((int)definition.Units);
            int meshCount = 0;
            foreach (ObjectId id in definition)
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is not PolyFaceMesh mesh)
                {
                    throw new InvalidOperationException("Shared rock definition contains unexpected geometry.");
                }

                meshCount++;
                Properties(writer, mesh);
                foreach (ObjectId childId in mesh)
                {
                    DBObject child = transaction.GetObject(childId, OpenMode.ForRead);
                    if (child is PolyFaceMeshVertex vertex)
                    {
                        writer.Write((byte)1);
                        writer.Write(vertex.Position.X);
                        writer.Write(vertex.Position.Y);
                        writer.Write(vertex.Position.Z);
                    }
                    else if (child is FaceRecord face)
                    {
                        writer.Write((byte)2);
                        for (short corner = 0; corner < 4; corner++)
                        {
                            writer.Write(face.GetVertexAt(corner));
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("Shared rock mesh contains unexpected data.");
                    }
                }
            }

            if (meshCount != 1)
            {
                throw new InvalidOperationException("Shared rock mesh was removed or duplicated.");
            }
        }

        return FenceRunState.Hash(stream.ToArray());
    }

    /// <summary>
    /// Writes the shared property set used by both fingerprints. The RGB value is written only for
    /// ByColor and alpha only for ByAlpha transparency; the run ID, or an empty string, comes last.
    /// </summary>
    private static void Properties(BinaryWriter writer, Entity entity)
    {
        writer.Write(entity.Layer);
        writer.Write((int)entity.Color.ColorMethod);
        writer.Write(entity.Color.ColorIndex);
        if (entity.Color.ColorMethod == ColorMethod.ByColor)
        {
            writer.Write(entity.Color.ColorValue.ToArgb());
        }

        writer.Write(entity.Linetype);
        writer.Write(entity.LinetypeScale);
        writer.Write((int)entity.LineWeight);
        writer.Write(entity.Visible);
        writer.Write(entity.Transparency.IsByAlpha);
        writer.Write(entity.Transparency.IsByLayer);
        writer.Write(entity.Transparency.IsByBlock);
        if (entity.Transparency.IsByAlpha)
        {
            writer.Write(entity.Transparency.Alpha);
        }

        writer.Write(entity.MaterialId.Handle.ToString());
        writer.Write(ReadRunId(entity) ?? string.Empty);
    }

    /// <summary>
    /// Returns the first string value (type code 1000) stored under this application, or null when
    /// the entity has no such xdata.
    /// </summary>
    internal static string? ReadRunId(Entity entity)
    {
        using ResultBuffer? data = entity.GetXDataForApplication(ApplicationName);
        return data?.AsArray()
            .FirstOrDefault(value => value.TypeCode == 1000).Value as string;
    }

    /// <summary>
    /// Converts a boundary entity to points. Feature Lines are detected by type name before any
    /// type test. Only closed lightweight polylines with straight segments, or closed simple 3D
    /// polylines, of at most 500 vertices are accepted.
    /// </summary>
    private static ScenePoint[] BoundaryPoints(Entity entity, Transaction transaction)
    {
        List<ScenePoint> result = new();
        if (entity.GetType().Name.IndexOf("FeatureLine", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            throw new InvalidOperationException("Native Civil 3D Feature Lines are unsupported for Riprap; EXPLODE to a closed straight-segment polyline first.");
        }

        if (entity is Polyline polyline)
        {
            if (!polyline.Closed)
            {
                throw new InvalidOperationException("Riprap mat boundary must be closed.");
            }

            if (polyline.NumberOfVertices > 500)
            {
                throw new InvalidOperationException("Riprap boundary exceeds 500 vertices.");
            }

            for (int index = 0; index < polyline.NumberOfVertices; index++)
            {
                if (polyline.GetBulgeAt(index) != 0.0)
                {
                    throw new InvalidOperationException("Use a polygon boundary with straight segments; curved mat boundaries are not supported.");
                }

                Point3d point = polyline.GetPoint3dAt(index);
                result.Add(new ScenePoint(point.X, point.Y, point.Z));
            }
        }
        else if (entity is Polyline3d polyline3d)
        {
            if (!polyline3d.Closed)
            {
                throw new InvalidOperationException("Riprap mat boundary must be closed.");
            }

            if (polyline3d.PolyType != Poly3dType.SimplePoly)
            {
                throw new InvalidOperationException("Riprap supports only native simple 3D polylines.");
            }

            foreach (ObjectId id in polyline3d)
            {
                PolylineVertex3d vertex = (PolylineVertex3d)transaction.GetObject(id, OpenMode.ForRead);
                Point3d point = vertex.Position;
                result.Add(new ScenePoint(point.X, point.Y, point.Z));
                // The count is checked after each Add, so the 501st vertex throws.
                if (result.Count > 500)
                {
                    throw new InvalidOperationException("Riprap boundary exceeds 500 vertices.");
                }
            }
        }
        else
        {
            throw new InvalidOperationException("Select a closed native straight-segment lightweight or simple 3D polyline boundary.");
        }

        return result.ToArray();
    }

    private static Point3d Point(ScenePoint point)
    {
        return new Point3d(point.X, point.Y, point.Z);
    }

    /// <summary>
    /// Parses the stored hexadecimal handle text; for example "2A" resolves handle 42. A parse
    /// failure or an unknown handle gives ObjectId.Null, which callers treat as missing.
    /// </summary>
    private static ObjectId Resolve(Database database, string handle)
    {
        return long.TryParse(
            handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long raw) &&
            database.TryGetObjectId(new Handle(raw), out ObjectId id)
            ? id
            : ObjectId.Null;
    }

    /// <summary>
    /// Rebuilds the payload by joining all type-1 strings in stored order; this reverses
    /// WriteState's chunking.
    /// </summary>
    private static RiprapRunState ReadState(DBDictionary dictionary, string id, Transaction transaction)
    {
        if (!dictionary.Contains(id))
        {
            throw new InvalidOperationException("Saved riprap run is missing.");
        }

        using ResultBuffer data = ((Xrecord)transaction.GetObject(dictionary.GetAt(id), OpenMode.ForRead)).Data!;
        return RiprapRunState.Deserialize(string.Concat(data.AsArray()
            .Where(value => value.TypeCode == 1)
            .Select(value => (string)value.Value)));
    }

    private static void WriteState(DBDictionary dictionary, string id, string payload, Transaction transaction)
    {
        // Prevent any long-payload pair from crossing an AutoCAD DXF-group boundary.
        List<TypedValue> chunks = new();
        // For example, a 500-character payload becomes chunks of 240, 240 and 20. An empty payload
        // writes no chunks.
        for (int offset = 0; offset < payload.Length; offset += 240)
        {
            chunks.Add(new TypedValue(
                1,
                payload.Substring(offset, Math.Min(240, payload.Length - offset))));
        }

        // UpgradeOpen is needed because OpenDictionary returns an existing dictionary opened for
        // read. An existing record is overwritten in place.
        dictionary.UpgradeOpen();
        Xrecord record;
        if (dictionary.Contains(id))
        {
            record = (Xrecord)transaction.GetObject(dictionary.GetAt(id), OpenMode.ForWrite);
        }
        else
        {
            record = new Xrecord();
            dictionary.SetAt(id, record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }

        using ResultBuffer buffer = new(chunks.ToArray());
        record.Data = buffer;
    }

    /// <summary>
    /// Returns the run dictionary, creating it under the named objects dictionary if it is absent.
    /// A newly created dictionary is returned already open for write.
    /// </summary>
    private static DBDictionary OpenDictionary(Database database, Transaction transaction)
    {
        DBDictionary root = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (root.Contains(DictionaryName))
        {
            return (DBDictionary)transaction.GetObject(root.GetAt(DictionaryName), OpenMode.ForRead);
        }

        root.UpgradeOpen();
        DBDictionary dictionary = new();
        root.SetAt(DictionaryName, dictionary);
        transaction.AddNewlyCreatedDBObject(dictionary, true);
        return dictionary;
    }

    /// <summary>
    /// Registers the xdata application name, which must exist before references get xdata. It does
    /// nothing if the name is already registered.
    /// </summary>
    private static void EnsureApplication(Database database, Transaction transaction)
    {
        RegAppTable table = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
        if (table.Has(ApplicationName))
        {
            return;
        }

        table.UpgradeOpen();
        using RegAppTableRecord record = new() { Name = ApplicationName };
        table.Add(record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>
    /// Returns the output layer's id. It creates the layer when absent and rejects an existing one
    /// that could not take or show new entities.
    /// </summary>
    private static ObjectId EnsureLayer(Database database, Transaction transaction)
    {
        LayerTable table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (table.Has(LayerName))
        {
            LayerTableRecord existing = (LayerTableRecord)transaction.GetObject(table[LayerName], OpenMode.ForRead);
            if (existing.IsLocked || existing.IsFrozen || existing.IsOff)
            {
                throw new InvalidOperationException("Riprap output layer is locked, frozen or off.");
            }

            return existing.ObjectId;
        }

        table.UpgradeOpen();
        using LayerTableRecord record = new()
        {
            Name = LayerName,
            Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, 8)
        };
        ObjectId id = table.Add(record);
        transaction.AddNewlyCreatedDBObject(record, true);
        return id;
    }
}
