/*
 * Declares the finale route policy. Callers query it for finale state, an optional forced route,
 * catalogue and name hiding, and whether to block a requested route, along with the denial text
 * for that route.
 */
using TelviVia.Experience.UITheme;

namespace TelleTec.Modules.Routes;

/// <summary>Policy that suppresses a protected route while the finale is active.</summary>
public interface IFinaleRoutePolicy
{
    bool IsFinaleActive { get; }
    void EnsureCatalogueFilterInstalled();
    bool TryGetForcedRoute(out int routeIndex, out string constellationName);
    bool IsRouteVisibleInCatalogue(int routeIndex, object level);
    bool IsHiddenConstellationName(string displayName);
    bool IsHiddenMoonName(string moonName);
    bool ShouldBlockRouteAttempt(int requestedLevelIndex);
    string GetRouteDenialText(int requestedLevelIndex);
}
