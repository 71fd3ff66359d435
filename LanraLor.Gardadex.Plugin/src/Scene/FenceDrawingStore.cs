/*
 * Builds fence geometry from a polyline in an AutoCAD drawing and keeps it linked to its source.
 * Replace reads the source into points, checks that the previous run's meshes and metadata are
 * untouched, and builds a plan through FenceGeometry. It then adds one tagged PolyFaceMesh per
 * planned mesh, stores the serialized run state in an Xrecord and erases the old meshes, all in
 * one transaction. Read and MatchesDrawing load and verify saved runs. The Resolve methods map a
 * selected entity back to its planned component by its position in the saved output list.
 */
using System.Globalization;
using System.IO;
using LanraLor.Gardadex.Core.Scene;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LanraLor.Gardadex.Plugin.Features.Scene;

internal static class FenceDrawingStore
{
    /// <summary>
    /// Key under the named objects dictionary; the sub-dictionary holds one Xrecord per run ID.
    /// </summary>
    private const string DictionaryName = "ET_GARDADEX_FENCE_V1";
    /// <summary>
    /// Registered application name for the xdata tags that ReadTag reads back.
    /// </summary>
    private const string ApplicationName = "ET_GARDADEX_FENCE";

    /// <summary>
    /// Read-only: the transaction is disposed without commit.
    /// </summary>
    internal static FenceRunState Read(Database database, string runId)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var root = (DBDictionary)transaction.GetObject(
            database.NamedObjectsDictionaryId,
            OpenMode.ForRead);
        if (!root.Contains(DictionaryName))
            throw new InvalidOperationException("No saved Gardadex fence runs in this drawing.");

