/*
 * Broadcasts ship layout changes to ordered subscribers. A ShipLayoutChange carries a trimmed
 * reason and a flag-set scope. Publish rejects an empty scope, copies the subscriber list under a
 * lock, sorts the copy by explicit order and then by registration sequence, and calls each handler
 * outside the lock with per-handler exception logging. Subscribe and Unsubscribe share the same
 * lock and list, and the event accessors forward to them, so event syntax always gets order 0.
 */
using System;
using System.Collections.Generic;

namespace TelleTec.Modules.Layout
{
    /// <summary>
    /// One notification about a change to the ship's LAYOUT — not its contents.
    /// </summary>
    public readonly struct ShipLayoutChange
    {
        /// <summary>
        /// Null only in a default-constructed struct; Reason maps that to "unspecified" just as the
        /// constructor does.
        /// </summary>
        private readonly string _reason;

        /// <summary>What changed about the layout.</summary>
        public readonly ShipLayoutChangeScope Scope;

        /// <summary>
        /// Why the layout changed, as the publisher describes it; "unspecified" when
        /// none was given.
        /// </summary>
        public string Reason
        {
            get { return _reason ?? "unspecified"; }
        }

        /// <summary>Construct a ship layout change.</summary>
        public ShipLayoutChange(string reason, ShipLayoutChangeScope scope)
        {
            _reason = string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason.Trim();
            Scope = scope;
        }

        /// <summary>True when this change touches <paramref name="scope"/>.</summary>
        public bool Affects(ShipLayoutChangeScope scope)
        {
            // Scope is a flag set, so any shared bit counts: a change carrying two flags affects a
            // query for either one. Querying None always returns false.
            return (Scope & scope) != 0;
        }
    }

    /// <summary>
    /// A SHIP LAYOUT CHANGED broadcast. Subscribers are called in ascending order,
    /// ties broken by registration order.
    /// </summary>
    public static class ShipLayoutNotifications
    {
        /// <summary>
        /// Fired when the ship's layout changes. Subscribing through the event uses
        /// order 0.
        /// </summary>
        public static event Action<ShipLayoutChange> ShipLayoutChanged
        {
            add { Subscribe(value); }
            remove { Unsubscribe(value); }
        }

        private static readonly object Gate = new object();
        private static readonly List<Subscription> Subscriptions = new List<Subscription>();
        /// <summary>
        /// Rises by one per Subscribe and is read or written only under Gate. It gives equal-order
        /// subscribers a stable tie-break, which Array.Sort does not provide on its own.
        /// </summary>
        private static long _nextSequence;

        private readonly struct Subscription
        {
            internal readonly Action<ShipLayoutChange> Handler;
            internal readonly int Order;
            internal readonly long Sequence;

            internal Subscription(Action<ShipLayoutChange> handler, int order, long sequence)
            {
                Handler = handler;
                Order = order;
                Sequence = sequence;
            }
        }

        /// <summary>
        /// Add a subscriber with an explicit delivery <paramref name="order"/>; lower
        /// orders are called first.
        /// </summary>
        public static void Subscribe(Action<ShipLayoutChange> handler, int order = 0)
        {
            if (handler == null)
            {
                return;
            }

            lock (Gate)
            {
                // The same handler may be added more than once. Each copy gets its own entry and
                // sequence, and each copy is called once per publish.
                Subscriptions.Add(new Subscription(handler, order, _nextSequence++));
            }
        }

        /// <summary>Remove a subscriber (safe to call if it was never added).</summary>
        public static void Unsubscribe(Action<ShipLayoutChange> handler)
        {
            if (handler == null)
            {
                return;
            }

            lock (Gate)
            {
                for (int i = 0; i < Subscriptions.Count; i++)
                {
                    // Removes only the first matching entry in list order, so a handler added
                    // twice needs two Unsubscribe calls. Delegate equality matches the same method
                    // on the same target.
                    if (Subscriptions[i].Handler.Equals(handler))
                    {
                        Subscriptions.RemoveAt(i);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Tell every subscriber that the layout changed, in delivery order. A throwing
        /// subscriber is logged and the rest still hear it. False when the change has
        /// no scope.
        /// </summary>
        public static bool Publish(ShipLayoutChange change)
        {
            if (change.Scope == ShipLayoutChangeScope.None)
            {
                return false;
            }

            Subscription[] delivery;
            lock (Gate)
            {
                // Having no subscribers still counts as a valid publish, so true is returned.
                if (Subscriptions.Count == 0)
                {
                    return true;
                }
                // Copying under the lock and calling handlers after releasing it lets a handler
                // subscribe, unsubscribe or publish again without deadlock. Such changes take
                // effect from the next Publish.
                delivery = Subscriptions.ToArray();
            }

            // Example: A (order 5, seq 0), B (order 0, seq 1) and C (order 0, seq 2) are called in
            // the order B, C, A.
            Array.Sort(delivery, CompareSubscriptions);
            for (int i = 0; i < delivery.Length; i++)
            {
                try
                {
                    delivery[i].Handler(change);
                }
                catch (Exception ex)
                {
                    // Only a warning is logged. The loop continues so later subscribers still
                    // receive the change, and Publish still returns true.
                    ModuleDiagnostics.Warn("[ShipLayout] Subscriber failed for '" + change.Reason + "': " +
                        ex.GetType().Name + ": " + ex.Message);
                }
            }
            return true;
        }

        /// <summary>Notify that cross-module ship geometry may have changed.</summary>
        public static bool PublishFullRefresh(string reason)
        {
            // Routes through Publish, so a blank reason becomes "unspecified" and handler failures
            // are logged the same way.
            return Publish(new ShipLayoutChange(reason, ShipLayoutChangeScope.All));
        }

        /// <summary>Orders by explicit order first, then by registration.</summary>
        private static int CompareSubscriptions(Subscription left, Subscription right)
        {
            int byOrder = left.Order.CompareTo(right.Order);
            return byOrder != 0 ? byOrder : left.Sequence.CompareTo(right.Sequence);
        }

        /// <summary>Drop every subscriber and restart sequencing. Tests only.</summary>
        public static void ResetForTests()
        {
            lock (Gate)
            {
                Subscriptions.Clear();
                _nextSequence = 0;
            }
        }
    }
}
