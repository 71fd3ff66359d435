/*
 * Plans riprap rock mats and turns them into meshes. Build lays candidate centres on a hexagonal
 * lattice over the domain, visits them in seeded random order, and keeps a rock only if its disk
 * fits the domain, misses earlier rocks and sits on sampled ground of limited relief. In fill
 * mode, finer passes using minimum-size rocks follow until coverage is reached or the attempt
 * budget runs out. Template, Transform and ChunkMeshes turn the kept placements into merged
 * meshes. Further types build and resolve keyword menus, change the pattern seed, and evaluate a
 * sloped supporting plane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace LanraLor.Gardadex.Core.Scene;
public static class RiprapGeometry
{
 public const int MaximumRocks=5000,MaximumTriangles=200000,MaximumCandidateCells=100000,MaximumFillCandidateAttempts=20000,VariantCount=8;
 public const double FillCoverageTolerance=0.02;
 /// <summary>
 /// Xorshift generator. A zero seed is replaced because xorshift maps zero to zero forever. Next
 /// returns a value in [0,1) by dividing by 2^32, and Index reduces modulo maximum.
 /// </summary>
 private sealed class RockRandom{private uint state;internal RockRandom(uint seed){state=seed==0?0x6D2B79F5:seed;}private uint NextUInt(){state^=state<<13;state^=state>>17;state^=state<<5;return state;}internal double Next()=>NextUInt()/4294967296.0;internal int Index(int maximum)=>(int)(NextUInt()%(uint)maximum);}
 public static RiprapPlan Build(RiprapDomain domain,RiprapSettings settings,Func<double,double,double?> terrain,Action<int,int> checkpoint=null,CancellationToken token=default){
  if(domain is null||settings is null||terrain is null) throw new ArgumentNullException(nameof(domain));
  settings.Validate();token.ThrowIfCancellationRequested();
  bool fillMat=settings.PopulationMode==RiprapPopulationMode.FillMat;
  int candidateAttemptLimit=fillMat?MaximumFillCandidateAttempts:MaximumCandidateCells;
  // Hexagonal packing fills π/(2√3) ≈ 0.9069 of the plane, so this spacing gives the requested
  // disk coverage for rocks of the chosen diameter. For diameter 1 and coverage 0.5, spacing is
  // √1.8138 ≈ 1.347, and a cell of area 1.347²·√3/2 ≈ 1.571 holds a disk of area 0.785, which is
  // half.
  double latticeSpacing=(fillMat?EffectiveDiameter(settings):settings.MaximumDiameter)*Math.Sqrt(Math.PI/(2.0*Math.Sqrt(3.0)*settings.Coverage));
  double yStep=latticeSpacing*Math.Sqrt(3.0)/2.0;
  double maximumColumns=Math.Max(1,Math.Ceiling((domain.MaxX-domain.MinX)/latticeSpacing));
  double maximumRows=Math.Max(1,Math.Ceiling((domain.MaxY-domain.MinY)/yStep));
  double maximumCells=maximumColumns*maximumRows;
  // The cell count is computed in doubles so an oversized domain or tiny rock is rejected here
  // before any int conversion can overflow.
  if(double.IsInfinity(maximumCells)||double.IsNaN(maximumCells)||maximumCells>MaximumCandidateCells) throw new ArgumentException("Riprap area/size exceeds the candidate-cell bound; split the mat or increase rock size.");
  var random=new RockRandom(unchecked((uint)settings.Seed));
  var templates=Enumerable.Range(0,VariantCount).Select(variant=>Template(variant,settings.Detailed)).ToArray();
  // A requested count of zero still returns the templates, with no placements and zero statistics.
  if(settings.PopulationMode==RiprapPopulationMode.Count && settings.RequestedCount==0)
   return new RiprapPlan(Array.Empty<RockPlacement>(),templates,0,0,0,settings.RequestedCount);
  var placements=new List<RockPlacement>();
  // Buckets are square cells one MaximumDiameter wide. Two disks overlap only if their centres are
  // closer than (d1+d2)/2, which is at most MaximumDiameter when both diameters stay within it, so
  // checking the 3×3 neighbourhood is enough.
  var buckets=new Dictionary<(int,int),List<RockPlacement>>();
  int attempted=0,terrainRejected=0;double diskArea=0;
  // One lattice pass. Attempts, placements, buckets and coverage are shared across passes, so
  // later passes continue the same budget. It returns false when the cell count is not finite or
  // no budget remains, and true otherwise, including after an early stop on a target.
  bool Pass(double passSpacing,bool infill)
  {
   double yPass=passSpacing*Math.Sqrt(3.0)/2.0;
   int columns=Math.Max(1,(int)Math.Ceiling((domain.MaxX-domain.MinX)/passSpacing));
   int rows=Math.Max(1,(int)Math.Ceiling((domain.MaxY-domain.MinY)/yPass));
   double cells=(double)columns*rows;
   if(double.IsInfinity(cells)||double.IsNaN(cells)) return false;
   int visitLimit=(int)Math.Min(cells,candidateAttemptLimit-attempted);
   if(visitLimit<=0) return false;
   // The first pass shuffles every cell index (Fisher–Yates) and then takes visitLimit of them.
   // Infill passes visit cells in row-major order without shuffling.
   int[] order=Enumerable.Range(0,infill?visitLimit:(int)cells).ToArray();
   if(!infill)for(int i=order.Length-1;i>0;i--){int j=random.Index(i+1);(order[i],order[j])=(order[j],order[i]);}
   foreach(int visit in order.Take(visitLimit))
   {
    if(attempted>=candidateAttemptLimit)return false;
    token.ThrowIfCancellationRequested();
    // The post-increment makes the first report arrive with attempted = 1, then one every 100
    // attempts.
    if(attempted++%100==0)checkpoint?.Invoke(attempted,candidateAttemptLimit);
    int row=visit/columns,column=visit%columns;
    // Odd rows shift by half a spacing, which forms the hexagonal lattice. Row 1, column 0 lands
    // at MinX + 1.0·spacing.
    double x=domain.MinX+(column+.5+((row%2)*.5))*passSpacing,y=domain.MinY+(row+.5)*yPass;
    double upperDiameter=infill?settings.MinimumDiameter:settings.MaximumDiameter;
    // All random draws for a cell happen before any rejection, so each visited cell consumes the
    // same number of draws and a seed reproduces the same layout.
    double diameter=settings.MinimumDiameter+random.Next()*(upperDiameter-settings.MinimumDiameter);
    int variant=random.Index(VariantCount);double yaw=random.Next()*2*Math.PI;
    var centre=new ScenePoint(x,y,0);if(!domain.FitsDisk(centre,diameter/2))continue;
    int bx=(int)Math.Floor((x-domain.MinX)/settings.MaximumDiameter),by=(int)Math.Floor((y-domain.MinY)/settings.MaximumDiameter);
    bool overlaps=false;
    for(int neighbourX=-1;neighbourX<=1&&!overlaps;neighbourX++)
     for(int neighbourY=-1;neighbourY<=1&&!overlaps;neighbourY++)
      if(buckets.TryGetValue((bx+neighbourX,by+neighbourY),out var others))
       overlaps=others.Any(other=>{var offset=(other.Centre-centre).Plan;return offset.Length<(other.Diameter+diameter)/2;});
    if(overlaps)continue;
    // baseElevation becomes the highest value of ground minus vertex Z. At that height no template
    // vertex lies below the terrain sampled beneath it.
    double baseElevation=double.NegativeInfinity,minimumGround=double.PositiveInfinity,maximumGround=double.NegativeInfinity;
    bool sampled=true;
    foreach(var raw in templates[variant].Vertices)
    {
     var rotated=Rotate(raw,yaw)*diameter;
     var ground=terrain(x+rotated.X,y+rotated.Y);
     if(ground is not {} value||double.IsNaN(value)||double.IsInfinity(value)){sampled=false;break;}
     baseElevation=Math.Max(baseElevation,value-rotated.Z);
     minimumGround=Math.Min(minimumGround,value);maximumGround=Math.Max(maximumGround,value);
    }
    // A missing or non-finite sample, or ground relief under the rock greater than its diameter,
    // counts as a terrain rejection.
    if(!sampled||maximumGround-minimumGround>diameter){terrainRejected++;continue;}
    // The throw happens when a 5001st rock would be added, not when the 5000th is added.
    if(placements.Count==MaximumRocks)throw new ArgumentException("Mat exceeds5,000 rocks; split the area or reduce density.");
    // The embedment fraction of the diameter lowers the rock below its resting height.
    var placement=new RockPlacement(variant,centre.Up(baseElevation-settings.EmbedmentFraction*diameter),diameter,yaw);
    placements.Add(placement);if(!buckets.TryGetValue((bx,by),out var bucket))buckets.Add((bx,by),bucket=[]);bucket.Add(placement);
    diskArea+=Math.PI*diameter*diameter/4;
    if(settings.PopulationMode==RiprapPopulationMode.Count&&placements.Count==settings.RequestedCount)return true;
    if(fillMat&&(diskArea/domain.Area)>=settings.Coverage-FillCoverageTolerance)return true;
   }
   return true;
  }
  Pass(latticeSpacing,false);
  if(fillMat&&diskArea/domain.Area<settings.Coverage-FillCoverageTolerance)
  {
   // Infill cells are sized for minimum-diameter rocks. Pass 1 uses this size, pass 2 half of it,
   // pass 3 a quarter, so each pass has about four times as many cells, capped by the remaining
   // budget.
   double minimumCellSize=settings.MinimumDiameter*Math.Sqrt(Math.PI/(2.0*Math.Sqrt(3.0)*settings.Coverage));
   int pass=1;
   while(diskArea/domain.Area<settings.Coverage-FillCoverageTolerance&&attempted<candidateAttemptLimit)
   {
    if(!Pass(minimumCellSize/Math.Pow(2.0,pass-1),true))break;
    pass++;
   }
  }
  var plan=new RiprapPlan(placements,templates,attempted,terrainRejected,diskArea/domain.Area,settings.RequestedCount);
  // The triangle limit is only checked once the plan is complete, so an oversized plan is fully
  // built before it is rejected.
  if(plan.TriangleCount>MaximumTriangles)throw new ArgumentException("Riprap exceeds200,000 triangles.");
  return plan;
 }
 /// <summary>
 /// The root-mean-square diameter for diameters spread uniformly between minimum and maximum. For
 /// 0.2 and 0.6: (0.04+0.12+0.36)/3 = 0.1733, whose square root is about 0.416.
 /// </summary>
 private static double EffectiveDiameter(RiprapSettings settings)=>
  Math.Sqrt((settings.MinimumDiameter*settings.MinimumDiameter+settings.MinimumDiameter*settings.MaximumDiameter+settings.MaximumDiameter*settings.MaximumDiameter)/3);
 /// <summary>
 /// Approximates an ellipse with 40 vertices. At angle 0 the point lies length ahead along the
 /// heading, and at angle π it lies at the outlet itself, so the mat starts at the outlet and is
 /// width across.
 /// </summary>
 public static RiprapDomain OutletDomain(ScenePoint outlet,double length,double width,double heading,double tolerance=1e-8)
 {
  if(double.IsNaN(length)||double.IsInfinity(length)||length<=0||double.IsNaN(width)||double.IsInfinity(width)||width<=0||double.IsNaN(heading)||double.IsInfinity(heading))
   throw new ArgumentException("Invalid outlet dimensions or direction.");
  const int segments=40;var vertices=new ScenePoint[segments];
  for(int i=0;i<segments;i++)
  {
   double angle=2*Math.PI*i/segments;
   vertices[i]=outlet+Rotate(new ScenePoint(length*(.5+.5*Math.Cos(angle)),width*.5*Math.Sin(angle),0),heading);
  }
  return new RiprapDomain(vertices,tolerance:tolerance);
 }
 /// <summary>
 /// Builds a rough rock near unit size. It has two jittered rings of side points (5 or 8) near z =
 /// ±0.17 and two poles at z = ±0.4, giving 2·side+2 vertices and 4·side triangles. The seed
 /// depends only on the variant, so every call returns the same shape.
 /// </summary>
 public static SceneMesh Template(int variant,bool detailed)
 {
  if(variant<0||variant>=VariantCount)throw new ArgumentOutOfRangeException(nameof(variant));
  var random=new RockRandom(unchecked((uint)((variant+1)*-0x61C88647)));
  int side=detailed?8:5;var points=new List<ScenePoint>();
  for(int band=0;band<2;band++)for(int i=0;i<side;i++){double angle=2*Math.PI*(i+.16*(random.Next()-.5))/side,radius=.4+.09*random.Next();points.Add(new(Math.Cos(angle)*radius,Math.Sin(angle)*radius,band==0?-.18+.03*random.Next():.17+.03*random.Next()));}
  points.Add(new(.04*(random.Next()-.5),.04*(random.Next()-.5),-.4));points.Add(new(.04*(random.Next()-.5),.04*(random.Next()-.5),.4));
  var faces=new List<int[]>();int bottom=0,top=side,lowPole=2*side,highPole=2*side+1;
  for(int i=0;i<side;i++){int j=(i+1)%side;faces.Add([lowPole,bottom+j,bottom+i]);faces.Add([bottom+i,bottom+j,top+j]);faces.Add([bottom+i,top+j,top+i]);faces.Add([highPole,top+i,top+j]);}
  return new SceneMesh("RIPRAP-TEMPLATE",variant,points,faces);
 }
 /// <summary>
 /// Rotates each template vertex by the yaw, scales it by the diameter and translates it to the
 /// centre. Faces and the template's station value pass through unchanged.
 /// </summary>
 public static SceneMesh Transform(RockPlacement placement,SceneMesh template)=>new("RIPRAP",template.Station,template.Vertices.Select(point=>placement.Centre+Rotate(point,placement.Yaw)*placement.Diameter).ToArray(),template.Faces);
 /// <summary>
 /// Merges up to rocksPerChunk rocks per mesh. Each rock's face indices are shifted by the number
 /// of vertices already in the chunk, so the second 12-vertex rock starts at index 12. Each chunk's
 /// station is the index of its first placement.
 /// </summary>
 public static IReadOnlyList<SceneMesh> ChunkMeshes(RiprapPlan plan,int rocksPerChunk=256)
 {
  if(rocksPerChunk<1||rocksPerChunk>1000)throw new ArgumentOutOfRangeException(nameof(rocksPerChunk));
  var results=new List<SceneMesh>();
  for(int first=0;first<plan.Placements.Count;first+=rocksPerChunk)
  {
   var vertices=new List<ScenePoint>();var faces=new List<int[]>();
   for(int index=first;index<Math.Min(plan.Placements.Count,first+rocksPerChunk);index++)
   {
    var placement=plan.Placements[index];var mesh=Transform(placement,plan.Templates[placement.Variant]);
    int offset=vertices.Count;
    vertices.AddRange(mesh.Vertices);
    faces.AddRange(mesh.Faces.Select(face=>face.Select(i=>i+offset).ToArray()));
   }
   results.Add(new SceneMesh("RIPRAP",first,vertices,faces));
  }
  return results;
 }
 private static ScenePoint Rotate(ScenePoint point,double angle)=>new(point.X*Math.Cos(angle)-point.Y*Math.Sin(angle),point.X*Math.Sin(angle)+point.Y*Math.Cos(angle),point.Z);
}
public static class RiprapKeywordMenu
{
 /// <summary>
 /// The Count keyword is offered only in Count mode. The list is still checked by Definitions.
 /// </summary>
 public static IReadOnlyList<GardadexKeywordDefinition> SettingsDefinitions(RiprapPopulationMode populationMode)
 {
  if(!Enum.IsDefined(typeof(RiprapPopulationMode),populationMode))throw new ArgumentOutOfRangeException(nameof(populationMode));
  var values=new List<(string,string,string)>{("RockSizeRange","S","Rock Size Range"),("Population","P","Population")};
  if(populationMode==RiprapPopulationMode.Count)values.Add(("Count","Cou","Count"));
  values.AddRange([("MatDensity","M","Mat Density"),("Embedment","E","Embedment"),("RockDetail","D","Rock Detail"),("ChangePattern","C","Change Pattern"),("Save","Sa","Save"),("Load","L","Load")]);
  return Definitions(values.ToArray());
 }
 /// <summary>
 /// Each column must be non-blank and unique within itself, ignoring case. A value may still repeat
 /// across columns, and prefixes such as "S" and "Sa" coexist.
 /// </summary>
 public static IReadOnlyList<GardadexKeywordDefinition> Definitions(params (string GlobalName,string LocalName,string DisplayName)[] values)
 {
  if(values is null||values.Length==0)throw new ArgumentException("Keyword definitions are required.",nameof(values));
  var definitions=values.Select(value=>new GardadexKeywordDefinition(value.GlobalName,value.LocalName,value.DisplayName)).ToArray();
  if(definitions.Any(value=>string.IsNullOrWhiteSpace(value.GlobalName)||string.IsNullOrWhiteSpace(value.LocalName)||string.IsNullOrWhiteSpace(value.DisplayName))||
   definitions.Select(value=>value.GlobalName).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=definitions.Length||
   definitions.Select(value=>value.LocalName).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=definitions.Length||
   definitions.Select(value=>value.DisplayName).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=definitions.Length)
   throw new ArgumentException("Keyword global names, local prefixes, and display labels must be non-empty and unique.",nameof(values));
  return definitions;
 }
 public static string Dispatch(IReadOnlyList<GardadexKeywordDefinition> definitions,string defaultGlobalName,string selectedValue)
 {
  if(definitions is null||definitions.Count==0)throw new ArgumentException("Keyword definitions are required.",nameof(definitions));
  string candidate=selectedValue??defaultGlobalName;
  // A null selection falls back to the default. The candidate may match a global name, local
  // prefix or display label, ignoring case, and the first definition that matches wins.
  var selected=definitions.FirstOrDefault(definition=>string.Equals(definition.GlobalName,candidate,StringComparison.OrdinalIgnoreCase)||
   string.Equals(definition.LocalName,candidate,StringComparison.OrdinalIgnoreCase)||
   string.Equals(definition.DisplayName,candidate,StringComparison.OrdinalIgnoreCase));
  if(string.IsNullOrWhiteSpace(selected.GlobalName))throw new ArgumentException("Selected keyword is not advertised.",nameof(selectedValue));
  return selected.GlobalName;
 }
}
public static class RiprapPattern
{
 /// <summary>
 /// Validates the settings, then returns a copy that differs only in its seed. Reusing the current
 /// seed is an error.
 /// </summary>
 public static RiprapSettings Change(RiprapSettings settings,int patternId)
 {
  if(settings is null)throw new ArgumentNullException(nameof(settings));settings.Validate();
  if(patternId==settings.Seed)throw new ArgumentException("The new Pattern ID must differ from the current Pattern ID.",nameof(patternId));
  return settings with{Seed=patternId};
 }
}
public sealed record RiprapSupportPlane(ScenePoint Origin,double SlopeX,double SlopeY)
{
 /// <summary>
 /// Validation runs on every evaluation. z = Origin.Z + (x−Origin.X)·SlopeX + (y−Origin.Y)·SlopeY.
 /// </summary>
 public double Elevation(double x,double y)
 {
  Validate();double z=Origin.Z+(x-Origin.X)*SlopeX+(y-Origin.Y)*SlopeY;
  if(!Finite(z))throw new ArgumentException("Supporting plane evaluation is not finite.");return z;
 }
 /// <summary>
 /// The plane's normal n satisfies n·(p−first) = 0. Solving for z gives slopes −nx/nz and −ny/nz.
 /// Planes whose normal is nearly horizontal, with |nz| ≤ 1e-8·|n|, are rejected.
 /// </summary>
 public static RiprapSupportPlane Through(ScenePoint first,ScenePoint second,ScenePoint third)
 {
  var a=second-first;var b=third-first;var normal=a.Cross(b);
  if(!Finite(normal.Length)||normal.Length<=1e-12||Math.Abs(normal.Z)<=normal.Length*1e-8)throw new ArgumentException("Supporting plane points are collinear or define a vertical plane.");
  // normal.Z cannot be zero after the vertical-plane test above.
  var plane=new RiprapSupportPlane(first,-normal.X/normal.Z,-normal.Y/normal.Z);plane.Validate();return plane;
 }
 internal void Validate(){if(!Finite(Origin.X)||!Finite(Origin.Y)||!Finite(Origin.Z)||!Finite(SlopeX)||!Finite(SlopeY))throw new ArgumentException("Supporting plane must be finite.");}
 private static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
}
public sealed record RiprapSourceIdentity(string Role,string Handle,string Fingerprint);
