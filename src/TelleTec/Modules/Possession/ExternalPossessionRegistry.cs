/*
 * Keeps a thread-safe table of possession drivers keyed by enemy type name, plus a separately held
 * bridge to the host's contact-attack and release callbacks. Register, Unregister and Clear change
 * the table under one lock, bump a change counter and mark a lazily rebuilt sorted name list as
 * stale. Each Invoke, Evaluate and Try method looks up the driver through DriverFor, so a null
 * enemy or an unknown type becomes a no-op, false or zeroed outputs. The host bridge is swapped as
 * one immutable object through a volatile field, so its calls never see a half-bound set of
 * callbacks.
 */
using System;
using System.Collections.Generic;

namespace TelleTec.Modules.Possession;

public static class ExternalPossessionRegistry
{
    public const int ProtocolVersion = 1;

    /// <summary>
    /// One lock guards Drivers, _version and _names together, so a reader never sees a changed
    /// table with a stale counter or name cache.
    /// </summary>
    private static readonly object Gate = new object();
    private static readonly Dictionary<string, ExternalPossessionDriverDescriptor> Drivers =
        new Dictionary<string, ExternalPossessionDriverDescriptor>(StringComparer.Ordinal);
    /// <summary>
    /// Incremented by each successful Register or Unregister and by every Clear; comparing two
    /// readings tells whether the driver set changed in between.
    /// </summary>
    private static int _version;
    /// <summary>
    /// Sorted copy of the Drivers keys. Null marks it stale so GetRegisteredTypeNames rebuilds it
    /// on the next read, while the empty array means the table is known to be empty.
    /// </summary>
    private static string[] _names = Array.Empty<string>();

    /// Host bridge. Null while unbound, so callers get safe no-ops.
    private sealed class HostCallbacks
    {
        internal readonly Action<ulong, float, float> Arm;
        internal readonly Action<ulong> Disarm;
        internal readonly Func<ulong, float, bool> IsArmed;
        internal readonly Func<ulong, bool> IsPossessed;
        internal readonly Action<ulong> Release;

        /// <summary>
        /// Built once at bind time and never changed afterward, so replacing _host swaps all five
        /// callbacks in a single write.
        /// </summary>
        internal HostCallbacks(
            Action<ulong, float, float> arm,
            Action<ulong> disarm,
            Func<ulong, float, bool> isArmed,
            Func<ulong, bool> isPossessed,
            Action<ulong> release)
        {
            Arm = arm;
            Disarm = disarm;
            IsArmed = isArmed;
            IsPossessed = isPossessed;
            Release = release;
        }
    }

    /// <summary>
    /// Volatile so a bridge published by BindHostCallbacks on one thread is seen by readers on
    /// another without taking Gate. Each reader below fetches it once, through ?. or a local, so an
    /// unbind on another thread cannot null it between the check and the call.
    /// </summary>
    private static volatile HostCallbacks? _host;

    /// <summary>
    /// Read under Gate so the value matches the table state at that moment.
    /// </summary>
    public static int Version { get { lock (Gate) return _version; } }

    public static int GetRegistryVersion()
    {
        return Version;
    }

    /// Registers or replaces a driver. Bumps the version.
    public static bool Register(ExternalPossessionDriverDescriptor descriptor)
    {
        // A driver must name its enemy type, have a display name and supply a tick handler. Every
        // other delegate is optional and is null-checked where it is called.
        if (descriptor is null
            || string.IsNullOrWhiteSpace(descriptor.EnemyTypeName)
            || string.IsNullOrWhiteSpace(descriptor.DisplayName)
            || descriptor.OnPossessionTick is null)
        {
            return false;
        }

        lock (Gate)
        {
            // Keys compare ordinally, so "Spider" and "spider" are two separate drivers.
            // Registering the same key again replaces the earlier descriptor and still counts as a
            // change.
            Drivers[descriptor.EnemyTypeName] = descriptor;
            // Marks the cached name list stale so the next GetRegisteredTypeNames picks up the new
            // key.
            _names = null!;
            _version++;
            return true;
        }
    }

