/*
 * Keeps the entrance components from the last scan for reuse until a round event clears them.
 * TryGet serves the cached array only while it is non-empty and every element is still alive, and
 * Rescan refills it. The first Rescan subscribes Clear to the ship-ready-to-land and disconnect
 * events, so nothing is cleared automatically before a scan has happened.
 */
using TelleTec.Lifecycle;

namespace TelleTec.Moons
{
    /// <summary>
    /// Per-round cache of <see cref="EntranceTeleport"/> components, cleared when the ship is ready to land
    /// and on disconnect.
    /// </summary>
    internal static class RoundEntranceCache
    {
        private static EntranceTeleport[] _entrances;
        private static bool _subscribed;

        internal static bool TryGet(out EntranceTeleport[] entrances)
        {
            entrances = null;
            EntranceTeleport[] cached = _entrances;
            // An empty scan counts as a miss, so a round with no entrances reports false on every
            // call.
            if (cached == null || cached.Length == 0) return false;

            // Destroyed entrances invalidate the cache.
            for (int index = 0; index < cached.Length; index++)
            {
                if (cached[index] == null) return false;
            }
            entrances = cached;
            return true;
        }

        internal static EntranceTeleport[] Rescan()
        {
            Subscribe();
            _entrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            return _entrances;
        }

        internal static void Clear()
        {
            _entrances = null;
        }

        private static void Subscribe()
        {
            // The flag stops repeated rescans from registering Clear more than once.
            if (_subscribed) return;
            _subscribed = true;
            RoundEvents.Subscribe(RoundEvent.ShipReadyToLand, ModuleHarmonyIds.Core, 0, "RoundEntranceCache.Clear", Clear);
            RoundEvents.Subscribe(RoundEvent.Disconnected, ModuleHarmonyIds.Core, 0, "RoundEntranceCache.Clear", Clear);
        }
    }
}
