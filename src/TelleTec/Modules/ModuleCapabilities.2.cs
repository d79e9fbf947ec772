using System;

namespace TelleTec.Modules
{
    /// <summary>
    /// Stable <c>ExperienceKey</c> strings. These are save-adjacent (they key
    /// progression, vanity rewards, escalations, and UI-theme layer seats), so the
    /// literal values must never change after release; consumers should reference
    /// these constants rather than copying the literals.
    /// </summary>
    public static class ModuleCapabilities
    {
        public const string Objectives = "zenririx.objectives";
        public const string Escalations = "zenririx.escalations";
        public const string ObjectiveMetrics = "zenririx.objectives.metrics";
        public const string MoonAssignments = "zenririx.objectives.assignments";
        public const string FieldSupport = "zenririx.objectives.field_support";
        public const string QuotaUnlocks = "zenririx.quota.unlocks";
        public const string QuotaPresentationPolicy = "zenririx.quota.presentation_policy";
        public const string ExternalQuotaUnlocks = "zenririx.quota.external_unlocks";
        public const string ShipPowerStatus = "zenririx.shipsystems.power";
        public const string BatterySabotage = "zenririx.shipsystems.battery_sabotage";

        public const string ExternalMonitorTakeover = "zenririx.shipsystems.monitor_takeover";
        public const string ShipUpgradeState = "zenririx.shipsystems.upgrade_state";
        public const string ShipFuelRouting = "zenririx.shipsystems.fuel_routing";
        public const string ShipPresentation = "zenririx.shipsystems.presentation";
        public const string ShipLayout = "zenririx.shipsystems.layout";
        public const string SalesCapacity = "zenririx.sales.capacity";
        public const string Presentation = "zenririx.presentation";
        public const string TerminalSession = "zenririx.terminal.session";
        public const string EnvironmentalNoise = "zenririx.environment.noise";
        public const string FinaleRoutePolicy = "zenririx.quota.finale_routes";
        public const string RouteCatalog = "zenririx.terminal.route_catalog";

        /// <summary>
        /// Stable capability-key prefix for per-reward services. A reward module
        /// registers <c>RewardCapabilityPrefix + kindKey</c> for a reward kind.
        /// The literal value must never change after release.
        /// </summary>
        public const string RewardCapabilityPrefix = "zenririx.reward.";

        /// <summary>
        /// Capability key for one reward kind; <c>string.Empty</c> when
        /// <paramref name="rewardKind"/> is blank.
        /// </summary>
        public static string ForRewardKind(string rewardKind)
        {
            string kind = ModuleCapabilityRegistry.Normalize(rewardKind);
            return kind.Length == 0 ? string.Empty : RewardCapabilityPrefix + kind;
        }

        /// <summary>
        /// The reward-kind suffix of a <see cref="RewardCapabilityPrefix"/> key,
        /// or <c>string.Empty</c> when the capability is not a reward capability.
        /// </summary>
        public static string RewardKindOf(string capability)
        {
            string normalized = ModuleCapabilityRegistry.Normalize(capability);
            return normalized.StartsWith(RewardCapabilityPrefix, StringComparison.Ordinal)
                ? normalized.Substring(RewardCapabilityPrefix.Length)
                : string.Empty;
        }
    }

    /// <summary>
    /// Neutral cross-module service registry. Core owns no module-specific contracts;
    /// modules register their own service interface types under stable capability keys.
    /// </summary>
    public static class ModuleCapabilityRegistry
    {
        private static readonly object Gate = new object();
        private static readonly System.Collections.Generic.Dictionary<string, object> Services
            = new System.Collections.Generic.Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Raised on EVERY <see cref="Register"/> call, including a re-register that
        /// only replaces an existing service. Raised after the registry lock is released.</summary>
        public static event Action<string> CapabilityRegistered;

        /// <summary>
        /// Raised only once <see cref="Unregister"/> has committed, in the same callback shape as
        /// <see cref="CapabilityRegistered"/>.
        /// </summary>
        public static event Action<string> CapabilityUnregistered;

        public static bool Register(string capability, object service)
        {
            string key = Normalize(capability);
            if (key.Length == 0 || service == null)
            {
                return false;
            }

            lock (Gate)
            {
                Services[key] = service;
            }

            Raise(CapabilityRegistered, key, nameof(CapabilityRegistered));
            return true;
        }

        public static bool Unregister(string capability, object service)
        {
            string key = Normalize(capability);
            if (key.Length == 0 || service == null)
            {
                return false;
            }

            lock (Gate)
            {
                if (!Services.TryGetValue(key, out object current) || !ReferenceEquals(current, service))
                {
                    return false;
                }

                Services.Remove(key);
            }

            Raise(CapabilityUnregistered, key, nameof(CapabilityUnregistered));
            return true;
        }

        public static bool IsAvailable(string capability)
        {
            string key = Normalize(capability);
            if (key.Length == 0)
            {
                return false;
            }

            lock (Gate)
            {
                return Services.ContainsKey(key);
            }
        }

        public static bool TryGet<TService>(string capability, out TService service)
            where TService : class
        {
            string key = Normalize(capability);
            service = null;
            if (key.Length == 0)
            {
                return false;
            }

            object candidate;
            lock (Gate)
            {
                if (!Services.TryGetValue(key, out candidate))
                {
                    return false;
                }
            }

            service = candidate as TService;
            return service != null;
        }

        public static TService Get<TService>(string capability) where TService : class
        {
            TryGet(capability, out TService service);
            return service;
        }

        public static System.Collections.Generic.IReadOnlyList<string> RegisteredCapabilities
        {
            get
            {
                lock (Gate)
                {
                    return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(Services.Keys, key => key, StringComparer.Ordinal));
                }
            }
        }

        public static void ResetForTests()
        {
            CapabilityRegistered = null;
            CapabilityUnregistered = null;
            lock (Gate)
            {
                Services.Clear();
            }
        }

        internal static string Normalize(string capability)
        {
            return (capability ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Raised after the lock is released so subscribers cannot deadlock against a
        /// consumer's <see cref="TryGet{TService}"/> call. A throwing handler is caught
        /// and logged, never surfaced to the (un)registering module.
        /// </summary>
        private static void Raise(Action<string> handlers, string key, string channel)
        {
            Action<string> snapshot = handlers;
            if (snapshot == null)
            {
                return;
            }

            foreach (Delegate invocation in snapshot.GetInvocationList())
            {
                try
                {
                    ((Action<string>)invocation)(key);
                }
                catch (Exception e)
                {
                    ModuleDiagnostics.Warn($"[Capabilities] {channel} handler for '{key}' failed: {e.GetType().Name}: {e.Message}");
                }
            }
        }
    }
}
