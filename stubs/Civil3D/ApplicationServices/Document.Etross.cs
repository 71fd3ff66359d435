// Stand-in for the drawing's file name (Autodesk.AutoCAD.ApplicationServices.Document.Name): written from LanraLor's callers only.
namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed partial class Document
    {
        /// <summary>The drawing's full file name; a drawing never saved keeps AutoCAD's default name.</summary>
        public string Name { get; set; } = "Drawing1.dwg";
    }
}
