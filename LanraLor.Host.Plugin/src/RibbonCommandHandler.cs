/*
 * A single ICommand shared by all ribbon buttons. It accepts a RibbonButton whose CommandParameter
 * is a string and sends that string, echoed, to the active document's command line. It does
 * nothing when no document is active.
 */
using System;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;

namespace LanraLor.Host.Plugin;

internal sealed class RibbonCommandHandler : ICommand
{
    public static RibbonCommandHandler Instance { get; } = new RibbonCommandHandler();

    private RibbonCommandHandler()
    {
    }

    /// <summary>
    /// Never raises the event; CanExecute depends only on the parameter passed in.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter)
    {
        return parameter is RibbonButton button && button.CommandParameter is string;
    }

    public void Execute(object? parameter)
    {
        if (parameter is RibbonButton button &&
            button.CommandParameter is string command)
        {
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(
                command,
                activate: true,
                wrapUpInactiveDoc: false,
                echoCommand: true);
        }
    }
}
