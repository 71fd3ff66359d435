// Stand-in for AutoCAD's application object (Autodesk.AutoCAD.ApplicationServices.Application and its .Core twin):
// written from LanraLor's callers only. Both classes share one document collection, one quit event and one set of system variables.
using System;
using System.Collections.Generic;
using AutoCadWindow = Autodesk.AutoCAD.Windows.Window;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static partial class Application
    {
        private static readonly Dictionary<string, object> SystemVariables =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["ONLINEUSERID"] = string.Empty,
            };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static AutoCadWindow MainWindow { get; } = new AutoCadWindow();

        /// <summary>Raised when AutoCAD waits for input; the host program raises it before each command line.</summary>
        public static event EventHandler? Idle;

        public static event EventHandler? QuitWillStart;

        public static object GetSystemVariable(string name)
        {
            lock (SystemVariables)
            {
                if (name is null || !SystemVariables.TryGetValue(name, out object value))
                {
                    throw new Autodesk.AutoCAD.Runtime.Exception("eInvalidInput: unknown system variable " + name);
                }

                return value;
            }
        }

        public static void SetSystemVariable(string name, object value)
        {
            lock (SystemVariables)
            {
                SystemVariables[name] = value;
            }
        }

        /// <summary>Stand-in only: what AutoCAD does between commands.</summary>
        public static void RaiseIdle()
        {
            Idle?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>Stand-in only: what AutoCAD does when the user quits, before it terminates the plug-ins.</summary>
        public static void RaiseQuitWillStart()
        {
            QuitWillStart?.Invoke(null, EventArgs.Empty);
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        public static DocumentCollection DocumentManager => Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;

        public static event EventHandler? QuitWillStart
        {
            add { Autodesk.AutoCAD.ApplicationServices.Application.QuitWillStart += value; }
            remove { Autodesk.AutoCAD.ApplicationServices.Application.QuitWillStart -= value; }
        }

        public static object GetSystemVariable(string name)
        {
            return Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable(name);
        }

        public static void SetSystemVariable(string name, object value)
        {
            Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable(name, value);
        }
    }
}
