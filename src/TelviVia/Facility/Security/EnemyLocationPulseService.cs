/*
 * Steers living interior monsters toward players inside the facility. PulseEnemies aims each
 * monster at the nearest indoor player on a per-monster cooldown. PulseEnemiesToward aims them at
 * a given position and extends that cooldown. Both share a static cooldown table keyed by instance
 * ID, which lasts across calls until ResetRunState clears it along with the player snapshot.
 * PulseEnemies refills the snapshot on each call, so every monster in one call is measured against
 * the same positions.
 */
using System.Collections.Generic;

namespace TelviVia.Facility.Security;

public static class EnemyLocationPulseService
{
    public const float PulseIntervalSeconds = 20f;
    /// <summary>
    /// Snapshot of indoor player positions, refilled by every PulseEnemies call.
    /// </summary>
    private static readonly List<UnityEngine.Vector3> InteriorPlayerLocations = new List<UnityEngine.Vector3>(8);

    /// <summary>
    /// Earliest unscaled time at which each monster may get a regular pulse. Entries are removed
    /// only by ResetRunState.
    /// </summary>
    private static readonly Dictionary<int, float> NextAllowedPulseByEnemy =
        new Dictionary<int, float>();

    public static void ResetRunState()
    {
        InteriorPlayerLocations.Clear();
        NextAllowedPulseByEnemy.Clear();
    }

    // Each interior monster controlled here (server or owner), once its cooldown has
    // passed, is re-aimed at the captured position of the interior player closest to it.
    public static void PulseEnemies(
        IReadOnlyList<EnemyAI> enemies,
        float unscaledNow)
    {
        if (enemies == null || enemies.Count == 0)
        {
            return;
        }

        CaptureInteriorPlayerLocations();
        // With no living, controlled player inside, no monster is touched and no cooldown changes.
        if (InteriorPlayerLocations.Count == 0)
        {
            return;
        }

        for (var index = 0; index < enemies.Count; index++)
        {
            var enemy = enemies[index];
            if (!IsValidInteriorEnemy(enemy))
            {
                continue;
            }

            if (!enemy.IsServer && !enemy.IsOwner)
            {
                continue;
            }

            var key = enemy.GetInstanceID();
            // The 0.001 tolerance absorbs float error. A pulse at 100 sets 120, and a call at
            // 119.9995 already counts as due.
            if (NextAllowedPulseByEnemy.TryGetValue(key, out var nextAllowed)
                && (unscaledNow + 0.001f) < nextAllowed)
            {
                continue;
            }

            if (!TryPickClosestLocation(enemy.transform.position, out var playerPosition))
            {
                continue;
            }

            ApplyFrozenDestination(enemy, playerPosition);
            NextAllowedPulseByEnemy[key] = unscaledNow + PulseIntervalSeconds;
        }
    }

    // Immediately aims every owned interior monster at the given position and holds off
    // regular pulses for at least holdSeconds. Returns the number of monsters aimed.
    public static int PulseEnemiesToward(
        IReadOnlyList<EnemyAI> enemies,
        UnityEngine.Vector3 livePosition,
        float unscaledNow,
        float holdSeconds)
    {
        if (enemies == null || enemies.Count == 0)
        {
            return 0;
        }

        var holdUntil = unscaledNow + UnityEngine.Mathf.Max(0f, holdSeconds);
        var count = 0;
        for (var index = 0; index < enemies.Count; index++)
        {
            var enemy = enemies[index];
            // Only the owner is accepted here, and the cooldown table is not checked first, so
            // monsters are aimed even during a cooldown.
            if (!IsValidInteriorEnemy(enemy) || !enemy.IsOwner)
            {
                continue;
            }

            ApplyFrozenDestination(enemy, livePosition);
            var key = enemy.GetInstanceID();
            // The hold only extends a cooldown: an existing 130 with holdUntil 125 stays 130. A
            // negative hold counts as zero, so holdUntil equals now and blocks nothing.
            if (!NextAllowedPulseByEnemy.TryGetValue(key, out var nextAllowed) || nextAllowed < holdUntil)
            {
                NextAllowedPulseByEnemy[key] = holdUntil;
            }

            count++;
        }

        return count;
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
        if (players == null)
        {
            return;
        }

        for (var index = 0; index < players.Length; index++)
        {
            var player = players[index];
            if (player == null
                || !player.isPlayerControlled
                || player.isPlayerDead
                || !player.isInsideFactory)
            {
                continue;
            }

            InteriorPlayerLocations.Add(player.transform.position);
        }
    }

    private static bool TryPickClosestLocation(UnityEngine.Vector3 enemyPosition, out UnityEngine.Vector3 destination)
    {
        destination = UnityEngine.Vector3.zero;
        // Squared distances keep the same order without square roots. On a tie the earlier player
        // wins, because only a strictly closer candidate replaces the best. Returns false when the
        // snapshot is empty.
        var best = float.PositiveInfinity;
        var found = false;
        for (var index = 0; index < InteriorPlayerLocations.Count; index++)
        {
            var candidate = InteriorPlayerLocations[index];
            var distance = (candidate - enemyPosition).sqrMagnitude;
            if (distance >= best)
            {
                continue;
            }

            best = distance;
            destination = candidate;
            found = true;
        }

        return found;
    }

    // Sets the monster moving toward the given position without checking for a path.
    private static void ApplyFrozenDestination(EnemyAI enemy, UnityEngine.Vector3 frozenDestination)
    {
        enemy.moveTowardsDestination = true;
        enemy.SetDestinationToPosition(frozenDestination, checkForPath: false);
    }
}
