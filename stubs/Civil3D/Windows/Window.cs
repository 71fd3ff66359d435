// Stand-in for an AutoCAD window (Autodesk.AutoCAD.Windows.Window): written from LanraLor's callers only.
// The host program has no screen: the handle is zero and the drawing area a fixed 1280 x 800 at the origin.
using System;

namespace Autodesk.AutoCAD.Windows
{
    public partial class Window
    {
        public IntPtr Handle => IntPtr.Zero;

        public System.Windows.Point DeviceIndependentLocation => new System.Windows.Point(0, 0);

        public System.Windows.Size DeviceIndependentSize => new System.Windows.Size(1280, 800);
    }
}
