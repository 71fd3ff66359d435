/*
 * Shows triangles of a TIN graph as temporary semi-transparent filled faces in AutoCAD's transient
 * graphics, without adding anything to the drawing database. The constructor reserves a free
 * sub-drawing mode. AddRegion creates one Face per triangle, keeps it and registers it with the
 * transient manager. Clear erases and disposes every kept face, continuing past failures and
 * recording them in ClearSucceeded. Dispose runs Clear once and blocks later AddRegion calls.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using LanraLor.Gardadex.Core.Classification;
using LanraLor.Gardadex.Core.Topology;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

internal sealed class GardadexTransientFacePreview : IDisposable
{
    private const short CommonFillPreviewColor = 30;
    private const byte CommonFillPreviewAlpha = 96;

    /// <summary>
    /// Holds every face created, including one AutoCAD rejected, so Clear can erase and dispose all
    /// of them.
    /// </summary>
    private readonly List<Face> _drawables = [];
    /// <summary>
    /// Never filled; the same empty collection is passed to every allocate, add and erase call.
    /// </summary>
    private readonly IntegerCollection _viewportNumbers = [];
    private readonly int _subDrawingMode;
    private bool _disposed;

    public GardadexTransientFacePreview()
    {
        int subDrawingMode = 0;
        // A return of 0 means AutoCAD had no free sub-drawing mode, so no preview can be drawn.
        if (TransientManager.CurrentTransientManager.GetFreeSubDrawingMode(
                TransientDrawingMode.DirectShortTerm,
                _viewportNumbers,
                ref subDrawingMode) == 0)
        {
            throw new GardadexTopologyValidationException(
                "AutoCAD could not allocate a transient preview drawing mode.");
        }

        _subDrawingMode = subDrawingMode;
    }

    public int PreviewFaceCount => _drawables.Count;

    /// <summary>
    /// Sticky flag: becomes false after any Clear with a failed erase and never returns to true.
    /// </summary>
    public bool ClearSucceeded { get; private set; } = true;

    public void AddRegion(
        Editor editor,
        GardadexTinGraph graph,
        IReadOnlyList<int> triangleIds)
    {
        if (_disposed)
            throw new ObjectDisposedException(GetType().FullName);

        if (editor == null)
            throw new ArgumentNullException(nameof(editor));
        if (graph == null)
            throw new ArgumentNullException(nameof(graph));
        if (triangleIds == null)
            throw new ArgumentNullException(nameof(triangleIds));

        foreach (int triangleId in triangleIds)
        {
            GardadexTriangle triangle = graph.Triangles[triangleId].Geometry;
            // The fourth vertex repeats the third, so the four-corner Face renders as a triangle;
            // the four true values make every edge visible.
            var face = new Face(
                ToPoint3d(triangle.First),
                ToPoint3d(triangle.Second),
                ToPoint3d(triangle.Third),
                ToPoint3d(triangle.Third),
                true,
                true,
                true,
                true);
            face.ColorIndex = CommonFillPreviewColor;
            face.Transparency = new Transparency(CommonFillPreviewAlpha);
            // Stored before AddTransient so a rejected face is still disposed by Clear; faces
            // accepted earlier in the loop stay on screen after the throw.
            _drawables.Add(face);

            if (!TransientManager.CurrentTransientManager.AddTransient(
                    face,
                    TransientDrawingMode.DirectShortTerm,
                    _subDrawingMode,
                    _viewportNumbers))
            {
                throw new GardadexTopologyValidationException(
                    "AutoCAD rejected a transient COMMON_FILL preview face.");
            }
        }

        // Reached only when every face was accepted; an empty triangle list still refreshes the
        // screen.
        editor.UpdateScreen();
    }

    public bool Clear()
    {
        bool clearSucceeded = true;

        foreach (Face face in _drawables)
        {
            try
            {
                // A false result or an exception marks failure, but the loop continues so each
                // face is still disposed.
                if (!TransientManager.CurrentTransientManager.EraseTransient(
                        face,
                        _viewportNumbers))
                {
                    clearSucceeded = false;
                }
            }
            catch (System.Exception)
            {
                clearSucceeded = false;
            }

            face.Dispose();
        }

        _drawables.Clear();
        // The return value reflects only this call, while the property keeps any earlier failure.
        ClearSucceeded &= clearSucceeded;
        return clearSucceeded;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Erase failures are ignored here but remain visible through ClearSucceeded.
        _ = Clear();
        _disposed = true;
    }

    private static Point3d ToPoint3d(GardadexPoint3 point)
    {
        return new Point3d(point.X, point.Y, point.Z);
    }
}
