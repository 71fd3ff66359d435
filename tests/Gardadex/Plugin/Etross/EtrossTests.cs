/*
 * Drives the ETROSS paint-materials command end to end inside the Civil 3D test host. Scripted
 * answers are fed through the editor's input, and the prompts are read back from a captured output
 * writer. Each test works on the drawing opened by the constructor, which holds the TIN surface,
 * the boundary rectangle and the divider feature line, and gets its own temporary folder that is
 * removed on disposal. Other tests call the TIN reader, geometry reader, face writer and palette
 * store directly on that same drawing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using LanraLor.Gardadex.Core.Materials;
using LanraLor.Gardadex.Core.PaintMap;
using LanraLor.Gardadex.Core.Topology;
using LanraLor.Gardadex.Plugin.Features.Gardadex.Materials.Civil3D;
using LanraLor.Gardadex.Plugin.Features.Gardadex.PaintMap;
using LanraLor.Gardadex.Plugin.Features.Gardadex.PaintMap.Civil3D;
using LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;
using LanraLor.Host.Abstractions;
using LanraLor.Host.Core.Execution;
using LanraLor.Host.Plugin;
using LanraLor.Tests.HostPlugin;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LanraLor.Tests.Gardadex.Plugin.Etross
{
    /// <summary>
    /// ETROSS behind the licence check, on a 20 x 10 TIN of 16 triangles (5 x 5 squares split on
    /// their rising diagonals) whose boundary is a closed polyline, split at x = 11 by a feature
    /// line into a left and a right region of 8 triangles each.
    /// </summary>
    [Collection(Civil3DHostCollection.Name)]
    public sealed class EtrossTests : IDisposable
    {
        /// <summary>
        /// Picks at (3.5, 1) and (13.5, 1) fall well inside the left and right regions. (11, 3)
        /// lies on the divider and must be refused as a region pick.
        /// </summary>
        private const string Left = "3.5,1", Right = "13.5,1", OnDivider = "11,3";
        /// <summary>
        /// Receives everything the command writes to the editor, so tests can search its prompts
        /// and messages.
        /// </summary>
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// A unique name per test instance keeps export files from different runs apart.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "etross-" + Guid.NewGuid().ToString("N"));
        private readonly Document Document;
        private readonly ObjectId Surface, Rectangle, Divider;

        public EtrossTests()
        {
            Editor.Output = output;
            Directory.CreateDirectory(folder);
            // xUnit runs this constructor for each test, so every test works on the document
            // opened here with its own freshly added objects.
            Document = Application.DocumentManager.Open(null);
            Application.SetSystemVariable("DWGTITLED", 0);
            var surface = new TinSurface { Name = "FG" };
            // x takes the values 0, 5, 10 and 15 and y takes 0 and 5, giving eight 5 × 5 squares.
            // Each square is split along its diagonal from (x, y) to (x + 5, y + 5).
            for (int x = 0; x < 20; x += 5)
            {
                for (int y = 0; y < 10; y += 5)
                {
                    surface.AddTriangle(P(x, y), P(x + 5, y), P(x + 5, y + 5));
                    surface.AddTriangle(P(x, y), P(x + 5, y + 5), P(x, y + 5));
                }
            }

            var rectangle = new Polyline { Closed = true };
            foreach (var (x, y) in new[] { (0, 0), (20, 0), (20, 10), (0, 10) })
                rectangle.AddVertexAt(rectangle.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
            // The middle point at (11, 5) is added with isPI false, so the divider has two PI
            // points with one elevation point between them.
            var divider = new FeatureLine();
            divider.AddPoint(P(11, 0));
            divider.AddPoint(P(11, 5), isPI: false);
            divider.AddPoint(P(11, 10));
            (Surface, Rectangle, Divider) = (Add(surface), Add(rectangle), Add(divider));
        }

        public void Dispose()
        {
            // Resets the editor streams so that a later test does not read leftover answers or
            // write into this test's output.
            Editor.Input = TextReader.Null;
            Editor.Output = TextWriter.Null;
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Elevation is x / 10, so the surface rises steadily eastward.
        /// </summary>
        private static Point3d P(double x, double y) => new Point3d(x, y, x / 10);

        /// <summary>
        /// Appends the entity to model space in its own committed transaction and returns its id.
        /// That id's handle later answers selection prompts.
        /// </summary>
        private ObjectId Add(Entity entity)
        {
            using Transaction transaction = Document.Database.TransactionManager.StartTransaction();
            var table = (BlockTable)transaction.GetObject(Document.Database.BlockTableId, OpenMode.ForRead);
            var model = (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            ObjectId id = model.AppendEntity(entity);
            transaction.AddNewlyCreatedDBObject(entity, true);
            transaction.Commit();
            return id;
        }

        /// <summary>
        /// Joins handles with spaces, the form a scripted selection answer takes here.
        /// </summary>
        private static string Handles(params ObjectId[] ids) => string.Join(" ", ids.Select(id => id.Handle.ToString()));

        /// <summary>Answers the surface prompt and dialog, the selection and the setup dialog, then the rest.</summary>
        private ToolResult Run(params string[] answers) => RunScript(new[] { "", "", Handles(Rectangle, Divider), "" }.Concat(answers));

        private ToolResult RunScript(IEnumerable<string> lines)
        {
            // Every answer goes on its own line, with a final newline so that the last answer is
            // read like the others.
            Editor.Input = new StringReader(string.Join("\n", lines) + "\n");
            var tool = new InstalledTool("et.gardadex", "et.gardadex.paint-materials", "ETROSS", "et.gardadex", new Version(1, 0));
            // The lease supplies the progress reporter and cancellation token for the context, and
            // it is disposed once the run returns.
            using var lease = new NativeExecutionProgressLease(tool.ModuleId, tool.ToolId, "corr-etross", null);
            return GardadexPaintMapCommand.RunProduction(
                new ToolExecutionContext(tool, "corr-etross", NullLogger.Instance, null, lease.Progress, lease.CancellationToken));
        }

        /// <summary>
        /// Counts 3D faces in model space by layer, collects every layer name and reads whether the
        /// surface is visible, all in a read-only open-close transaction.
        /// </summary>
        private (Dictionary<string, int> Faces, HashSet<string> Layers, bool SurfaceVisible) Drawing()
        {
            using Transaction transaction = Document.Database.TransactionManager.StartOpenCloseTransaction();
            var table = (BlockTable)transaction.GetObject(Document.Database.BlockTableId, OpenMode.ForRead);
            var model = (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            var faces = model.Cast<ObjectId>().Select(id => transaction.GetObject(id, OpenMode.ForRead)).OfType<Face>()
                .GroupBy(face => face.Layer).ToDictionary(group => group.Key, group => group.Count());
            var layers = (LayerTable)transaction.GetObject(Document.Database.LayerTableId, OpenMode.ForRead);
            var names = new HashSet<string>(layers.Cast<ObjectId>().Select(id => ((LayerTableRecord)transaction.GetObject(id, OpenMode.ForRead)).Name));
            return (faces, names, ((TinSurface)transaction.GetObject(Surface, OpenMode.ForRead)).Visible);
        }

        /// <summary>
        /// Reads the layer's ACI colour index. The LayerTable indexer throws if no layer has that
        /// name.
        /// </summary>
        private short LayerColor(string name)
        {
            using Transaction transaction = Document.Database.TransactionManager.StartOpenCloseTransaction();
            var layers = (LayerTable)transaction.GetObject(Document.Database.LayerTableId, OpenMode.ForRead);
            return ((LayerTableRecord)transaction.GetObject(layers[name], OpenMode.ForRead)).Color.ColorIndex;
        }

        [Fact]
        public void PaintsTwoRegionsWithTwoMaterialsAndWritesTheirFacesOnTheMaterialLayers()
        {
            // The answers choose GRAVEL, pick the left region, switch material, choose WATER, pick
            // the right region, finish and confirm, then give an empty answer to the export
            // question.
            ToolResult result = Run("GRAVEL", Left, "Material", "WATER", Right, "Finish", "Yes", "");

            Assert.Equal(ToolOutcome.Succeeded, result.Outcome);
            Assert.Equal("Gardadex created 16 3DFaces from 16 source TIN triangles; VOID 0, unclassified 0. Reconciliation passed.", result.UserMessage);
            var drawing = Drawing();
            // Each region covers eight of the 16 triangles, so every source triangle becomes one
            // face and none is left unclassified.
            Assert.Equal(new Dictionary<string, int> { ["GRAVEL"] = 8, ["WATER"] = 8 }, drawing.Faces);
            Assert.Equal((4, 5), (LayerColor("GRAVEL"), LayerColor("WATER")));
            Assert.True(drawing.SurfaceVisible);
            Assert.Contains("Painted as WATER.", output.ToString());
        }

        [Fact]
        public void BoundaryPickIsRefusedAndUndoLastRestoresAReassignedRegion()
        {
            // The divider pick is refused and the left region gets GRAVEL. It then gets WATER once
            // the reassignment is confirmed with Yes, and UndoLast puts GRAVEL back before
            // finishing.
            ToolResult result = Run("GRAVEL", OnDivider, Left, "Material", "WATER", Left, "Yes", "UndoLast", "Finish", "Yes", "");

            Assert.Equal(ToolOutcome.Succeeded, result.Outcome);
            // The right region is never painted, so its eight triangles stay unclassified and only
            // GRAVEL faces are written.
            Assert.Contains("unclassified 8.", result.UserMessage);
            string text = output.ToString();
            Assert.Contains("Gardadex selection rejected: Pick safely inside a Gardadex plan cell", text);
            Assert.Contains("Region 1 reassigned from GRAVEL to WATER.", text);
            Assert.Contains("UndoLast: Restored Region 1 from WATER to GRAVEL.", text);
            Assert.Equal(new Dictionary<string, int> { ["GRAVEL"] = 8 }, Drawing().Faces);
        }

        [Fact]
        public void CancelledRunLeavesTheDrawingAsItWas()
        {
            // A selection holding a 3D face is asked for again; a first Esc answered No keeps the
            // session, and a second answered Yes discards it.
            ObjectId face = Add(new Face(P(30, 0), P(35, 0), P(35, 5), P(35, 5), true, true, true, true));
            var before = Drawing();

            ToolResult result = RunScript(new[] { "", "", Handles(Rectangle, face), Handles(Rectangle, Divider), "",
                "GRAVEL", Left, "^C", "No", "^C", "Yes" });

            Assert.Equal((ToolOutcome.Cancelled, "Gardadex was cancelled. No output was created."), (result.Outcome, result.UserMessage));
            string text = output.ToString();
            Assert.Contains("Selection rejected: 3D faces are not Gardadex region boundaries.", text);
            Assert.Contains("Gardadex session retained; returning to paint mode.", text);
            var after = Drawing();
            Assert.Equal(before.Faces, after.Faces);
            Assert.Equal(before.Layers, after.Layers);
            Assert.True(after.SurfaceVisible);
        }

        [Fact]
        public void ExportWritesTheNewFacesToANewDrawingWithoutReplacingAnEarlierExport()
        {
            string earlier = Path.Combine(folder, "triangles.dwg");
            File.WriteAllText(earlier, "earlier export");

            // After finishing and confirming, Yes accepts the export, and the path is given
            // without an extension. Because triangles.dwg already exists, the output goes to
            // triangles (2).dwg and the earlier file keeps its text.
            ToolResult result = Run("GRAVEL", Left, "Finish", "Yes", "Yes", Path.Combine(folder, "triangles"));

            Assert.Equal(ToolOutcome.Succeeded, result.Outcome);
            string exported = Path.Combine(folder, "triangles (2).dwg");
            Assert.Contains("Gardadex triangles exported to: " + exported, output.ToString());
            Assert.Equal("earlier export", File.ReadAllText(earlier));
            using Database copy = Database.OpenDrawing(exported);
            using Transaction transaction = copy.TransactionManager.StartOpenCloseTransaction();
            var table = (BlockTable)transaction.GetObject(copy.BlockTableId, OpenMode.ForRead);
            var model = (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            // Every model-space entity is cast to Face, so any other kind of entity in the export
            // would throw instead of passing.
            Assert.Equal(Enumerable.Repeat("GRAVEL", 8), model.Cast<ObjectId>().Select(id => ((Face)transaction.GetObject(id, OpenMode.ForRead)).Layer));
        }

        [Fact]
        public void TinReaderSharesTheVerticesAndEdgesOfNeighbouringTriangles()
        {
            GardadexTinGraph graph = GardadexTinTopologyReader.ReadGraph(Document.Database, Surface).Graph;

            // The grid has 5 × 3 = 15 vertices. There are 30 edges: 12 horizontal, 10 vertical and
            // 8 diagonal. The 18 shared edges are the 4 interior horizontals, the 6 interior
            // verticals and all 8 diagonals.
            Assert.Equal((15, 30, 16), (graph.Vertices.Count, graph.Edges.Count, graph.Triangles.Count));
            Assert.Equal(18, graph.Edges.Values.Count(edge => edge.Triangle2Id.HasValue));
        }

        [Theory]
        [InlineData(true, "The visible TIN contains no triangles.")]
        [InlineData(false, "TIN edge 0 is shared by more than two triangles.")]
        public void TinReaderRejectsASurfaceThatIsNoVisibleTin(bool hiddenOnly, string message)
        {
            var surface = new TinSurface { Name = "Other" };
            // All three triangles share the edge from (0, 0) to (5, 0). When hidden, they leave no
            // visible triangle; when visible, that edge has three owners.
            surface.AddTriangle(P(0, 0), P(5, 0), P(5, 5), hidden: hiddenOnly);
            surface.AddTriangle(P(0, 0), P(5, 0), P(5, -5), hidden: hiddenOnly);
            surface.AddTriangle(P(0, 0), P(5, 0), P(2, 9), hidden: hiddenOnly);

            var error = Assert.Throws<GardadexTopologyValidationException>(() => GardadexTinTopologyReader.ReadGraph(Document.Database, Add(surface)));

            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void GeometryReaderKeepsProvedFeatureLineCurvesAndSortsOutWhatItCannotUse()
        {
            // The second line's curve lies past its elevation point, where the PI span's own bulge
            // reads zero: its curve cannot be proved, so the whole line is rejected.
            var curved = new FeatureLine();
            // A bulge of 0.5 on the first span makes this line's first segment an arc.
            curved.AddPoint(P(0, 30), bulge: 0.5);
            curved.AddPoint(P(10, 30));
            curved.AddPoint(P(20, 30));
            var unproved = new FeatureLine();
            unproved.AddPoint(P(0, 40));
            unproved.AddPoint(P(5, 40), isPI: false, bulge: 0.3);
            unproved.AddPoint(P(10, 40));
            // Index 2 in this array is the curved line, which the bulge primitive's source index
            // must match. The surface is the one object of an unsupported kind.
            ObjectId[] ids = { Rectangle, Divider, Add(curved), Add(unproved), Surface };

            GardadexPaintMapGeometryReadResult read = GardadexPaintMapGeometryReader.Read(Document.Database, ids, 0.001);

            // Of the five objects, the rectangle, divider and curved line are usable, and the
            // surface is unsupported. The unproved line is a supported kind, but it is rejected as
            // a whole.
            Assert.Equal((5, 3, 1, 1), (read.SourceObjectCount, read.UsableSourceObjectCount, read.UnsupportedSourceObjectCount, read.RejectedSupportedSourceObjectCount));
            Assert.Equal((3, 0, 1), (read.FeatureLineObjectCount, read.LineObjectCount, read.PolylineObjectCount));
            Assert.Equal((3, 1, 2), (read.RawFeatureLineSegmentCount, read.CurvedFeatureLineSegmentCount, read.SelectiveFeatureLineGetBulgeCallCount));
            Assert.Equal(7, read.Primitives.Count);
            Assert.Equal((2, 0.5), (read.Primitives.Single(primitive => primitive.Bulge != 0).Source.SourceObjectIndex, read.Primitives.Single(primitive => primitive.Bulge != 0).Bulge));
            Assert.Equal(GardadexFeatureLineCurveExtractionPath.TransientExplodeSelective, Assert.Single(read.FeatureLineCurveExtractionDiagnostics).Path);
            GardadexSupportedObjectRejectionDiagnostic rejected = Assert.Single(read.RejectedSupportedObjectDiagnostics);
            // The rejected line has PI points at 0 and 10 and one elevation point at 5, three
            // points in all.
            Assert.Equal(("CURVE_EXTRACTION_FAILED", 2, 1, 3), (rejected.RejectionClass, rejected.PiPointCount, rejected.ElevationPointCount, rejected.AllPointCount));
            Assert.StartsWith("SELECTIVE_GETBULGE_ZERO_RESULT_AT_API_INDEX_0;IDENTITY_FALLBACK=", rejected.TechnicalDetail);
            Assert.Equal(Surface.Handle.ToString(), Assert.Single(read.UnsupportedObjectDiagnostics).Handle);
        }

        [Fact]
        public void WriterKeepsAnExistingLayerAndWritesNothingForVoid()
        {
            // Creates GRAVEL beforehand with ACI colour 3, so the writer must find and keep that
            // layer rather than make its own.
            using (Transaction transaction = Document.Database.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)transaction.GetObject(Document.Database.LayerTableId, OpenMode.ForWrite);
                var gravelLayer = new LayerTableRecord { Name = "GRAVEL", Color = Color.FromColorIndex(ColorMethod.ByAci, 3) };
                layers.Add(gravelLayer);
                transaction.AddNewlyCreatedDBObject(gravelLayer, true);
                transaction.Commit();
            }

            GardadexTinGraph graph = GardadexTinTopologyReader.ReadGraph(Document.Database, Surface).Graph;
            IReadOnlyList<GardadexMaterialDefinition> definitions = GardadexMaterialConfiguration.CreateDefaults().ResolveMaterials();
            IReadOnlyList<GardadexRuntimeMaterial> materials = GardadexMaterialLayerPlan.Read(Document.Database, definitions);
            // The first default material maps to the existing GRAVEL layer and takes its colour 3
            // as its preview. The second material has no layer yet.
            Assert.Equal((true, (short)3, false), (materials[0].LayerAlreadyExists, materials[0].PreviewColor.ColorIndex, materials[1].LayerAlreadyExists));
            var session = new GardadexMaterialPaintSession(graph, definitions);
            // Triangles 0 to 7 go to cell 1 with the first material, and triangles 8 to 15 go to
            // cell 2 as VOID, covering all 16.
            session.PaintResolvedCell(1, Enumerable.Range(0, 8).ToArray(), definitions[0]);
            session.PaintResolvedCell(2, Enumerable.Range(8, 8).ToArray(), definitions.Single(material => material.IsVoid));

            GardadexMaterialWriteResult write = GardadexMaterialFaceWriter.Write(Document, graph, session, materials);

            Assert.Equal((8, true, 8), (write.TotalCommittedFaceCount, write.MaterialReconciled, write.CreatedFaceIds.Count));
            // The first material's layer is kept as it was. The other four materials need no
            // layer, because none of them receives faces, VOID included.
            Assert.Equal(
                new[] { GardadexMaterialLayerWriteKind.ExistingPreserved }.Concat(Enumerable.Repeat(GardadexMaterialLayerWriteKind.NotRequired, 4)),
                write.Materials.Select(material => material.LayerKind));
            Assert.Equal(3, LayerColor("GRAVEL"));
            Assert.Equal(new Dictionary<string, int> { ["GRAVEL"] = 8 }, Drawing().Faces);
        }

        [Fact]
        public void PalettePreferenceFallsBackToDefaultsWithAWarningAndKeepsTheLastSavedPalette()
        {
            string path = Path.Combine(folder, "palette.bin");
            // Text that is not a palette forces the load to fall back to the standard materials
            // with a non-empty warning.
            File.WriteAllText(path, "not a palette");

            GardadexMaterialConfiguration fallback = GardadexLayerPalettePreferenceStore.LoadOrDefaults(path, out string warning);
            Assert.NotEqual(string.Empty, warning);
            Assert.Equal(GardadexMaterialCatalog.StandardMaterialList, string.Join(", ", fallback.Materials.Select(material => material.DisplayName)));

            var custom = new GardadexMaterialConfiguration("SITE-", string.Empty, GardadexMaterialCatalog.Parse("GRAVEL, CLAY, VOID"));
            // Saving then loading must give back the SITE- prefix and the three materials in
            // order, with an empty warning. The out warning variable is reused across the calls.
            Assert.True(GardadexLayerPalettePreferenceStore.TrySaveLastSuccessful(path, custom, out warning));
            GardadexMaterialConfiguration loaded = GardadexLayerPalettePreferenceStore.LoadOrDefaults(path, out warning);
            Assert.Equal((string.Empty, "SITE-", "GRAVEL, CLAY, VOID"), (warning, loaded.LayerPrefix, string.Join(", ", loaded.Materials.Select(material => material.DisplayName))));
        }
    }
}
