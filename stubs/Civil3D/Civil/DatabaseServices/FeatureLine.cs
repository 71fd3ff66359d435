// Stand-in for Civil 3D's feature line (Autodesk.Civil.DatabaseServices.FeatureLine): written from LanraLor's callers only.
// Its points are PI points or elevation points, in order; each point carries the bulge of the segment that starts at it, so
// GetBulge takes an index over all points. A curve runs between two points with no elevation point on it.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public partial class FeatureLine : Curve
    {
        private readonly List<(Point3d Point, bool IsPI, double Bulge)> points = new List<(Point3d, bool, double)>();

        internal override string DxfName => "AECC_FEATURE_LINE";

        public int CurvesCount => Enumerable.Range(0, SegmentCount).Count(segment => points[segment].Bulge != 0d);

        private int SegmentCount => points.Count < 2 ? 0 : Closed ? points.Count : points.Count - 1;

        /// <summary>Stand-in only: appends a point; bulge belongs to the segment from this point to the next.</summary>
        public void AddPoint(Point3d point, bool isPI = true, double bulge = 0d)
        {
            points.Add((point, isPI, bulge));
        }

        /// <summary>PI points, elevation points, or all of them; the linearization points are all the points.</summary>
        public Point3dCollection GetPoints(FeatureLinePointType type)
        {
            var collection = new Point3dCollection();
            foreach (var item in points.Where(item =>
                type == FeatureLinePointType.PIPoint ? item.IsPI :
                type == FeatureLinePointType.ElevationPoint ? !item.IsPI : true))
            {
                collection.Add(item.Point);
            }

            return collection;
        }

        public double GetBulge(int index)
        {
            if (index < 0 || index >= SegmentCount)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return points[index].Bulge;
        }

        /// <summary>The plan radius of the curve with this ordinal, from its chord and bulge.</summary>
        public double GetCurveRadius(int curveIndex)
        {
            int[] curves = Enumerable.Range(0, SegmentCount).Where(segment => points[segment].Bulge != 0d).ToArray();
            if (curveIndex < 0 || curveIndex >= curves.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(curveIndex));
            }

            int segment = curves[curveIndex];
            Point3d start = points[segment].Point, end = points[(segment + 1) % points.Count].Point;
            double chord = Math.Sqrt(Math.Pow(end.X - start.X, 2) + Math.Pow(end.Y - start.Y, 2));
            double bulge = Math.Abs(points[segment].Bulge);
            return chord * (1 + bulge * bulge) / (4 * bulge);
        }

        /// <summary>Explodes to one transient lightweight polyline through all the points, with the same bulges.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            var polyline = new Polyline();
            for (int index = 0; index < points.Count; index++)
            {
                polyline.AddVertexAt(index, new Point2d(points[index].Point.X, points[index].Point.Y), points[index].Bulge, 0d, 0d);
            }

            polyline.Closed = Closed;
            polyline.Layer = Layer;
            entitySet.Add(polyline);
        }
    }
}
