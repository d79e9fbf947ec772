/*
 * Harmony prefixes that, while the lockdown is active, block every entrance teleport and stop the
 * main entrance from starting to open. A prefix that returns false skips the game's own method.
 */
using HarmonyLib;
using TelviVia.Facility.Lockdown;

namespace TelviVia.Contracts.ContainmentBreach
{
    [HarmonyPatch(typeof(EntranceTeleport), "TeleportPlayer")]
    internal static class ContainmentExitBlockPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(EntranceTeleport __instance)
        {
            return !LockdownGates.Active;
        }
    }

    [HarmonyPatch(typeof(EntranceTeleport), "StartOpeningEntrance")]
    internal static class ContainmentEntranceOpenBlockPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(EntranceTeleport __instance)
        {
            // A null instance lets the original method run.
            return __instance == null || ContainmentEntranceLeafLatch.AllowOpen(__instance.entranceId, LockdownGates.Active);
        }
    }
}
