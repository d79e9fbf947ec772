/*
 * Describes a ship layout change by a trimmed reason and a flag scope, and delivers it to ordered
 * subscribers. Subscriptions are kept under a lock. Publishing copies them, sorts them by order
 * and then by subscription sequence, and calls each one outside the lock, logging any handler that
 * throws. A change with scope None is never delivered.
 */
using System;
using System.Collections.Generic;
using TelleTec;
namespace TelleTec.Modules.Layout {
  // What kind of movement happened in the ship's layout.
  [Flags]
  public enum ShipLayoutChangeScope {
    None = 0,
    /// <summary>
    /// Flag values start at 2, so All is 6 and bit 1 is unused.
    /// </summary>
    Transforms = 1 << 1,
    Structure = 1 << 2,
    All = Transforms | Structure,
  }
  public readonly struct ShipLayoutChange {
    private readonly string _reason;
    public readonly ShipLayoutChangeScope Scope;
    public string Reason => _reason ?? "unspecified";
    public ShipLayoutChange(string reason, ShipLayoutChangeScope scope) {
      // Null or blank reasons become "unspecified". A default(ShipLayoutChange) gets the same
      // value through the Reason getter.
      _reason = String.IsNullOrWhiteSpace(reason) ? "unspecified" : reason.Trim();
      Scope = scope;
    }
    /// <summary>
    /// True when any bit overlaps. For a Transforms change (2), Affects(All) is 2 &amp; 6 = 2, so
    /// true, while Affects(Structure) and Affects(None) are false.
    /// </summary>
    public bool Affects(ShipLayoutChangeScope scope) => (Scope & scope) != ShipLayoutChangeScope.None;
  }
  // The shared seam any module reacts to, so consumers do not poll. Publication is synchronous
  // on the publishing thread.
  public static class ShipLayoutNotifications {
    private static readonly object Gate = new object();
    private static readonly List<Subscription> Subscriptions = new List<Subscription>();
    /// <summary>
    /// Increases on each subscribe and breaks ties between equal orders, so handlers with the same
    /// order run in the sequence they subscribed.
    /// </summary>
    private static long _nextSequence;

    public static event Action<ShipLayoutChange> ShipLayoutChanged {
      // Subscribing through the event always uses order 0.
      add => Subscribe(value);
      remove => Unsubscribe(value);
    }
    // Lower order runs first; equal orders run in subscription order.
    public static void Subscribe(Action<ShipLayoutChange> handler, int order = 0) {
      if (handler == null) {
        return;
      }
      lock (Gate) {
        Subscriptions.Add(new Subscription(handler, order, _nextSequence++));
      }
    }
    public static void Unsubscribe(Action<ShipLayoutChange> handler) {
      if (handler == null) {
        return;
      }
      lock (Gate) {
        for (int i = 0; i < Subscriptions.Count; i++) {
          // Matches by delegate equality and removes only the first match. A handler subscribed
          // twice needs two removals.
          if (Subscriptions[i].Handler.Equals(handler)) {
            Subscriptions.RemoveAt(i);
            return;
          }
        }
      }
    }
    // Returns false for a no-op change.
    public static bool Publish(ShipLayoutChange change) {
      if (change.Scope == ShipLayoutChangeScope.None) {
        return false;
      }
      Subscription[] snapshot;
      lock (Gate) {
        // With a real scope but no subscribers, this still reports true.
        if (Subscriptions.Count == 0) {
          return true;
        }
        // Handlers run on this copy outside the lock. A handler can therefore subscribe or
        // unsubscribe without deadlock, and its changes take effect on the next publish.
        snapshot = Subscriptions.ToArray();
      }
      // Array.Sort is not stable, so CompareSubscriptions uses Sequence to keep the order
      // deterministic.
      Array.Sort(snapshot, CompareSubscriptions);
      for (int i = 0; i < snapshot.Length; i++) {
        try {
          snapshot[i].Handler(change);
        } catch (Exception error) {
          // Uses Warn rather than WarnOnce, so each failure is logged again on every publish.
          ModuleDiagnostics.Warn(
            "[ShipLayout] Subscriber failed for '" + change.Reason + "': " + error.GetType().Name + ": " + error.Message
          );
        }
      }
      return true;
    }
    public static bool PublishFullRefresh(string reason) {
      return Publish(new ShipLayoutChange(reason, ShipLayoutChangeScope.All));
    }

    // Tests only.
    public static void ResetForTests() {
      lock (Gate) {
        Subscriptions.Clear();
        _nextSequence = 0L;
      }
    }
    private static int CompareSubscriptions(Subscription left, Subscription right) {
      int order = left.Order.CompareTo(right.Order);
      return order != 0 ? order : left.Sequence.CompareTo(right.Sequence);
    }
    private readonly struct Subscription {
      internal readonly Action<ShipLayoutChange> Handler;
      internal readonly int Order;
      internal readonly long Sequence;
      internal Subscription(Action<ShipLayoutChange> handler, int order, long sequence) {
        Handler = handler;
        Order = order;
        Sequence = sequence;
      }
    }
  }
}
