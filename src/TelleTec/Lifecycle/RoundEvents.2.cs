/*
 * Keeps one list of subscribers for all moments, sorted by Order, and delivers each raised moment
 * to the matching subscribers in that order. Subscribe refuses torn-down owners and duplicate
 * moment, owner and label triples. Raise skips owners torn down since they subscribed. Raise also
 * gates EndOfGame so it reaches subscribers at most once between resets, and it contains each
 * callback's exception so later subscribers still run.
 */
using System;
using System.Collections.Generic;

namespace TelleTec.Lifecycle
{
    // Ordered subscriber registry for round and session moments.
    public static class RoundEvents
    {
        /// <summary>
        /// One registration. Owner and Label are never null or empty once stored, because Subscribe
        /// substitutes placeholders.
        /// </summary>
        private sealed class Subscriber
        {
            internal RoundEvent Moment;
            internal string Owner;
            internal int Order;
            internal string Label;
            internal Action Callback;
        }

        private static readonly List<Subscriber> _subscribers = new List<Subscriber>();
        /// <summary>
        /// Set by the first EndOfGame raise and cleared by ShipLeft, ShipReadyToLand or
        /// SessionStarted; while it is set, further EndOfGame raises return before any subscriber
        /// runs.
        /// </summary>
        private static bool _endOfGameRaised;

        public static bool Subscribe(RoundEvent moment, string owner, int order, string label, Action callback)
        {
            if (callback == null || ModuleTickRegistry.HasOwnerTornDown(owner))
                return false; // torn-down owners cannot subscribe
            // Placeholders are applied before the duplicate check, so two unlabelled subscriptions
            // by the same owner to the same moment collide and the second is refused.
            owner = string.IsNullOrEmpty(owner) ? "<unowned>" : owner;
            label = string.IsNullOrEmpty(label) ? "<unlabelled>" : label;
            foreach (Subscriber existing in _subscribers)
            {
                if (existing.Moment == moment && existing.Owner == owner && existing.Label == label)
                    return false;
            }
            // Scans back from the end past entries with a larger Order, so ties keep registration
            // order. With orders [0, 10, 10], a new 10 goes to index 3 and a new 5 to index 1.
            int insert = _subscribers.Count;
            while (insert > 0 && _subscribers[insert - 1].Order > order) insert--;
            _subscribers.Insert(insert, new Subscriber
            {
                Moment = moment, Owner = owner, Order = order, Label = label, Callback = callback
            });
            return true;
        }

        // EndOfGame is delivered once until the ship leaves, becomes ready to land, or a session starts.
        internal static void Raise(RoundEvent moment)
        {
            if (moment == RoundEvent.EndOfGame)
            {
                if (_endOfGameRaised) return;
                _endOfGameRaised = true;
            }
            else if (moment == RoundEvent.ShipLeft || moment == RoundEvent.ShipReadyToLand || moment == RoundEvent.SessionStarted)
            {
                _endOfGameRaised = false;
            }
            foreach (Subscriber subscriber in _subscribers.ToArray()) // snapshot tolerates subscribers subscribing or tearing down mid-fire
            {
                // Ownership is rechecked at fire time, so an owner torn down after subscribing
                // stays listed but is not called. A subscriber added during this raise is not in
                // the snapshot and first hears the next raise.
                if (subscriber.Moment != moment || ModuleTickRegistry.HasOwnerTornDown(subscriber.Owner))
                    continue;
                try { subscriber.Callback(); }
                catch (Exception ex)
                {
                    // The failure goes to the owner's warning channel with the full exception
                    // text, and the loop continues.
                    ModuleTickRegistry.WarnOwner(subscriber.Owner,
                        $"[ZENRIRIX] Round event {moment} subscriber '{subscriber.Label}' ({subscriber.Owner}) threw; " +
                        $"later subscribers still ran. {ex}");
                }
            }
        }

        /// <summary>
        /// Clears both the registry and the EndOfGame gate, so a test starts with no subscribers
        /// and with EndOfGame deliverable.
        /// </summary>
        internal static void ResetForTests()
        {
            _subscribers.Clear();
            _endOfGameRaised = false;
        }
    }
}
