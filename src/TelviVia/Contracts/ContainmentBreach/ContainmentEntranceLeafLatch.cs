/*
 * Decides whether the main entrance may open during a lockdown, and closes the main-entrance door
 * leaf once per lockdown when its gate shuts. AllowOpen is a stateless check. OnGatesClosed acts
 * only once, guarded by a flag that only Reset clears, so Reset must run before it can act again.
 * It returns a status string, or null when it did nothing.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Contracts.ContainmentBreach
{
    internal sealed class ContainmentEntranceLeafLatch
    {
        internal const int MainEntranceId = 0;

        /// <summary>
        /// Set by the first call that sees the main gate closed. Later calls return null until
        /// Reset.
        /// </summary>
        private bool _fired;

        internal static bool AllowOpen(int entranceId, bool lockdownActive)
        {
            // Only entrance id 0 is refused, and only while the lockdown is active. For example,
            // id 1 with the lockdown on returns true.
            return entranceId != MainEntranceId || !lockdownActive;
        }

        internal void Reset()
        {
            _fired = false;
        }

        internal string OnGatesClosed(bool mainEntranceGateClosed, Func<IEnumerable<IContainmentEntranceLeaf>> findEntrances)
        {
            if (_fired || !mainEntranceGateClosed)
            {
                return null;
            }

            // Set before the search, so a lookup or close that throws still counts as fired.
            _fired = true;
            try
            {
                IContainmentEntranceLeaf main = null;
                bool leafWasOpen = false;
                foreach (IContainmentEntranceLeaf entrance in findEntrances())
                {
                    if (entrance == null || entrance.EntranceId != MainEntranceId)
                    {
                        continue;
                    }

                    // An open main leaf wins at once. Otherwise the first closed main leaf found
                    // is kept as a fallback and closed anyway.
                    if (entrance.IsOpen)
                    {
                        main = entrance;
                        leafWasOpen = true;
                        break;
                    }

                    if (main == null)
                    {
                        main = entrance;
                    }
                }

                if (main == null)
                {
                    return "closed no door leaf: no main-entrance door was found.";
                }

                string label = main.Label;
                main.CloseLocal();
                return string.Format("closed the main-entrance door leaf at {0} with the lockdown gate (leaf was open: {1}).", label, leafWasOpen);
            }
            catch (Exception exception)
            {
                // Any exception from the lookup or the close is turned into a status string
                // instead of propagating.
                return "skipped the main-entrance door leaf close: " + exception.Message;
            }
        }
    }
}
