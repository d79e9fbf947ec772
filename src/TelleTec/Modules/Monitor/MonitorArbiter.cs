using System;
using System.Collections.Generic;
using System.Text;
using TelleTec.Lifecycle;
using TelleTec.Modules.Layout;

namespace TelleTec.Modules.Monitor
{
    /// <summary>
    /// The library's single ownership and reconciliation point for every destructive write to
    /// in-world monitor hardware.
    ///
    /// The arbiter is payload-agnostic. It never inspects content and never writes to the TV:
    /// it only decides which lease owns the surface and asks the surface's binding to apply,
    /// restore, or snapshot.
    ///
    /// Of two live leases on one surface the one whose priority ranks lower wins; between
    /// equal ranks the one created first wins.
    /// </summary>
    public static class MonitorArbiter
    {
        /// <summary>The ship-layout bus order this module subscribes at.</summary>
        public const int LayoutSubscriptionOrder = 50;

        private const int MaxRememberedRefusals = 16;

        private static readonly object Gate = new object();
        private static readonly Dictionary<string, SurfaceState> Surfaces = new Dictionary<string, SurfaceState>(StringComparer.Ordinal);
        private static readonly List<MonitorLeaseRefusal> Refusals = new List<MonitorLeaseRefusal>();

        private static float _clock;
        private static bool _layoutSubscribed;
        private static bool _roundEventsSubscribed;

        /// <summary>
        /// Registers the binding for one surface, idempotently, and reconciles the surface:
        /// a live winner is reapplied, and with no winner a held snapshot is restored.
        /// </summary>
        public static bool RegisterSurface(string surfaceId, IMonitorSurfaceBinding binding)
        {
            string normalized = MonitorSurfaces.Normalize(surfaceId);
            if (normalized.Length == 0 || binding == null)
            {
                return false;
            }

            ReconcilePlan plan;

            lock (Gate)
            {
                if (!Surfaces.TryGetValue(normalized, out SurfaceState state))
                {
                    state = new SurfaceState();
                    Surfaces[normalized] = state;
                }

                bool rebinding = state.Binding != null && !ReferenceEquals(state.Binding, binding);

                state.Binding = binding;

                if (rebinding)
                {
                    // A fresh binding instance has no authority over a snapshot captured
                    // against its predecessor.
                    state.Snapshot = null;
                    state.SnapshotTaken = false;
                }

                plan = PlanReconcile(normalized, state, "surface registered", forceApply: true);
            }

            RunPlan(plan);
            return true;
        }

        /// <summary>
        /// Removes a surface's binding. Any lease still held keeps its claim and resumes
        /// effect on the next registration.
        /// </summary>
        public static void UnregisterSurface(string surfaceId)
        {
            string normalized = MonitorSurfaces.Normalize(surfaceId);
            if (normalized.Length == 0)
            {
                return;
            }

            lock (Gate)
            {
                if (!Surfaces.TryGetValue(normalized, out SurfaceState state))
                {
                    return;
                }

                state.Binding = null;
                state.Snapshot = null;
                state.SnapshotTaken = false;
            }
        }

        /// <summary>True when a binding is currently registered for the surface.</summary>
        public static bool IsSurfaceRegistered(string surfaceId)
        {
            string normalized = MonitorSurfaces.Normalize(surfaceId);
            lock (Gate)
            {
                return normalized.Length > 0 && Surfaces.TryGetValue(normalized, out SurfaceState state) && state.Binding != null;
            }
        }

        /// <summary>The surface's geometry, or false when no binding is registered.</summary>
        public static bool TryGetSurfaceInfo(string surfaceId, out MonitorSurfaceInfo info)
        {
            string normalized = MonitorSurfaces.Normalize(surfaceId);
            IMonitorSurfaceBinding binding;

            lock (Gate)
            {
                binding = normalized.Length > 0 && Surfaces.TryGetValue(normalized, out SurfaceState state)
                    ? state.Binding
                    : null;
            }

            if (binding == null)
            {
                info = default;
                return false;
            }

            try
            {
                info = binding.Info;
                return true;
            }
            catch (Exception exception)
            {
                WarnBinding(normalized, nameof(IMonitorSurfaceBinding.Info), exception);
                info = default;
                return false;
            }
        }

