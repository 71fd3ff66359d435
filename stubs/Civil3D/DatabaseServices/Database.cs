// Stand-in for AutoCAD's drawing database (Autodesk.AutoCAD.DatabaseServices.Database): written from LanraLor's callers only.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Database
    {
    }
}
