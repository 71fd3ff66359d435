/*
 * Runs when AutoCAD loads and unloads the plug-in. Initialize creates the host runtime, then
 * publishes its services, starts supplemental graphics and processing overlays, and finally starts
 * a ribbon lifecycle bound to runtime callbacks. Any failure along the way is reported on the
 * command line instead of escaping to AutoCAD. Terminate and Dispose tear down the ribbon
 * lifecycle first and then the runtime, clearing each field so later calls do nothing.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace LanraLor.Host.Plugin;

public sealed class HostExtensionApplication : IExtensionApplication, IDisposable
{
    private HostRuntime? runtime;
    private RibbonLifecycle? ribbonLifecycle;

    public void Initialize()
    {
        try
        {
            this.runtime = HostRuntime.Create();
            this.runtime.PublishServices();
            this.runtime.StartSupplementalGraphics();
            this.runtime.StartProcessingOverlays();
            this.ribbonLifecycle = new RibbonLifecycle(
                this.runtime.EnsureRibbon,
                this.runtime.RecordRibbonFailure);
            this.ribbonLifecycle.Start();
        }
        catch (Exception exception)
        {
            // A failure partway through can leave runtime set while ribbonLifecycle is still null;
            // Dispose handles either field being null.
            PresentStartupFailure(exception);
        }
    }

    public void Terminate()
    {
        Dispose();
    }

    public void Dispose()
    {
        // Disposed before the runtime because the lifecycle holds delegates to the runtime's
        // EnsureRibbon and RecordRibbonFailure.
        this.ribbonLifecycle?.Dispose();
        this.ribbonLifecycle = null;
        this.runtime?.Dispose();
        this.runtime = null;
    }

    private static void PresentStartupFailure(Exception exception)
    {
        try
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            // Only the exception's type name is shown, never its message or stack trace.
            document?.Editor.WriteMessage(
                Environment.NewLine +
                "LanraLor Host could not initialize. Repair the installation and restart Civil 3D. " +
                "Details were limited to the local Host log. (" + exception.GetType().Name + ")");
        }
        catch (Exception)
        {
        }
    }
}
