// Stand-in: the Civil 3D objects of the host program's drawing file (see DrawingFile.cs). Written for the stand-in only.
//   { "type": "TinSurface", "name": "FG", "visible": true, "triangles": [ [ [x, y, z], [x, y, z], [x, y, z] ], ... ], "hidden": [ 3, ... ] }
//   { "type": "FeatureLine", "closed": false, "points": [ [x, y, z], ... ], "pi": [ true, false, ... ], "bulges": [ 0, 0.5, ... ] }
// "hidden" lists the numbers (from 0) of hidden triangles; "pi" marks PI points (elevation points are false) and "bulges" gives the
// bulge of the segment starting at each point: both default to true and 0, and "visible" to true.
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Database
    {
        static partial void ReadOtherEntity(string type, JsonObject json, ref Entity? entity)
        {
            if (type == "TinSurface")
            {
                var surface = new TinSurface { Name = (string?)json["name"] ?? string.Empty, Visible = (bool?)json["visible"] ?? true };
                int[] hidden = json["hidden"]?.AsArray().Select(index => (int)index!).ToArray() ?? new int[0];
                JsonArray triangles = json["triangles"]?.AsArray() ?? new JsonArray();
                for (int index = 0; index < triangles.Count; index++)
                {
                    Point3d[] corners = triangles[index]!.AsArray().Select(Point).ToArray();
                    surface.AddTriangle(corners[0], corners[1], corners[2], hidden.Contains(index));
                }
                entity = surface;
            }
            else if (type == "FeatureLine")
            {
                var featureLine = new FeatureLine { Closed = (bool?)json["closed"] ?? false };
                Point3d[] points = json["points"]?.AsArray().Select(Point).ToArray() ?? new Point3d[0];
                for (int index = 0; index < points.Length; index++)
                    featureLine.AddPoint(points[index], (bool?)json["pi"]?[index] ?? true, (double?)json["bulges"]?[index] ?? 0);
                entity = featureLine;
            }
        }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public partial class TinSurface
    {
        internal override void WriteDrawing(JsonObject json)
        {
            TinSurfaceTriangle[] all = GetTriangles(true);
            json["name"] = Name;
            json["visible"] = Visible;
            json["triangles"] = new JsonArray(all.Select(triangle => (JsonNode)new JsonArray(
                new[] { triangle.Vertex1, triangle.Vertex2, triangle.Vertex3 }.Select(vertex => (JsonNode)new JsonArray(vertex.Location.X, vertex.Location.Y, vertex.Location.Z)).ToArray())).ToArray());
            json["hidden"] = new JsonArray(Enumerable.Range(0, all.Length).Where(index => all[index].IsHidden).Select(index => (JsonNode)index).ToArray());
        }
    }

    public partial class FeatureLine
    {
        internal override System.Collections.Generic.IEnumerable<Point3d> DrawingPoints => points.Select(item => item.Point);

        internal override void WriteDrawing(JsonObject json)
        {
            json["pi"] = new JsonArray(points.Select(item => (JsonNode)item.IsPI).ToArray());
            json["bulges"] = new JsonArray(points.Select(item => (JsonNode)item.Bulge).ToArray());
        }
    }
}
