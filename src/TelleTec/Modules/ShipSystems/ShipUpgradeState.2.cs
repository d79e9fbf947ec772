using System;

namespace TelleTec.Modules.ShipSystems
{
    /// <summary>
    /// Read-only view of the LOCAL ship's upgrade levels. One access point so a
    /// consumer that does not own the upgrade manifest can ask "is X present, at
    /// what level" through the registered provider.
    /// </summary>
    public static class ShipUpgradeState
    {
        /// <summary>Raised by <see cref="NotifyLevelsChanged"/>.</summary>
        public static event Action LevelsChanged;

        public static bool IsAvailable => ModuleCapabilityRegistry.IsAvailable(ModuleCapabilities.ShipUpgradeState);

        /// <summary>Unowned upgrades read as 0. A provider that throws reads as 0 too
        /// — a degraded level check must never require a try/catch at the call site.</summary>
        public static int GetLevel(string upgradeKey)
        {
            if (string.IsNullOrWhiteSpace(upgradeKey)
                || !ModuleCapabilityRegistry.TryGet(ModuleCapabilities.ShipUpgradeState, out IShipUpgradeStateProvider provider))
            {
                return 0;
            }

            try
            {
                return Math.Max(0, provider.GetUpgradeLevel(upgradeKey));
            }
            catch (Exception e)
            {
                ModuleDiagnostics.WarnOnce(
                    "shipsystems.upgrades.getLevel",
                    $"[ShipSystems] Upgrade level read failed: {e.GetType().Name}: {e.Message}");
                return 0;
            }
        }

        public static bool Has(string upgradeKey)
        {
            return GetLevel(upgradeKey) > 0;
        }

        /// <summary>Display name of the applied layout, or "Vanilla" when no layout is
        /// available.</summary>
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
                    return string.IsNullOrWhiteSpace(name) ? "Vanilla" : name;
                }
                catch (Exception e)
                {
                    ModuleDiagnostics.WarnOnce(
                        "shipsystems.upgrades.currentLayoutName",
                        $"[ShipSystems] Layout name read failed: {e.GetType().Name}: {e.Message}");
                    return "Vanilla";
                }
            }
        }

        public static void NotifyLevelsChanged()
        {
            Action handlers = LevelsChanged;
            if (handlers == null)
            {
                return;
            }

            Delegate[] invocations = handlers.GetInvocationList();
            for (int i = 0; i < invocations.Length; i++)
            {
                try
                {
                    ((Action)invocations[i])();
                }
                catch (Exception e)
                {
                    // One broken reader must not stop the others learning the new build,
                    // and the caller must not see the exception.
                    ModuleDiagnostics.WarnOnce(
                        "shipsystems.upgrades.levelsChanged",
                        $"[ShipSystems] Upgrade change subscriber failed: {e.GetType().Name}: {e.Message}");
                }
            }
        }

        public static void ResetForTests()
        {
            LevelsChanged = null;
        }
    }
}
