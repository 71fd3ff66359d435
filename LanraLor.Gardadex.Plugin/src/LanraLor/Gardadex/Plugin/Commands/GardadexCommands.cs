/*
 * Registers the AutoCAD commands for the plugin's tools. Each command hands the host's tool
 * executor the module id, its tool id and the operation to run. HostApiUnavailableException and
 * HostApiIncompatibleException are caught and written to the active editor, so these host failures
 * do not reach AutoCAD. Other exceptions are not caught here. Riprap, Guardrail, Fence and
 * PaintMaterials repeat inline the same try/catch that Execute wraps for the other tools.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LanraLor.Host.Abstractions;
using LanraLor.Gardadex.Plugin.Features.Gardadex.PaintMap;
using LanraLor.Gardadex.Plugin.Features.Scene;

using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LanraLor.Gardadex.Plugin.Commands;

public sealed class GardadexCommands
{
    [CommandMethod("ETROSSRIPRAP")]
    public void Riprap()
    {
        try
        {
            // The host call, including the read of HostApi.Current, sits inside the try, so either
            // host exception is reported instead of propagating.
            HostApi.Current.ToolExecutor.Execute(
                ModuleIdentity.ModuleId,
                ModuleIdentity.RiprapToolId,
                RiprapSceneCommand.Run);
        }
        catch (HostApiUnavailableException exception)
        {
            PresentHostFailure(exception.Message);
        }
        catch (HostApiIncompatibleException exception)
        {
            PresentHostFailure(exception.Message);
        }
    }

    [CommandMethod("ETROSSGUARDRAIL")]
    public void Guardrail()
    {
        try
        {
            HostApi.Current.ToolExecutor.Execute(
                ModuleIdentity.ModuleId,
                ModuleIdentity.GuardrailToolId,
                GuardrailSceneCommand.Run);
        }
        catch (HostApiUnavailableException exception)
        {
            PresentHostFailure(exception.Message);
        }
        catch (HostApiIncompatibleException exception)
        {
            PresentHostFailure(exception.Message);
        }
    }

    [CommandMethod("ETROSSFENCE")]
    public void Fence()
    {
        try
        {
            HostApi.Current.ToolExecutor.Execute(
                ModuleIdentity.ModuleId,
                ModuleIdentity.FenceToolId,
                FenceSceneCommand.Run);
        }
        catch (HostApiUnavailableException exception)
        {
            PresentHostFailure(exception.Message);
        }
        catch (HostApiIncompatibleException exception)
        {
            PresentHostFailure(exception.Message);
        }
    }

    [CommandMethod("ETROSSCULVERT")]
    public void Culvert()
    {
        // Execute applies the same host-failure handling as the inline commands above.
        Execute(ModuleIdentity.CulvertToolId, CulvertSceneCommand.Run);
    }

    [CommandMethod("ETROSSCULVERTRIPRAP")]
    public void CulvertRiprap()
    {
        Execute(ModuleIdentity.CulvertRiprapToolId, CulvertRiprapSceneCommand.Run);
    }

    [CommandMethod("ETROSSBOLLARD")]
    public void Bollard()
    {
        Execute(ModuleIdentity.BollardToolId, BollardSceneCommand.Run);
    }


    /// <summary>
    /// ETROSS runs the production entry point of the paint-map command.
    /// </summary>
    [CommandMethod("ETROSS")]
    public void PaintMaterials()
    {
        try
        {
            HostApi.Current.ToolExecutor.Execute(
                ModuleIdentity.ModuleId,
                ModuleIdentity.PaintMaterialsToolId,
                GardadexPaintMapCommand.RunProduction);
        }
        catch (HostApiUnavailableException exception)
        {
            PresentHostFailure(exception.Message);
        }
        catch (HostApiIncompatibleException exception)
        {
            PresentHostFailure(exception.Message);
        }
    }

    /// <summary>
    /// The leading newline starts the message on its own line. With no active document the ?. skips
    /// the write, and any exception thrown while writing is swallowed.
    /// </summary>
    private static void PresentHostFailure(string message)
    {
        try
        {
            AcApplication.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                System.Environment.NewLine + message);
        }
        catch (System.Exception)
        {
            // No active editor context is available during silent automation.
        }
    }

    /// <summary>
    /// Shared wrapper that passes the module id, the tool id and the operation to the host executor
    /// and reports the two host exceptions.
    /// </summary>
    private static void Execute(string toolId, ToolOperation operation)
    {
        try
        {
            HostApi.Current.ToolExecutor.Execute(ModuleIdentity.ModuleId, toolId, operation);
        }
        catch (HostApiUnavailableException exception)
        {
            PresentHostFailure(exception.Message);
        }
        catch (HostApiIncompatibleException exception)
        {
            PresentHostFailure(exception.Message);
        }
    }
}