        /// <summary>
        /// Requests ownership of a surface. The returned lease is always usable: callers keep
        /// and release one regardless of outcome, so a losing lease simply never becomes
        /// visible until a stronger claimant releases.
        /// </summary>
        public static MonitorLease Acquire(MonitorLeaseRequest request, out MonitorLeaseOutcome outcome)
        {
            MonitorLease lease = new MonitorLease(request);

            if (!request.IsValid)
            {
                outcome = MonitorLeaseOutcome.Rejected;
                RememberRefusal(new MonitorLeaseRefusal(request.OwnerId, request.SurfaceId, incumbentOwnerId: string.Empty, outcome, "malformed request"));
                return lease;
            }

            ReconcilePlan plan = null;
            MonitorLeaseRefusal? refusal = null;

            lock (Gate)
            {
                if (!Surfaces.TryGetValue(request.SurfaceId, out SurfaceState state) || state.Binding == null)
                {
                    outcome = MonitorLeaseOutcome.NoSurface;
                    refusal = new MonitorLeaseRefusal(request.OwnerId, request.SurfaceId, incumbentOwnerId: string.Empty, outcome, request.Reason);
                }
                else
                {
                    MonitorLease incumbent = state.Winner;

                    if (incumbent != null && !Beats(lease, incumbent) && request.RejectIfNotWinner)
                    {
                        outcome = MonitorLeaseOutcome.Rejected;
                        refusal = new MonitorLeaseRefusal(request.OwnerId, request.SurfaceId, incumbent.OwnerId, outcome, request.Reason);
                    }
                    else
                    {
                        lease.IsHeld = true;
                        lease.ExpiresAt = request.DurationSeconds > 0f ? _clock + request.DurationSeconds : float.MaxValue;

                        state.Holders.Add(lease);
                        plan = PlanReconcile(request.SurfaceId, state, request.OwnerId + " acquired");

                        outcome = lease.IsWinner ? MonitorLeaseOutcome.Granted : MonitorLeaseOutcome.Deferred;
                        if (outcome == MonitorLeaseOutcome.Deferred)
                        {
                            refusal = new MonitorLeaseRefusal(
                                request.OwnerId,
                                request.SurfaceId,
                                state.Winner != null ? state.Winner.OwnerId : string.Empty,
                                outcome,
                                request.Reason);
                        }
                    }
                }
            }

            RunPlan(plan);

            if (refusal.HasValue)
            {
                RememberRefusal(refusal.Value);
            }

            return lease;
        }

        /// <summary>Acquires without an outcome, for callers that only need a handle.</summary>
        public static MonitorLease Acquire(MonitorLeaseRequest request)
        {
            return Acquire(request, out _);
        }

        /// <summary>Releases a lease. Releasing an already-released lease is a harmless false.</summary>
        public static bool Release(MonitorLease lease)
        {
            if (lease == null || !lease.IsHeld)
            {
                return false;
            }

            ReconcilePlan plan = null;

            lock (Gate)
            {
                if (!lease.IsHeld)
                {
                    return false;
                }

                if (!Surfaces.TryGetValue(lease.SurfaceId, out SurfaceState state))
                {
                    lease.IsHeld = false;
                    lease.IsWinner = false;
                    return true;
                }

                state.Holders.Remove(lease);
                lease.IsHeld = false;
                lease.IsWinner = false;

                plan = PlanReconcile(lease.SurfaceId, state, lease.OwnerId + " released");
            }

            RunPlan(plan);
            return true;
        }

        /// <summary>
        /// Releases every lease an owner holds across all surfaces and reconciles each affected
        /// surface. Returns the number released.
        /// </summary>
        public static int ReleaseAll(string ownerId)
        {
            if (string.IsNullOrWhiteSpace(ownerId))
            {
                return 0;
            }

            string owner = ownerId.Trim();
            int released = 0;
            List<ReconcilePlan> plans = new List<ReconcilePlan>();

            lock (Gate)
            {
                foreach (KeyValuePair<string, SurfaceState> entry in Surfaces)
                {
                    SurfaceState state = entry.Value;
                    bool removedAny = false;

                    for (int i = state.Holders.Count - 1; i >= 0; i--)
                    {
                        if (string.Equals(state.Holders[i].OwnerId, owner, StringComparison.Ordinal))
                        {
                            state.Holders[i].IsHeld = false;
                            state.Holders[i].IsWinner = false;
                            state.Holders.RemoveAt(i);
                            released++;
                            removedAny = true;
                        }
                    }

                    if (removedAny)
                    {
                        plans.Add(PlanReconcile(entry.Key, state, owner + " released all"));
                    }
                }
            }

            ExecutePlans(plans);
            return released;
        }

