/*
 * Declares a preview window handle that can be closed and disposed.
 */
using System;


using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace LanraLor.Gardadex.Plugin.Features.Scene;

internal interface IGardadexPreviewWorkingWindow : IDisposable
{
    void Close();
}
