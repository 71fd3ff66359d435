/*
 * Carries what one barrier geometry read produced: the straight candidate segments and source
 * endpoints for core topology, plus counts of selected, supported and unsupported objects and of
 * curved or unsupported segments.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Civil3DTinSurface = Autodesk.Civil.DatabaseServices.TinSurface;
using CivilTriangle = Autodesk.Civil.DatabaseServices.TinSurfaceTriangle;
using SceneCoordinate = LanraLor.Gardadex.Core.Scene.ScenePoint;
using CoreTopology = LanraLor.Gardadex.Core.Topology;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

internal sealed record GardadexBarrierGeometryReadResult(
    IReadOnlyList<CoreTopology.GardadexCandidateSegment> CandidateSegments,
    IReadOnlyList<CoreTopology.GardadexBarrierSourceEndpoint> SourceEndpoints,
    int SelectedObjectCount,
    int SupportedObjectCount,
    int UnsupportedObjectCount,
    int CurvedOrUnsupportedSegmentCount);
