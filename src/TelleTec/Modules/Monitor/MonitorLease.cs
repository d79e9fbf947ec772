using System;

namespace TelleTec.Modules.Monitor
{
    /// <summary>
    /// A request for write ownership of one surface at one priority.
    ///
    /// Content is opaque to the library: only the surface's
    /// <see cref="IMonitorSurfaceBinding"/> interprets it.
    /// </summary>
    public readonly struct MonitorLeaseRequest
    {
        private readonly string _ownerId;
        private readonly string _surfaceId;
        private readonly string _reason;

        public string OwnerId => _ownerId ?? string.Empty;
        public string SurfaceId => _surfaceId ?? string.Empty;
        public string Reason => _reason ?? string.Empty;

        /// <summary>Requested priority; lower ranks win. See <see cref="MonitorPriority"/>.</summary>
        public readonly MonitorPriority Priority;

        /// <summary>
        /// Lifetime in seconds, enforced by <see cref="MonitorArbiter.Tick"/>. Zero or less
        /// holds until released.
        /// </summary>
        public readonly float DurationSeconds;

        /// <summary>
        /// Opaque content. Mutate it later through <see cref="MonitorArbiter.UpdateContent"/>;
        /// the arbiter just hands the live object to the binding it reapplies.
        /// </summary>
        public readonly object Content;

        /// <summary>
        /// When true and an equal-or-higher incumbent exists, <see cref="MonitorArbiter.Acquire(MonitorLeaseRequest, out MonitorLeaseOutcome)"/>
        /// refuses with <see cref="MonitorLeaseOutcome.Rejected"/> instead of queueing behind it.
        /// The lease is still returned and still safe to release.
        /// </summary>
        public readonly bool RejectIfNotWinner;

        /// <summary>
        /// Optional notice run when this lease, still held, loses its surface to a stronger
        /// lease. Left null the lease is not told.
        /// </summary>
        public readonly Action Displaced;

        public MonitorLeaseRequest(
            string ownerId,
            string surfaceId,
            MonitorPriority priority,
            object content = null,
            float durationSeconds = 0f,
            bool rejectIfNotWinner = false,
            string reason = null,
            Action displaced = null)
        {
            _ownerId = (ownerId ?? string.Empty).Trim();
            _surfaceId = MonitorSurfaces.Normalize(surfaceId);
            Priority = priority;
            Content = content;
            DurationSeconds = durationSeconds;
            RejectIfNotWinner = rejectIfNotWinner;
            _reason = string.IsNullOrWhiteSpace(reason) ? string.Empty : reason.Trim();
            Displaced = displaced;
        }

        /// <summary>True when the request names an owner and a surface.</summary>
        public bool IsValid => OwnerId.Length > 0 && SurfaceId.Length > 0;
    }

    /// <summary>
    /// The handle a caller holds for one lease. Ownership ends when the lease is released
    /// or expires.
    /// </summary>
    public sealed class MonitorLease
    {
        private static readonly object SequenceGate = new object();
        private static long _nextSequence;

        internal float ExpiresAt { get; set; } = float.MaxValue;

        internal MonitorLease(MonitorLeaseRequest request)
        {
            OwnerId = request.OwnerId;
            SurfaceId = request.SurfaceId;
            Priority = request.Priority;
            Reason = request.Reason;
            Content = request.Content;
            DurationSeconds = request.DurationSeconds;
            Displaced = request.Displaced;
            lock (SequenceGate)
            {
                Sequence = _nextSequence++;
            }
        }

        public string OwnerId { get; }
        public string SurfaceId { get; }
        public MonitorPriority Priority { get; }
        public string Reason { get; }

        /// <summary>Monotonic creation order, used to break priority ties.</summary>
        public long Sequence { get; }

        /// <summary>Opaque content; see <see cref="MonitorLeaseRequest.Content"/>.</summary>
        public object Content { get; internal set; }

        public float DurationSeconds { get; }

        /// <summary>See <see cref="MonitorLeaseRequest.Displaced"/>.</summary>
        internal Action Displaced { get; }

        /// <summary>True until the lease is released or has expired by duration.</summary>
        public bool IsHeld { get; internal set; }

        /// <summary>True while this lease is the live winner for its surface.</summary>
        public bool IsWinner { get; internal set; }

        /// <summary>True when the lease is held and currently presenting.</summary>
        public bool IsActive => IsHeld && IsWinner;

        /// <summary>Equivalent to <see cref="MonitorArbiter.Release"/>; harmless when already released.</summary>
        public void Cancel()
        {
            MonitorArbiter.Release(this);
        }

        public override string ToString()
        {
            return $"{OwnerId}@{SurfaceId} p={MonitorPriorities.Describe(Priority)} seq={Sequence}" +
                   (Reason.Length > 0 ? $" ({Reason})" : string.Empty);
        }
    }

    /// <summary>
    /// One refused or deferred acquisition, remembered by the arbiter so it can be
    /// diagnosed after the fact as well as on the warn-once line.
    /// </summary>
    public readonly struct MonitorLeaseRefusal
    {
        private readonly string _ownerId;
        private readonly string _surfaceId;
        private readonly string _incumbentOwnerId;
        private readonly string _reason;

        public string OwnerId => _ownerId ?? string.Empty;
        public string SurfaceId => _surfaceId ?? string.Empty;
        public string IncumbentOwnerId => _incumbentOwnerId ?? string.Empty;
        public string Reason => _reason ?? string.Empty;
        public readonly MonitorLeaseOutcome Outcome;

        internal MonitorLeaseRefusal(string ownerId, string surfaceId, string incumbentOwnerId, MonitorLeaseOutcome outcome, string reason)
        {
            _ownerId = ownerId ?? string.Empty;
            _surfaceId = surfaceId ?? string.Empty;
            _incumbentOwnerId = incumbentOwnerId ?? string.Empty;
            Outcome = outcome;
            _reason = reason ?? string.Empty;
        }

        public override string ToString()
        {
            return $"{Outcome}: {OwnerId} wanted {SurfaceId}" +
                   (IncumbentOwnerId.Length > 0 ? $", held by {IncumbentOwnerId}" : ", no such surface") +
                   (Reason.Length > 0 ? $" ({Reason})" : string.Empty);
        }
    }
}
