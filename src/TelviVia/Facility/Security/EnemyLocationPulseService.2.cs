/*
 * Steers interior enemies toward the nearest player inside the facility, at most once per enemy
 * every PulseIntervalSeconds. PulseEnemies first rebuilds a static list of interior positions of
 * living, player-controlled players. Then, for each enemy that is alive, indoors, not in the ship
 * and run here as server or owner, it picks the closest position and sets it as the destination
 * without a path check. Cooldowns sit in a static dictionary keyed by instance ID that lasts until
 * ResetRunState clears it along with the position list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Facility.Security
{
    public static class EnemyLocationPulseService
    {
        public const float PulseIntervalSeconds = 20f;

        /// <summary>
        /// Scratch list that is cleared and refilled on every pulse; the capacity of 8 is only the
        /// initial allocation.
        /// </summary>
        private static readonly List<Vector3> InteriorPlayerLocations = new List<Vector3>(8);
        /// <summary>
        /// Unscaled time before which each enemy is skipped; entries are only removed by
        /// ResetRunState.
        /// </summary>
        private static readonly Dictionary<int, float> NextAllowedPulseByEnemy = new Dictionary<int, float>();

        public static void ResetRunState()
        {
            InteriorPlayerLocations.Clear();
            NextAllowedPulseByEnemy.Clear();
        }

        public static void PulseEnemies(IReadOnlyList<EnemyAI> enemies, float unscaledNow)
        {
            if (enemies == null || enemies.Count == 0) return;

            CaptureInteriorPlayerLocations();
            if (InteriorPlayerLocations.Count == 0) return;

            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyAI enemy = enemies[i];
                if (!IsValidInteriorEnemy(enemy)) continue;
                // Only the server or the owning client changes an enemy's destination.
                if (!enemy.IsServer && !enemy.IsOwner) continue;

                int enemyId = enemy.GetInstanceID();
                // The 0.001 s tolerance absorbs float rounding: with nextAllowed 40.0 and now
                // 39.9995, 40.0005 is not below 40.0, so the enemy pulses.
                if (NextAllowedPulseByEnemy.TryGetValue(enemyId, out float nextAllowed)
                    && unscaledNow + 0.001f < nextAllowed)
                {
                    continue;
                }

                if (!TryPickClosestLocation(enemy.transform.position, out Vector3 location)) continue;
                ApplyFrozenDestination(enemy, location);
                // The cooldown starts only when a destination was applied; enemies skipped earlier
                // keep any older entry.
                NextAllowedPulseByEnemy[enemyId] = unscaledNow + PulseIntervalSeconds;
            }
        }

        public static bool IsValidInteriorEnemy(EnemyAI enemy)
        {
            return enemy != null
                && !enemy.isEnemyDead
                && !enemy.isOutside
                && !enemy.isInsidePlayerShip;
        }

        private static void CaptureInteriorPlayerLocations()
        {
            InteriorPlayerLocations.Clear();
            var players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null) return;

            for (int i = 0; i < players.Length; i++)
            {
                GameNetcodeStuff.PlayerControllerB player = players[i];
                if (player == null) continue;
                if (!player.isPlayerControlled || player.isPlayerDead) continue;
                if (!player.isInsideFactory) continue;

                InteriorPlayerLocations.Add(player.transform.position);
            }
        }

        private static bool TryPickClosestLocation(Vector3 enemyPosition, out Vector3 destination)
        {
            destination = Vector3.zero;
            float bestDistanceSqr = float.PositiveInfinity;
            bool found = false;
            for (int i = 0; i < InteriorPlayerLocations.Count; i++)
            {
                Vector3 candidate = InteriorPlayerLocations[i];
                float distanceSqr = (candidate - enemyPosition).sqrMagnitude;
                // Using >= keeps the first of two equally close players.
                if (distanceSqr >= bestDistanceSqr) continue;
                bestDistanceSqr = distanceSqr;
                destination = candidate;
                found = true;
            }
            return found;
        }

        private static void ApplyFrozenDestination(EnemyAI enemy, Vector3 frozenDestination)
        {
            enemy.moveTowardsDestination = true;
            enemy.SetDestinationToPosition(frozenDestination, checkForPath: false);
        }
    }
}
