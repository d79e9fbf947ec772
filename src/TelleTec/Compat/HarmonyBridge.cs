/*
 * The code calls Harmony.PatchAll(Type) and Harmony.UnpatchSelf(), which Lib.Harmony 2.4.3 does not
 * have; these two bridge them onto the calls that do that work. Declared in the global namespace
 * so that every caller sees them, with or without a using of HarmonyLib.
 */
using System;
using HarmonyLib;

internal static class HarmonyBridge
{
    internal static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

    internal static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
