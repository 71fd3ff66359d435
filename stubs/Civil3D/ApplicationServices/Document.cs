// Stand-in for an open AutoCAD drawing (Autodesk.AutoCAD.ApplicationServices.Document): written from LanraLor's callers only.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AutoCadWindow = Autodesk.AutoCAD.Windows.Window;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public sealed partial class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName)
        {
            GlobalCommandName = globalCommandName;
        }

        public string GlobalCommandName { get; }
    }

    public sealed partial class Document
    {
        private readonly Queue<string> sentStrings = new Queue<string>();

        public Document(Database database)
        {
            Database = database;
            Editor = new Editor(this);
        }

        public Database Database { get; }

        public Editor Editor { get; }

        public AutoCadWindow Window { get; } = new AutoCadWindow();

        public event CommandEventHandler? CommandWillStart;

        public event CommandEventHandler? CommandEnded;

        public event CommandEventHandler? CommandCancelled;

        public event CommandEventHandler? CommandFailed;

        /// <summary>Queues text for the command line; the host program reads it before the next script line.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            lock (sentStrings)
            {
                sentStrings.Enqueue(command);
            }
        }

        /// <summary>Stand-in only: takes the next string queued by SendStringToExecute.</summary>
        public bool TryTakeSentString(out string command)
        {
            lock (sentStrings)
            {
                command = sentStrings.Count == 0 ? string.Empty : sentStrings.Dequeue();
                return command.Length != 0;
            }
        }

        /// <summary>
        /// Stand-in only: runs a command as AutoCAD does, between CommandWillStart and CommandEnded;
        /// an exception out of the command raises CommandFailed instead and is rethrown.
        /// </summary>
        public void RunCommand(string globalCommandName, Action command)
        {
            var args = new CommandEventArgs(globalCommandName);
            CommandWillStart?.Invoke(this, args);
            try
            {
                command();
            }
            catch
            {
                CommandFailed?.Invoke(this, args);
                throw;
            }

            CommandEnded?.Invoke(this, args);
        }
    }
}
