/*
 * Persists guardrail runs in an AutoCAD drawing and rebuilds their output meshes in one
 * transaction. Each run's state is serialized into an Xrecord, keyed by run ID, inside a dedicated
 * named dictionary. Each output polyface mesh carries XData holding the run ID and its role.
 * Replace reads and samples the source polyline, checks that the previous outputs and metadata are
 * unchanged, builds new meshes, writes and reads back the metadata, then erases the old outputs
 * before committing. Because no change is committed until the end, a throw anywhere leaves the
 * drawing as it was. Mesh fingerprints are hashes of display properties, run ID and geometry, so
 * MatchesDrawing and Replace can detect later edits.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanraLor.Gardadex.Core.Scene;
namespace LanraLor.Gardadex.Plugin.Features.Scene;
internal static class GuardrailDrawingStore
{
    /// <summary>
    /// Key in the named objects dictionary of the sub-dictionary that holds one Xrecord per run ID.
    /// </summary>
    private const string DictionaryName = "ET_GARDADEX_GUARDRAIL_V1";
    /// <summary>
    /// Registered application name for the output XData; EnsureApplication adds it to the RegApp
    /// table before any XData is attached.
    /// </summary>
    private const string ApplicationName = "ET_GARDADEX_GUARDRAIL";
    /// <summary>
    /// Only reads and never commits, so disposing the transaction leaves the drawing untouched.
    /// </summary>
    internal static GuardrailRunState Read(Database database, string runId)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!namedObjects.Contains(DictionaryName)) throw new InvalidOperationException("No saved Gardadex guardrail runs in this drawing.");
        return ReadState((DBDictionary)transaction.GetObject(namedObjects.GetAt(DictionaryName), OpenMode.ForRead), runId, transaction);
    }
    /// <summary>
    /// Returns false at the first output whose handle does not resolve, is erased, is not a
    /// polyface mesh or hashes differently. A state with no outputs matches.
    /// </summary>
    internal static bool MatchesDrawing(Database database, GuardrailRunState state)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        foreach (var output in state.Outputs)
        {
            var id = Resolve(database, output.Handle);
            if (id.IsNull || id.IsErased || transaction.GetObject(id, OpenMode.ForRead) is not PolyFaceMesh mesh || Fingerprint(mesh, transaction) != output.Fingerprint) return false;
        }
        return true;
    }
    /// <summary>
    /// With a previous state, the order is: verify every owned output, reject foreign copies, check
    /// the source direction and edit confirmation, then check the stored metadata. Only then is
    /// geometry built and anything written.
    /// </summary>
    internal static GuardrailRunState Replace(Database database, ObjectId sourceId, GuardrailSettings settings, string runId, GuardrailRunState? previous, bool acceptEditedSource, System.Threading.CancellationToken cancellationToken, Action? beforeCommit = null, Action<int, int>? checkpoint = null)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var source = (Entity)transaction.GetObject(sourceId, OpenMode.ForRead);
        var points = ReadSource(source, transaction, settings.UnitsPerMetre, out var sourceClosed);
        // Computed before any check, so the stored fingerprint always describes the points being
        // built from.
        string sourceFingerprint = SourceFingerprint(source, points, sourceClosed);
        var oldOutputs = new List<ObjectId>();
        var modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
        if (previous is not null)
        {
            // A previous state may only rebuild its own run from the same source entity.
            if (previous.Id != runId || previous.SourceHandle != source.Handle.ToString()) throw new InvalidOperationException("Source identity differs from the saved run.");
            for (int index = 0; index < previous.Outputs.Count; index++)
            {
                var id = Resolve(database, previous.Outputs[index].Handle);
                // Each recorded output must still exist as a mesh tagged with this run and hash
                // exactly as saved, so user edits are never silently overwritten.
                if (id.IsNull || id.IsErased || transaction.GetObject(id, OpenMode.ForRead) is not PolyFaceMesh existing || ReadRunId(existing) != runId || Fingerprint(existing, transaction) != previous.Outputs[index].Fingerprint) throw new InvalidOperationException("Guardrail output was edited or removed; protected rebuild refused.");
                oldOutputs.Add(id);
            }
            var owned = new HashSet<ObjectId>(oldOutputs);
            // Two records that resolve to the same object would make the erase step touch one mesh
            // twice.
            if (owned.Count != oldOutputs.Count) throw new InvalidOperationException("Duplicate output identity in run metadata.");
            foreach (ObjectId candidate in modelSpace)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Copied entities keep their XData, so any model space entity tagged with this run
                // ID but not recorded as an output is a stray copy.
                if (transaction.GetObject(candidate, OpenMode.ForRead) is Entity entity && ReadRunId(entity) == runId && !owned.Contains(candidate)) throw new InvalidOperationException("Copied or unexpected guardrail output exists; rebuild refused.");
            }
            if (sourceFingerprint != previous.SourceFingerprint)
            {
                var oldDirection = previous.SourcePoints[^1] - previous.SourcePoints[0];
                var newDirection = points[^1] - points[0];
                // Only open sources are checked. Old start-to-end (0,0)→(10,0) against new
                // (10,0)→(0,0) gives a dot of -100, so it is rejected; a perpendicular result of 0
                // is also rejected.
                if (!previous.SourceClosed && !sourceClosed && oldDirection.Plan.Dot(newDirection.Plan) <= 0d)
                    throw new InvalidOperationException("Source direction is reversed or ambiguous; restore direction or create a new run.");
                if (!acceptEditedSource) throw new InvalidOperationException("Source changed; explicit edited-source confirmation is required.");
            }
        }
        var namedObjects = OpenDictionary(database, transaction);
        // A new run must not overwrite an existing record.
        if (previous is null && namedObjects.Contains(runId)) throw new InvalidOperationException("Run ID already exists.");
        // Comparing serialized text detects metadata changed by another command since the caller
        // loaded previous.
        if (previous is not null && (!namedObjects.Contains(runId) || ReadState(namedObjects, runId, transaction).Serialize() != previous.Serialize()))
            throw new InvalidOperationException("Run metadata changed since selection; select the run again.");
        var result = GuardrailGeometry.Build(points, settings, sourceClosed, cancellationToken);
        // The application must be registered before XData naming it can be assigned.
        EnsureApplication(database, transaction);
        modelSpace.UpgradeOpen();
        var outputs = new List<GuardrailOutputIdentity>();
        foreach (var mesh in result.Meshes)
        {
            // Reports progress as (meshes done, total) before each mesh is built.
            checkpoint?.Invoke(outputs.Count, result.Meshes.Count);
            cancellationToken.ThrowIfCancellationRequested();
            // Any role other than the post role goes to the beam layer.
            string layerName = mesh.Role == "GUARDRAIL-POST" ? "C-GRAL-POST" : "C-GRAL-BEAM";
            // Colour 8 applies only when the layer is created; an existing layer keeps its colour
            // but must be usable.
            ObjectId layerId = EnsureLayer(database, transaction, layerName, 8);
            using var poly = new PolyFaceMesh();
            poly.SetDatabaseDefaults(database);
            poly.LayerId = layerId;
            poly.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            // The mesh is added to model space before vertices are appended, because a polyface
            // mesh accepts vertices only once it is database-resident.
            modelSpace.AppendEntity(poly);
            transaction.AddNewlyCreatedDBObject(poly, true);
            foreach (var vertex in mesh.Vertices)
            {
                using var v = new PolyFaceMeshVertex(new Point3d(vertex.X, vertex.Y, vertex.Z));
                v.LayerId = layerId;
                poly.AppendVertex(v);
                transaction.AddNewlyCreatedDBObject(v, true);
            }
            foreach (var face in mesh.Faces)
            {
                // Face records use 1-based vertex indices with 0 for an unused fourth corner, so
                // face [0,1,2] becomes 1,2,3,0. The checked casts throw instead of wrapping once
                // an index passes the short range.
                using var f = new FaceRecord(checked((short)(face[0] + 1)), checked((short)(face[1] + 1)), checked((short)(face[2] + 1)), face.Length == 4 ? checked((short)(face[3] + 1)) : (short)0);
                f.LayerId = layerId;
                poly.AppendFaceRecord(f);
                transaction.AddNewlyCreatedDBObject(f, true);
            }
            // ReadRunId takes the first ASCII string, so the run ID must stay ahead of the role.
            using (var data = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, ApplicationName), new TypedValue((int)DxfCode.ExtendedDataAsciiString, runId), new TypedValue((int)DxfCode.ExtendedDataAsciiString, mesh.Role))) poly.XData = data;
            // Fingerprinted after the XData is set, so the hash covers the run ID.
            outputs.Add(new(poly.Handle.ToString(), Fingerprint(poly, transaction)));
        }
        if (outputs.Count != result.Meshes.Count || outputs.Count == 0) throw new InvalidOperationException("Replacement geometry is incomplete.");
        var state = new GuardrailRunState(runId, source.Handle.ToString(), sourceFingerprint, points, settings, outputs, sourceClosed);
        string serialized = state.Serialize();
        var values = new List<TypedValue>();
        // The text is stored in chunks of at most 240 characters. A 500-character state gives
        // chunks of 240, 240 and 20, which ReadState joins back in order.
        for (int offset = 0; offset < serialized.Length; offset += 240) values.Add(new TypedValue((int)DxfCode.Text, serialized.Substring(offset, Math.Min(240, serialized.Length - offset))));
        namedObjects.UpgradeOpen();
        Xrecord record;
        // A rebuild reuses the run's existing Xrecord; a new run gets a fresh one.
        if (namedObjects.Contains(runId)) record = (Xrecord)transaction.GetObject(namedObjects.GetAt(runId), OpenMode.ForWrite);
        else { record = new Xrecord(); namedObjects.SetAt(runId, record); transaction.AddNewlyCreatedDBObject(record, true); }
        using (var data = new ResultBuffer(values.ToArray())) record.Data = data;
        // Reading the record back through the same path Read uses proves the chunks round-trip
        // before old outputs are removed.
        if (ReadState(namedObjects, runId, transaction).Serialize() != serialized) throw new InvalidOperationException("Replacement metadata failed readback.");
        // Old meshes are erased only after the new meshes and metadata are in place.
        foreach (ObjectId old in oldOutputs) transaction.GetObject(old, OpenMode.ForWrite).Erase();
        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation is checked around the caller's hook so a cancel raised inside it still
        // aborts before commit.
        beforeCommit?.Invoke();
        cancellationToken.ThrowIfCancellationRequested();
        transaction.Commit();
        return state;
    }
    internal static string ReadSourceFingerprint(Entity source, Transaction transaction, double unitsPerMetre = 1d) => SourceFingerprint(source, ReadSource(source, transaction, unitsPerMetre, out bool closed), closed);
    /// <summary>
    /// Starts from the hash of the sampled points. For a lightweight polyline with any non-zero
    /// bulge, it also hashes elevation, normal, vertex count and every bulge, and marks the result
    /// "curve:".
    /// </summary>
    private static string SourceFingerprint(Entity source, IReadOnlyList<ScenePoint> points, bool closed)
    {
        string baseline = GuardrailRunState.SourceHash(points, closed);
        if (source is not Polyline polyline || !Enumerable.Range(0, polyline.NumberOfVertices).Any(i => polyline.GetBulgeAt(i) != 0d)) return baseline;
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(baseline);
            writer.Write(polyline.Elevation); writer.Write(polyline.Normal.X); writer.Write(polyline.Normal.Y); writer.Write(polyline.Normal.Z); writer.Write(polyline.NumberOfVertices);
            for (int index = 0; index < polyline.NumberOfVertices; index++) writer.Write(polyline.GetBulgeAt(index));
        }
        return "curve:" + GuardrailRunState.Hash(stream.ToArray());
    }
    internal static IReadOnlyList<ScenePoint> ReadSource(Entity source, Transaction transaction, double unitsPerMetre = 1d)
        => ReadSource(source, transaction, unitsPerMetre, out _);
    /// <summary>
    /// Simple 3D polylines yield their vertices unchanged. Lightweight polylines yield each vertex
    /// plus count-1 evenly spaced interior points per segment, sampled at 0.01 times unitsPerMetre
    /// drawing units. A closed polyline also samples the wrapping last-to-first segment but does
    /// not repeat the first vertex.
    /// </summary>
    internal static IReadOnlyList<ScenePoint> ReadSource(Entity source, Transaction transaction, double unitsPerMetre, out bool closed)
    {
        var points = new List<ScenePoint>();
        if (source is Polyline3d legacy && legacy.PolyType == Poly3dType.SimplePoly) { closed = legacy.Closed; foreach (ObjectId id in legacy) { Point3d p = ((PolylineVertex3d)transaction.GetObject(id, OpenMode.ForRead)).Position; points.Add(new ScenePoint(p.X, p.Y, p.Z)); } }
        else if (source is Polyline polyline)
        {
            closed = polyline.Closed;
            for (int segment = 0; segment < polyline.NumberOfVertices; segment++)
            {
                Point3d start = polyline.GetPoint3dAt(segment);
                points.Add(new(start.X, start.Y, start.Z));
                // For an open polyline, the last vertex has no following segment to sample.
                if (!closed && segment == polyline.NumberOfVertices - 1) break;
                int next = (segment + 1) % polyline.NumberOfVertices;
                int count = SceneCurveSampling.SegmentCount(start.DistanceTo(polyline.GetPoint3dAt(next)), polyline.GetBulgeAt(segment), 0.01d * unitsPerMetre);
                if (points.Count + count > GuardrailGeometry.MaximumStations) throw new InvalidOperationException("Curved source exceeds 20,000 sampled points; split the run.");
                // Segment 1 with count 4 adds points at parameters 1.25, 1.5 and 1.75 after vertex
                // 1.
                for (int step = 1; step < count; step++) { Point3d p = polyline.GetPointAtParameter(segment + (double)step / count); points.Add(new(p.X, p.Y, p.Z)); }
            }
        }
        else throw new InvalidOperationException("Select a native lightweight polyline or simple 3D polyline. Feature Lines are unsupported; EXPLODE to a 3D polyline first.");
        return points;
    }
    /// <summary>
    /// Returns null when the entity has no XData for this application.
    /// </summary>
    internal static string? ReadRunId(Entity entity)
    {
        using var data = entity.GetXDataForApplication(ApplicationName);
        return data?.AsArray().FirstOrDefault(v => v.TypeCode == (int)DxfCode.ExtendedDataAsciiString).Value as string;
    }
    /// <summary>
    /// Vertices are tagged 1 and faces 2 in the stream, so reordering or swapping subentities
    /// changes the hash just like moving a point.
    /// </summary>
    private static string Fingerprint(PolyFaceMesh mesh, Transaction transaction)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(mesh.Layer); writer.Write((int)mesh.Color.ColorMethod); writer.Write(mesh.Color.ColorIndex);
            // The true colour is written only for ByColor, since only then does it define the
            // displayed colour.
            if (mesh.Color.ColorMethod == ColorMethod.ByColor) writer.Write(mesh.Color.ColorValue.ToArgb());
            writer.Write(mesh.Linetype); writer.Write(mesh.LinetypeScale); writer.Write((int)mesh.LineWeight); writer.Write(mesh.Visible);
            writer.Write(mesh.Transparency.IsByAlpha); writer.Write(mesh.Transparency.IsByLayer); if (mesh.Transparency.IsByAlpha) writer.Write(mesh.Transparency.Alpha);
            writer.Write(ReadRunId(mesh) ?? string.Empty);
            foreach (ObjectId id in mesh)
            {
                DBObject item = transaction.GetObject(id, OpenMode.ForRead);
                if (item is PolyFaceMeshVertex vertex) { writer.Write((byte)1); writer.Write(vertex.Position.X); writer.Write(vertex.Position.Y); writer.Write(vertex.Position.Z); }
                else if (item is FaceRecord face) { writer.Write((byte)2); for (short index = 0; index < 4; index++) writer.Write(face.GetVertexAt(index)); }
            }
        }
        return GuardrailRunState.Hash(stream.ToArray());
    }
    /// <summary>
    /// Handles are stored as hex text; an unparsable or unknown handle yields ObjectId.Null, which
    /// callers treat as a missing output.
    /// </summary>
    private static ObjectId Resolve(Database database, string handle) => !long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long raw) || !database.TryGetObjectId(new Handle(raw), out ObjectId id) ? ObjectId.Null : id;
    /// <summary>
    /// Creates the run dictionary on first use and opens the named objects dictionary for write
    /// only in that case.
    /// </summary>
    private static DBDictionary OpenDictionary(Database database, Transaction transaction)
    {
        var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (namedObjects.Contains(DictionaryName)) return (DBDictionary)transaction.GetObject(namedObjects.GetAt(DictionaryName), OpenMode.ForRead);
        namedObjects.UpgradeOpen(); var dictionary = new DBDictionary(); namedObjects.SetAt(DictionaryName, dictionary); transaction.AddNewlyCreatedDBObject(dictionary, true); return dictionary;
    }
    private static GuardrailRunState ReadState(DBDictionary dictionary, string id, Transaction transaction)
    {
        using var data = ((Xrecord)transaction.GetObject(dictionary.GetAt(id), OpenMode.ForRead)).Data!;
        // Only Text entries are joined, in stored order, to rebuild the serialized state.
        return GuardrailRunState.Deserialize(string.Concat(data.AsArray().Where(v => v.TypeCode == (int)DxfCode.Text).Select(v => (string)v.Value!)));
    }
    private static void EnsureApplication(Database database, Transaction transaction)
    {
        var table = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
        if (table.Has(ApplicationName)) return;
        table.UpgradeOpen(); using var record = new RegAppTableRecord { Name = ApplicationName }; table.Add(record); transaction.AddNewlyCreatedDBObject(record, true);
    }
    /// <summary>
    /// Returns an existing layer only if it is unlocked, thawed and on, so new meshes are never
    /// placed where they could not be seen or edited.
    /// </summary>
    private static ObjectId EnsureLayer(Database database, Transaction transaction, string name, short color)
    {
        var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (table.Has(name))
        {
            var layer = (LayerTableRecord)transaction.GetObject(table[name], OpenMode.ForRead);
            if (layer.IsLocked || layer.IsFrozen || layer.IsOff) throw new InvalidOperationException("Guardrail output layer is locked, frozen or off: " + name);
            return layer.ObjectId;
        }
        table.UpgradeOpen(); LayerTableRecord? created = new() { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, color) };
        // The new record is disposed once it has been added and registered with the transaction,
        // or after a failed add.
        try { var id = table.Add(created); transaction.AddNewlyCreatedDBObject(created, true); return id; }
        finally { created?.Dispose(); }
    }
}
