/*
 * Keeps the terminal's item sale percentage array long enough for every buyable item plus every
 * buyable vehicle. A Harmony prefix grows the array before the game's SetItemSales runs. A
 * provider registered under a capability key lets other modules query or grow it on demand through
 * the same math.
 */
using System;
using HarmonyLib;
using UnityEngine;
using TelleTec;
using TelleTec.Modules;
using TelleTec.Modules.Sales;

namespace TelviVia.ShipSystems.ShipTerminal;

internal static class TerminalSalesCapacity
{
    private static Harmony _harmony;
    private static Provider _provider;

    internal static void Initialize()
    {
        // Harmony is stored only after patching and registering succeed, so an attempt that throws
        // is retried by the next call.
        if (_harmony != null) return;

        Harmony harmony = new("com.zenririx.core.sales");
        harmony.PatchAll(typeof(TerminalSetItemSalesCapacityPatch));
        EnsureProviderRegistered();
        _harmony = harmony;
        CorePlugin.Log?.LogInfo(
            "[Sales] Core sales-capacity provider and SetItemSales guard active (with or without Ship Systems' custom terminal).");
    }

    /// <summary>
    /// Returns true only when the array was replaced, and false for a missing terminal or item
    /// list, or an array already long enough.
    /// </summary>
    internal static bool Ensure(Terminal terminal)
    {
        if (terminal == null || terminal.buyableItemsList == null) return false;
        int[] expanded = TerminalSalesMath.BuildExpanded(
            terminal.itemSalesPercentages,
            terminal.buyableItemsList.Length,
            terminal.buyableVehicles != null ? terminal.buyableVehicles.Length : 0);
        if (expanded == null) return false;
        terminal.itemSalesPercentages = expanded;
        return true;
    }

    /// <summary>
    /// Always allocates a new array at least one slot longer, with a default value at newItemIndex.
    /// </summary>
    internal static void EnsureForAppendedItem(Terminal terminal, int newItemIndex)
    {
        if (terminal == null) return;
        terminal.itemSalesPercentages = TerminalSalesMath.BuildWithAppendedItem(
            terminal.itemSalesPercentages,
            newItemIndex,
            terminal.buyableVehicles != null ? terminal.buyableVehicles.Length : 0);
    }

    internal static void EnsureProviderRegistered()
    {
        if (_provider != null) return;
        _provider = new Provider();
        ModuleCapabilityRegistry.Register("zenririx.sales.capacity", _provider);
    }

    private sealed class Provider : ISalesCapacityService
    {
        private Terminal _terminal;

        /// <summary>
        /// Reports -1 when no terminal or no percentage array is found.
        /// </summary>
        public int CurrentCapacity
        {
            get
            {
                Terminal terminal = Resolve();
                return terminal?.itemSalesPercentages != null ? terminal.itemSalesPercentages.Length : -1;
            }
        }

        public bool EnsureCapacity(int itemCount, int vehicleCount)
        {
            // Sizes come from the resolved terminal's own lists; false also covers an array that
            // is already long enough.
            Terminal terminal = Resolve();
            return terminal != null && Ensure(terminal);
        }

        public bool EnsureCapacityForAppendedItem(int newItemIndex, int vehicleCount)
        {
            Terminal terminal = Resolve();
            if (terminal == null) return false;
            EnsureForAppendedItem(terminal, newItemIndex);
            return true;
        }

        private Terminal Resolve()
        {
            // The first terminal found is kept and reused for later calls.
            if (_terminal != null) return _terminal;
            _terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            return _terminal;
        }
    }
}

[HarmonyPatch(typeof(Terminal), "SetItemSales")]
internal static class TerminalSetItemSalesCapacityPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.High)]
    private static void Prefix(Terminal __instance)
    {
        try
        {
            if (!TerminalSalesCapacity.Ensure(__instance)) return;

            int vehiclesLength = __instance.buyableVehicles != null ? __instance.buyableVehicles.Length : 0;
            CorePlugin.Log?.LogInfo(
                $"[Terminal] Grew itemSalesPercentages before SetItemSales to {__instance.itemSalesPercentages.Length} slots " +
                $"(items={__instance.buyableItemsList.Length}, vehicles={vehiclesLength}).");
        }
        catch (Exception ex)
        {
            CorePlugin.Log?.LogWarning($"[Terminal] SetItemSales capacity guard failed: {ex.Message}");
        }
    }
}
