// Stand-in for AutoCAD's runtime class description (Autodesk.AutoCAD.Runtime.RXClass), as DBObject.GetRXClass gives it: written from LanraLor's callers only.
namespace Autodesk.AutoCAD.Runtime
{
    public sealed partial class RXClass
    {
        internal RXClass(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
