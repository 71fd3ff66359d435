using System;

using LanraLor.Gardadex.Core.Fence;
using LanraLor.Gardadex.Plugin.Features.Gardadex.Civil3D;
using LanraLor.Gardadex.Plugin.Features.Gardadex.PaintMap;
using LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace LanraLor.Gardadex.Plugin.Features.Scene;

/// <summary>
/// A preview window that can be closed explicitly or through Dispose.
/// </summary>
internal interface IGardadexPreviewWorkingWindow : IDisposable
{
    void Close();
}
