// Stand-in for AutoCAD's poly-face mesh (PolyFaceMesh, PolyFaceMeshVertex, FaceRecord) and SubDMesh: written from LanraLor's callers only.
// Vertices and face records are objects of their own, appended once the mesh is in a database; enumerating the mesh gives their ids in order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class PolyFaceMesh : Entity, IEnumerable
    {
        private readonly List<ObjectId> items = new List<ObjectId>();

        internal override string DxfName => "POLYLINE";

        internal override IEnumerable<Point3d> DrawingPoints => Items<PolyFaceMeshVertex>().Select(vertex => vertex.Position);

        /// <summary>Each face record's four 1-based vertex numbers (0 for an unused fourth), for the drawing file.</summary>
        internal IEnumerable<short[]> Faces => Items<FaceRecord>().Select(face => Enumerable.Range(0, 4).Select(i => face.GetVertexAt(i)).ToArray());

        public ObjectId AppendVertex(PolyFaceMeshVertex vertexToAppend) => Append(vertexToAppend);

        public ObjectId AppendFaceRecord(FaceRecord faceRecord) => Append(faceRecord);

        public IEnumerator GetEnumerator() => items.Where(id => !id.IsErased).GetEnumerator();

        private ObjectId Append(Entity item)
        {
            Database database = ObjectId.Database ?? throw new InvalidOperationException("eNoDatabase");
            database.TopTransaction?.Track(this);
            ObjectId id = database.Add(item, ObjectId);
            items.Add(id);
            return id;
        }

        private IEnumerable<T> Items<T>()
            where T : Entity => items.Where(id => !id.IsErased).Select(id => id.Target).OfType<T>();
    }

    public partial class PolyFaceMeshVertex : Entity
    {
        public PolyFaceMeshVertex(Point3d position)
        {
            Position = position;
        }

        public Point3d Position { get; set; }

        internal override string DxfName => "VERTEX";
    }

    public partial class FaceRecord : Entity
    {
        private readonly short[] vertices;

        public FaceRecord(short vertex0, short vertex1, short vertex2, short vertex3)
        {
            vertices = new[] { vertex0, vertex1, vertex2, vertex3 };
        }

        internal override string DxfName => "VERTEX";

        public short GetVertexAt(int faceIndex) => vertices[faceIndex];
    }

    /// <summary>A subdivision mesh; only shown as a transient by the callers, so it keeps nothing.</summary>
    public partial class SubDMesh : Entity
    {
        internal override string DxfName => "MESH";

        public void SetSubDMesh(Point3dCollection vertexArray, Int32Collection indexArray, int smoothLevel)
        {
        }
    }
}
