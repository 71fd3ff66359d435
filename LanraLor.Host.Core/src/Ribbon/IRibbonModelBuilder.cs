/*
 * Contract for turning a module catalog into a ribbon model.
 */
using LanraLor.Host.Core.Catalog;

namespace LanraLor.Host.Core.Ribbon
{
    public interface IRibbonModelBuilder
    {
        RibbonModel Build(ModuleCatalog catalog);
    }
}
