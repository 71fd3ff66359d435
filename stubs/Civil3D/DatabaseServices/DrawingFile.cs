// Stand-in: the host program's drawing file, a small JSON document (not a DWG). Written for the stand-in only.
// { "layers": [ { "name": "C-FENC-POST", "color": 8 } ],            colour: an ACI number, or [r, g, b]
//   "entities": [ { "type": "Polyline", "handle": "1F0", "layer": "0", "closed": false,
//                   "points": [ [x, y, z], ... ], "bulges": [ 0, 0.5, ... ] } ] }
// Opened: Polyline (z of the first point is the elevation; bulges default to 0), Polyline3d, Line and Face (3DFACE), each with
// its handle (a new one when missing or taken) and layer (made when missing); a bare array is read as the entity list.
// Saved: every layer, then every entity of model space with its type, handle, layer and points, a closed flag when closed,
// and for a polyline its bulges, a poly-face mesh its faces (1-based vertex numbers), a block reference its block's name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Database
    {
        /// <summary>Opens the host program's JSON drawing file, or an empty drawing when path is null.</summary>
        public static Database OpenDrawing(string? path)
        {
            var database = new Database(true, true);
            if (path is null)
                return database;
            JsonNode? root = JsonNode.Parse(File.ReadAllText(path));
            var layers = (LayerTable)database.Find(database.LayerTableId.Handle.Value)!;
            foreach (JsonNode? layer in root is JsonObject ? root["layers"]?.AsArray() ?? new JsonArray() : new JsonArray())
            {
                JsonNode? color = layer!["color"];
                if (!layers.Has((string)layer["name"]!))
                    layers.Add(new LayerTableRecord
                    {
                        Name = (string)layer["name"]!,
                        Color = color is JsonArray rgb ? Color.FromRgb((byte)rgb[0]!, (byte)rgb[1]!, (byte)rgb[2]!) : Color.FromColorIndex(ColorMethod.ByAci, (short?)color ?? 7),
                    });
            }
            var model = (BlockTableRecord)database.Find(SymbolUtilityServices.GetBlockModelSpaceId(database).Handle.Value)!;
            JsonArray entities = root is JsonObject ? root["entities"]?.AsArray() ?? new JsonArray() : root!.AsArray();
            // The file's handles are kept: objects made on the way (3D polyline vertices) take handles after them.
            foreach (JsonNode? node in entities)
                if (long.TryParse((string?)node!["handle"], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long fileHandle))
                    database.nextHandle = Math.Max(database.nextHandle, fileHandle + 1);
            foreach (JsonNode? node in entities)
            {
                var json = (JsonObject)node!;
                string type = (string)json["type"]!;
                Point3d[] points = json["points"]?.AsArray().Select(Point).ToArray() ?? Array.Empty<Point3d>();
                bool closed = (bool?)json["closed"] ?? false;
                Entity? entity = type switch
                {
                    "Polyline" => NewPolyline(points, json["bulges"]?.AsArray().Select(bulge => (double)bulge!).ToArray(), closed),
                    "Polyline3d" => new Polyline3d(Poly3dType.SimplePoly, Collection(points), closed),
                    "Line" => new Line(points[0], points[1]),
                    "Face" => new Face(points[0], points[1], points[2], points[points.Length > 3 ? 3 : 2], true, true, true, true),
                    _ => null,
                };
                ReadOtherEntity(type, json, ref entity);
                entity = entity ?? throw new InvalidDataException("The drawing file holds an entity of unknown type " + type + ".");
                entity.Layer = (string?)json["layer"] ?? "0";
                if (!layers.Has(entity.Layer))
                    layers.Add(new LayerTableRecord { Name = entity.Layer });
                model.Append(entity, long.TryParse((string?)json["handle"], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handle) ? handle : 0);
            }
            return database;
        }

        /// <summary>Writes every layer and every entity of model space (type, handle, layer and points) as JSON.</summary>
        public void SaveDrawing(string path)
        {
            var layers = new JsonArray();
            foreach (ObjectId id in (LayerTable)Find(LayerTableId.Handle.Value)!)
            {
                var layer = (LayerTableRecord)id.Target!;
                layers.Add(new JsonObject
                {
                    ["name"] = layer.Name,
                    ["color"] = layer.Color.ColorMethod == ColorMethod.ByColor
                        ? new JsonArray(layer.Color.ColorValue.R, layer.Color.ColorValue.G, layer.Color.ColorValue.B)
                        : JsonValue.Create(layer.Color.ColorIndex),
                });
            }
            var entities = new JsonArray();
            foreach (ObjectId id in (BlockTableRecord)Find(SymbolUtilityServices.GetBlockModelSpaceId(this).Handle.Value)!)
            {
                var entity = (Entity)id.Target!;
                var json = new JsonObject
                {
                    ["type"] = entity.GetType().Name,
                    ["handle"] = entity.Handle.ToString(),
                    ["layer"] = entity.Layer,
                    ["points"] = new JsonArray(entity.DrawingPoints.Select(point => (JsonNode)new JsonArray(Number(point.X), Number(point.Y), Number(point.Z))).ToArray()),
                };
                if (entity is Curve { Closed: true })
                    json["closed"] = true;
                entity.WriteDrawing(json);
                entities.Add(json);
            }
            // One layer or entity a line, so a run reads line by line.
            File.WriteAllText(path, "{ \"layers\": [\n  " + string.Join(",\n  ", layers.Select(layer => layer!.ToJsonString()))
                + "\n],\n\"entities\": [\n  " + string.Join(",\n  ", entities.Select(entity => entity!.ToJsonString())) + "\n] }\n");
        }

        /// <summary>Reads an entity type this file does not know (the Civil 3D objects), leaving entity null when it is none of them.</summary>
        static partial void ReadOtherEntity(string type, JsonObject json, ref Entity? entity);

        private static Point3d Point(JsonNode? node)
        {
            JsonArray xyz = node!.AsArray();
            return new Point3d((double)xyz[0]!, (double)xyz[1]!, xyz.Count > 2 ? (double)xyz[2]! : 0);
        }

        /// <summary>The shortest text that reads back as the same double (.NET Framework's JSON writer gives 17 digits).</summary>
        internal static JsonNode Number(double value) => JsonNode.Parse(value.ToString("R", CultureInfo.InvariantCulture))!;

        private static Point3dCollection Collection(IEnumerable<Point3d> points)
        {
            var collection = new Point3dCollection();
            collection.AddRange(points);
            return collection;
        }

        private static Polyline NewPolyline(Point3d[] points, double[]? bulges, bool closed)
        {
            var polyline = new Polyline { Closed = closed, Elevation = points.Length > 0 ? points[0].Z : 0 };
            for (int index = 0; index < points.Length; index++)
                polyline.AddVertexAt(index, new Point2d(points[index].X, points[index].Y), bulges?[index] ?? 0, 0, 0);
            return polyline;
        }
    }

    public abstract partial class Entity
    {
        /// <summary>Adds what the drawing file keeps beyond type, handle, layer and points.</summary>
        internal virtual void WriteDrawing(JsonObject json)
        {
        }
    }

    public partial class Polyline
    {
        internal override void WriteDrawing(JsonObject json) => json["bulges"] = new JsonArray(Bulges.Select(Database.Number).ToArray());
    }

    public partial class PolyFaceMesh
    {
        internal override void WriteDrawing(JsonObject json) =>
            json["faces"] = new JsonArray(Faces.Select(face => (JsonNode)new JsonArray(face.Select(vertex => (JsonNode)vertex).ToArray())).ToArray());
    }

    public partial class BlockReference
    {
        internal override void WriteDrawing(JsonObject json) => json["block"] = ((BlockTableRecord?)BlockTableRecord.Target)?.Name;
    }
}
