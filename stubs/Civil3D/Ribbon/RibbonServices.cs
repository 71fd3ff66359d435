// Stand-in for AutoCAD's ribbon palette (Autodesk.AutoCAD.Ribbon): written from LanraLor's callers only.
using System;
using Autodesk.Windows;

namespace Autodesk.AutoCAD.Ribbon
{
    public static partial class RibbonServices
    {
        public static event EventHandler? RibbonPaletteSetCreated;

        /// <summary>Null until the ribbon palette set exists (the host program runs without one).</summary>
        public static RibbonPaletteSet? RibbonPaletteSet { get; private set; }

        /// <summary>Creates the palette set and its ribbon control, then raises RibbonPaletteSetCreated.</summary>
        public static RibbonPaletteSet CreateRibbonPaletteSet()
        {
            RibbonPaletteSet = new RibbonPaletteSet();
            ComponentManager.Ribbon = new RibbonControl();
            RibbonPaletteSetCreated?.Invoke(null, EventArgs.Empty);
            return RibbonPaletteSet;
        }
    }

    public partial class RibbonPaletteSet
    {
        public event EventHandler? WorkspaceLoaded;

        /// <summary>Stand-in only: what AutoCAD does when a workspace is loaded into the palette set.</summary>
        public void LoadWorkspace()
        {
            WorkspaceLoaded?.Invoke(this, EventArgs.Empty);
        }
    }
}
