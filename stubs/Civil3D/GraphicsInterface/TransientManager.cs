// Stand-in for AutoCAD's Autodesk.AutoCAD.GraphicsInterface (Drawable, TransientManager): written from LanraLor's callers only.
// Nothing is drawn; the manager keeps the transients it was given and answers as a working host does.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract partial class Drawable : IDisposable
    {
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public enum TransientDrawingMode
    {
        DirectShortTerm = 1,
        TopMost = 4,
    }

    public sealed partial class TransientManager
    {
        private readonly HashSet<Drawable> transients = new HashSet<Drawable>();
        private int lastSubDrawingMode;

        public static TransientManager CurrentTransientManager { get; } = new TransientManager();

        public int GetFreeSubDrawingMode(TransientDrawingMode mode, IntegerCollection viewportNumbers, ref int subDrawingMode)
        {
            subDrawingMode = ++lastSubDrawingMode;
            return subDrawingMode;
        }

        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            transients.Add(drawable);
            return true;
        }

        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) => transients.Remove(drawable);
    }
}
