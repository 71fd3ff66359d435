// Stand-in for AutoCAD's geometry collections (Point3dCollection, IntegerCollection, Int32Collection): written from LanraLor's callers only.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class Point3dCollection : List<Point3d>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public partial class IntegerCollection : List<int>
    {
    }

    public partial class Int32Collection : List<int>
    {
    }
}
