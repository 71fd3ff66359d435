// Stand-in for Civil 3D's feature-line point kinds (Autodesk.Civil.FeatureLinePointType): written from LanraLor's callers only.
namespace Autodesk.Civil
{
    public enum FeatureLinePointType
    {
        PIPoint,
        ElevationPoint,
        AllPoints,
        AllLinearizationPoints,
    }
}