    public static bool Unregister(string? enemyTypeName)
    {
        lock (Gate)
        {
            // A null name, or a name with no driver, changes nothing, so the version is not
            // bumped.
            if (enemyTypeName is null || !Drivers.Remove(enemyTypeName))
            {
                return false;
            }

            _names = null!;
            _version++;
            return true;
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            Drivers.Clear();
            _names = Array.Empty<string>();
            // Clear also unbinds the host bridge, so after it every bridge call is a no-op until
            // BindHostCallbacks runs again.
            _host = null;
            // Bumped even when the table was already empty.
            _version++;
        }
    }

    /// Test helper so tests start from a known state.
    internal static void ResetForTests()
    {
        Clear();
    }

    public static bool TryGetDescriptor(string? enemyTypeName, out ExternalPossessionDriverDescriptor? descriptor)
    {
        descriptor = null;
        if (enemyTypeName is null)
        {
            return false;
        }

        lock (Gate)
        {
            // The lock is held only for the lookup; the descriptor's delegates are invoked by
            // callers outside the lock.
            return Drivers.TryGetValue(enemyTypeName, out descriptor);
        }
    }

    public static bool HasDriver(string? enemyTypeName)
    {
        return TryGetDescriptor(enemyTypeName, out _);
    }

    /// Sorted ordinally, so the order does not depend on registration order.
    public static string[] GetRegisteredTypeNames()
    {
        lock (Gate)
        {
            // The list is rebuilt only after a change, and until the next Register or Unregister
            // every call returns this same array instance. For example, registering "Spider" then
            // "Blob" yields ["Blob", "Spider"]. Ordinal order puts "Zed" before "blob" because
            // uppercase letters sort first.
            if (_names is null)
            {
                if (Drivers.Count == 0)
                {
                    return _names = Array.Empty<string>();
                }

                _names = new string[Drivers.Count];
                Drivers.Keys.CopyTo(_names, 0);
                Array.Sort(_names, StringComparer.Ordinal);
            }

            return _names;
        }
    }

    /// Metadata of a descriptor. Defaults when the type has no driver.
    public static bool TryGetMetadata(
        string? enemyTypeName,
        out string displayName,
        out bool usesGatedVanillaContactAttack,
        out bool allowsAutomaticVanillaContactAttack,
        out bool supportsIdleTurnInPlace,
        out float idleTurnAngularSpeedDegPerSec,
        out bool suppressVanillaDoAIInterval,
        out bool suppressVanillaUpdate,
        out float defaultOrbitDistance,
        out float defaultPivotHeight)
    {
        // With no driver, displayName comes out null, every flag and number falls back to false or
        // 0, and the method returns false.
        var found = TryGetDescriptor(enemyTypeName, out var descriptor);
        displayName = descriptor?.DisplayName;
        usesGatedVanillaContactAttack = descriptor?.UsesGatedVanillaContactAttack ?? false;
        allowsAutomaticVanillaContactAttack = descriptor?.AllowsAutomaticVanillaContactAttack ?? false;
        supportsIdleTurnInPlace = descriptor?.SupportsIdleTurnInPlace ?? false;
        idleTurnAngularSpeedDegPerSec = descriptor?.IdleTurnAngularSpeedDegPerSec ?? 0f;
        suppressVanillaDoAIInterval = descriptor?.SuppressVanillaDoAIInterval ?? false;
        suppressVanillaUpdate = descriptor?.SuppressVanillaUpdate ?? false;
        defaultOrbitDistance = descriptor?.DefaultOrbitDistance ?? 0f;
        defaultPivotHeight = descriptor?.DefaultPivotHeight ?? 0f;
        return found;
    }

    /// Gates every delegate: no driver for a null enemy or an unregistered type.
    private static ExternalPossessionDriverDescriptor? DriverFor(string? enemyTypeName, object? enemy)
    {
        // A null enemy is rejected here, which is why the methods below can pass enemy! to the
        // delegates.
        if (enemy is null || !TryGetDescriptor(enemyTypeName, out var descriptor))
        {
            return null;
        }

        return descriptor;
    }

    public static bool CanPossessEnemy(string? enemyTypeName, object? enemy)
    {
        var descriptor = DriverFor(enemyTypeName, enemy);
        if (descriptor is null)
        {
            return false;
        }

        // A driver without a CanPossess check accepts every enemy; with no driver at all the
        // answer is false.
        return descriptor.CanPossess?.Invoke(enemy!) ?? true;
    }