        /// <summary>
        /// Releases every live lease on every surface, forgets remembered refusals and restores
        /// each snapshot. Returns the number released.
        /// </summary>
        public static int ReleaseAllLeases(string reason)
        {
            int released = 0;
            List<ReconcilePlan> plans = new List<ReconcilePlan>();

            lock (Gate)
            {
                foreach (KeyValuePair<string, SurfaceState> entry in Surfaces)
                {
                    SurfaceState state = entry.Value;
                    if (state.Holders.Count == 0)
                    {
                        continue;
                    }

                    for (int i = state.Holders.Count - 1; i >= 0; i--)
                    {
                        state.Holders[i].IsHeld = false;
                        state.Holders[i].IsWinner = false;
                        released++;
                    }

                    state.Holders.Clear();
                    plans.Add(PlanReconcile(entry.Key, state, string.IsNullOrWhiteSpace(reason) ? "session reset" : reason));
                }

                Refusals.Clear();
            }

            ExecutePlans(plans);
            return released;
        }

        /// <summary>Mutates a held lease's content and reapplies it when the lease owns the surface.</summary>
        public static void UpdateContent(MonitorLease lease, object content)
        {
            if (lease == null || !lease.IsHeld)
            {
                return;
            }

            ReconcilePlan plan = null;

            lock (Gate)
            {
                if (!lease.IsHeld)
                {
                    return;
                }

                lease.Content = content;

                if (!lease.IsWinner)
                {
                    return;
                }

                if (Surfaces.TryGetValue(lease.SurfaceId, out SurfaceState state))
                {
                    plan = PlanReconcile(lease.SurfaceId, state, lease.OwnerId + " updated", forceApply: true);
                }
            }

            RunPlan(plan);
        }

        /// <summary>
        /// Advances the arbiter's clock and expires elapsed leases. Returns the number expired.
        /// </summary>
        public static int Tick(float nowSeconds)
        {
            int expired = 0;
            List<ReconcilePlan> plans = new List<ReconcilePlan>();

            lock (Gate)
            {
                if (nowSeconds > _clock)
                {
                    _clock = nowSeconds;
                }

                foreach (KeyValuePair<string, SurfaceState> entry in Surfaces)
                {
                    SurfaceState state = entry.Value;
                    bool removedAny = false;

                    for (int i = state.Holders.Count - 1; i >= 0; i--)
                    {
                        MonitorLease lease = state.Holders[i];

                        if (lease.ExpiresAt > _clock)
                        {
                            continue;
                        }

                        lease.IsHeld = false;
                        lease.IsWinner = false;
                        state.Holders.RemoveAt(i);
                        expired++;
                        removedAny = true;
                    }

                    if (removedAny)
                    {
                        plans.Add(PlanReconcile(entry.Key, state, "lease expired"));
                    }
                }
            }

            ExecutePlans(plans);
            return expired;
        }

        /// <summary>The surface's current winning lease, or false when unowned or unregistered.</summary>
        public static bool TryGetOwner(string surfaceId, out MonitorLease owner)
        {
            string normalized = MonitorSurfaces.Normalize(surfaceId);
            lock (Gate)
            {
                owner = normalized.Length > 0 && Surfaces.TryGetValue(normalized, out SurfaceState state) ? state.Winner : null;
            }

            return owner != null;
        }

