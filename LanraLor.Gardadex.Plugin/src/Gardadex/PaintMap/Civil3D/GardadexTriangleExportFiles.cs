namespace LanraLor.Gardadex.Plugin.Features.Gardadex.PaintMap.Civil3D;

internal static class GardadexTriangleExportFiles
{
    /// <summary>
    /// The export sits beside the saved drawing: C:\Jobs\Site.dwg exports to
    /// C:\Jobs\Site-GardadexTriangles.dwg.
    /// </summary>
    public static string ForSavedDrawing(string drawingPath)
    {
        if (string.IsNullOrWhiteSpace(drawingPath))
            throw new InvalidOperationException("The saved drawing has no file name.");
        return Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(drawingPath)) ?? string.Empty,
            Path.GetFileNameWithoutExtension(drawingPath) + "-GardadexTriangles.dwg");
    }

    /// <summary>
    /// Has the drawing written to a temporary file in the destination folder, then moves it to the
    /// first free name (Site-GardadexTriangles.dwg, then "... (2).dwg" and so on), so an existing
    /// export is never replaced. Returns the path written.
    /// </summary>
    public static string WriteNew(string destination, Action<string> writeTemporary)
    {
        string fullPath = Path.GetFullPath(destination);
        string folder = Path.GetDirectoryName(fullPath) ?? string.Empty;
        string temporary = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            writeTemporary(temporary);
            if (!File.Exists(temporary))
                throw new InvalidOperationException("The export drawing was not written.");
            string name = Path.GetFileNameWithoutExtension(fullPath);
            string extension = Path.GetExtension(fullPath);
            string target = fullPath;
            for (int number = 2; File.Exists(target); number++)
                target = Path.Combine(folder, $"{name} ({number}){extension}");
            // Move refuses an existing target, so a file created meanwhile is not overwritten.
            File.Move(temporary, target);
            return target;
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
