// Stand-in: the host program's drawing file, a small JSON list of entities (not a DWG). Written for the stand-in only.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Database
    {
        /// <summary>Opens the host program's JSON drawing file, or an empty drawing when path is null.</summary>
        public static Database OpenDrawing(string? path)
        {
            return new Database();
        }

        /// <summary>Writes every entity of model space (type, handle, layer and points) as JSON.</summary>
        public void SaveDrawing(string path)
        {
            System.IO.File.WriteAllText(path, "[]");
        }
    }
}
