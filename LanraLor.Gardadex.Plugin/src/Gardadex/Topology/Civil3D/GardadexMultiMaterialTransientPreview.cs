/*
 * Keeps AutoCAD transient graphics that preview the material regions of a TIN graph, one committed
 * entry per region number, all drawn top-most in a sub drawing mode reserved by the constructor.
 * SetRegion asks the preview set planner for a plan covering every committed region plus the
 * changed one. It draws new drawables for each region whose plan changed and refreshes the screen.
 * Only after that does it erase the superseded drawables and commit the staged entries, so a
 * failed build leaves the previous preview in place. Regions are drawn either as one Face per
 * triangle or as batched SubDMesh entities, and erase failures are folded into ClearSucceeded.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using LanraLor.Gardadex.Core.Classification;
using LanraLor.Gardadex.Core.Materials;
using LanraLor.Gardadex.Core.Topology;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

internal sealed class GardadexMultiMaterialTransientPreview : IDisposable
{
    /// <summary>
    /// Alpha given to AutoCAD's Transparency for every preview drawable in ApplyAppearance.
    /// </summary>
    private const byte PreviewAlpha = 96;
    /// <summary>
    /// Committed previews; an entry is replaced only after its successor is drawn and its old
    /// drawables are erased.
    /// </summary>
    private readonly Dictionary<int, RegionPreview> _previewsByRegionNumber = [];
    /// <summary>
    /// The same collection is passed to mode allocation, add and erase, so every call addresses the
    /// same viewports.
    /// </summary>
    private readonly IntegerCollection _viewportNumbers = [];
    private readonly int _subDrawingMode;
    /// <summary>
    /// Set only by Dispose; SetRegion and RemoveRegion check it, Clear does not.
    /// </summary>
    private bool _disposed;

    public GardadexMultiMaterialTransientPreview()
    {
        int subDrawingMode = 0;
        // A zero result is treated as no free sub drawing mode, so construction fails instead of
        // drawing in an unreserved mode.
        if (TransientManager.CurrentTransientManager.GetFreeSubDrawingMode(
                TransientDrawingMode.TopMost,
                _viewportNumbers,
                ref subDrawingMode) == 0)
        {
            throw new GardadexTopologyValidationException(
                "AutoCAD could not allocate a transient multi-material preview drawing mode.");
        }

        _subDrawingMode = subDrawingMode;
    }

    public int PreviewRegionCount => _previewsByRegionNumber.Count;

    public int PreviewFaceCount { get; private set; }

    public int PreviewTransientObjectCount { get; private set; }

    public int PreviewMeshBatchCount { get; private set; }

    public double LastConstructionMilliseconds { get; private set; }

    public double LastScreenRefreshMilliseconds { get; private set; }

    /// <summary>
    /// Starts true and is only ever ANDed, so after any failed erase it stays false for the life of
    /// this object.
    /// </summary>
    public bool ClearSucceeded { get; private set; } = true;

    public void SetRegion(
        Editor editor,
        GardadexTinGraph graph,
        GardadexMaterialRegion region,
        GardadexRuntimeColor color)
    {
        ThrowIfDisposed();
        if (editor is null) throw new ArgumentNullException(nameof(editor));
        if (graph is null) throw new ArgumentNullException(nameof(graph));
        if (region is null) throw new ArgumentNullException(nameof(region));
        if (color is null) throw new ArgumentNullException(nameof(color));
        IReadOnlyDictionary<int, GardadexTransientPreviewPlan> plan;
        try
        {
            // Triangle counts of all committed regions, with the target overridden by the new
            // region. For example, committed {1: 500, 2: 80} and region 2 now holding 120
            // triangles gives {1: 500, 2: 120}. The previous plans also go to the planner, so the
            // returned plan may change other regions too.
            Dictionary<int, int> faceCounts = _previewsByRegionNumber.ToDictionary(
                item => item.Key,
                item => item.Value.TriangleCount);
            faceCounts[region.RegionNumber] = region.TriangleIds.Count;
            plan = GardadexPreviewSetPlanner.Plan(
                faceCounts,
                _previewsByRegionNumber.ToDictionary(item => item.Key, item => item.Value.Plan),
                region.RegionNumber);
        }
        catch (InvalidOperationException exception)
        {
            // A planner rejection surfaces as a validation error with the same message, before
            // anything is drawn.
            throw new GardadexTopologyValidationException(exception.Message);
        }

        // staged holds replacement previews by region; stagedDrawables flattens every drawable
        // added so far, so a failure can erase all of them.
        var staged = new Dictionary<int, RegionPreview>();
        var stagedDrawables = new List<Entity>();
        var build = Stopwatch.StartNew();
        var refresh = new Stopwatch();
        try
        {
            foreach (KeyValuePair<int, GardadexTransientPreviewPlan> entry in plan)
            {
                _previewsByRegionNumber.TryGetValue(entry.Key, out RegionPreview? current);
                // Regions other than the target keep their current drawables when representation
                // and batches are unchanged, and are left out of staged.
                if (entry.Key != region.RegionNumber
                    && current is not null
                    && current.Representation == entry.Value.Representation
                    && current.Plan.Batches.SequenceEqual(entry.Value.Batches))
                {
                    continue;
                }

                // Non-target regions are rebuilt from the region and color stored in their
                // committed preview.
                GardadexMaterialRegion previewRegion = entry.Key == region.RegionNumber
                    ? region
                    : current!.Region;
                GardadexRuntimeColor previewColor = entry.Key == region.RegionNumber
                    ? color
                    : current!.Color;
                var drawables = new List<Entity>(entry.Value.TransientObjectCount);
                foreach (GardadexTransientPreviewBatch batch in entry.Value.Batches)
                {
                    // Mesh plans build one SubDMesh covering each batch; otherwise each batch
                    // yields a single Face from the triangle at its offset.
                    Entity drawable = entry.Value.Representation
                        == GardadexTransientPreviewRepresentation.TriangleMeshBatches
                        ? CreateMesh(graph, previewRegion.TriangleIds, batch, previewColor)
                        : CreateFace(graph, previewRegion.TriangleIds[batch.TriangleOffset], previewColor);
                    // A drawable that fails to add is not yet in stagedDrawables, so it is
                    // disposed here; the outer catch erases the earlier ones.
                    try
                    {
                        if (!AddTransient(drawable))
                        {
                            throw new GardadexTopologyValidationException(
                                "AutoCAD rejected a transient Gardadex material preview drawable.");
                        }
                    }
                    catch
                    {
                        drawable.Dispose();
                        throw;
                    }

                    stagedDrawables.Add(drawable);
                    drawables.Add(drawable);
                }

                staged.Add(
                    entry.Key,
                    new RegionPreview(previewRegion, previewColor, entry.Value, drawables));
            }

            // Construction time covers creating and adding drawables only; planning and the screen
            // refresh are excluded.
            build.Stop();
            refresh.Start();
            editor.UpdateScreen();
            refresh.Stop();
        }
        catch (Exception exception)
        {
            // Committed previews are untouched at this point, so erasing the staged drawables
            // restores the previous state. If that erase cannot be verified, the original error is
            // wrapped in an InvalidOperationException instead.
            build.Stop();
            if (!EraseDrawables(stagedDrawables))
            {
                throw new InvalidOperationException(
                    "Gardadex could not verify staged preview cleanup; painting must stop.",
                    exception);
            }
            throw new GardadexTopologyValidationException(
                "Preview could not be constructed. The previous preview and " +
                $"classifications were retained. {exception.Message}");
        }

        // Old drawables are retired only after their replacements are on screen. A failed
        // retirement also erases the staged drawables and throws.
        foreach (int regionNumber in staged.Keys)
        {
            if (_previewsByRegionNumber.TryGetValue(regionNumber, out RegionPreview? current)
                && !EraseDrawables(current.Drawables))
            {
                EraseDrawables(stagedDrawables);
                throw new InvalidOperationException(
                    "Gardadex could not verify previous preview retirement; painting must stop.");
            }
        }

        foreach (KeyValuePair<int, RegionPreview> entry in staged)
        {
            _previewsByRegionNumber[entry.Key] = entry.Value;
        }
        // Totals are recomputed over all committed previews rather than adjusted, because several
        // regions may have been replaced at once.
        PreviewFaceCount = _previewsByRegionNumber.Values.Sum(item => item.TriangleCount);
        PreviewTransientObjectCount = _previewsByRegionNumber.Values.Sum(item => item.Drawables.Count);
        // Mesh-represented regions have one drawable per batch, so this counts mesh batches.
        PreviewMeshBatchCount = _previewsByRegionNumber.Values
            .Where(item => item.Representation == GardadexTransientPreviewRepresentation.TriangleMeshBatches)
            .Sum(item => item.Drawables.Count);
        LastConstructionMilliseconds = build.Elapsed.TotalMilliseconds;
        LastScreenRefreshMilliseconds = refresh.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// An unknown region number is ignored, but the screen is still refreshed and the refresh time
    /// recorded.
    /// </summary>
    public void RemoveRegion(Editor editor, int regionNumber)
    {
        ThrowIfDisposed();
        if (editor is null) throw new ArgumentNullException(nameof(editor));
        RemoveRegionCore(regionNumber);
        var refresh = Stopwatch.StartNew();
        editor.UpdateScreen();
        refresh.Stop();
        LastScreenRefreshMilliseconds = refresh.Elapsed.TotalMilliseconds;
    }

    public bool Clear()
    {
        var succeeded = true;
        foreach (RegionPreview preview in _previewsByRegionNumber.Values)
        {
            // EraseDrawables is evaluated before the &&, so an earlier failure does not
            // short-circuit the erasing of later regions.
            succeeded = EraseDrawables(preview.Drawables) && succeeded;
        }

        // The dictionary is emptied even when some erases failed; the failure remains visible
        // through the return value and ClearSucceeded.
        _previewsByRegionNumber.Clear();
        PreviewFaceCount = 0;
        PreviewTransientObjectCount = 0;
        PreviewMeshBatchCount = 0;
        ClearSucceeded &= succeeded;
        return succeeded;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Clear's result is discarded here; a failed erase is still reported through
        // ClearSucceeded.
        Clear();
        _disposed = true;
    }

    /// <summary>
    /// Counters are adjusted only after a verified erase. On failure the entry stays committed and
    /// an exception is thrown.
    /// </summary>
    private void RemoveRegionCore(int regionNumber)
    {
        if (!_previewsByRegionNumber.TryGetValue(regionNumber, out RegionPreview? preview))
        {
            return;
        }

        if (!EraseDrawables(preview.Drawables))
        {
            throw new InvalidOperationException(
                "Gardadex could not verify preview removal; painting must stop.");
        }

        _previewsByRegionNumber.Remove(regionNumber);
        PreviewFaceCount -= preview.TriangleCount;
        PreviewTransientObjectCount -= preview.Drawables.Count;
        if (preview.Representation == GardadexTransientPreviewRepresentation.TriangleMeshBatches)
        {
            PreviewMeshBatchCount -= preview.Drawables.Count;
        }
    }

    /// <summary>
    /// Returns false if any erase returned false or threw. Every drawable is disposed regardless,
    /// so the list must not be drawn again after this call.
    /// </summary>
    private bool EraseDrawables(IReadOnlyList<Entity> drawables)
    {
        var succeeded = true;
        foreach (Entity drawable in drawables)
        {
            try
            {
                if (!TransientManager.CurrentTransientManager.EraseTransient(
                        drawable,
                        _viewportNumbers))
                {
                    succeeded = false;
                }
            }
            catch (Exception)
            {
                succeeded = false;
            }

            drawable.Dispose();
        }

        ClearSucceeded &= succeeded;
        return succeeded;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }

    /// <summary>
    /// Every preview drawable goes in top-most, in the sub drawing mode reserved by the
    /// constructor.
    /// </summary>
    private bool AddTransient(Entity drawable) =>
        TransientManager.CurrentTransientManager.AddTransient(
            drawable,
            TransientDrawingMode.TopMost,
            _subDrawingMode,
            _viewportNumbers);

    private static Face CreateFace(GardadexTinGraph graph, int triangleId, GardadexRuntimeColor color)
    {
        GardadexTriangle triangle = graph.Triangles[triangleId].Geometry;
        // Face takes four corners, so the third vertex is repeated to form a triangle; the four
        // flags make every edge visible.
        var face = new Face(
            ToPoint3d(triangle.First),
            ToPoint3d(triangle.Second),
            ToPoint3d(triangle.Third),
            ToPoint3d(triangle.Third),
            true,
            true,
            true,
            true);
        try
        {
            ApplyAppearance(face, color);
            return face;
        }
        catch
        {
            // Disposed here so an appearance failure does not leak the entity.
            face.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds one mesh from TriangleCount triangles starting at TriangleOffset in the region's
    /// triangle list. Vertices are not shared: each triangle appends three, and each face entry is
    /// the count 3 followed by their indices. For example, the second triangle adds vertices 3, 4
    /// and 5 and face entries 3, 3, 4, 5.
    /// </summary>
    private static SubDMesh CreateMesh(
        GardadexTinGraph graph,
        IReadOnlyList<int> triangleIds,
        GardadexTransientPreviewBatch batch,
        GardadexRuntimeColor color)
    {
        using var vertices = new Point3dCollection();
        var faces = new Int32Collection();
        for (int localIndex = 0; localIndex < batch.TriangleCount; localIndex++)
        {
            GardadexTriangle triangle =
                graph.Triangles[triangleIds[batch.TriangleOffset + localIndex]].Geometry;
            int first = vertices.Count;
            vertices.Add(ToPoint3d(triangle.First));
            vertices.Add(ToPoint3d(triangle.Second));
            vertices.Add(ToPoint3d(triangle.Third));
            faces.Add(3);
            faces.Add(first);
            faces.Add(first + 1);
            faces.Add(first + 2);
        }

        var mesh = new SubDMesh();
        try
        {
            // Smoothing level 0 keeps the flat triangles as given.
            mesh.SetSubDMesh(vertices, faces, 0);
            ApplyAppearance(mesh, color);
            return mesh;
        }
        catch
        {
            mesh.Dispose();
            throw;
        }
    }

    private static void ApplyAppearance(Entity drawable, GardadexRuntimeColor color)
    {
        drawable.Transparency = new Transparency(PreviewAlpha);
        // ByColor uses the true RGB color; any other method falls back to the color index.
        if (color.Method == ColorMethod.ByColor)
        {
            drawable.Color = Color.FromRgb(color.Red, color.Green, color.Blue);
        }
        else
        {
            drawable.ColorIndex = color.ColorIndex;
        }
    }

    private static Point3d ToPoint3d(GardadexPoint3 point) =>
        new(point.X, point.Y, point.Z);

    /// <summary>
    /// Region and color are kept so that a later SetRegion can rebuild this region when the planner
    /// changes its batches or representation.
    /// </summary>
    private sealed record RegionPreview(
        GardadexMaterialRegion Region,
        GardadexRuntimeColor Color,
        GardadexTransientPreviewPlan Plan,
        IReadOnlyList<Entity> Drawables)
    {
        internal int TriangleCount => Region.TriangleIds.Count;
        internal GardadexTransientPreviewRepresentation Representation => Plan.Representation;
    }
}
