using System.Collections.Generic;

namespace TelviVia.Core
{
    /// <summary>Declares that a component provides the live route catalog.</summary>
    public interface IRouteCatalogProvider
    {
        /// <summary>Gets the current logical route catalog.</summary>
        IReadOnlyList<RouteFeatureInfo> GetRouteCatalog();
    }
}
