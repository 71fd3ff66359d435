// Stand-in for AutoCAD's Autodesk.AutoCAD.DatabaseServices.Filters namespace: written from LanraLor's callers only, which import it and use none of its types.
namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    public abstract partial class Filter : DBObject
    {
    }
}
