/*
 * Holds one process-wide weapon readout that publishers write and the HUD reads. The readout is a
 * magazine count, a rev or tank meter, or nothing, plus a throwable flag and a single
 * compact-layout claim. Writes go through Store or SetThrowable, which report whether anything
 * changed. Only a real change increments the version, so a reader can compare Version with the
 * last value it saw instead of checking every field.
 */
using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// Current F/C-indicator weapon readout. DropText owns the LC_F row; ShovelMaster
/// owns only the persistent LC_C gauges. The HUD renderer is presentation only.
/// </summary>
public static class HudAmmoReadout
{
    public const int ProtocolVersion = 1;
    public const int KindNone = 0;
    public const int KindMagazine = 1;
    public const int KindRev = 2;
    public const int KindTank = 3;

    private static bool _hasPublisher;
    /// <summary>
    /// Change counter that rises by one on each real change. Only ResetForTests sets it back to
    /// zero.
    /// </summary>
    private static int _version;
    private static int _kind;
    private static int _weapon;
    private static int _magazine;
    private static int _size;
    private static int _reserve;
    private static int _percent;
    private static float _fill;
    private static string? _prompt;
    private static bool _promptDanger;
    private static bool _throwableShown;
    /// <summary>
    /// The first owner to ask for the compact layout. Later askers are refused until this owner
    /// releases it or is destroyed.
    /// </summary>
    private static UnityEngine.Object? _claimant;
    /// <summary>
    /// The last refused owner, kept so that repeated requests from it log the warning only once.
    /// </summary>
    private static UnityEngine.Object? _refused;

    public static bool HasPublisher => _hasPublisher;
    public static int Version => _version;
    public static int Kind => _kind;
    public static int Weapon => _weapon;
    public static int Magazine => _magazine;
    public static int Size => _size;
    public static int Reserve => _reserve;
    public static int Percent => _percent;
    public static float Fill => _fill;
    public static string? Prompt => _prompt;
    public static bool PromptDanger => _promptDanger;
    public static bool AmmoShown => _kind != KindNone;
    public static bool ThrowableShown => _throwableShown;

    public static void Register()
    {
        if (_hasPublisher) return;
        _hasPublisher = true;
        Bump();
    }

    public static void Unregister()
    {
        var hadPublisher = _hasPublisher;
        _hasPublisher = false;
        // A single | rather than || makes both the clear and the throwable reset run even when an
        // earlier operand is already true, and one Bump then covers them all.
        if (hadPublisher | Store(KindNone, 0, 0, 0, 0, 0, 0f, null, false) | SetThrowable(false)) Bump();
    }

    public static void PublishMagazine(int weapon, int magazine, int size, int reserve)
    {
        // Negative counts are stored as 0. The meter fields are zeroed, so switching from a meter
        // to a magazine always counts as a change.
        if (Store(KindMagazine, weapon, Positive(magazine), Positive(size), Positive(reserve), 0, 0f, null, false))
            Bump();
    }

    public static void PublishMeter(int weapon, int kind, int percent, float fill,
        string? prompt, bool promptDanger)
    {
        // Any kind other than rev or tank is ignored and leaves the state untouched.
        if (kind != KindRev && kind != KindTank) return;
        var clamped = Math.Max(0, Math.Min(100, percent));
        // Clamps fill to 0..1, and NaN fails fill > 0f so it becomes 0. Example: percent 150, fill
        // 1.4 and prompt "" are stored as 100, 1 and null.
        var filled = fill > 0f ? fill < 1f ? fill : 1f : 0f;
        if (Store(kind, weapon, 0, 0, 0, clamped, filled, string.IsNullOrEmpty(prompt) ? null : prompt, promptDanger))
            Bump();
    }

    public static void ClearAmmo()
    {
        if (Store(KindNone, 0, 0, 0, 0, 0, 0f, null, false)) Bump();
    }

    public static void PublishThrowable(bool shown)
    {
        if (SetThrowable(shown)) Bump();
    }

    public static void Clear()
    {
        if (Store(KindNone, 0, 0, 0, 0, 0, 0f, null, false) | SetThrowable(false)) Bump();
    }

    public static void RequestCompact(UnityEngine.Object owner)
    {
        // Unity's == treats a destroyed owner as null, so it is ignored. A repeat request from the
        // current claimant does nothing and does not bump.
        if (owner == null || ReferenceEquals(owner, _claimant)) return;
        if (_claimant != null)
        {
            if (!ReferenceEquals(owner, _refused))
            {
                _refused = owner;
                TelleTec.CoreDiagnostics.Log.LogWarning(string.Format(
                    "[TelleTec.HudAmmoReadout] Compact ammo layout asked for by {0} while {1} holds it; refused, the first claim stays.",
                    owner, _claimant));
            }
            return;
        }
        _claimant = owner;
        _refused = null;
        Bump();
    }

    public static void ReleaseCompact(UnityEngine.Object owner)
    {
        if (owner is null || !ReferenceEquals(owner, _claimant)) return;
        _claimant = null;
        Bump();
    }

    public static bool IsCompactRequested()
    {
        // The is-null test catches only a real null. The != below uses Unity's overload, which is
        // false for a destroyed claimant, so that stale claim is dropped here with a bump.
        if (_claimant is null) return false;
        if (_claimant != null) return true;
        _claimant = null;
        Bump();
        return false;
    }

    /// <summary>
    /// Restores the initial state without bumping the version.
    /// </summary>
    internal static void ResetForTests()
    {
        _hasPublisher = false;
        _version = 0;
        Store(KindNone, 0, 0, 0, 0, 0, 0f, null, false);
        _throwableShown = false;
        _claimant = null;
        _refused = null;
    }

    private static bool Store(int kind, int weapon, int magazine, int size, int reserve,
        int percent, float fill, string? prompt, bool promptDanger)
    {
        // Uses exact comparison, including == on the float fill. Identical input returns false, so
        // the caller skips Bump.
        if (_kind == kind && _weapon == weapon && _magazine == magazine && _size == size
            && _reserve == reserve && _percent == percent && _fill == fill
            && string.Equals(_prompt, prompt) && _promptDanger == promptDanger) return false;
        _kind = kind;
        _weapon = weapon;
        _magazine = magazine;
        _size = size;
        _reserve = reserve;
        _percent = percent;
        _fill = fill;
        _prompt = prompt;
        _promptDanger = promptDanger;
        return true;
    }

    private static bool SetThrowable(bool shown)
    {
        if (_throwableShown == shown) return false;
        _throwableShown = shown;
        return true;
    }

    private static int Positive(int value) => value < 0 ? 0 : value;

    private static void Bump()
    {
        _version++;
    }
}