    public static void InvokePossessionStart(string? enemyTypeName, object enemy, ulong enemyNetId, ulong controllerClientId, float serverNow)
    {
        DriverFor(enemyTypeName, enemy)?.OnPossessionStart?.Invoke(enemy, enemyNetId, controllerClientId, serverNow);
    }

    public static void InvokePossessionTick(
        string? enemyTypeName,
        object enemy,
        ulong enemyNetId,
        ulong controllerClientId,
        float moveX,
        float moveY,
        float lookYaw,
        float lookPitch,
        int inputFlags,
        int auxAction,
        bool allowLethal,
        float serverNow,
        float dt)
    {
        // OnPossessionTick is called without a null check because Register refuses any descriptor
        // that lacks it.
        DriverFor(enemyTypeName, enemy)?.OnPossessionTick(
            enemy, enemyNetId, controllerClientId, moveX, moveY, lookYaw, lookPitch,
            inputFlags, auxAction, allowLethal, serverNow, dt);
    }

    public static void InvokeLateUpdate(string? enemyTypeName, object enemy, ulong enemyNetId)
    {
        DriverFor(enemyTypeName, enemy)?.OnLateUpdate?.Invoke(enemy, enemyNetId);
    }

    public static void InvokePossessionEnd(string? enemyTypeName, object enemy, ulong enemyNetId)
    {
        DriverFor(enemyTypeName, enemy)?.OnPossessionEnd?.Invoke(enemy, enemyNetId);
    }

    public static bool EvaluateSuspendOffNavMeshRelease(string? enemyTypeName, object enemy, ulong enemyNetId)
    {
        var descriptor = DriverFor(enemyTypeName, enemy);
        // These Evaluate methods return false both when no driver matches and when the driver
        // leaves the hook unset.
        return descriptor?.SuspendOffNavMeshRelease?.Invoke(enemy!, enemyNetId) ?? false;
    }

    public static bool EvaluateSuspendSpecialAnimationRelease(string? enemyTypeName, object enemy, ulong enemyNetId)
    {
        var descriptor = DriverFor(enemyTypeName, enemy);
        return descriptor?.SuspendSpecialAnimationRelease?.Invoke(enemy!, enemyNetId) ?? false;
    }

    public static bool EvaluateDeferAgentRestoreOnRelease(string? enemyTypeName, object enemy, ulong enemyNetId)
    {
        var descriptor = DriverFor(enemyTypeName, enemy);
        return descriptor?.DeferAgentRestoreOnRelease?.Invoke(enemy!, enemyNetId) ?? false;
    }

    public static bool EvaluateAllowVanillaContactAttackOnClient(string? enemyTypeName, object enemy, bool isAttackArmed, bool allowLethal)
    {
        var descriptor = DriverFor(enemyTypeName, enemy);
        return descriptor?.AllowVanillaContactAttackOnClient?.Invoke(enemy!, isAttackArmed, allowLethal) ?? false;
    }

    public static void InvokeClientLeaseChanged(string? enemyTypeName, object enemy, ulong enemyNetId, bool active)
    {
        DriverFor(enemyTypeName, enemy)?.OnClientLeaseChanged?.Invoke(enemy, enemyNetId, active);
    }

    public static bool TryGetCameraOverride(
        string? enemyTypeName,
        object enemy,
        out float pivotX,
        out float pivotY,
        out float pivotZ,
        out float pivotHeightOffset,
        out float desiredDistance,
        out bool snapImmediate)
    {
        pivotX = 0f;
        pivotY = 0f;
        pivotZ = 0f;
        pivotHeightOffset = 0f;
        desiredDistance = 0f;
        snapImmediate = false;
        // The outputs are zeroed first so that a missing driver or handler still leaves defined
        // values.
        var handler = DriverFor(enemyTypeName, enemy)?.TryGetCameraOverride;
        // The handler's result counts only if it returns true and all five floats are finite.
        // snapImmediate is a bool and is not checked.
        if (handler is not null
            && handler(enemy, out pivotX, out pivotY, out pivotZ, out pivotHeightOffset, out desiredDistance, out snapImmediate)
            && IsFinite(pivotX, pivotY, pivotZ, pivotHeightOffset, desiredDistance))
        {
            return true;
        }

        // Any rejection wipes whatever the handler wrote and reports false, so callers never act
        // on partial data. For example, a handler that returns true with pivotY = NaN ends here.
        pivotX = pivotY = pivotZ = pivotHeightOffset = desiredDistance = 0f;
        snapImmediate = false;
        return false;
    }

