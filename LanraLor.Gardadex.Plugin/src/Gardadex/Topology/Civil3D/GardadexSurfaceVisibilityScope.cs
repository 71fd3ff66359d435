/*
 * Temporarily hides a Civil 3D TIN surface and puts back the visibility it had before. Hide
 * records the current state, writes false, regenerates the view and reads the state again to
 * confirm; if any step fails, it tries to restore before rethrowing. Restore and Dispose share the
 * recorded value and the IsRestored flag, so a completed restore is never repeated.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using LanraLor.Gardadex.Core.Topology;
using System;
namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

/// <summary>Owns a selected surface's temporary topology visibility and always restores it.</summary>
internal sealed class GardadexSurfaceVisibilityScope : IDisposable {
    private readonly Document _document;
    private readonly ObjectId _surfaceId;
    private bool _disposed;

    private GardadexSurfaceVisibilityScope(Document document, ObjectId surfaceId, bool originalVisibility) {
        _document = document;
        _surfaceId = surfaceId;
        OriginalVisibility = originalVisibility;
    }

    /// <summary>Gets the visibility recorded before suppression.</summary>
    public bool OriginalVisibility { get; }

    /// <summary>Gets a value indicating whether visibility has been restored.</summary>
    public bool IsRestored { get; private set; }

    /// <summary>Suppresses a TIN surface until the returned scope is disposed.</summary>
    public static GardadexSurfaceVisibilityScope Hide(Document document, ObjectId surfaceId) {
        if (document == null) throw new ArgumentNullException(nameof(document));
        // The value is read before any write so that Restore has the true prior state to go back
        // to.
        var original = ReadVisibility(document.Database, surfaceId);
        var scope = new GardadexSurfaceVisibilityScope(document, surfaceId, original);
        try {
            WriteVisibility(document.Database, surfaceId, false);
            document.Editor.Regen();
            // A surface that still reads as visible after Regen counts as a failure, so control
            // goes to the catch block, which restores it.
            if (ReadVisibility(document.Database, surfaceId))
                throw new GardadexTopologyValidationException("Civil 3D did not suppress the selected TIN surface.");
            return scope;
        } catch (Exception suppressionFailure) {
            try {
                // If restoring also fails, both messages are joined in one new exception;
                // otherwise the bare throw rethrows the original error with its stack trace.
                scope.Restore();
            } catch (Exception restoreFailure) {
                throw new GardadexTopologyValidationException(
                    "TIN suppression failed and its original visibility could not be restored. " +
                    suppressionFailure.Message + " Restoration failure: " + restoreFailure.Message);
            }
            throw;
        }
    }

    /// <summary>Reads a live surface's current visibility without changing it.</summary>
    internal static bool IsVisible(Database database, ObjectId surfaceId) =>
        ReadVisibility(database, surfaceId);

    /// <summary>Restores the recorded visibility when it has not already been restored.</summary>
    public void Restore() {
        // If the first restore succeeded, later calls do nothing, so an explicit Restore followed
        // by Dispose writes only once.
        if (IsRestored) return;
        WriteVisibility(_document.Database, _surfaceId, OriginalVisibility);
        _document.Editor.Regen();
        // The exception is thrown before IsRestored is set, so a later Restore or Dispose tries
        // again.
        if (ReadVisibility(_document.Database, _surfaceId) != OriginalVisibility)
            throw new GardadexTopologyValidationException("Civil 3D did not restore the selected TIN surface's original visibility.");
        IsRestored = true;
    }

    public void Dispose() {
        if (_disposed) return;
        // _disposed is set only after Restore returns, so if Restore throws, a second Dispose
        // retries it.
        Restore();
        _disposed = true;
    }

    private static bool ReadVisibility(Database database, ObjectId surfaceId) {
        using var tr = database.TransactionManager.StartOpenCloseTransaction();
        // The cast throws InvalidCastException when the id refers to anything other than a
        // TinSurface.
        var surface = (TinSurface)tr.GetObject(surfaceId, OpenMode.ForRead);
        var visible = surface.Visible;
        tr.Commit();
        return visible;
    }

    private static void WriteVisibility(Database database, ObjectId surfaceId, bool visible) {
        using var tr = database.TransactionManager.StartTransaction();
        var surface = (TinSurface)tr.GetObject(surfaceId, OpenMode.ForWrite);
        // The assignment is skipped when the surface already has the target value.
        if (surface.Visible != visible)
            surface.Visible = visible;
        tr.Commit();
    }
}
