/*
 * Defines an immutable route-affordability quote and a static facade over the fuel-routing service
 * found in the capability registry. Each call looks the service up again. When the service is
 * absent or throws, the call answers a fixed fallback and warns once per operation key. The facade
 * holds no reservation state, so whatever links a reservation to a later commit or cancel lives
 * inside the service.
 */
using System;

namespace TelleTec.Modules.ShipSystems
{
    /// <summary>
    /// Snapshot of protected-route affordability. Every consumer reads this type
    /// and adds its own presentation.
    /// </summary>
    public sealed class ShipFuelRouteQuote
    {
        /// <summary>
        /// Null strings are stored as empty, so consumers of a quote never need to null-check its
        /// text fields.
        /// </summary>
        public ShipFuelRouteQuote(
            bool fuelSystemAvailable,
            bool isAffordable,
            bool isCurrentConstellation,
            float fuelAvailable,
            float fuelCapacity,
            float reservedFuel,
            float entryFuelCost,
            float moonFuelCost,
            string routeKey,
            string constellationKey,
            string constellationName,
            string denialText)
        {
            FuelSystemAvailable = fuelSystemAvailable;
            IsAffordable = isAffordable;
            IsCurrentConstellation = isCurrentConstellation;
            FuelAvailable = fuelAvailable;
            FuelCapacity = fuelCapacity;
            ReservedFuel = reservedFuel;
            EntryFuelCost = entryFuelCost;
            MoonFuelCost = moonFuelCost;
            RouteKey = routeKey ?? string.Empty;
            ConstellationKey = constellationKey ?? string.Empty;
            ConstellationName = constellationName ?? string.Empty;
            DenialText = denialText ?? string.Empty;
        }

        /// <summary>False when the fuel system is off.</summary>
        public bool FuelSystemAvailable { get; }

        public bool IsAffordable { get; }

        public bool IsCurrentConstellation { get; }

        public float FuelAvailable { get; }

        public float FuelCapacity { get; }

        public float ReservedFuel { get; }

        public float EntryFuelCost { get; }

        public float MoonFuelCost { get; }

        public string RouteKey { get; }

        public string ConstellationKey { get; }

        public string ConstellationName { get; }

        public string DenialText { get; }

        /// <summary>Display sum only — never an affordability predicate.</summary>
        public float TotalFuelCost => EntryFuelCost + MoonFuelCost;
    }

    /// <summary>
    /// Public fuel/route reads. Calm on absence: a session with no fuel service,
    /// or a service that throws, answers the "fuel available, nothing reserved"
    /// values, so a display call site needs no availability branch of its own.
    /// </summary>
    public static class ShipFuelRoutingServices
    {
        /// <summary>
        /// This reports only whether a service is registered under the key, not whether its calls
        /// succeed.
        /// </summary>
        public static bool IsAvailable => ModuleCapabilityRegistry.IsAvailable(ModuleCapabilities.ShipFuelRouting);

        public static bool IsFuelSystemEnabled
            => Read("isFuelSystemEnabled", s => s.IsFuelSystemEnabled, false);

        /// <summary>
        /// Without a service the fraction reads as 1, which is a full tank.
        /// </summary>
        public static float FuelFraction
            => Read("fuelFraction", s => s.FuelFraction, 1f);

        public static float FuelCapacity
            => Read("fuelCapacity", s => s.FuelCapacity, 100f);

        public static ShipFuelRouteQuote GetRouteQuote(
            int routeIndex,
            int levelId,
            string moonName,
            string riskTier,
            string constellationKey,
            string constellationName,
            bool isCompanyMoon)
        {
            // A null quote from the service is also replaced by UnavailableQuote, so this method
            // never returns null.
            return Read(
                "getRouteQuote",
                s => s.GetRouteQuote(
                    routeIndex,
                    levelId,
                    moonName,
                    riskTier,
                    constellationKey,
                    constellationName,
                    isCompanyMoon),
                (ShipFuelRouteQuote)null) ?? UnavailableQuote();
        }

        public static bool TryReserveRouteFuel(
            int routeIndex,
            int levelId,
            string moonName,
            string riskTier,
            string constellationKey,
            string constellationName,
            bool isCompanyMoon,
            out ShipFuelRouteQuote quote)
        {
            // This repeats Read's lookup by hand because the out parameter cannot be passed
            // through Read's lambda.
            if (!ModuleCapabilityRegistry.TryGet(ModuleCapabilities.ShipFuelRouting, out IShipFuelRoutingService service))
            {
                // No fuel module == fuel system off == "fuel available" by the
                // contract above, so a route still proceeds.
                quote = UnavailableQuote();
                // Returning true lets the route proceed, and the out quote still describes a
                // disabled fuel system.
                return true;
            }

            try
            {
                return service.TryReserveRouteFuel(
                    routeIndex,
                    levelId,
                    moonName,
                    riskTier,
                    constellationKey,
                    constellationName,
                    isCompanyMoon,
                    out quote);
            }
            catch (Exception e)
            {
                // The warning key is fixed, so only the first failed reservation is logged. Later
                // failures still return true without logging.
                ModuleDiagnostics.WarnOnce("shipsystems.fuelRouting.tryReserveRouteFuel", $"[ShipSystems] Fuel reservation failed: {e.GetType().Name}: {e.Message}");
                quote = UnavailableQuote();
                return true;
            }
        }

        /// <summary>
        /// When the service is absent or throws, the commit reports false rather than claiming
        /// success.
        /// </summary>
        public static bool CommitReservedRoute(int routeIndex)
            => Read("commitReservedRoute", s => s.CommitReservedRoute(routeIndex), false);

        public static void CancelReservedRoute()
        {
            // The void call is wrapped to return object so it reuses Read's absence check and
            // warning. Without a service the cancel does nothing.
            Read("cancelReservedRoute", s =>
            {
                s.CancelReservedRoute();
                return (object)null;
            }, null);
        }

        /// <summary>
        /// Without a service, entry and moon costs both read as 0.
        /// </summary>
        public static float GetConstellationEntryCost(string constellationName)
            => Read("getConstellationEntryCost", s => s.GetConstellationEntryCost(constellationName), 0f);

        public static float GetMoonCostForConstellation(string constellationName, bool isCompanyMoon)
            => Read(
                "getMoonCostForConstellation",
                s => s.GetMoonCostForConstellation(constellationName, isCompanyMoon),
                0f);

        /// <summary>
        /// The key is appended to "shipsystems.fuelRouting." so each operation gets its own
        /// once-only warning. For example, a throwing FuelFraction logs one line, and every later
        /// call quietly returns 1.
        /// </summary>
        private static T Read<T>(string key, Func<IShipFuelRoutingService, T> read, T absentAnswer)
        {
            if (!ModuleCapabilityRegistry.TryGet(ModuleCapabilities.ShipFuelRouting, out IShipFuelRoutingService service))
            {
                return absentAnswer;
            }

            try
            {
                return read(service);
            }
            catch (Exception e)
            {
                ModuleDiagnostics.WarnOnce("shipsystems.fuelRouting." + key, $"[ShipSystems] Fuel routing '{key}' failed: {e.GetType().Name}: {e.Message}");
                return absentAnswer;
            }
        }

        private static ShipFuelRouteQuote UnavailableQuote()
        {
            // The quote describes the fuel system as off but the route as affordable and in the
            // current constellation. It has 100 of 100 fuel, no reserve or costs, and empty text.
            return new ShipFuelRouteQuote(false, true, true, 100f, 100f, 0f, 0f, 0f, string.Empty, string.Empty, string.Empty, string.Empty);
        }
    }
}
