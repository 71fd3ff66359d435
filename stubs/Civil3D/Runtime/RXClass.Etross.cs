// Stand-in for AutoCAD's runtime class DXF name (Autodesk.AutoCAD.Runtime.RXClass.DxfName): written from LanraLor's callers only.
using System.Linq;
using System.Runtime.Serialization;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    public sealed partial class RXClass
    {
        /// <summary>The DXF name of the stand-in class this runtime class describes ("AcDb" + the class name).</summary>
        public string DxfName => typeof(RXClass).Assembly.GetTypes()
            .Where(type => typeof(DBObject).IsAssignableFrom(type) && !type.IsAbstract && "AcDb" + type.Name == Name)
            .Select(type => ((DBObject)FormatterServices.GetUninitializedObject(type)).DxfName)
            .FirstOrDefault() ?? string.Empty;
    }
}
