// Stand-in for Civil 3D's drawing-level object (Autodesk.Civil.ApplicationServices.CivilDocument): written from LanraLor's callers only.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.ApplicationServices
{
    public sealed partial class CivilDocument
    {
        private readonly Database database;

        private CivilDocument(Database database)
        {
            this.database = database;
        }

        public static CivilDocument GetCivilDocument(Database database)
        {
            return new CivilDocument(database ?? throw new System.ArgumentNullException(nameof(database)));
        }

        /// <summary>The surfaces of the drawing: every TIN surface of model space, in drawing order.</summary>
        public ObjectIdCollection GetSurfaceIds()
        {
            var ids = new System.Collections.Generic.List<ObjectId>();
            using (Transaction transaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in modelSpace)
                {
                    // Only TIN surfaces are kept here; Civil 3D's GetSurfaceIds also lists the
                    // drawing's other surface kinds, such as grid and volume surfaces.
                    if (transaction.GetObject(id, OpenMode.ForRead) is TinSurface)
                    {
                        ids.Add(id);
                    }
                }

                transaction.Commit();
            }

            return new ObjectIdCollection(ids.ToArray());
        }
    }
}
