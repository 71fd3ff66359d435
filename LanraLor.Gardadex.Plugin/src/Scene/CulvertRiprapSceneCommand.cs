/*
 * Creates, rebuilds or reports generated riprap rock meshes at one end of a culvert in the active
 * AutoCAD drawing. Run sends "Create" to Create; for Info and Rebuild it reads a Recipe back from
 * a picked rock's extended data. Create and Rebuild both pass the recipe through Configure, then
 * Preview, then Replace, so the drawing changes only after the user accepts the preview. The
 * culvert axis comes either from a Gardadex culvert solid and its 3D polyline centreline, or from
 * two picked points. Every mesh of one riprap run carries the same 22-value record, keyed by a run
 * id; Replace uses that key to erase the previous meshes in the same transaction.
 */
using Autodesk.AutoCAD.ApplicationServices.Core; using Autodesk.AutoCAD.ApplicationServices; using Autodesk.AutoCAD.Colors; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.EditorInput; using Autodesk.AutoCAD.Geometry; using LanraLor.Host.Abstractions; using LanraLor.Gardadex.Core.Scene; using System.Globalization;
namespace LanraLor.Gardadex.Plugin.Features.Scene;
internal static class CulvertRiprapSceneCommand
{
    /// <summary>
    /// MetadataValues must equal the length of the array built by Values, whose order is run 0,
    /// kind 1, pipe handle 2, pipe run 3, end 4, outside and inside diameter 5–6, axis start 7–9,
    /// axis end 10–12, apron 13, width 14 and rock settings 15–21. Read and HasRun both depend on
    /// this layout.
    /// </summary>
    private const string ApplicationName = "ET_GARDADEX_CULVERT_RIPRAP"; private const int MetadataValues = 22;
    internal static ToolResult Run(IToolExecutionContext context)
    {
        // The document check sits outside the try, so having no active drawing is reported as a
        // rejection and never as a cancellation.
        Document? document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; if (document == null) return ToolResult.Rejected("Open a drawing first.");
        try
        {
            // The action is one of the space-separated keyword names, with Create as the default.
            Editor editor=document.Editor; Database database=document.Database; string action=Choice(editor,"Culvert riprap","Create Rebuild Info","Create");
            if(action=="Create") return Create(editor,database);
            PromptEntityResult picked=editor.GetEntity("\nSelect Gardadex culvert-riprap rock: "); if(picked.Status!=PromptStatus.OK) return ToolResult.Cancelled("Culvert riprap selection cancelled.");
            // Read throws ArgumentException when the picked entity lacks a full 22-value record,
            // and the catch below turns that into a rejection. Info returns here and opens no
            // write transaction.
            Recipe recipe=Read(database,picked.ObjectId); if(action=="Info") return ToolResult.NoChange(Info(recipe));
            // A Gardadex rebuild re-reads the current culvert geometry and run from the drawing
            // but keeps the stored rock settings. Fallback rebuilds reuse the stored axis as is.
            if(recipe.Kind=="GARDADEX") recipe=FromGardadex(database,recipe.Run,recipe.End,recipe.Pipe,recipe.PipeRun) with{Settings=recipe.Settings}; recipe=recipe with{Settings=Configure(editor,recipe.Settings,recipe.Culvert.OutsideDiameter)};
            // Replace runs only after the preview is accepted, so a declined preview leaves the
            // drawing untouched.
            if(!Preview(editor,recipe)) return ToolResult.Cancelled("Culvert riprap preview cancelled. No drawing changes were made."); Replace(database,recipe); return ToolResult.Succeeded("Culvert riprap rebuilt without duplicate geometry. One Undo restores the previous drawing state.");
        }
        catch(OperationCanceledException)
        {
            // Point and Number throw OperationCanceledException when a prompt returns anything
            // other than OK or Enter, so a cancelled prompt at any depth ends up here.
            return ToolResult.Cancelled("Culvert riprap cancelled. No drawing changes were made.");
        }
        catch(ArgumentException problem)
        {
            // Read, FromGardadex and ResolvePipe throw ArgumentException with messages meant for
            // the user, and these are passed through unchanged.
            return ToolResult.Rejected(problem.Message);
        }
        catch(InvalidOperationException problem)
        {
            // Preview throws this when the transient rocks cannot be cleared. Enumerable.Single in
            // ResolvePipe also throws it when no candidate, or more than one, has the resolved
            // handle.
            return ToolResult.Rejected(problem.Message);
        }
    }
    private static ToolResult Create(Editor editor,Database database)
    {
        // Each Create starts a new run id: a GUID in "N" format, which is 32 hex digits with no
        // hyphens.
        Recipe recipe;
        if(Choice(editor,"Culvert source","GardadexPipe Fallback","GardadexPipe")=="GardadexPipe")
        {
            PromptEntityResult pipe=editor.GetEntity("\nSelect Gardadex culvert solid: "); if(pipe.Status!=PromptStatus.OK) return ToolResult.Cancelled("Culvert riprap selection cancelled.");
            // The end index is 0 for Start and 1 for End. Plan uses it to choose which axis point
            // supplies the ground elevation.
            int end=Choice(editor,"Culvert end","Start End","End")=="Start"?0:1; recipe=FromGardadex(database,Guid.NewGuid().ToString("N"),end,pipe.ObjectId);
        }
        else
        {
            // Number is called with allowZero false, so the fallback outside diameter must be
            // strictly positive.
            ScenePoint start=Point(editor,"\nPick culvert end/invert point: "); ScenePoint direction=Point(editor,"\nPick a point in the outward culvert direction: "); double outside=Number(editor,"Culvert outside diameter",1,false);
            // A fallback recipe has a null pipe and an empty pipe run. Values stores the null pipe
            // as an empty handle, and Read maps an empty handle back to ObjectId.Null.
            recipe=new Recipe(Guid.NewGuid().ToString("N"),"FALLBACK",ObjectId.Null,"",CulvertGeometry.FallbackAxis(start,direction),CulvertSettings.FromLegacyOutsideAndInside(outside,0,1),0,CulvertRiprapSettings.Defaults(outside,1));
        }
        // The settings are validated against the culvert's outside diameter inside Configure,
        // before any geometry is previewed.
        recipe=recipe with{Settings=Configure(editor,recipe.Settings,recipe.Culvert.OutsideDiameter)}; if(!Preview(editor,recipe)) return ToolResult.Cancelled("Culvert riprap preview cancelled. No drawing changes were made."); Replace(database,recipe); return ToolResult.Succeeded("Culvert riprap created. One Undo restores the previous drawing state.");
    }
    /// <summary>
    /// Resolves the culvert solid, reads its metadata, and follows the hex SourceHandle to the
    /// centreline. All vertices are collected in polyline order to describe the axis. Rock settings
    /// start at defaults; on rebuild, Run replaces them with the stored ones.
    /// </summary>
    private static Recipe FromGardadex(Database db,string run,int end,ObjectId pipe,string? expectedPipeRun=null)
    {
        if(pipe.IsNull) throw new ArgumentException("The saved Gardadex culvert is missing.");
        using Transaction transaction=db.TransactionManager.StartTransaction(); ObjectId resolved=ResolvePipe(db,transaction,pipe,expectedPipeRun); CulvertDrawingMetadata? metadata=CulvertSceneCommand.ReadMetadata((Entity)transaction.GetObject(resolved,OpenMode.ForRead));
        if(metadata==null) throw new ArgumentException("Select a Gardadex-generated culvert solid.");
        // An unknown or erased centreline handle becomes ObjectId.Null, and the next line rejects
        // it.
        ObjectId centrelineId=db.TryGetObjectId(new Handle(long.Parse(metadata.SourceHandle,NumberStyles.HexNumber,CultureInfo.InvariantCulture)),out ObjectId found)&&!found.IsErased?found:ObjectId.Null;
        // Only open, simple 3D polylines are accepted; closed polylines and spline- or
        // curve-fitted ones are rejected.
        Polyline3d? line=centrelineId.IsNull?null:transaction.GetObject(centrelineId,OpenMode.ForRead) as Polyline3d; if(line==null||line.Closed||line.PolyType!=Poly3dType.SimplePoly) throw new ArgumentException("The Gardadex culvert centreline is missing or invalid.");
        List<ScenePoint> points=[]; foreach(ObjectId id in line){Point3d point=((PolylineVertex3d)transaction.GetObject(id,OpenMode.ForRead)).Position;points.Add(new ScenePoint(point.X,point.Y,point.Z));}
        CulvertSettings settings=metadata.Settings;
        return new Recipe(run,"GARDADEX",resolved,metadata.RunId,CulvertGeometry.Describe(points),settings,end,CulvertRiprapSettings.Defaults(settings.OutsideDiameter,1));
    }
    private static ObjectId ResolvePipe(Database database,Transaction transaction,ObjectId linkedPipe,string? expectedRunId)
    {
        // With no expected run id, as on Create, the picked solid is used directly as long as it
        // is not erased.
        if(string.IsNullOrWhiteSpace(expectedRunId)){if(linkedPipe.IsErased)throw new ArgumentException("The saved Gardadex culvert is missing.");return linkedPipe;}
        string runId=expectedRunId ?? throw new ArgumentException("The saved Gardadex culvert run is missing."); List<(ObjectId Id,CulvertRunLink Link)> candidates=[];
        // Only non-null, non-erased entities that carry culvert metadata become candidates. Each
        // candidate pairs its handle with the run id stored on it.
        void Add(ObjectId id){if(id.IsNull||id.IsErased||transaction.GetObject(id,OpenMode.ForRead) is not Entity entity)return;CulvertDrawingMetadata? data=CulvertSceneCommand.ReadMetadata(entity);if(data!=null)candidates.Add((id,new CulvertRunLink(id.Handle.ToString(),data.RunId,true)));}
        // The linked pipe is added first and then skipped in the model-space loop. This keeps its
        // handle from appearing twice, which would make the Single call below throw.
        Add(linkedPipe); foreach(ObjectId id in (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database),OpenMode.ForRead)) if(id!=linkedPipe) Add(id);
        // The resolver receives the saved handle, the saved run id and every candidate link, and
        // returns one handle, which the next line maps back to its ObjectId.
        string linkedHandle=linkedPipe.Handle.ToString(); string resolvedHandle=CulvertRunLinkResolver.ResolveHandle(linkedHandle,runId,candidates.Select(candidate=>candidate.Link));
        return candidates.Single(candidate=>candidate.Link.Handle==resolvedHandle).Id;
    }
    private static void Replace(Database db,Recipe r)
    {
        // The plan is built before the transaction opens, so a failure in geometry generation
        // leaves the database untouched.
        using var busy=GardadexBusyScope.Begin(GardadexPreviewWorkingProfile.CulvertRiprap,GardadexPreviewWorkingWindow.Create); CulvertRiprapPlan plan=Plan(r);
        using Transaction tx=db.TransactionManager.StartTransaction(); BlockTableRecord space=(BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),OpenMode.ForWrite);
        // This list of old meshes must be taken before any new mesh is appended. The new meshes
        // carry the same run id and would otherwise be erased together with the old ones.
        ObjectId[] owned=[.. space.Cast<ObjectId>().Where(id=>HasRun(tx,id,r.Run))];
        // The layer and the registered application must exist before entities reference the layer
        // or receive extended data.
        ObjectId layer=Layer(db,tx); GardadexSceneMetadata.EnsureApplication(db,tx,ApplicationName);
        // The rocks are split into several SceneMesh chunks, and each chunk becomes its own
        // PolyFaceMesh.
        foreach(SceneMesh mesh in RiprapGeometry.ChunkMeshes(plan.Rocks,256))
        {
            // Colour index 256 means ByLayer, so the meshes take the C-RIPRAP layer colour.
            PolyFaceMesh item=new(){LayerId=layer,Color=Color.FromColorIndex(ColorMethod.ByLayer,256)}; space.AppendEntity(item);tx.AddNewlyCreatedDBObject(item,true);
            foreach(ScenePoint vertex in mesh.Vertices){PolyFaceMeshVertex meshVertex=new(new Point3d(vertex.X,vertex.Y,vertex.Z)){LayerId=layer};item.AppendVertex(meshVertex);tx.AddNewlyCreatedDBObject(meshVertex,true);}
            // Face records use 1-based vertex indices, with 0 as the fourth index of a triangle.
            // For example, the face [0,1,2] becomes 1,2,3,0. Each index plus one must fit in a
            // short.
            foreach(int[] face in mesh.Faces){FaceRecord record=new((short)(face[0]+1),(short)(face[1]+1),(short)(face[2]+1),face.Length==4?(short)(face[3]+1):(short)0){LayerId=layer};item.AppendFaceRecord(record);tx.AddNewlyCreatedDBObject(record,true);}
            // Every chunk gets the full recipe, so any rock can be picked later for Info or
            // Rebuild.
            GardadexSceneMetadata.Write(item,ApplicationName,Values(r));
        }
        // Erasing after the additions within a single commit is what lets one Undo restore the
        // prior state. If anything throws earlier, the transaction is disposed without a commit.
        foreach(ObjectId id in owned) if(!id.IsErased)tx.GetObject(id,OpenMode.ForWrite).Erase(); tx.Commit();
    }
    private static Recipe Read(Database db,ObjectId id)
    {
        using Transaction tx=db.TransactionManager.StartTransaction();
        string[]? v=GardadexSceneMetadata.Read((Entity)tx.GetObject(id,OpenMode.ForRead),ApplicationName); if(v==null||v.Length!=MetadataValues)throw new ArgumentException("Select a Gardadex-generated culvert-riprap rock.");
        // The pipe handle at index 2 is hex. An empty or unknown handle gives ObjectId.Null, which
        // FromGardadex later rejects as a missing culvert.
        ObjectId pipe=v[2].Length==0||!db.TryGetObjectId(new Handle(long.Parse(v[2],NumberStyles.HexNumber,CultureInfo.InvariantCulture)),out ObjectId found)?ObjectId.Null:found;
        // Fields 15–21 hold the rock settings. Detailed was written with bool.ToString, so
        // bool.Parse reads it back.
        RiprapSettings rocks=new(){Seed=int.Parse(v[15],CultureInfo.InvariantCulture),MinimumDiameter=N(v,16),MaximumDiameter=N(v,17),Coverage=N(v,18),Detailed=bool.Parse(v[19]),EmbedmentFraction=N(v,20),UnitsPerMetre=N(v,21)};
// Only the outside and inside diameters are stored, so the culvert is rebuilt from them for Info
// and fallback plans. A Gardadex rebuild replaces it.
CulvertSettings storedCulvert=CulvertSettings.FromLegacyOutsideAndInside(N(v,5),N(v,6),1);
// Only the stored start and end points are used, so the rebuilt axis is a single straight segment.
return new Recipe(v[0],v[1],pipe,v[3],CulvertGeometry.Describe([P(v,7),P(v,10)]),storedCulvert,int.Parse(v[4],CultureInfo.InvariantCulture),new CulvertRiprapSettings(N(v,13),N(v,14),rocks));
    }
    /// <summary>
    /// Ground elevation is flat at the chosen end. For a Gardadex culvert the axis is lowered by
    /// half the outside diameter, so an axis Z of 10 with OD 1.2 gives 9.4. Fallback uses the
    /// picked point's Z unchanged.
    /// </summary>
    private static CulvertRiprapPlan Plan(Recipe r)=>CulvertRiprapGeometry.Build(r.Axis,r.Culvert,r.End,r.Settings,(x,y)=>(r.End==0?r.Axis.Start.Z:r.Axis.End.Z)-(r.Kind=="GARDADEX"?r.Culvert.OutsideDiameter/2:0));
    /// <summary>
    /// Shows the planned rocks as transient graphics and asks the user whether to accept. The busy
    /// scope is disposed before the prompt so it does not stay active while the user decides.
    /// Clearing must succeed before the choice is remembered or returned; otherwise it throws, and
    /// no riprap is created.
    /// </summary>
    private static bool Preview(Editor editor,Recipe recipe)
    {
        using GardadexBusyScope busy=GardadexBusyScope.Begin(GardadexPreviewWorkingProfile.CulvertRiprap,GardadexPreviewWorkingWindow.Create);
        using SceneTransientPreview preview=new();preview.Show(Plan(recipe).Rocks,System.Threading.CancellationToken.None,_=>{});editor.UpdateScreen();busy.Dispose();
        GardadexPreviewChoice choice=GardadexPreviewPrompt.Ask(editor,"CulvertRiprap","Culvert riprap preview");
        bool cleared=preview.Clear();editor.UpdateScreen();if(!cleared)throw new InvalidOperationException("The culvert riprap preview could not be fully cleared. No riprap was created.");GardadexPreviewPrompt.Remember(choice,"CulvertRiprap");return choice.Accept;
    }
    private static CulvertRiprapSettings Configure(Editor editor,CulvertRiprapSettings settings,double diameter)
    {
        // The loop repeats until Continue. Each edit replaces the immutable settings record
        // through a with expression and is checked by ValidateForEditing. The final Validate
        // against the culvert diameter happens only on Continue.
        editor.WriteMessage("\nRock size, Mat Density and Rock Detail are visual controls, not engineering gradation, quantities, tonnage or design sizing.");
        while(true)
        {
            string option=RiprapSettingsChoice(editor,"Which option should we change?");
            if(option=="Continue"){settings.Validate(diameter);return settings;}RiprapSettings rocks=settings.Rocks;
            switch(option)
            {
                case "RockSizeRange":rocks=RiprapSizeRangePrompt.Ask(editor,rocks);break;
                // Number's default allowZero is false, so a Mat Density of zero is refused at the
                // prompt.
                case "MatDensity":rocks=rocks with{Coverage=Number(editor,"Mat Density (target packing/spacing; 0.05 to 0.85)",rocks.Coverage)};break;
                // Embedment passes allowZero true, so rocks may sit with no embedment.
                case "Embedment":rocks=rocks with{EmbedmentFraction=Number(editor,"Embedment fraction of rock diameter (0 to 0.45)",rocks.EmbedmentFraction,true)};break;
                case "RockDetail":rocks=rocks with{Detailed=Choice(editor,"Rock Detail (mesh resolution only: Detailed 32 triangles/rock; Light 20 triangles/rock)","Detailed Light",rocks.Detailed?"Detailed":"Light")=="Detailed"};break;
                // The new pattern id always differs from the current seed. It is stored as Seed
                // and written to the metadata, so later rebuilds reproduce it.
                case "ChangePattern":rocks=RiprapPattern.Change(rocks,NewPatternId(rocks.Seed));editor.WriteMessage("\nA new pattern will be created and retained for future rebuilds.");break;
            }
            rocks.ValidateForEditing();settings=settings with{Rocks=rocks};
        }
    }
    /// <summary>
    /// The order here must match the indices in Read. Numbers go through
    /// GardadexSceneMetadata.Number, and integers are formatted in the invariant culture.
    /// </summary>
    private static string[] Values(Recipe r)=>[r.Run,r.Kind,r.Pipe.IsNull?"":r.Pipe.Handle.ToString(),r.PipeRun,r.End.ToString(CultureInfo.InvariantCulture),V(r.Culvert.OutsideDiameter),V(r.Culvert.InsideDiameter),V(r.Axis.Start.X),V(r.Axis.Start.Y),V(r.Axis.Start.Z),V(r.Axis.End.X),V(r.Axis.End.Y),V(r.Axis.End.Z),V(r.Settings.ApronLength),V(r.Settings.TreatmentWidth),r.Settings.Rocks.Seed.ToString(CultureInfo.InvariantCulture),V(r.Settings.Rocks.MinimumDiameter),V(r.Settings.Rocks.MaximumDiameter),V(r.Settings.Rocks.Coverage),r.Settings.Rocks.Detailed.ToString(),V(r.Settings.Rocks.EmbedmentFraction),V(r.Settings.Rocks.UnitsPerMetre)];
    /// <summary>
    /// An entity belongs to a run only if its record has exactly 22 values and its first value
    /// equals the run id.
    /// </summary>
    private static bool HasRun(Transaction t,ObjectId id,string run){Entity? e=t.GetObject(id,OpenMode.ForRead) as Entity;if(e==null)return false;string[]? v=GardadexSceneMetadata.Read(e,ApplicationName);return v!=null&&v.Length==MetadataValues&&v[0]==run;}
    /// <summary>
    /// Produces text such as "Culvert riprap &lt;run&gt;; fallback axis; Start; OD 1.2; rocks
    /// 0.3–0.6; Mat Density 0.5; Pattern ID 7."
    /// </summary>
    private static string Info(Recipe r)=>"Culvert riprap "+r.Run+"; "+(r.Kind=="GARDADEX"?"Gardadex culvert "+r.PipeRun:"fallback axis")+"; "+(r.End==0?"Start":"End")+"; OD "+r.Culvert.OutsideDiameter.ToString("G6")+"; rocks "+r.Settings.Rocks.MinimumDiameter.ToString("G6")+"–"+r.Settings.Rocks.MaximumDiameter.ToString("G6")+"; Mat Density "+r.Settings.Rocks.Coverage.ToString("G3")+"; Pattern ID "+r.Settings.Rocks.Seed+".";
    private static ScenePoint Point(Editor e,string p){PromptPointResult r=e.GetPoint(p); if(r.Status!=PromptStatus.OK)throw new OperationCanceledException();return new ScenePoint(r.Value.X,r.Value.Y,r.Value.Z);}
    private static ScenePoint P(string[] d,int i)=>new(N(d,i),N(d,i+1),N(d,i+2));
    private static string V(double x)=>GardadexSceneMetadata.Number(x);
    private static double N(string[] d,int i)=>GardadexSceneMetadata.Number(d[i]);
    private static ObjectId Layer(Database d,Transaction t)
    {
        // The existing C-RIPRAP layer is reused. The table is upgraded to write only when the
        // layer has to be created, with ACI colour 30.
        LayerTable layers=(LayerTable)t.GetObject(d.LayerTableId,OpenMode.ForRead);if(layers.Has("C-RIPRAP"))return layers["C-RIPRAP"];
        layers.UpgradeOpen();using LayerTableRecord record=new(){Name="C-RIPRAP",Color=Color.FromColorIndex(ColorMethod.ByAci,30)};ObjectId id=layers.Add(record);t.AddNewlyCreatedDBObject(record,true);return id;
    }
    private static string Choice(Editor e,string text,string choices,string value)
{
    // The space-separated choices become keyword definitions. The global name picked at the prompt
    // is mapped back through RiprapKeywordMenu.Dispatch, using the given default.
    IReadOnlyList<GardadexKeywordDefinition> definitions=
        GardadexKeywordDefault.TypedDefinitions(
            choices.Split(' '));

    string global=GardadexCommandLineKeywordPrompt.Ask(
            e,
            text,
            definitions,
            value)
        .GlobalName;

    return RiprapKeywordMenu.Dispatch(
        definitions,
        value,
        global);
}
    private static string RiprapSettingsChoice(Editor e,string text)
{
    IReadOnlyList<GardadexKeywordDefinition> definitions=
        CulvertRiprapKeywordMenu
            .SettingsDefinitions();

    // Continue is passed as the default but is not displayed.
    return GardadexCommandLineKeywordPrompt.Ask(
            e,
            text,
            definitions,
            "Continue",
            displayDefault:false)
        .GlobalName;
}
    private static int NewPatternId(int current)
    {
        return GardadexPatternId.NextDifferentFrom(current);
    }
    /// <summary>
    /// Pressing Enter (status None) keeps the shown value. Negative values are always refused, and
    /// zero is allowed only when allowZero is true. Any other non-OK status cancels the command.
    /// </summary>
    private static double Number(Editor e,string text,double value,bool allowZero=false){PromptDoubleOptions options=new("\n"+text+" <"+value.ToString("G6",CultureInfo.InvariantCulture)+">: "){AllowNone=true,DefaultValue=value,UseDefaultValue=true,AllowNegative=false,AllowZero=allowZero};PromptDoubleResult r=e.GetDouble(options);if(r.Status==PromptStatus.None)return value;if(r.Status!=PromptStatus.OK)throw new OperationCanceledException();return r.Value;}
    /// <summary>
    /// Kind is "GARDADEX" or "FALLBACK". End is 0 for the axis start and 1 for its end. Run is the
    /// id shared by every mesh of one riprap.
    /// </summary>
    private sealed record Recipe(string Run,string Kind,ObjectId Pipe,string PipeRun,CulvertAxis Axis,CulvertSettings Culvert,int End,CulvertRiprapSettings Settings);
}
