namespace TelleTec.Modules.ShipSystems;

/// <summary>
/// The fuel module's routing service, registered under <see cref="ModuleCapabilities.ShipFuelRouting"/>;
/// <see cref="ShipFuelRoutingServices"/> reads it for the terminal's routes.
/// </summary>
public interface IShipFuelRoutingService
{
    bool IsFuelSystemEnabled { get; }
    float FuelFraction { get; }
    float FuelCapacity { get; }

    ShipFuelRouteQuote GetRouteQuote(int routeIndex, int levelId, string moonName, string riskTier,
        string constellationKey, string constellationName, bool isCompanyMoon);

    bool TryReserveRouteFuel(int routeIndex, int levelId, string moonName, string riskTier,
        string constellationKey, string constellationName, bool isCompanyMoon, out ShipFuelRouteQuote quote);

    bool CommitReservedRoute(int routeIndex);
    void CancelReservedRoute();
    float GetConstellationEntryCost(string constellationName);
    float GetMoonCostForConstellation(string constellationName, bool isCompanyMoon);
}
