// Stand-in for AutoCAD's managed runtime types (Autodesk.AutoCAD.Runtime): written from LanraLor's callers only.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>The entry point AutoCAD creates when it loads a plug-in assembly.</summary>
    public partial interface IExtensionApplication
    {
        void Initialize();

        void Terminate();
    }

    /// <summary>Marks a method as an AutoCAD command; the host program registers it under GlobalName.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed partial class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    /// <summary>AutoCAD's error exception; the stand-in raises it for an unknown system variable.</summary>
    public partial class Exception : System.Exception
    {
        public Exception(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The status-bar progress meter. It draws nothing; it keeps its label, limit and position, and
    /// Last is the meter created most recently, so a run can be followed.
    /// </summary>
    public sealed partial class ProgressMeter : IDisposable
    {
        public ProgressMeter()
        {
            Last = this;
        }

        public static ProgressMeter? Last { get; private set; }

        public string DisplayString { get; private set; } = string.Empty;

        public int Limit { get; private set; }

        public int Position { get; private set; }

        public bool Stopped { get; private set; }

        public void Start(string displayString)
        {
            DisplayString = displayString ?? string.Empty;
            Position = 0;
            Stopped = false;
        }

        public void SetLimit(int max)
        {
            Limit = max;
        }

        public void MeterProgress()
        {
            if (Position < Limit)
            {
                Position++;
            }
        }

        public void Stop()
        {
            Stopped = true;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
