/*
 * Supplies the approved root as Autodesk\ApplicationPlugins under this machine's Program Files
 * folder.
 */
using LanraLor.Host.Core.Manifests;
using System;
using System.IO;

namespace LanraLor.Host.Core.Discovery;

public sealed class ProgramFilesBundleRootProvider : IBundleRootProvider
{
    public string GetApprovedRoot() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "ApplicationPlugins");
}
