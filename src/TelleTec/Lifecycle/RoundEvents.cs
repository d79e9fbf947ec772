/*
 * Holds subscribers for the round moments and runs them when the patches call Raise. All moments
 * share one list, kept sorted by Order at insert time. Raise filters that list by moment, so
 * callbacks run in Order and ties keep the order they subscribed in. Owner teardown is checked
 * through ModuleTickRegistry twice: once at subscribe time and again at each raise. A callback
 * that throws is reported to its owner through ModuleTickRegistry.WarnOwner.
 */
using System;
using System.Collections.Generic;
using TelleTec.Diagnostics;

namespace TelleTec.Lifecycle
{
    /// <summary>
    /// The named per-round lifecycle moments.
    /// </summary>
    public enum RoundEvent
    {
        Disconnecting,
        Disconnected,
        ShipLeft,
        ShipLeftAutomatically,
        ShipReadyToLand,
        SessionStarted,
        RunReset,
        SavedValuesReset,
        EndOfGame
    }

    /// <summary>
    /// Per-round lifecycle notifier plus subscription point. Callbacks run on
    /// the thread that raised the moment; a throwing subscriber does not stop
    /// the later ones.
    /// </summary>
    public static class RoundEvents
    {
        /// <summary>
        /// Invariant: entries are in ascending Order, with equal Orders in insertion order; only
        /// Subscribe adds entries, and it keeps this order.
        /// </summary>
        private static readonly List<Subscriber> _subscribers =
            new List<Subscriber>();

        /// <summary>
        /// Latch set by the first EndOfGame; ShipLeft, ShipReadyToLand and SessionStarted clear it.
        /// </summary>
        private static bool _endOfGameRaised;

        /// <summary>
        /// Subscribes <paramref name="callback"/> to <paramref name="moment"/>.
        /// Subscribers run in ascending <paramref name="order"/>; equal values
        /// keep subscription order.
        /// </summary>
        /// <param name="moment">The lifecycle moment to observe.</param>
        /// <param name="owner">Your owner id; an empty owner is stored as "&lt;unowned&gt;".</param>
        /// <param name="order">Ascending run order; earlier values run first within the same moment.</param>
        /// <param name="label">A short label shown when this subscriber's callback throws.</param>
        /// <param name="callback">The action to invoke.</param>
        /// <returns>
        /// <c>true</c> when the callback was registered; <c>false</c> on a null
        /// callback, a torn-down owner, or an existing subscription with the
        /// same moment, owner and label.
        /// </returns>
        public static bool Subscribe(
            RoundEvent moment,
            string owner,
            int order,
            string label,
            Action callback)
        {
            if (callback == null || ModuleTickRegistry.HasOwnerTornDown(owner))
            {
                return false;
            }

            owner = string.IsNullOrEmpty(owner) ? "<unowned>" : owner;
            label = string.IsNullOrEmpty(label) ? "<unlabelled>" : label;
            // Duplicates are matched after normalising, so a null owner and an empty owner count
            // as the same. Order is ignored, so re-subscribing with a new Order is refused rather
            // than moved.
            foreach (Subscriber existing in _subscribers)
            {
                if (existing.Moment == moment &&
                    existing.Owner == owner &&
                    existing.Label == label)
                {
                    return false;
                }
            }

            // Steps back from the end past every entry with a larger Order. Example: with Orders
            // [0, 10, 10, 20], a new 10 stops at index 3 and lands after both existing 10s.
            int index = _subscribers.Count;
            while (index > 0 && _subscribers[index - 1].Order > order)
            {
                index--;
            }

            _subscribers.Insert(index, new Subscriber
            {
                Moment = moment,
                Owner = owner,
                Order = order,
                Label = label,
                Callback = callback
            });
            return true;
        }

        internal static void Raise(RoundEvent moment)
        {
            // EndOfGame is raised once until the next ship leave, landing or session start.
            if (moment == RoundEvent.EndOfGame)
            {
                if (_endOfGameRaised)
                {
                    return;
                }

                _endOfGameRaised = true;
            }
            else if (moment == RoundEvent.ShipLeft ||
                     moment == RoundEvent.ShipReadyToLand ||
                     moment == RoundEvent.SessionStarted)
            {
                _endOfGameRaised = false;
            }

            // Iterating a copy means a callback that subscribes during Raise does not disturb this
            // loop; the new subscriber first runs on the next raise.
            Subscriber[] snapshot = _subscribers.ToArray();
            foreach (Subscriber subscriber in snapshot)
            {
                // Teardown is checked at raise time as well, so an owner torn down after
                // subscribing is skipped without being removed.
                if (subscriber.Moment != moment ||
                    ModuleTickRegistry.HasOwnerTornDown(subscriber.Owner))
                {
                    continue;
                }

                try
                {
                    subscriber.Callback();
                }
                catch (Exception ex)
                {
                    ModuleTickRegistry.WarnOwner(
                        subscriber.Owner,
                        "[ZENRIRIX] Round event " + moment + " subscriber '" +
                        subscriber.Label + "' (" + subscriber.Owner + ") threw; " +
                        "later subscribers still ran. " + ex);
                }
            }
        }

        /// <summary>
        /// Clears the list and the latch together, so a test never starts with EndOfGame
        /// suppressed.
        /// </summary>
        internal static void ResetForTests()
        {
            _subscribers.Clear();
            _endOfGameRaised = false;
        }

        private sealed class Subscriber
        {
            internal RoundEvent Moment;
            internal string Owner;
            internal int Order;
            internal string Label;
            internal Action Callback;
        }
    }
}
