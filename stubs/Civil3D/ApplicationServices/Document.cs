// Stand-in for an open AutoCAD drawing (Autodesk.AutoCAD.ApplicationServices.Document): written from LanraLor's callers only.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed partial class Document
    {
        public Document(Database database)
        {
            Database = database;
            Editor = new Editor(this);
        }

        public Database Database { get; }

        public Editor Editor { get; }
    }
}
