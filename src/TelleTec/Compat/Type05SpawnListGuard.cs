/*
 * Hooks the level load so that, for each level the round loads, the core knows whether its
 * inside spawn list actively holds Type-05 (by Type05SpawnListPolicy) and logs that once per
 * round. The hook is installed at most once per process.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TelleTec.Diagnostics;

namespace TelleTec.Compat
{
    internal static class Type05SpawnListGuard
    {
        private static Harmony _harmony;

        /// <summary>Whether the level loaded last lists Type-05 with a rarity above zero.</summary>
        internal static bool ActiveOnLoadedLevel { get; private set; }

        internal static void InstallHook()
        {
            if (_harmony != null)
            {
                return;
            }

            _harmony = new Harmony(CorePlugin.PluginGuid + ".type05spawnlist");
            try
            {
                _harmony.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.LoadNewLevel)),
                    prefix: new HarmonyMethod(typeof(Type05SpawnListGuard), nameof(LoadNewLevelPrefix)));
            }
            catch (Exception ex)
            {
                CorePlugin.Log?.LogWarning($"[TelleTec.Type05] Could not hook the level load ({ex.GetType().Name}: {ex.Message}).");
            }
        }

        private static void LoadNewLevelPrefix(SelectableLevel newLevel)
        {
            var entries = new List<Type05SpawnListPolicy.EnemyEntry>();
            if (newLevel?.Enemies != null)
            {
                foreach (SpawnableEnemyWithRarity enemy in newLevel.Enemies)
                {
                    entries.Add(new Type05SpawnListPolicy.EnemyEntry(enemy?.enemyType?.enemyName, enemy?.rarity ?? 0, enemy?.enemyType));
                }
            }

            ActiveOnLoadedLevel = Type05SpawnListPolicy.HasActiveType05(entries);
            if (LogGate.Once("TelleTec.Type05.spawnList", LogScope.Round))
            {
                CorePlugin.Log?.LogInfo($"[TelleTec.Type05] {newLevel?.PlanetName}: Type-05 is {(ActiveOnLoadedLevel ? "" : "not ")}in the spawn list.");
            }
        }
    }
}
