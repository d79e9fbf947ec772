/*
 * Hands a spawn notice with a target player index to each subscriber in turn, calling every
 * delegate on its own so that one throwing subscriber is logged and the others are still called.
 */
using System;

namespace TelleTec.Modules.Bundy
{
    /// <summary>
    /// Notification raised after a summoned bundy spawns, carrying the targeted
    /// player's index. Subscriber exceptions are isolated so one consumer can never
    /// abort the notification.
    /// </summary>
    public static class BundySpawnedSignal
    {
        /// <summary>
        /// Raised after a bundy spawns; the argument is the targeted player's index.
        /// </summary>
        public static event Action<int> SpawnedForTargetPlayerIndex;

        public static void NotifySpawned(int targetPlayerIndex)
        {
            // Delegates are immutable, so this local copy fixes the list for this delivery even if
            // subscribers are added or removed while it runs.
            Action<int> handler = SpawnedForTargetPlayerIndex;
            if (handler == null) return;
            foreach (Delegate subscriber in handler.GetInvocationList())
            {
                try
                {
                    ((Action<int>)subscriber)(targetPlayerIndex);
                }
                catch (Exception exception)
                {
                    // Every subscriber fault reports under the same one key, whichever subscriber
                    // threw.
                    ModuleDiagnostics.WarnOnce(
                        "bundy.spawnedSignal",
                        "[BundySpawnedSignal] A subscriber threw: " + exception.GetType().Name + ": " + exception.Message);
                }
            }
        }

        /// <summary>Test seam only—drops every subscriber.</summary>
        public static void ResetForTests()
        {
            SpawnedForTargetPlayerIndex = null;
        }
    }
}
