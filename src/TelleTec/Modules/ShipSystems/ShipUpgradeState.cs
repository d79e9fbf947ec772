/*
 * Reads ship-upgrade levels and the layout name through whatever IShipUpgradeStateProvider is
 * registered under the ShipUpgradeState capability, resolving it on every call. Missing providers,
 * blank keys and provider exceptions all collapse to level 0 or "Vanilla". Failures produce one
 * warning per operation. Providers call NotifyLevelsChanged to fan out LevelsChanged to
 * subscribers, each isolated from the others.
 */
using System;

namespace TelleTec.Modules.ShipSystems
{
    /// <summary>
    /// Core-owned, capability-backed seam for cross-module ship-upgrade state:
    /// resolves the decoupled owner only through Core's capability registry and
    /// caches nothing. Provider calls are contained, so a failing provider
    /// degrades to "no upgrades" and one throttled warning instead of reaching
    /// callers.
    /// </summary>
    public static class ShipUpgradeState
    {
        /// <summary>
        /// Raised when any upgrade level changes, so presentation modules can
        /// refresh immediately.
        /// </summary>
        public static event Action LevelsChanged;

        public static bool IsAvailable => ModuleCapabilityRegistry.IsAvailable(ModuleCapabilities.ShipUpgradeState);

        public static int GetLevel(string upgradeKey)
        {
            // A blank key returns 0 without touching the registry. An absent or wrong-typed
            // provider also gives 0.
            if (string.IsNullOrWhiteSpace(upgradeKey)
                || !ModuleCapabilityRegistry.TryGet(ModuleCapabilities.ShipUpgradeState, out IShipUpgradeStateProvider provider))
            {
                return 0;
            }

            try
            {
                // Negative provider levels are clamped to 0, so Has is true only for levels of 1
                // or more.
                return Math.Max(0, provider.GetUpgradeLevel(upgradeKey));
            }
            catch (Exception ex)
            {
                // A fixed key means only the first failing read in the session is logged, whatever
                // upgrade key was asked for.
                ModuleDiagnostics.WarnOnce(
                    "shipsystems.upgrades.getLevel",
                    "[ShipSystems] Upgrade level read failed: " + ex.GetType().Name + ": " + ex.Message);
                return 0;
            }
        }

        public static bool Has(string upgradeKey)
        {
            return GetLevel(upgradeKey) > 0;
        }

        public static string CurrentLayoutName
        {
            get
            {
                if (!ModuleCapabilityRegistry.TryGet(ModuleCapabilities.ShipUpgradeState, out IShipUpgradeStateProvider provider))
                {
                    return "Vanilla";
                }

                try
                {
                    string name = provider.CurrentLayoutName;
                    // Null, empty or whitespace names from the provider are reported as "Vanilla",
                    // the same as having no provider.
                    return string.IsNullOrWhiteSpace(name) ? "Vanilla" : name;
                }
                catch (Exception ex)
                {
                    ModuleDiagnostics.WarnOnce(
                        "shipsystems.upgrades.currentLayoutName",
                        "[ShipSystems] Layout name read failed: " + ex.GetType().Name + ": " + ex.Message);
                    return "Vanilla";
                }
            }
        }

        /// <summary>Provider-only notification path. Subscriber failures are contained and routed to diagnostics.</summary>
        public static void NotifyLevelsChanged()
        {
            Action handlers = LevelsChanged;
            if (handlers == null)
            {
                return;
            }

            // Each subscriber runs in its own try. All failures share one WarnOnce key, so only
            // the first failing subscriber ever gets logged.
            foreach (Delegate d in handlers.GetInvocationList())
            {
                try
                {
                    ((Action)d).Invoke();
                }
                catch (Exception ex)
                {
                    ModuleDiagnostics.WarnOnce(
                        "shipsystems.upgrades.levelsChanged",
                        "[ShipSystems] Upgrade change subscriber failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>Test isolation only; clears every subscriber.</summary>
        public static void ResetForTests()
        {
            LevelsChanged = null;
        }
    }
}