        /// <summary>True when the surface's winning lease is held by the named owner.</summary>
        public static bool IsOwnedBy(string surfaceId, string ownerId)
        {
            if (string.IsNullOrWhiteSpace(ownerId))
            {
                return false;
            }

            return TryGetOwner(surfaceId, out MonitorLease owner) && string.Equals(owner.OwnerId, ownerId.Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// True when the surface's winning lease ranks no lower than the given priority.
        /// Priority rank is ascending: a lower rank is stronger.
        /// </summary>
        public static bool IsHeldAtOrAbove(string surfaceId, MonitorPriority priority)
        {
            return TryGetOwner(surfaceId, out MonitorLease owner)
                && MonitorPriorities.Rank(owner.Priority) <= MonitorPriorities.Rank(priority);
        }

        /// <summary>True when any surface's winning lease is held at or above the given priority.</summary>
        public static bool IsAnyHeldAtOrAbove(MonitorPriority priority)
        {
            int rank = MonitorPriorities.Rank(priority);
            lock (Gate)
            {
                foreach (KeyValuePair<string, SurfaceState> entry in Surfaces)
                {
                    MonitorLease winner = entry.Value.Winner;
                    if (winner != null && MonitorPriorities.Rank(winner.Priority) <= rank)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>True when the named owner currently holds at least one lease on any surface.</summary>
        public static bool HoldsAnyLease(string ownerId)
        {
            if (string.IsNullOrWhiteSpace(ownerId))
            {
                return false;
            }

            string owner = ownerId.Trim();

            lock (Gate)
            {
                foreach (KeyValuePair<string, SurfaceState> entry in Surfaces)
                {
                    List<MonitorLease> holders = entry.Value.Holders;
                    for (int i = 0; i < holders.Count; i++)
                    {
                        if (string.Equals(holders[i].OwnerId, owner, StringComparison.Ordinal))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>Number of live leases on a surface, winning and losing alike.</summary>
        public static int HolderCount(string surfaceId)
        {
            string normalized = MonitorSurfaces.Normalize(surfaceId);
            lock (Gate)
            {
                return normalized.Length > 0 && Surfaces.TryGetValue(normalized, out SurfaceState state) ? state.Holders.Count : 0;
            }
        }

        /// <summary>A human-readable ownership summary for diagnostics and the console.</summary>
        public static string DescribeOwnership()
        {
            StringBuilder builder = new StringBuilder();

            lock (Gate)
            {
                if (Surfaces.Count == 0)
                {
                    return "[MonitorArbiter] no surfaces registered.";
                }

                foreach (KeyValuePair<string, SurfaceState> entry in Surfaces)
                {
                    SurfaceState state = entry.Value;
                    builder.Append("[MonitorArbiter] ").Append(entry.Key).Append(": ");

                    if (state.Binding == null)
                    {
                        builder.Append("hardware absent");
                    }
                    else if (state.Winner == null)
                    {
                        builder.Append("unowned");
                        if (!string.IsNullOrEmpty(state.LastRestoreReason))
                        {
                            builder.Append(" (restored: ").Append(state.LastRestoreReason).Append(')');
                        }
                    }
                    else
                    {
                        builder.Append("owner=").Append(state.Winner.OwnerId).Append(" p=")
                            .Append(MonitorPriorities.Describe(state.Winner.Priority));
                        if (state.Winner.Reason.Length > 0)
                        {
                            builder.Append(" (").Append(state.Winner.Reason).Append(')');
                        }
                    }

                    if (state.Holders.Count - (state.Winner != null ? 1 : 0) > 0)
                    {
                        builder.Append(", suspended=");
                        bool first = true;
                        for (int i = 0; i < state.Holders.Count; i++)
                        {
                            MonitorLease lease = state.Holders[i];
                            if (ReferenceEquals(lease, state.Winner))
                            {
                                continue;
                            }

                            if (!first)
                            {
                                builder.Append('/');
                            }

                            builder.Append(lease.OwnerId);
                            first = false;
                        }
                    }

                    if (state.SnapshotTaken)
                    {
                        builder.Append(", snapshot held");
                    }

                    builder.Append('\n');
                }
            }

            return builder.ToString().TrimEnd('\n');
        }

        /// <summary>A copy of the remembered refusals, oldest first. Bounded, not a full log.</summary>
        public static MonitorLeaseRefusal[] RecentRefusals()
        {
            lock (Gate)
            {
                return Refusals.ToArray();
            }
        }

        /// <summary>The most recent remembered refusal, or false when none is remembered.</summary>
        public static bool TryGetLastRefusal(out MonitorLeaseRefusal refusal)
        {
            lock (Gate)
            {
                if (Refusals.Count == 0)
                {
                    refusal = default;
                    return false;
                }

                refusal = Refusals[Refusals.Count - 1];
                return true;
            }
        }

        /// <summary>
        /// Subscribes to the ship-layout bus at the module's fixed order. Idempotent.
        /// </summary>
        public static void SubscribeToShipLayout()
        {
            lock (Gate)
            {
                if (_layoutSubscribed)
                {
                    return;
                }

                _layoutSubscribed = true;
            }

            ShipLayoutNotifications.Subscribe(OnShipLayoutChanged, LayoutSubscriptionOrder);
        }

        /// <summary>
        /// Releases every lease when the round ends and when the session disconnects, so no
        /// module keeps a monitor into the next round. Subscribes at most once.
        /// </summary>
        public static void SubscribeToRoundEvents()
        {
            lock (Gate)
            {
                if (_roundEventsSubscribed)
                {
                    return;
                }

                _roundEventsSubscribed = true;
            }

            RoundEvents.Subscribe(RoundEvent.EndOfGame, CorePlugin.PluginGuid, 0, "MonitorArbiter.ReleaseAllLeases", () => ReleaseAllLeases("round ended"));
            RoundEvents.Subscribe(RoundEvent.Disconnected, CorePlugin.PluginGuid, 0, "MonitorArbiter.ReleaseAllLeases", () => ReleaseAllLeases("disconnected"));
        }

        private static void OnShipLayoutChanged(ShipLayoutChange change)
        {
            if (!change.Affects(ShipLayoutChangeScope.MonitorWall))
            {
                return;
            }

            List<ReconcilePlan> plans = new List<ReconcilePlan>();

            lock (Gate)
            {
                foreach (KeyValuePair<string, SurfaceState> entry in Surfaces)
                {
                    SurfaceState state = entry.Value;

                    // The snapshot described the wall before the rebuild; drop it so the
                    // next pass recaptures against current hardware.
                    state.Snapshot = null;
                    state.SnapshotTaken = false;

                    plans.Add(PlanReconcile(entry.Key, state, "ship layout: " + change.Reason, forceApply: true));
                }
            }

            ExecutePlans(plans);
        }

        /// <summary>
        /// True when the candidate strictly beats the incumbent: a numerically lower priority
        /// rank, or an equal rank with an earlier acquisition.
        /// </summary>
        private static bool Beats(MonitorLease candidate, MonitorLease incumbent)
        {
            int rankOrder = MonitorPriorities.Rank(candidate.Priority).CompareTo(MonitorPriorities.Rank(incumbent.Priority));
            if (rankOrder == 0)
            {
                return candidate.Sequence < incumbent.Sequence;
            }

            return rankOrder < 0;
        }

        private static bool RecomputeWinner(SurfaceState state)
        {
            MonitorLease previous = state.Winner;
            MonitorLease best = null;

            for (int i = 0; i < state.Holders.Count; i++)
            {
                MonitorLease lease = state.Holders[i];
                if (best == null || Beats(lease, best))
                {
                    best = lease;
                }
            }

            for (int i = 0; i < state.Holders.Count; i++)
            {
                state.Holders[i].IsWinner = ReferenceEquals(state.Holders[i], best);
            }

            state.Winner = best;
            return !ReferenceEquals(previous, best);
        }

        /// <summary>
        /// The previous winner when it should be told it was displaced: it declared a
        /// <see cref="MonitorLease.Displaced"/> notice, is still held on this surface, and no
        /// longer wins. Otherwise null.
        /// </summary>
        private static MonitorLease DisplacedHolder(SurfaceState state, MonitorLease previous)
        {
            if (previous == null || previous.Displaced == null)
            {
                return null;
            }

            if (!previous.IsHeld || previous.IsWinner)
            {
                return null;
            }

            if (!state.Holders.Contains(previous))
            {
                return null;
            }

            return previous;
        }

        /// <remarks>
        /// Planning is split from execution so no binding callback runs under the arbiter's
        /// lock: a hook that re-enters Acquire, Release or UpdateContent coalesces here instead
        /// of nesting, with the most recent pass's reason retained.
        /// </remarks>
        private static ReconcilePlan PlanReconcile(string surfaceId, SurfaceState state, string reason, bool forceApply = false)
        {
            if (state.Reconciling)
            {
                state.ReconcilePending = true;
                state.PendingReason = reason;
                state.PendingForceApply |= forceApply;

                // Keep the displacement record for the pending pass.
                MonitorLease beforeNested = state.Winner;
                if (RecomputeWinner(state))
                {
                    state.PendingForceApply = true;
                    if (state.PendingDisplaced == null)
                    {
                        state.PendingDisplaced = DisplacedHolder(state, beforeNested);
                    }
                }

                return null;
            }

            MonitorLease before = state.Winner;
            RecomputeWinner(state);
            MonitorLease after = state.Winner;

            bool changed = !ReferenceEquals(before, after);
            MonitorLease displaced = changed ? DisplacedHolder(state, before) : null;

            if (state.PendingDisplaced != null)
            {
                MonitorLease pending = DisplacedHolder(state, state.PendingDisplaced);
                state.PendingDisplaced = null;
                displaced = displaced ?? pending;
            }

            // The displacement notice is independent of hardware, so it is planned even when
            // the surface cannot be written right now.
            if (!(state.Binding != null && BindingIsAvailable(surfaceId, state.Binding)))
            {
                // Hardware considered absent: nothing writable exists, so nothing is captured
                // and a previously captured snapshot has lost its subject.
                if (after == null && state.SnapshotTaken)
                {
                    state.Snapshot = null;
                    state.SnapshotTaken = false;
                    state.LastRestoreReason = reason + " (hardware unavailable; snapshot dropped)";
                }

                if (displaced == null)
                {
                    return null;
                }

                state.Reconciling = true;
                return new ReconcilePlan { SurfaceId = surfaceId, State = state, Binding = state.Binding, Displaced = displaced };
            }

            ReconcilePlan plan = new ReconcilePlan
            {
                SurfaceId = surfaceId,
                State = state,
                Binding = state.Binding,
                Displaced = displaced,
            };

            if (after != null)
            {
                if (!state.SnapshotTaken)
                {
                    plan.Capture = true;
                    state.SnapshotTaken = true;
                }

                if (forceApply || !ReferenceEquals(before, after))
                {
                    plan.ApplyLease = after;
                }

                if (!plan.Capture && plan.ApplyLease == null && plan.Displaced == null)
                {
                    return null;
                }
            }
            else
            {
                if (!state.SnapshotTaken)
                {
                    // Never owned against anything, or the snapshot was dropped with the
                    // hardware it described. Leave the surface as it is.
                    if (displaced == null)
                    {
                        return null;
                    }

                    state.Reconciling = true;
                    return plan;
                }

                plan.Restore = true;
                plan.RestoreSnapshot = state.Snapshot;
                state.Snapshot = null;
                state.SnapshotTaken = false;
                state.LastRestoreReason = reason;
            }

            state.Reconciling = true;
            return plan;
        }

        private static void ExecutePlans(List<ReconcilePlan> plans)
        {
            if (plans == null)
            {
                return;
            }

            for (int i = 0; i < plans.Count; i++)
            {
                RunPlan(plans[i]);
            }
        }

        private static void RunPlan(ReconcilePlan plan)
        {
            if (plan == null)
            {
                return;
            }

            try
            {
                ExecutePlan(plan);
            }
            catch (Exception exception)
            {
                WarnBinding(plan.SurfaceId, nameof(ExecutePlan), exception);
            }
        }

        private static void ExecutePlan(ReconcilePlan plan)
        {
            // A pass queued by a re-entrant hook is run by this loop rather than by recursion,
            // so a binding that acquires or releases from its own hooks cannot grow the stack.
            for (ReconcilePlan current = plan; current != null;)
            {
                object snapshot = null;
                bool captured = false;

                try
                {
                    // A binding that throws is reported and the pass carries on.
                    if (current.Displaced != null)
                    {
                        try
                        {
                            current.Displaced.Displaced();
                        }
                        catch (Exception exception)
                        {
                            WarnBinding(current.SurfaceId, nameof(MonitorLease.Displaced), exception);
                        }
                    }

                    if (current.Capture)
                    {
                        try
                        {
                            snapshot = current.Binding.CaptureSnapshot();
                            captured = true;
                        }
                        catch (Exception exception)
                        {
                            WarnBinding(current.SurfaceId, nameof(IMonitorSurfaceBinding.CaptureSnapshot), exception);
                        }
                    }

                    if (current.Restore)
                    {
                        try
                        {
                            current.Binding.RestoreSnapshot(current.RestoreSnapshot);
                        }
                        catch (Exception exception)
                        {
                            WarnBinding(current.SurfaceId, nameof(IMonitorSurfaceBinding.RestoreSnapshot), exception);
                        }
                    }

                    if (current.ApplyLease != null)
                    {
                        try
                        {
                            current.Binding.Apply(current.ApplyLease);
                        }
                        catch (Exception exception)
                        {
                            WarnBinding(current.SurfaceId, nameof(IMonitorSurfaceBinding.Apply), exception);
                        }
                    }
                }
                finally
                {
                    // Always reached, so Reconciling can never be left set.
                    lock (Gate)
                    {
                        SurfaceState state = current.State;
                        if (current.Capture)
                        {
                            state.Snapshot = captured ? snapshot : null;
                            state.SnapshotTaken = captured;
                        }

                        state.Reconciling = false;
                    }
                }

                ReconcilePlan next = null;

                lock (Gate)
                {
                    SurfaceState state = current.State;
                    if (state.ReconcilePending)
                    {
                        string pendingReason = state.PendingReason;
                        bool pendingForce = state.PendingForceApply;

                        state.ReconcilePending = false;
                        state.PendingReason = null;
                        state.PendingForceApply = false;

                        next = PlanReconcile(current.SurfaceId, state, pendingReason ?? "re-entrant pass", pendingForce);
                    }
                }

                current = next;
            }
        }

        private static bool BindingIsAvailable(string surfaceId, IMonitorSurfaceBinding binding)
        {
            try
            {
                return binding.IsAvailable;
            }
            catch (Exception exception)
            {
                WarnBinding(surfaceId, nameof(IMonitorSurfaceBinding.IsAvailable), exception);
                return false;
            }
        }

        /// <remarks>
        /// The list is appended under the lock and trimmed to its bound. A warning is logged
        /// once per (surface, outcome); the list keeps the recent sequence for the console.
        /// </remarks>
        private static void RememberRefusal(MonitorLeaseRefusal refusal)
        {
            lock (Gate)
            {
                Refusals.Add(refusal);
                if (Refusals.Count > MaxRememberedRefusals)
                {
                    Refusals.RemoveAt(0);
                }
            }

            ModuleDiagnostics.WarnOnce($"monitor.refusal.{refusal.SurfaceId}.{refusal.Outcome}", $"[MonitorArbiter] {refusal}");
        }

        private static void WarnBinding(string surfaceId, string member, Exception ex)
        {
            ModuleDiagnostics.WarnOnce("monitor.binding." + surfaceId + "." + member,
                "[MonitorArbiter] Surface '" + surfaceId + "' threw in " + member + ": " + ex.GetType().Name + ": " + ex.Message);
        }

        /// <summary>Clears registrations, leases and clock. For unit tests only.</summary>
        public static void ResetForTests()
        {
            lock (Gate)
            {
                foreach (KeyValuePair<string, SurfaceState> entry in Surfaces)
                {
                    List<MonitorLease> holders = entry.Value.Holders;
                    for (int i = 0; i < holders.Count; i++)
                    {
                        holders[i].IsHeld = false;
                        holders[i].IsWinner = false;
                    }
                }

                Surfaces.Clear();
                Refusals.Clear();
                _clock = 0f;
                _layoutSubscribed = false;
                _roundEventsSubscribed = false;
            }
        }

        private sealed class SurfaceState
        {
            internal IMonitorSurfaceBinding Binding;
            internal MonitorLease Winner;
            internal object Snapshot;
            internal bool SnapshotTaken;
            internal string LastRestoreReason;
            internal bool Reconciling;
            internal bool ReconcilePending;
            internal string PendingReason;
            internal bool PendingForceApply;
            internal MonitorLease PendingDisplaced;
            internal readonly List<MonitorLease> Holders = new List<MonitorLease>();
        }

        private sealed class ReconcilePlan
        {
            internal string SurfaceId;
            internal SurfaceState State;
            internal IMonitorSurfaceBinding Binding;
            internal bool Capture;
            internal MonitorLease ApplyLease;
            internal bool Restore;
            internal object RestoreSnapshot;
            internal MonitorLease Displaced;
        }
    }
}
