/*
 * Runs the six scene commands end to end against a small four-entity drawing, with all
 * command-line input scripted. Each test gets a fresh instance, so the constructor writes and
 * opens that test's drawing and redirects the config home to a temporary folder, and Dispose
 * undoes both. Run sends the answers to the static Editor.Input and builds a context whose
 * settings store and progress sink are shared by every run in the same test. Parts then reads back
 * the model-space entities tagged with one application's metadata, and the assertions compare
 * layers, types, metadata values and handles before and after a rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LanraLor.Gardadex.Core.Scene;
using LanraLor.Gardadex.Plugin;
using LanraLor.Gardadex.Plugin.Features.Scene;
using LanraLor.Host.Abstractions;
using LanraLor.Host.Core.Execution;
using LanraLor.Host.Infrastructure.Settings;
using LanraLor.Tests.HostPlugin;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LanraLor.Tests.Gardadex.Plugin.Scene
{
    /// <summary>
    /// The six scene commands behind the licence check: each Run is called with a ToolExecutionContext
    /// on a stand-in drawing holding a 2D polyline (A1), an open 3D polyline (B1), a closed 5 x 5
    /// polyline (C1) and a line (D1), answered by scripted command-line input.
    /// </summary>
    [Collection(Civil3DHostCollection.Name)]
    public sealed class SceneCommandTests : IDisposable
    {
        /// <summary>
        /// Application names under which each command tags its output; Parts keeps only the
        /// entities whose metadata reads non-null under the name given.
        /// </summary>
        private const string Fence = "ET_GARDADEX_FENCE", Guardrail = "ET_GARDADEX_GUARDRAIL", Riprap = "ET_GARDADEX_RIPRAP",
            Culvert = "ET_GARDADEX_CULVERT", CulvertRiprap = "ET_GARDADEX_CULVERT_RIPRAP", Bollard = "ET_GARDADEX_BOLLARD";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, drawing,
        /// settings store and last-used file.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "scene-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before the constructor overwrites it, so Dispose can put back the caller's
        /// value; if it was unset, this is null and setting null removes the variable again.
        /// </summary>
        private readonly string? configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        /// <summary>
        /// Every run in one test reports into this list and nothing clears it, so
        /// AssertOverlayRoutes checks the updates of all earlier runs in the test as well.
        /// </summary>
        private readonly List<OperationProgressUpdate> reports = new List<OperationProgressUpdate>();
        /// <summary>
        /// A single database serves every run and every Parts read in a test, so each command sees
        /// what earlier runs in that test wrote or erased.
        /// </summary>
        private readonly Database database;

        public SceneCommandTests()
        {
            // The folder must exist before the drawing file is written into it.
            Directory.CreateDirectory(folder);
            // Fence keeps its last-used settings in the user's application data: a folder of the test's own.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            // Handles are hex strings: Erase parses "A1" in base 16 to 161, the 0xA1 used to open
            // the polyline directly in the edit test.
            string drawing = Path.Combine(folder, "site.json");
            File.WriteAllText(drawing, @"[
 { ""type"": ""Polyline"", ""handle"": ""A1"", ""points"": [[0,0,0],[12,0,0],[20,6,0]] },
 { ""type"": ""Polyline3d"", ""handle"": ""B1"", ""points"": [[0,0,1],[12,0,1.5],[20,4,2]] },
 { ""type"": ""Polyline"", ""handle"": ""C1"", ""closed"": true, ""points"": [[0,0,0],[5,0,0],[5,5,0],[0,5,0]] },
 { ""type"": ""Line"", ""handle"": ""D1"", ""points"": [[0,0,0],[3,4,0]] } ]");
            // The drawing opens once in the constructor, before any Run, because Run never opens
            // the database itself.
            database = Application.DocumentManager.Open(drawing).Database;
        }

        public void Dispose()
        {
            // Editor.Input is static and outlives this instance, so it is emptied first; a
            // leftover reader would otherwise feed this test's unused answers to the next test's
            // prompts.
            Editor.Input = TextReader.Null;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            // The recursive delete also removes the settings folder and the last-used file that
            // Fence writes under the redirected config home.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Scripted answers are read in prompt order, so an empty string is an Enter that takes
        /// that prompt's default. For example "C", "A1", "", "", "A" becomes the text
        /// "C\nA1\n\n\nA\n".
        /// </summary>
        private ToolResult Run(Func<IToolExecutionContext, ToolResult> command, string toolId, params string[] answers)
        {
            // One line per prompt; after the last one the input ends, which the editor takes as Esc.
            Editor.Input = new StringReader(string.Join("\n", answers) + "\n");
            // The store sits under the test's folder and is keyed by module and tool id, so a
            // preset saved in one run is found by a later run of the same tool in the same test.
            var settings = new FileScopedSettingsStoreFactory(Path.Combine(folder, "settings")).Create(ModuleIdentity.ModuleId, toolId);
            // CancellationToken.None means no run is ever cancelled through the token; a Cancelled
            // outcome here comes only from the input ending or from an answer given at a prompt.
            var context = new ToolExecutionContext(new InstalledTool(ModuleIdentity.ModuleId, toolId, toolId, "ent." + toolId, new Version(1, 0)),
                Guid.NewGuid().ToString("N"), NullLogger.Instance, settings, new Progress(reports), CancellationToken.None);
            return command(context);
        }

        /// <summary>Handle, type, layer and metadata of each model-space entity tagged with the application.</summary>
        private List<(string Handle, string Type, string Layer, string[] Values)> Parts(string application)
        {
            using Transaction transaction = database.TransactionManager.StartTransaction();
            // Only model space is read, so a tagged entity placed in any other block would not be
            // counted.
            var model = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            // Entities without this application's metadata give null and are filtered out; the
            // null-forgiving operator after the filter only narrows the type.
            return model.Cast<ObjectId>().Select(id => (Entity)transaction.GetObject(id, OpenMode.ForRead))
                .Select(entity => (entity.Handle.ToString(), entity.GetType().Name, entity.Layer, GardadexSceneMetadata.Read(entity, application)))
                .Where(part => part.Item4 is not null).Select(part => (part.Item1, part.Item2, part.Layer, part.Item4!)).ToList();
        }

        private void Erase(string handle)
        {
            using Transaction transaction = database.TransactionManager.StartTransaction();
            // createIfNotFound is false, so a handle with no object gives no new id, and GetObject
            // then throws.
            transaction.GetObject(database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0), OpenMode.ForWrite).Erase();
            // Without the commit the erase would be undone when the transaction is disposed.
            transaction.Commit();
        }

        /// <summary>Rebuild writes the same number of parts and leaves none of the old ones behind.</summary>
        private static void AssertReplaced(IReadOnlyCollection<(string Handle, string Type, string Layer, string[] Values)> before,
            IReadOnlyCollection<(string Handle, string Type, string Layer, string[] Values)> after)
        {
            // An equal count together with no shared handle means the rebuild wrote new entities
            // and erased the old ones, rather than editing them in place.
            Assert.Equal(before.Count, after.Count);
            Assert.Empty(before.Select(part => part.Handle).Intersect(after.Select(part => part.Handle)));
        }

        /// <summary>
        /// Every report collected so far must carry a ProcessingOverlay whose operation is a
        /// supported route for this tool; a report without one makes the assertion throw, so the
        /// test fails.
        /// </summary>
        private void AssertOverlayRoutes(string toolId) =>
            Assert.All(reports, report => Assert.True(ProcessingOverlayProgress.IsSupportedRoute(ModuleIdentity.ModuleId, toolId, report.ProcessingOverlay!.Operation)));

        [Fact]
        public void FenceCreatesRebuildsAndDescribesItsRun()
        {
            // Route A1 runs (0,0), (12,0), (20,6), so the fence follows two segments.
            ToolResult created = Run(FenceSceneCommand.Run, ModuleIdentity.FenceToolId, "C", "A1", "", "", "A");

            Assert.Equal(ToolOutcome.Succeeded, created.Outcome);
            var parts = Parts(Fence);
            // The success message has to count exactly the parts that Parts finds afterwards.
            Assert.Contains($"{parts.Count} parts created", created.UserMessage);
            // Every fence part must be a PolyFaceMesh, and the layers must be exactly these three,
            // with no extra layer.
            Assert.All(parts, part => Assert.Equal("PolyFaceMesh", part.Type));
            Assert.Equal(new[] { "C-FENC-MESH", "C-FENC-POST", "C-FENC-RAIL" }, parts.Select(part => part.Layer).Distinct().OrderBy(layer => layer));
            // The second metadata value holds the part's kind; at least one part must be a POST.
            Assert.Contains(parts, part => part.Values[1] == "POST");
            AssertOverlayRoutes(ModuleIdentity.FenceToolId);
            // Last-used settings go under the redirected config home, in LanraLor/Gardadex, and
            // exist only after a successful run.
            Assert.True(File.Exists(Path.Combine(folder, "LanraLor", "Gardadex", "fence-last-successful.bin")));

            // Rebuild is started from any one part of the run; here it is the first part that
            // Parts returns.
            Assert.Equal(ToolOutcome.Succeeded, Run(FenceSceneCommand.Run, ModuleIdentity.FenceToolId, "R", parts[0].Handle, "", "", "A").Outcome);
            var rebuilt = Parts(Fence);
            AssertReplaced(parts, rebuilt);

            // Info only reports on the run, so the outcome is NoChange and the message names the
            // fence style.
            ToolResult info = Run(FenceSceneCommand.Run, ModuleIdentity.FenceToolId, "I", rebuilt[0].Handle);
            Assert.Equal(ToolOutcome.NoChange, info.Outcome);
            Assert.Contains("Standard Chain Link", info.UserMessage);
        }

        /// <summary>Gate and Posts rebuild the same run with a gate opening centred on a pick at the route and a post pinned at another.</summary>
        [Fact]
        public void FenceTakesAGateAndAPinnedPostIntoItsRun()
        {
            Assert.Equal(ToolOutcome.Succeeded, Run(FenceSceneCommand.Run, ModuleIdentity.FenceToolId, "C", "A1", "", "", "A").Outcome);
            // The first metadata value is the run id that FenceDrawingStore.Read looks up.
            string run = Parts(Fence)[0].Values[0];

            // The gate pick "16,3" lies on the second segment of A1, halfway from (12,0) to
            // (20,6), whose length is 10. Its station is therefore 12 + 5 = 17.
            ToolResult gate = Run(FenceSceneCommand.Run, ModuleIdentity.FenceToolId, "G", "Add", "Centre", Parts(Fence)[0].Handle, "16,3", "", "", "", "", "A");
            Assert.Equal((ToolOutcome.Succeeded, "Fence gate created. One Undo restores the previous fence."), (gate.Outcome, gate.UserMessage));
            // The pin at "6,0" lies on the first segment, so its station is 6.
            ToolResult pin = Run(FenceSceneCommand.Run, ModuleIdentity.FenceToolId, "P", "Add", Parts(Fence)[0].Handle, "6,0", "A");
            Assert.Equal((ToolOutcome.Succeeded, "Pinned Fence post created. One Undo restores the previous fence."), (pin.Outcome, pin.UserMessage));

            FenceRunState state = FenceDrawingStore.Read(database, run);
            // The centre station is rounded to six places before comparison. Width 4 and
            // SingleSwing come from the Enter answers, that is, from the prompt defaults.
            Assert.Equal((17.0, 4.0, FenceGateType.SingleSwing), (Math.Round(Assert.Single(state.Gates).CentreStation, 6), state.Gates[0].ClearWidth, state.Gates[0].GateType));
            Assert.Equal(6.0, Assert.Single(state.PinnedPosts).Station, 6);
            // A part with three metadata values links to a gate by its id, so the gate is built as
            // geometry, not only saved in state.
            Assert.Contains(Parts(Fence), part => part.Values.Length == 3 && part.Values[2] == state.Gates[0].Id);
        }

        [Fact]
        public void GuardrailCreatesRebuildsAndDescribesItsRun()
        {
            // B1 is the open 3D polyline, so this run checks the 3D source path.
            ToolResult created = Run(GuardrailSceneCommand.Run, ModuleIdentity.GuardrailToolId, "C", "B1", "", "", "A");

            Assert.Equal(ToolOutcome.Succeeded, created.Outcome);
            var parts = Parts(Guardrail);
            Assert.Equal(new[] { "C-GRAL-BEAM", "C-GRAL-POST" }, parts.Select(part => part.Layer).Distinct().OrderBy(layer => layer));
            AssertOverlayRoutes(ModuleIdentity.GuardrailToolId);

            Assert.Equal(ToolOutcome.Succeeded, Run(GuardrailSceneCommand.Run, ModuleIdentity.GuardrailToolId, "R", parts[0].Handle, "", "A").Outcome);
            var rebuilt = Parts(Guardrail);
            AssertReplaced(parts, rebuilt);

            ToolResult info = Run(GuardrailSceneCommand.Run, ModuleIdentity.GuardrailToolId, "I", rebuilt[0].Handle);
            Assert.Equal(ToolOutcome.NoChange, info.Outcome);
            // The info message names the source handle that was saved when the run was created.
            Assert.Contains("source B1", info.UserMessage);
        }

        [Fact]
        public void RiprapFillsAMatRebuildsAndDescribesItsRun()
        {
            // C1 is the closed 5 × 5 polyline and "0,0,0" is a picked point; the other answers
            // accept the defaults.
            ToolResult created = Run(RiprapSceneCommand.Run, ModuleIdentity.RiprapToolId, "M", "", "", "C1", "", "", "0,0,0", "A");

            Assert.Equal(ToolOutcome.Succeeded, created.Outcome);
            var rocks = Parts(Riprap);
            Assert.NotEmpty(rocks);
            // Each rock is a BlockReference on C-RIPRAP, unlike the mesh parts of the other tools.
            Assert.All(rocks, rock => Assert.Equal(("BlockReference", "C-RIPRAP"), (rock.Type, rock.Layer)));
            AssertOverlayRoutes(ModuleIdentity.RiprapToolId);

            Assert.Equal(ToolOutcome.Succeeded, Run(RiprapSceneCommand.Run, ModuleIdentity.RiprapToolId, "R", rocks[0].Handle, "", "", "A").Outcome);
            var rebuilt = Parts(Riprap);
            AssertReplaced(rocks, rebuilt);

            ToolResult info = Run(RiprapSceneCommand.Run, ModuleIdentity.RiprapToolId, "I", rebuilt[0].Handle);
            Assert.Equal(ToolOutcome.NoChange, info.Outcome);
            // The reported rock count must equal the number of tagged entities actually present
            // after the rebuild.
            Assert.Contains($"Actual rocks: {rebuilt.Count}", info.UserMessage);
        }

        [Fact]
        public void CulvertSweepsItsCentrelineRebuildsAndDescribesIt()
        {
            Assert.Equal(ToolOutcome.Succeeded, Run(CulvertSceneCommand.Run, ModuleIdentity.CulvertToolId, "C", "B1", "", "", "").Outcome);
            var solid = Assert.Single(Parts(Culvert));
            Assert.Equal(("Solid3d", "C-CUL"), (solid.Type, solid.Layer));
            // The first metadata value is skipped; the rest hold the source handle, "v2" and the
            // two sizes 0.8 and 0.1.
            Assert.Equal(new[] { "B1", "v2", "0.8", "0.1" }, solid.Values.Skip(1));

            // The rebuild answers 1 and 0.1, and the info then reports OD 1.2, which is 1 + 2 ×
            // 0.1.
            Assert.Equal(ToolOutcome.Succeeded, Run(CulvertSceneCommand.Run, ModuleIdentity.CulvertToolId, "R", solid.Handle, "D", "1", "0.1", "").Outcome);
            var rebuilt = Assert.Single(Parts(Culvert));
            Assert.NotEqual(solid.Handle, rebuilt.Handle);

            ToolResult info = Run(CulvertSceneCommand.Run, ModuleIdentity.CulvertToolId, "I", rebuilt.Handle);
            Assert.Equal(ToolOutcome.NoChange, info.Outcome);
            // The message must end with exactly these sizes.
            Assert.EndsWith("ID 1; Wall 0.1; OD 1.2.", info.UserMessage);
        }

        [Fact]
        public void CulvertRiprapArmoursACulvertEndRebuildsAndDescribesIt()
        {
            Assert.Equal(ToolOutcome.Succeeded, Run(CulvertSceneCommand.Run, ModuleIdentity.CulvertToolId, "C", "B1", "", "", "").Outcome);
            string pipe = Assert.Single(Parts(Culvert)).Handle;

            // The culvert riprap takes the culvert solid's handle as its source, not the polyline.
            Assert.Equal(ToolOutcome.Succeeded, Run(CulvertRiprapSceneCommand.Run, ModuleIdentity.CulvertRiprapToolId, "C", "", pipe, "", "", "A").Outcome);
            var rocks = Parts(CulvertRiprap);
            Assert.NotEmpty(rocks);
            // Each rock carries 22 values, with "GARDADEX" second and the culvert solid's handle
            // third.
            Assert.All(rocks, rock => Assert.Equal(("PolyFaceMesh", "C-RIPRAP", 22, "GARDADEX", pipe), (rock.Type, rock.Layer, rock.Values.Length, rock.Values[1], rock.Values[2])));

            Assert.Equal(ToolOutcome.Succeeded, Run(CulvertRiprapSceneCommand.Run, ModuleIdentity.CulvertRiprapToolId, "R", rocks[0].Handle, "", "A").Outcome);
            var rebuilt = Parts(CulvertRiprap);
            AssertReplaced(rocks, rebuilt);

            ToolResult info = Run(CulvertRiprapSceneCommand.Run, ModuleIdentity.CulvertRiprapToolId, "I", rebuilt[0].Handle);
            Assert.Equal(ToolOutcome.NoChange, info.Outcome);
            // The culvert was built with 0.8 and 0.1, so the armour reports OD 1, which is 0.8 + 2
            // × 0.1.
            Assert.Contains("; End; OD 1", info.UserMessage);

            // The solid itself is still there; only its centreline B1 is erased, and that alone is
            // enough for the rebuild to be rejected.
            Erase("B1");
            ToolResult orphaned = Run(CulvertRiprapSceneCommand.Run, ModuleIdentity.CulvertRiprapToolId, "R", rebuilt[0].Handle);
            Assert.Equal((ToolOutcome.Rejected, "The Gardadex culvert centreline is missing or invalid."), (orphaned.Outcome, orphaned.UserMessage));
        }

        [Fact]
        public void BollardPlacesPicksRebuildsAndDescribesThem()
        {
            Assert.Equal(ToolOutcome.Succeeded, Run(BollardSceneCommand.Run, ModuleIdentity.BollardToolId, "C", "1,1", "3,1,0.5", "", "", "A").Outcome);
            var parts = Parts(Bollard);
            Assert.Equal(new[] { "C-BOLL", "C-BOLL", "C-BOLL-FOUND", "C-BOLL-FOUND" }, parts.Select(part => part.Layer).OrderBy(layer => layer));
            Assert.Contains(parts, part => part.Values.Skip(5).SequenceEqual(new[] { "3", "1", "0.5" }));

            Assert.Equal(ToolOutcome.Succeeded, Run(BollardSceneCommand.Run, ModuleIdentity.BollardToolId, "R", parts[0].Handle, "H", "1.2", "", "A").Outcome);
            var rebuilt = Parts(Bollard);
            AssertReplaced(parts, rebuilt);
            Assert.All(rebuilt, part => Assert.Equal("1.2", part.Values[2]));

            ToolResult info = Run(BollardSceneCommand.Run, ModuleIdentity.BollardToolId, "I", rebuilt[0].Handle);
            Assert.Equal(ToolOutcome.NoChange, info.Outcome);
            Assert.Contains("2 location(s); height 1.2", info.UserMessage);
        }

        /// <summary>
        /// Each list ends before its command can finish, so the next prompt reads end of input.
        /// Culvert and Bollard instead end on an answer of their own.
        /// </summary>
        public static TheoryData<string, string[]> CancelledRuns => new TheoryData<string, string[]>
        {
            { "Fence", new[] { "C" } },
            { "Guardrail", new[] { "C", "B1", "", "" } },
            { "Riprap", new[] { "M", "", "" } },
            { "Culvert", new[] { "C", "B1", "", "", "C" } },
            { "CulvertRiprap", new[] { "C", "F", "0,0,0", "5,0,0" } },
            { "Bollard", new[] { "C", "1,1", "", "", "C" } },
        };

        /// <summary>Esc (end of input) or the command's own Cancel answers Cancelled and leaves the drawing as it was.</summary>
        [Theory]
        [MemberData(nameof(CancelledRuns))]
        public void ACancelledPromptWritesNothing(string command, string[] answers)
        {
            // Command is looked up twice, once for the delegate and once for the tool id.
            Assert.Equal(ToolOutcome.Cancelled, Run(Command(command).Run, Command(command).ToolId, answers).Outcome);
            // SelectMany runs Parts for all six applications, so a cancelled command must leave
            // nothing tagged by any tool.
            Assert.Empty(new[] { Fence, Guardrail, Riprap, Culvert, CulvertRiprap, Bollard }.SelectMany(Parts));
        }

        /// <summary>
        /// D1 is a line, A1 is open and 2D, and B1 is a polyline, not a solid; the Bollard rebuild
        /// picks A1, which is not a bollard part. For Riprap only the word "closed" is checked.
        /// </summary>
        [Theory]
        [InlineData("Fence", "Select a native lightweight polyline or simple 3D polyline.", "C", "D1", "", "")]
        [InlineData("Guardrail", "Select a native lightweight polyline or simple 3D polyline.", "C", "D1", "", "")]
        [InlineData("Riprap", "closed", "M", "", "", "A1", "", "", "0,0,0")]
        [InlineData("Culvert", "Select an open native simple 3D polyline.", "C", "A1", "", "", "")]
        [InlineData("CulvertRiprap", "Select a Gardadex-generated culvert solid.", "C", "", "B1", "")]
        [InlineData("Bollard", "Select a Gardadex-generated bollard or foundation part.", "R", "A1")]
        public void ASourceTheCommandCannotUseIsRefused(string command, string message, params string[] answers)
        {
            // The whole message does not have to match, only the fragment given.
            ToolResult result = Run(Command(command).Run, Command(command).ToolId, answers);

            Assert.Equal(ToolOutcome.Rejected, result.Outcome);
            Assert.Contains(message, result.UserMessage);
        }

        /// <summary>A rebuild checks every saved part against the drawing first, and refuses when one is gone.</summary>
        [Theory]
        [InlineData("Fence", Fence, "C,A1,,,A", "R,{0},,,A")]
        [InlineData("Guardrail", Guardrail, "C,B1,,,A", "R,{0},,A")]
        [InlineData("Riprap", Riprap, "M,,,C1,,,0;0;0,A", "R,{0},,,A")]
        public void RebuildIsRefusedWhenAGeneratedPartWasRemoved(string command, string application, string create, string rebuild)
        {
            // Answers turns "0;0;0" into the point "0,0,0", because commas inside InlineData
            // strings separate the answers.
            Assert.Equal(ToolOutcome.Succeeded, Run(Command(command).Run, Command(command).ToolId, Answers(create)).Outcome);
            var parts = Parts(application);
            // The second part is erased and the rebuild starts from the first, so the missing part
            // is not the one that was picked.
            Erase(parts[1].Handle);

            ToolResult result = Run(Command(command).Run, Command(command).ToolId, Answers(string.Format(rebuild, parts[0].Handle)));

            Assert.Equal(ToolOutcome.Rejected, result.Outcome);
            Assert.EndsWith("Protected rebuild refused.", result.UserMessage);
            // Exactly one part fewer shows that the refused rebuild neither wrote new parts nor
            // erased the remaining ones.
            Assert.Equal(parts.Count - 1, Parts(application).Count);
        }

        /// <summary>The source's saved handle now names an erased object: the rebuild stops before any prompt for settings.</summary>
        [Theory]
        [InlineData("Fence", Fence, "C,A1,,,A", "A1", "The saved fence source is missing.")]
        [InlineData("Guardrail", Guardrail, "C,B1,,,A", "B1", "The saved guardrail source is missing.")]
        [InlineData("Culvert", Culvert, "C,B1,,,", "B1", "The saved culvert centreline is missing.")]
        public void RebuildIsRefusedWhenTheSourceWasErased(string command, string application, string create, string source, string message)
        {
            Assert.Equal(ToolOutcome.Succeeded, Run(Command(command).Run, Command(command).ToolId, Answers(create)).Outcome);
            Erase(source);

            // Only "R" and a handle are given; any later prompt would read end of input, so an
            // exact-match message shows the check came first.
            ToolResult result = Run(Command(command).Run, Command(command).ToolId, "R", Parts(application)[0].Handle);

            Assert.Equal((ToolOutcome.Rejected, message), (result.Outcome, result.UserMessage));
        }

        [Fact]
        public void AnEditedSourceIsRebuiltOnlyAfterAYes()
        {
            Assert.Equal(ToolOutcome.Succeeded, Run(FenceSceneCommand.Run, ModuleIdentity.FenceToolId, "C", "A1", "", "", "A").Outcome);
            var parts = Parts(Fence);
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                // 0xA1 is the handle of A1. AddVertexAt(3, ...) appends after its last vertex,
                // which extends the route from (20,6) to (30,6), 10 units longer.
                var source = (Polyline)transaction.GetObject(database.GetObjectId(false, new Handle(0xA1), 0), OpenMode.ForWrite);
                source.AddVertexAt(3, new Point2d(30, 6), 0, 0, 0);
                transaction.Commit();
            }

            // The final Enter answers the changed-source question with its default, and that
            // default keeps the old parts.
            ToolResult kept = Run(FenceSceneCommand.Run, ModuleIdentity.FenceToolId, "R", parts[0].Handle, "", "", "");
            Assert.Equal((ToolOutcome.Cancelled, "Changed-source rebuild cancelled."), (kept.Outcome, kept.UserMessage));
            // Unchanged handles in the same order show that nothing was erased or rewritten.
            Assert.Equal(parts.Select(part => part.Handle), Parts(Fence).Select(part => part.Handle));

            // "Y" confirms the rebuild, and the longer route yields more parts than before.
            Assert.Equal(ToolOutcome.Succeeded, Run(FenceSceneCommand.Run, ModuleIdentity.FenceToolId, "R", parts[0].Handle, "", "", "Y", "A").Outcome);
            Assert.True(Parts(Fence).Count > parts.Count);
        }

        [Fact]
        public void ALockedOutputLayerRefusesTheRunAndRollsEverythingBack()
        {
            // The rail layer is created locked before the first run, so the run only reaches it
            // partway through.
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForWrite);
                var locked = new LayerTableRecord { Name = "C-FENC-RAIL", IsLocked = true };
                layers.Add(locked);
                transaction.AddNewlyCreatedDBObject(locked, true);
                transaction.Commit();
            }

            ToolResult result = Run(FenceSceneCommand.Run, ModuleIdentity.FenceToolId, "C", "A1", "", "", "A");

            // The rejection names the layer that blocked the run.
            Assert.Equal((ToolOutcome.Rejected, "Fence output layer is locked, frozen or off: C-FENC-RAIL"), (result.Outcome, result.UserMessage));
            Assert.Empty(Parts(Fence));
            using Transaction read = database.TransactionManager.StartTransaction();
            // C-FENC-POST and the fence dictionary entry are absent, so even the layers and
            // records created before the failure were rolled back.
            Assert.False(((LayerTable)read.GetObject(database.LayerTableId, OpenMode.ForRead)).Has("C-FENC-POST"));
            Assert.False(((DBDictionary)read.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead)).Contains("ET_GARDADEX_FENCE_V1"));
        }

        [Fact]
        public void RiprapRunsOnlyInModelSpace()
        {
            // CVPORT 1 is the paper-space viewport; the finally block sets it back to 2 so that
            // later tests run in model space.
            Application.SetSystemVariable("CVPORT", (short)1);
            try
            {
                // No answers are given, so the refusal has to come before any prompt.
                ToolResult result = Run(RiprapSceneCommand.Run, ModuleIdentity.RiprapToolId);
                Assert.Equal((ToolOutcome.Rejected, "Run Riprap in model space."), (result.Outcome, result.UserMessage));
            }
            finally
            {
                Application.SetSystemVariable("CVPORT", (short)2);
            }
        }

        /// <summary>A preset saved through the tool's settings store comes back in a later run.</summary>
        [Fact]
        public void APresetSavedInOneRunIsLoadedInTheNext()
        {
            // The first run saves a preset named Rail-1 with height 1.25; the second loads
            // "rail-1" in lower case and still picks it up.
            Assert.Equal(ToolOutcome.Succeeded, Run(GuardrailSceneCommand.Run, ModuleIdentity.GuardrailToolId, "C", "B1", "", "H", "1.25", "SA", "Rail-1", "", "A").Outcome);
            Assert.Equal(ToolOutcome.Succeeded, Run(GuardrailSceneCommand.Run, ModuleIdentity.GuardrailToolId, "C", "B1", "", "L", "rail-1", "", "A").Outcome);

            // Two distinct run ids show that the second run created a new run and did not rebuild
            // the first.
            Assert.Equal(2, Parts(Guardrail).Select(part => part.Values[0]).Distinct().Count());
            ToolResult info = Run(GuardrailSceneCommand.Run, ModuleIdentity.GuardrailToolId, "I", Parts(Guardrail).Last().Handle);
            Assert.Contains("height 1.25;", info.UserMessage);
        }

        [Theory]
        [InlineData("naïve")]
        [InlineData("a.b")]
        public void PresetNamesAreAsciiLettersDigitsHyphensAndUnderscores(string name)
        {
            // "naïve" holds a non-ASCII letter and "a.b" a dot; both are refused at the naming
            // prompt.
            ToolResult result = Run(FenceSceneCommand.Run, ModuleIdentity.FenceToolId, "C", "A1", "", "SA", name);

            Assert.Equal((ToolOutcome.Rejected, "Use a preset name of 1 to 40 letters, numbers, hyphens or underscores."), (result.Outcome, result.UserMessage));
        }

        /// <summary>A default left out of the menu is allowed only when it is not displayed; Enter then answers it, not as the user's choice.</summary>
        [Fact]
        public void AnUnadvertisedDefaultIsAnsweredOnlyWhenNotDisplayed()
        {
            Editor editor = Application.DocumentManager.MdiActiveDocument!.Editor;
            // The menu holds only Size and Detail, so "Continue" is not one of its keywords.
            var menu = GardadexKeywordDefault.TypedDefinitions(new[] { "Size", "Detail" });
            // Asking with a default that is not a keyword throws while the default would be
            // displayed.
            Assert.Throws<ArgumentException>(() => GardadexCommandLineKeywordPrompt.Ask(editor, "Change", menu, "Continue"));

            Editor.Input = new StringReader("\n");
            // A single Enter returns the default, with false in place of a choice made by the
            // user.
            Assert.Equal(new GardadexCommandLineKeywordPrompt.Result("Continue", false), GardadexCommandLineKeywordPrompt.Ask(editor, "Change", menu, "Continue", displayDefault: false));
        }

        /// <summary>The working window is a WinForms form on its own thread, shown once a step outlasts the delay (under Xvfb here).</summary>
        [Fact]
        public void TheWorkingWindowOpensWhenAStepOutlastsItsDelay()
        {
            IGardadexPreviewWorkingWindow? window = null;
            // A zero delay shows the window as soon as the scope is created; the factory records
            // the window it builds so the test can check its type.
            using (var scope = new GardadexBusyScope(TimeSpan.Zero, () => window = GardadexPreviewWorkingWindow.Create(GardadexPreviewWorkingProfile.Riprap)))
            {
                // Visibility is awaited for up to 5000 ms, since the window runs on its own
                // thread.
                Assert.True(SpinWait.SpinUntil(() => scope.IsVisible, 5000));
                Assert.IsType<GardadexPreviewWorkingWindow>(window);
            }
            // With a one-minute delay the window is not shown by the time IsVisible is read, so
            // this check never depends on the throwing factory.
            Assert.False(new GardadexBusyScope(TimeSpan.FromMinutes(1), () => throw new InvalidOperationException()).IsVisible);
            // A negative delay is refused when the scope is constructed.
            Assert.Throws<ArgumentOutOfRangeException>(() => new GardadexBusyScope(TimeSpan.FromMilliseconds(-1), () => window!));
        }

        /// <summary>
        /// Commas separate answers; semicolons stand for commas inside a point, so "0;0;0" becomes
        /// "0,0,0". An empty piece stays an Enter.
        /// </summary>
        private static string[] Answers(string commaSeparated) => commaSeparated.Split(',').Select(answer => answer.Replace(';', ',')).ToArray();

        /// <summary>
        /// Any name that is not listed falls through to Bollard.
        /// </summary>
        private static (Func<IToolExecutionContext, ToolResult> Run, string ToolId) Command(string name) => name switch
        {
            "Fence" => (FenceSceneCommand.Run, ModuleIdentity.FenceToolId),
            "Guardrail" => (GuardrailSceneCommand.Run, ModuleIdentity.GuardrailToolId),
            "Riprap" => (RiprapSceneCommand.Run, ModuleIdentity.RiprapToolId),
            "Culvert" => (CulvertSceneCommand.Run, ModuleIdentity.CulvertToolId),
            "CulvertRiprap" => (CulvertRiprapSceneCommand.Run, ModuleIdentity.CulvertRiprapToolId),
            _ => (BollardSceneCommand.Run, ModuleIdentity.BollardToolId),
        };

        /// <summary>
        /// Appends each update to the list it was given, which is the test's reports field.
        /// </summary>
        private sealed class Progress : IOperationProgress
        {
            private readonly List<OperationProgressUpdate> updates;
            public Progress(List<OperationProgressUpdate> updates) => this.updates = updates;
            public void Report(OperationProgressUpdate update) => updates.Add(update);
        }
    }
}
