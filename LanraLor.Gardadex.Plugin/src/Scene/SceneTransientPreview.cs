/*
 * Draws scene previews as short-term transient graphics in one sub-drawing mode, allocated at
 * construction, without adding anything to the drawing database. Meshes, solids and bollard
 * cylinders are added one drawable at a time. Each accepted drawable is kept in a list; a rejected
 * one is disposed at once, and the add throws. Clear, also run by Dispose, erases and disposes
 * everything kept, and does this only once.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using System.Threading;
using Autodesk.AutoCAD.Geometry;

namespace LanraLor.Gardadex.Plugin.Features.Scene;

internal sealed class SceneTransientPreview : IDisposable
{
    private readonly int mode;
    /// <summary>
    /// These are the owned drawables shown so far; their count also drives the mesh progress
    /// checkpoint.
    /// </summary>
    private readonly List<Drawable> drawables = [];
    private readonly IntegerCollection viewports = [];
    private bool cleared;

    internal SceneTransientPreview()
    {
        var allocatedMode = 0;
        // A zero return means no mode was allocated, so construction throws.
        if (TransientManager.CurrentTransientManager.GetFreeSubDrawingMode(TransientDrawingMode.DirectShortTerm, viewports, ref allocatedMode) == 0)
            throw new InvalidOperationException("A scene preview could not be allocated.");
        mode = allocatedMode;
    }

    internal void Show(Core.Scene.FencePlan plan, CancellationToken token, Action<int> checkpoint) =>
        ShowMeshes(plan.Meshes, token, checkpoint);

    internal void Show(Core.Scene.GuardrailPlan plan, CancellationToken token, Action<int> checkpoint) =>
        ShowMeshes(plan.Meshes, token, checkpoint);

    /// <summary>
    /// Riprap plans are first split into meshes by ChunkMeshes, with 256 passed as its argument.
    /// </summary>
    internal void Show(Core.Scene.RiprapPlan plan, CancellationToken token, Action<int> checkpoint) =>
        ShowMeshes(Core.Scene.RiprapGeometry.ChunkMeshes(plan, 256), token, checkpoint);

    internal void ShowSolids(IEnumerable<Solid3d> solids)
    {
        foreach (var solid in solids)
        {
            var added = false;
            try
            {
                added = TransientManager.CurrentTransientManager.AddTransient(solid, TransientDrawingMode.DirectShortTerm, mode, viewports);
                if (!added) throw new InvalidOperationException("AutoCAD could not display the scene preview.");
                drawables.Add(solid);
            }
            finally
            {
                // A solid that was not added is disposed here, so the caller gives up ownership of
                // each solid the loop reaches.
                if (!added) solid.Dispose();
            }
        }
    }

    internal void ShowBollards(IEnumerable<Core.Scene.BollardPart> parts)
    {
        foreach (var part in parts)
        {
            // Role BOLLARD draws in color index 1; any other role, including null, draws in color
            // index 8.
            var color = part.Role == "BOLLARD" ? (short)1 : (short)8;
            var lower = new Point3d[16];
            var upper = new Point3d[16];
            for (var index = 0; index < 16; index++)
            {
                // There are sixteen rim points per ring. For index 4 the angle is 2π·4/16 = π/2,
                // which gives the point (X, Y + Radius).
                var angle = 2 * Math.PI * index / 16;
                lower[index] = new Point3d(
                    part.Centre.X + (part.Radius * Math.Cos(angle)),
                    part.Centre.Y + (part.Radius * Math.Sin(angle)),
                    part.Bottom);
                upper[index] = new Point3d(lower[index].X, lower[index].Y, part.Top);
            }
            for (var index = 0; index < 16; index++)
                AddFace(lower[index], lower[(index + 1) % 16], upper[(index + 1) % 16], upper[index], color);
            // Each cap is one quad on the first four rim points; the bottom cap is listed in
            // reverse order, so it faces the other way.
            AddFace(upper[0], upper[1], upper[2], upper[3], color);
            AddFace(lower[3], lower[2], lower[1], lower[0], color);
        }
    }

    private void AddFace(Point3d one, Point3d two, Point3d three, Point3d four, short color)
    {
        var face = new Face(one, two, three, four, true, true, true, true) { ColorIndex = color };
        var added = false;
        try
        {
            added = TransientManager.CurrentTransientManager.AddTransient(face, TransientDrawingMode.DirectShortTerm, mode, viewports);
            if (!added) throw new InvalidOperationException("AutoCAD could not display the scene preview.");
            drawables.Add(face);
        }
        finally
        {
            if (!added) face.Dispose();
        }
    }

    private void ShowMeshes(IReadOnlyList<Core.Scene.SceneMesh> meshes, CancellationToken token, Action<int> checkpoint)
    {
        foreach (var mesh in meshes)
        {
            Point3d Point(int index)
            {
                var vertex = mesh.Vertices[index];
                return new Point3d(vertex.X, vertex.Y, vertex.Z);
            }
            foreach (var indices in mesh.Faces)
            {
                // Cancellation is checked per face; faces already shown stay visible until Clear.
                token.ThrowIfCancellationRequested();
                var face = new Face(
                    Point(indices[0]), Point(indices[1]), Point(indices[2]),
                    Point(indices.Length == 4 ? indices[3] : indices[2]),
                    true, true, true, true);
                face.ColorIndex = 3;
                var added = false;
                try
                {
                    added = TransientManager.CurrentTransientManager.AddTransient(face, TransientDrawingMode.DirectShortTerm, mode, viewports);
                    if (!added) throw new InvalidOperationException("AutoCAD could not display the scene preview.");
                    drawables.Add(face);
                }
                finally
                {
                    if (!added) face.Dispose();
                }
                // This uses the total drawable count, including earlier solids or bollards, so the
                // callback fires at 100, 200 and so on.
                if (drawables.Count % 100 == 0) checkpoint(drawables.Count);
            }
        }
    }

    internal bool Clear()
    {
        // Repeated calls return true and touch nothing.
        if (cleared) return true;
        var success = true;
        foreach (var drawable in drawables)
        {
            // A false erase or an exception marks failure, but the loop continues so every
            // drawable is still disposed.
            try { success &= TransientManager.CurrentTransientManager.EraseTransient(drawable, viewports); }
            catch (Exception) { success = false; }
            finally
            {
                drawable?.Dispose();
            }
        }
        drawables.Clear();
        cleared = true;
        return success;
    }

    public void Dispose() => Clear();
}