        return ReadState((DBDictionary)transaction.GetObject(
            root.GetAt(DictionaryName),
            OpenMode.ForRead), runId, transaction);
    }

    /// <summary>
    /// Returns false at the first output whose handle no longer resolves, is erased, is not a
    /// PolyFaceMesh or hashes differently. A run with no outputs yields true. The fingerprint
    /// includes the run-ID tag, so retagging also fails the match.
    /// </summary>
    internal static bool MatchesDrawing(Database database, FenceRunState state)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        foreach (FenceOutputIdentity output in state.Outputs)
        {
            ObjectId id = Resolve(database, output.Handle);
            if (id.IsNull || id.IsErased
                || transaction.GetObject(id, OpenMode.ForRead)
                    is not PolyFaceMesh mesh
                || Fingerprint(mesh, transaction) != output.Fingerprint)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A null previous means a new run. checkpoint receives (meshes done, total meshes).
    /// beforeCommit runs last and can abort everything by throwing.
    /// </summary>
    internal static FenceRunState Replace(
        Database database,
        ObjectId sourceId,
        FenceSettings settings,
        string runId,
        FenceRunState? previous,
        bool acceptEditedSource,
        CancellationToken cancellationToken,
        Action? beforeCommit = null,
        Action<int, int>? checkpoint = null,
        IReadOnlyList<FenceGate>? gates = null,
        IReadOnlyList<FencePinnedPost>? pinnedPosts = null)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var source = (Entity)transaction.GetObject(sourceId, OpenMode.ForRead);
        IReadOnlyList<ScenePoint> sourcePoints = ReadSource(
            source,
            transaction,
            settings.UnitsPerMetre,
            out bool closed);
        string fingerprint = SourceFingerprint(source, sourcePoints, closed);
        // Old meshes are collected here but erased only after the new meshes and metadata are
        // written.
        var oldOutputs = new List<ObjectId>();
        var space = (BlockTableRecord)transaction.GetObject(
            SymbolUtilityServices.GetBlockModelSpaceId(database),
            OpenMode.ForRead);

        if (previous is not null)
        {
            // A rebuild must keep the same run ID and source entity handle.
            if (previous.Id != runId
                || previous.SourceHandle != source.Handle.ToString())
            {
                throw new InvalidOperationException(
                    "Source identity differs from the saved run.");
            }
            // Each saved output must still exist as a PolyFaceMesh tagged with this run and with
            // an unchanged fingerprint, or the whole rebuild is refused.
            for (int i = 0; i < previous.Outputs.Count; i++)
            {
                ObjectId id = Resolve(database, previous.Outputs[i].Handle);
                if (id.IsNull || id.IsErased
                    || transaction.GetObject(id, OpenMode.ForRead)
                        is not PolyFaceMesh mesh
                    || ReadRunId(mesh) != runId
                    || Fingerprint(mesh, transaction)
                        != previous.Outputs[i].Fingerprint)
                {
                    throw new InvalidOperationException(
                        "Fence output was edited or removed; protected rebuild refused.");
                }
                oldOutputs.Add(id);
            }
            var ownedIds = new HashSet<ObjectId>(oldOutputs);
            // Two saved outputs with the same handle collapse in the set, so the counts differ.
            if (ownedIds.Count != oldOutputs.Count)
                throw new InvalidOperationException("Duplicate output identity in run metadata.");
            // A COPY of an output carries the same xdata, so any tagged entity outside the owned
            // set blocks the rebuild.
            foreach (ObjectId id in space)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (transaction.GetObject(id, OpenMode.ForRead) is Entity candidate
                    && ReadRunId(candidate) == runId && !ownedIds.Contains(id))
                    throw new InvalidOperationException(
                        "Copied or unexpected fence output exists; rebuild refused.");
            }
            if (fingerprint != previous.SourceFingerprint)
            {
                // For open runs, the first-to-last chord vectors are compared in plan. Example:
                // before (10,0), after (-10,0) gives a dot product of -100, which is refused. A
                // perpendicular chord (dot 0) is refused too.
                ScenePoint before = previous.SourcePoints[^1] - previous.SourcePoints[0];
                ScenePoint after = sourcePoints[^1] - sourcePoints[0];
                if (!previous.SourceClosed && !closed
                    && before.Plan.Dot(after.Plan) <= 0d)
                {
                    throw new InvalidOperationException(
                        "Source direction is reversed or ambiguous; restore direction or create a new run.");
                }
                // Even when the direction checks out, an edited source needs explicit
                // confirmation.
                if (!acceptEditedSource)
                    throw new InvalidOperationException(
                        "Source changed; explicit edited-source confirmation is required.");
            }
        }
        // May create the dictionary; that write commits only with the rest.
        DBDictionary metadata = OpenDictionary(database, transaction);
        if (previous is null && metadata.Contains(runId))
            throw new InvalidOperationException("Run ID already exists.");
        // Comparing serialized forms catches a run that was changed or deleted between selection
        // and this call.
        if (previous is not null
            && (!metadata.Contains(runId)
                || ReadState(metadata, runId, transaction).Serialize() != previous.Serialize()))
        {
            throw new InvalidOperationException(
                "Run metadata changed since selection; select the run again.");
        }

        // Explicit lists win; null falls back to the previous run, then to empty. Passing an empty
        // list clears gates or pins.
        FenceGate[] runGates = (gates ?? previous?.Gates
            ?? Array.Empty<FenceGate>()).ToArray();
        FencePinnedPost[] runPins = (pinnedPosts ?? previous?.PinnedPosts
            ?? Array.Empty<FencePinnedPost>()).ToArray();
        FencePlan plan = FenceGeometry.Build(
            sourcePoints,
            settings,
            closed,
            runGates,
            runPins,
            cancellationToken);
        // The application must be registered before any xdata using its name is assigned.
        EnsureApplication(database, transaction);
        space.UpgradeOpen();
        var outputs = new List<FenceOutputIdentity>();
        // Outputs are created in plan.Meshes order; ResolvePlannedComponent depends on this index
        // correspondence.
        foreach (SceneMesh sceneMesh in plan.Meshes)
        {
            if (checkpoint is not null)
                checkpoint(outputs.Count, plan.Meshes.Count);
            cancellationToken.ThrowIfCancellationRequested();
            // Role "POST" goes to the post layer and any role containing "FABRIC" to the mesh
            // layer with color 9. Everything else goes to the rail layer; posts and rails use
            // color 8.
            bool fabric = sceneMesh.Role.Contains("FABRIC");
            string layer = sceneMesh.Role == "POST" ? "C-FENC-POST"
                : fabric ? "C-FENC-MESH" : "C-FENC-RAIL";
            ObjectId layerId = EnsureLayer(database, transaction, layer,
                fabric ? (short)9 : (short)8);
            using var output = new PolyFaceMesh();
            output.SetDatabaseDefaults(database);
            output.LayerId = layerId;
            output.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            // The mesh is added to model space before vertices and faces are appended to it.
            space.AppendEntity(output);
            transaction.AddNewlyCreatedDBObject(output, true);
            foreach (ScenePoint point in sceneMesh.Vertices)
            {
                using var vertex = new PolyFaceMeshVertex(
                    new Point3d(point.X, point.Y, point.Z));
                vertex.LayerId = layerId;
                output.AppendVertex(vertex);
                transaction.AddNewlyCreatedDBObject(vertex, true);
            }
            foreach (int[] face in sceneMesh.Faces)
            {
                // Face records use 1-based vertex indices, with 0 for an absent fourth corner;
                // face [0,1,2] becomes 1,2,3,0. The checked casts throw OverflowException for an
                // index above 32766.
                using var faceRecord = new FaceRecord(
                    checked((short)(face[0] + 1)),
                    checked((short)(face[1] + 1)),
                    checked((short)(face[2] + 1)),
                    face.Length == 4 ? checked((short)(face[3] + 1)) : (short)0);
                faceRecord.LayerId = layerId;
                output.AppendFaceRecord(faceRecord);
                transaction.AddNewlyCreatedDBObject(faceRecord, true);
            }
            // The order is app name, run ID, role, then an optional gate ID; ReadTag indices 0, 1
            // and 2 map to these.
            var tags = new List<TypedValue>
            {
                new(1001, ApplicationName),
                new(1000, runId),
                new(1000, sceneMesh.Role)
            };
            if (!string.IsNullOrWhiteSpace(sceneMesh.GateId))
                tags.Add(new TypedValue(1000, sceneMesh.GateId));
            using var xdata = new ResultBuffer(tags.ToArray());
            output.XData = xdata;
            // Hashed after vertices, faces and xdata are in place, so the value equals what
            // MatchesDrawing and later rebuilds recompute.
            outputs.Add(new FenceOutputIdentity(
                output.Handle.ToString(),
                Fingerprint(output, transaction)));
        }
        // An empty plan is rejected, as is one where the output and mesh counts differ.
        if (outputs.Count != plan.Meshes.Count || outputs.Count == 0)
            throw new InvalidOperationException("Replacement geometry is incomplete.");
        var state = new FenceRunState(
            runId,
            source.Handle.ToString(),
            fingerprint,
            sourcePoints,
            settings,
            outputs,
            closed,
            runGates,
            runPins);
        string serialized = state.Serialize();
        var chunks = new List<TypedValue>();
        // The string is split into 240-character text (code 1) values; 500 characters become 240,
        // 240 and 20. ReadState joins them in order.
        for (int offset = 0; offset < serialized.Length; offset += 240)
        {
            chunks.Add(new TypedValue(
                1,
                serialized.Substring(
                    offset,
                    Math.Min(240, serialized.Length - offset))));
        }
        metadata.UpgradeOpen();
        Xrecord record;
        // An existing record for the run is overwritten in place; otherwise a new one is added
        // under the run ID.
        if (metadata.Contains(runId))
        {
            record = (Xrecord)transaction.GetObject(
                metadata.GetAt(runId), OpenMode.ForWrite);
        }
        else
        {
            record = new Xrecord();
            metadata.SetAt(runId, record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }
        using (var data = new ResultBuffer(chunks.ToArray()))
        {
            record.Data = data;
        }
        // Round-trips the stored chunks to confirm they deserialize to the same state before
        // anything is erased.
        if (ReadState(metadata, runId, transaction).Serialize() != serialized)
            throw new InvalidOperationException("Replacement metadata failed readback.");
        // Old meshes are removed only now, after the replacements and metadata are written.
        foreach (ObjectId id in oldOutputs)
            transaction.GetObject(id, OpenMode.ForWrite).Erase();
        // Cancellation is checked on both sides of beforeCommit, so a cancel during the hook still
        // aborts.
        cancellationToken.ThrowIfCancellationRequested();
        beforeCommit?.Invoke();
        cancellationToken.ThrowIfCancellationRequested();
        transaction.Commit();
        return state;
    }

    /// <summary>
    /// Matches the fingerprint Replace stores only when the same unitsPerMetre is passed, because
    /// curve sampling depends on it.
    /// </summary>
    internal static string ReadSourceFingerprint(
        Entity source,
        Transaction transaction,
        double unitsPerMetre = 1d)
    {
        IReadOnlyList<ScenePoint> points = ReadSource(
            source, transaction, unitsPerMetre, out bool closed);
        return SourceFingerprint(source, points, closed);
    }

    /// <summary>
    /// The base hash covers sampled points and the closed flag. Lightweight polylines with any
    /// nonzero bulge add elevation, normal, vertex count and every bulge, with a "curve:" prefix,
    /// so arc changes register even if samples coincide.
    /// </summary>
    private static string SourceFingerprint(
        Entity source, IReadOnlyList<ScenePoint> points, bool closed)
    {
        string basis = FenceRunState.SourceHash(points, closed);
        if (source is Polyline curve
            && Enumerable.Range(0, curve.NumberOfVertices)
                .Any(i => curve.GetBulgeAt(i) != 0d))
        {
            using var bytes = new MemoryStream();
            using (var writer = new BinaryWriter(bytes, System.Text.Encoding.UTF8, true))
            {
                writer.Write(basis);
                writer.Write(curve.Elevation);
                writer.Write(curve.Normal.X);
                writer.Write(curve.Normal.Y);
                writer.Write(curve.Normal.Z);
                writer.Write(curve.NumberOfVertices);
                for (int i = 0; i < curve.NumberOfVertices; i++)
                    writer.Write(curve.GetBulgeAt(i));
            }

            return "curve:" + FenceRunState.Hash(bytes.ToArray());
        }

        return basis;
    }

    internal static IReadOnlyList<ScenePoint> ReadSource(
        Entity source,
        Transaction transaction,
        double unitsPerMetre = 1d)
    {
        // Same sampling, with the closed flag discarded.
        return ReadSource(source, transaction, unitsPerMetre, out _);
    }

    /// <summary>
    /// Simple 3D polylines return their vertices unchanged. Other 3D polyline types fall through to
    /// the error. Lightweight polylines are sampled per segment using a chord tolerance of 0.01 ×
    /// unitsPerMetre.
    /// </summary>
    internal static IReadOnlyList<ScenePoint> ReadSource(
        Entity source,
        Transaction transaction,
        double unitsPerMetre,
        out bool closed)
    {
        var points = new List<ScenePoint>();
        if (source is Polyline3d curve && curve.PolyType == Poly3dType.SimplePoly)
        {
            closed = curve.Closed;
            foreach (ObjectId id in curve)
            {
                Point3d p = ((PolylineVertex3d)transaction.GetObject(
                    id, OpenMode.ForRead)).Position;
                points.Add(new ScenePoint(p.X, p.Y, p.Z));
            }
            return points;
        }

        if (source is Polyline planar)
        {
            closed = planar.Closed;
            for (int index = 0; index < planar.NumberOfVertices; index++)
            {
                Point3d start = planar.GetPoint3dAt(index);
                points.Add(new ScenePoint(start.X, start.Y, start.Z));
                // An open polyline has no segment after its last vertex; a closed one wraps back
                // to vertex 0.
                if (!closed && index == planar.NumberOfVertices - 1)
                    break;

                int next = (index + 1) % planar.NumberOfVertices;
                Point3d end = planar.GetPoint3dAt(next);
                int count = SceneCurveSampling.SegmentCount(
                    start.DistanceTo(end),
                    planar.GetBulgeAt(index),
                    0.01 * unitsPerMetre);
                // Checked before a segment's samples are added, so the limit is never exceeded.
                if (points.Count + count > FenceGeometry.MaximumStations)
                    throw new InvalidOperationException(
                        "Curved source exceeds 20,000 sampled points; split the run.");
                // Intermediate points sit at fractional parameters; count 4 gives index+0.25, +0.5
                // and +0.75. The segment's end vertex is added by the next iteration.
                for (int i = 1; i < count; i++)
                {
                    Point3d p = planar.GetPointAtParameter(
                        index + i / (double)count);
                    points.Add(new ScenePoint(p.X, p.Y, p.Z));
                }
            }
            return points;
        }

        // The out parameter must be assigned even on the throwing path.
        closed = false;
        throw new InvalidOperationException(
            "Select a native lightweight polyline or simple 3D polyline. "
            + "Feature Lines are unsupported; EXPLODE to a 3D polyline first.");
    }

    /// <summary>
    /// Index 0 of the code-1000 strings, as written in Replace.
    /// </summary>
    internal static string? ReadRunId(Entity entity)
    {
        return ReadTag(entity, 0);
    }

    internal static string? ReadComponentRole(Entity entity)
    {
        return ReadTag(entity, 1);
    }

    internal static string? ReadGateId(Entity entity)
    {
        return ReadTag(entity, 2);
    }

    /// <summary>
    /// A gate ID in the selected entity's xdata wins; otherwise it comes from the planned component
    /// at the same output position.
    /// </summary>
    internal static string? ResolveGateId(
        Database database, FenceRunState state, ObjectId selectedId)
    {
        using Transaction transaction = database.TransactionManager.StartTransaction();
        if (selectedId.IsNull || selectedId.IsErased
            || transaction.GetObject(selectedId, OpenMode.ForRead)
                is not Entity selected)
        {
            return null;
        }
        string? direct = ReadGateId(selected);
        if (!string.IsNullOrWhiteSpace(direct))
            return direct;
        return ResolvePlannedComponent(state, selected)?.GateId;
    }

    internal static SceneMesh? ResolvePlannedComponent(
        Database database, FenceRunState state, ObjectId selectedId)
    {
        using Transaction transaction = database.TransactionManager.StartTransaction();
        if (selectedId.IsNull || selectedId.IsErased
            || transaction.GetObject(selectedId, OpenMode.ForRead)
                is not Entity selected)
        {
            return null;
        }
        return ResolvePlannedComponent(state, selected);
    }

    /// <summary>
    /// Only posts qualify. The pin ID is returned only when exactly one pinned post coincides with
    /// the post's station within the settings' tolerance; none or several give null.
    /// </summary>
    internal static string? ResolvePinnedPostId(
        Database database, FenceRunState state, ObjectId selectedId)
    {
        SceneMesh? component = ResolvePlannedComponent(database, state, selectedId);
        if (component is null || component.Role != "POST")
            return null;
        FenceStationTolerance tolerance = FenceStationTolerance.For(state.Settings);
        string[] matches = state.PinnedPosts
            .Where(pin => tolerance.Coincides(pin.Station, component.Station))
            .Select(pin => pin.Id)
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Finds the output index by case-insensitive handle match. Single throws if the handle appears
    /// twice. The plan is rebuilt from saved state without cancellation, and the mesh at that index
    /// is returned. This is meaningful only if Build yields the same order as when the outputs were
    /// made.
    /// </summary>
    private static SceneMesh? ResolvePlannedComponent(
        FenceRunState state, Entity selected)
    {
        int ordinal = state.Outputs
            .Select((output, index) => new { output, index })
            .Where(value => string.Equals(
                value.output.Handle,
                selected.Handle.ToString(),
                StringComparison.OrdinalIgnoreCase))
            .Select(value => value.index)
            .DefaultIfEmpty(-1)
            .Single();
        if (ordinal < 0)
            return null;
        FencePlan plan = FenceGeometry.Build(
            state.SourcePoints,
            state.Settings,
            state.SourceClosed,
            state.Gates ?? Array.Empty<FenceGate>(),
            state.PinnedPosts,
            default);
        return ordinal < plan.Meshes.Count ? plan.Meshes[ordinal] : null;
    }

    /// <summary>
    /// Takes the code-1000 strings in order and skips index of them. The result is null when the
    /// entity has no xdata for this application or has too few tags.
    /// </summary>
    private static string? ReadTag(Entity entity, int index)
    {
        using var data = entity.GetXDataForApplication(ApplicationName);
        return data?.AsArray()
            .Where(value => value.TypeCode == 1000)
            .Select(value => value.Value as string)
            .Skip(index)
            .FirstOrDefault();
    }

    /// <summary>
    /// Hashes display properties, the run-ID tag, and every vertex position (marker 1) and face
    /// vertex index list (marker 2) in sub-entity order. Moving, relayering or recoloring a mesh
    /// therefore changes the result; role and gate tags are not included.
    /// </summary>
    private static string Fingerprint(PolyFaceMesh mesh, Transaction transaction)
    {
        using var bytes = new MemoryStream();
        using (var writer = new BinaryWriter(bytes, System.Text.Encoding.UTF8, true))
        {
            writer.Write(mesh.Layer);
            writer.Write((int)mesh.Color.ColorMethod);
            writer.Write(mesh.Color.ColorIndex);
            if (mesh.Color.ColorMethod == ColorMethod.ByColor)
                writer.Write(mesh.Color.ColorValue.ToArgb());
            writer.Write(mesh.Linetype);
            writer.Write(mesh.LinetypeScale);
            writer.Write((int)mesh.LineWeight);
            writer.Write(mesh.Visible);
            writer.Write(mesh.Transparency.IsByAlpha);
            writer.Write(mesh.Transparency.IsByLayer);
            if (mesh.Transparency.IsByAlpha)
                writer.Write(mesh.Transparency.Alpha);
            writer.Write(ReadRunId(mesh) ?? string.Empty);
            foreach (ObjectId id in mesh)
            {
                DBObject item = transaction.GetObject(id, OpenMode.ForRead);
                if (item is PolyFaceMeshVertex v)
                {
                    writer.Write((byte)1);
                    writer.Write(v.Position.X);
                    writer.Write(v.Position.Y);
                    writer.Write(v.Position.Z);
                }
                else if (item is FaceRecord f)
                {
                    writer.Write((byte)2);
                    for (short i = 0; i < 4; i++)
                        writer.Write(f.GetVertexAt(i));
                }
            }
        }
        return FenceRunState.Hash(bytes.ToArray());
    }

    /// <summary>
    /// Handles are stored as hexadecimal strings; an unparsable or unknown handle yields
    /// ObjectId.Null.
    /// </summary>
    private static ObjectId Resolve(Database database, string handle)
    {
        if (!long.TryParse(
            handle,
            NumberStyles.HexNumber,
            CultureInfo.InvariantCulture,
            out long value)
            || !database.TryGetObjectId(new Handle(value), out ObjectId id))
            return ObjectId.Null;
        return id;
    }

    /// <summary>
    /// Returns the sub-dictionary opened for read, creating it under the named objects dictionary
    /// if absent.
    /// </summary>
    private static DBDictionary OpenDictionary(
        Database database, Transaction transaction)
    {
        var root = (DBDictionary)transaction.GetObject(
            database.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (root.Contains(DictionaryName))
        {
            return (DBDictionary)transaction.GetObject(
                root.GetAt(DictionaryName), OpenMode.ForRead);
        }
        root.UpgradeOpen();
        var dictionary = new DBDictionary();
        root.SetAt(DictionaryName, dictionary);
        transaction.AddNewlyCreatedDBObject(dictionary, true);
        return dictionary;
    }

    /// <summary>
    /// Joins the record's text (code 1) values in stored order before deserializing.
    /// </summary>
    private static FenceRunState ReadState(
        DBDictionary dictionary, string id, Transaction transaction)
    {
        var record = (Xrecord)transaction.GetObject(
            dictionary.GetAt(id), OpenMode.ForRead);
        using var data = record.Data;
        return FenceRunState.Deserialize(string.Concat(
            data.AsArray().Where(v => v.TypeCode == 1)
                .Select(v => (string)v.Value)));
    }

    private static void EnsureApplication(Database database, Transaction transaction)
    {
        var table = (RegAppTable)transaction.GetObject(
            database.RegAppTableId, OpenMode.ForRead);
        if (table.Has(ApplicationName))
            return;
        table.UpgradeOpen();
        using var record = new RegAppTableRecord { Name = ApplicationName };
        table.Add(record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>
    /// An existing layer is reused with its own color, but fails if it is locked, frozen or off. A
    /// missing one is created with the given ACI color.
    /// </summary>
    private static ObjectId EnsureLayer(
        Database database, Transaction transaction, string name, short color)
    {
        var table = (LayerTable)transaction.GetObject(
            database.LayerTableId, OpenMode.ForRead);
        if (table.Has(name))
        {
            var existing = (LayerTableRecord)transaction.GetObject(
                table[name], OpenMode.ForRead);
            if (existing.IsLocked || existing.IsFrozen || existing.IsOff)
                throw new InvalidOperationException(
                    "Fence output layer is locked, frozen or off: " + name);
            return existing.ObjectId;
        }
        table.UpgradeOpen();
        using var record = new LayerTableRecord
        {
            Name = name,
            Color = Color.FromColorIndex(ColorMethod.ByAci, color)
        };
        ObjectId id = table.Add(record);
        transaction.AddNewlyCreatedDBObject(record, true);
        return id;
    }
}
