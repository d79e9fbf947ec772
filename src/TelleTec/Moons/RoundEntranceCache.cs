/*
 * Holds one static scene-scan result and hands it out through GetOrScan. The stored array is
 * returned while every element is still alive; otherwise the scene is scanned again. The
 * subscriptions that clear it are made lazily inside the first scan, so nothing is wired up until
 * something has been cached.
 */
using TelleTec.Lifecycle;
using UnityEngine;

namespace TelleTec.Moons
{
    /// <summary>
    /// The one round-scoped EntranceTeleport list shared by the modules. It is
    /// cleared when the ship gets ready to land and on disconnect.
    /// </summary>
    public static class RoundEntranceCache
    {
        private static EntranceTeleport[] _entrances;
        private static bool _subscribed;

        /// <summary>
        /// The cached list when still current (non-empty and every member alive).
        /// Members can be destroyed between scans; this re-validates.
        /// </summary>
        public static bool TryGet(out EntranceTeleport[] entrances)
        {
            entrances = null;
            EntranceTeleport[] current = _entrances;
            // An empty scan result is treated like no cache, so a scene without entrances is
            // rescanned on every GetOrScan call.
            if (current == null || current.Length == 0) return false;
            for (int index = 0; index < current.Length; index++)
            {
                // Unity's overloaded == reports a destroyed object as null, so one destroyed
                // entrance invalidates the whole array and forces a rescan.
                if (current[index] == null) return false;
            }
            entrances = current;
            return true;
        }

        public static EntranceTeleport[] GetOrScan()
        {
            return TryGet(out EntranceTeleport[] entrances) ? entrances : Rescan();
        }

        /// <summary>
        /// Scans the scene for entrances. The first call subscribes the cache
        /// clear to ShipReadyToLand and Disconnected.
        /// </summary>
        public static EntranceTeleport[] Rescan()
        {
            // The flag is set before subscribing, so later scans never register Clear a second
            // time.
            if (!_subscribed)
            {
                _subscribed = true;
                RoundEvents.Subscribe(RoundEvent.ShipReadyToLand,
                    ModuleHarmonyIds.Core, 0, "RoundEntranceCache.Clear", Clear);
                RoundEvents.Subscribe(RoundEvent.Disconnected,
                    ModuleHarmonyIds.Core, 0, "RoundEntranceCache.Clear", Clear);
            }
            // FindObjectsOfType returns only active objects, so entrances inactive at scan time
            // stay missing until the next rescan.
            _entrances = Object.FindObjectsOfType<EntranceTeleport>();
            return _entrances;
        }

        public static void Clear()
        {
            _entrances = null;
        }
    }
}
