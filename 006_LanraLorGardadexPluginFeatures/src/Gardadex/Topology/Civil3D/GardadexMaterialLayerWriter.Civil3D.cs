using LanraLor.Gardadex.Core.Classification;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

/// <summary>
/// Result of writing a material layer: none needed, newly created, or an existing one left
/// untouched.
/// </summary>
internal enum GardadexMaterialLayerWriteKind
{
    NotRequired,
    Created,
    ExistingPreserved
}
