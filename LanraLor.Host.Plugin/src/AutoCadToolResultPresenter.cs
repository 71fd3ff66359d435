/*
 * Writes a tool result's user message to the active drawing's command line, and does nothing when
 * the message is blank or no document or editor is available.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using LanraLor.Host.Abstractions;
using LanraLor.Host.Core.Execution;

namespace LanraLor.Host.Plugin;

internal sealed class AutoCadToolResultPresenter : IExecutionResultPresenter
{
    public void Present(ToolResult result)
    {
        if (result == null)
        {
            throw new ArgumentNullException("result");
        }

        if (string.IsNullOrWhiteSpace(result.UserMessage))
        {
            return;
        }

        try
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null || document.Editor == null)
            {
                return;
            }

            // The leading newline starts the message on its own line. Any exception from the
            // editor is discarded, so only a null result can throw from here.
            document.Editor.WriteMessage(Environment.NewLine + result.UserMessage);
        }
        catch (Exception)
        {
        }
    }
}