    public static int BuildHudTips(
        string? enemyTypeName,
        object enemy,
        string primaryKey,
        string secondaryKey,
        string specialKey,
        string jumpKey,
        string freeLookKey,
        string leaveKey,
        string[] tipsBuffer,
        out int unaffordableMask)
    {
        unaffordableMask = 0;
        // A null or empty buffer returns 0 before the driver is consulted, leaving
        // unaffordableMask at 0.
        if (tipsBuffer is null || tipsBuffer.Length == 0)
        {
            return 0;
        }

        var handler = DriverFor(enemyTypeName, enemy)?.BuildHudTips;
        if (handler is not null)
        {
            // The handler's count is clamped to the buffer: 7 with a 5-slot buffer gives 5, and -1
            // gives 0. The mask is passed through from the handler unchanged.
            return Math.Clamp(handler(enemy, primaryKey, secondaryKey, specialKey, jumpKey, freeLookKey, leaveKey, tipsBuffer, out unaffordableMask), 0, tipsBuffer.Length);
        }

        return 0;
    }

    public static int CollectGhostOutlineTargets(string? enemyTypeName, object enemy, object[] rootsBuffer, out int outlineChannel)
    {
        outlineChannel = 0;
        if (rootsBuffer is null || rootsBuffer.Length == 0)
        {
            return 0;
        }

        var handler = DriverFor(enemyTypeName, enemy)?.CollectGhostOutlineTargets;
        if (handler is null)
        {
            return 0;
        }

        var count = handler(enemy, rootsBuffer, out outlineChannel);
        // Channels outside 0-2 fall back to channel 0.
        if (outlineChannel < 0 || outlineChannel > 2)
        {
            outlineChannel = 0;
        }

        // Clamped the same way as BuildHudTips, so a count of 9 into a 4-slot buffer gives 4.
        return Math.Clamp(count, 0, rootsBuffer.Length);
    }

    /// Binds the host bridge. Any null callback leaves the bridge unbound.
    public static void BindHostCallbacks(
        Action<ulong, float, float> armContactAttack,
        Action<ulong> disarmContactAttack,
        Func<ulong, float, bool> isContactAttackArmed,
        Func<ulong, bool> isEnemyPossessed,
        Action<ulong> requestRelease)
    {
        // Binding is all-or-nothing. If any callback is null the bridge becomes unbound, which
        // also discards any bridge bound earlier.
        HostCallbacks? bound = armContactAttack is null || disarmContactAttack is null || isContactAttackArmed is null || isEnemyPossessed is null || requestRelease is null
            ? null
            : new HostCallbacks(armContactAttack, disarmContactAttack, isContactAttackArmed, isEnemyPossessed, requestRelease);
        _host = bound;
    }

    public static void ClearHostCallbacks()
    {
        _host = null;
    }

    public static bool HasHostBridge => _host is not null;

    public static void ArmContactAttack(ulong enemyNetId, float durationSeconds, float serverNow)
    {
        _host?.Arm(enemyNetId, durationSeconds, serverNow);
    }

    public static void DisarmContactAttack(ulong enemyNetId)
    {
        _host?.Disarm(enemyNetId);
    }

    public static bool IsContactAttackArmed(ulong enemyNetId, float serverNow)
    {
        var bridge = _host;
        // Read once into a local so the null check and the call use the same bridge.
        return bridge is not null && bridge.IsArmed(enemyNetId, serverNow);
    }

    public static bool IsEnemyPossessed(ulong enemyNetId)
    {
        var bridge = _host;
        return bridge is not null && bridge.IsPossessed(enemyNetId);
    }

    public static void RequestRelease(ulong enemyNetId)
    {
        _host?.Release(enemyNetId);
    }

    /// <summary>
    /// Used by TryGetCameraOverride. Returns true for an empty array.
    /// </summary>
    private static bool IsFinite(params float[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            if (!float.IsFinite(values[i]))
            {
                return false;
            }
        }

        return true;
    }
}
