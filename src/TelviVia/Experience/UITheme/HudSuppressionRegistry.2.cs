using System.Collections.Generic;
using UnityEngine;
using TelleTec;
using TelleTec.Modules.Hud;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// The one place a reference-counted HUD suppression may start or stop.
///
/// Groups are hidden through their CanvasGroup and objects through their active state. While a group
/// is held, the target alpha of the parent HUDElement it backs is parked, and it is handed back when
/// the last holder releases the group.
///
/// A timed suppression or release winds the group alpha instead of cutting it. The element's target
/// follows the winding alpha until the fade lands.
/// </summary>
internal static class HudSuppressionRegistry
{
    // A fade with no more than this left after the frame's delta lands on its target.
    private const float SettleSeconds = 0.0001f;

    private static readonly RefCountedSuppressionRegistry<CanvasGroup> GroupRegistry =
        new RefCountedSuppressionRegistry<CanvasGroup>("canvasGroups");

    private static readonly RefCountedSuppressionRegistry<GameObject> ObjectRegistry =
        new RefCountedSuppressionRegistry<GameObject>("gameObjects");

    private static readonly List<GroupFade> Fades = new();

    private static float _releaseFadeSeconds;
    private static GroupSnapshot? _handoff;

    internal static int SuppressedGroupCount => GroupRegistry.SuppressedCount;
    internal static int SuppressedObjectCount => ObjectRegistry.SuppressedCount;

    // Names each held suppression by its holder, so a restore that never came is findable by name.
    internal static string DescribeHolders() => GroupRegistry.Describe() + "; " + ObjectRegistry.Describe();

    internal static void Suppress(CanvasGroup group, string holder, HUDElement? element = null) =>
        Suppress(group, holder, element, 0f);

    /// <summary>
    /// Suppresses a CanvasGroup under a named holder, and remembers which parent element that group
    /// backs. The parent element's target is held while the suppression holds and handed back when
    /// the last holder releases.
    /// </summary>
    internal static void Suppress(CanvasGroup group, string holder, HUDElement? element, float fadeSeconds)
    {
        if (group == null || string.IsNullOrEmpty(holder)) return;

        var fades = IsTimed(fadeSeconds);
        var fade = FindFade(group);
        if (fade != null && fade.Restoring)
        {
            // This group is winding back in and a holder appeared. Hand the fade's snapshot to the
            // registry so the original restore target is kept instead of capturing the mid-fade alpha.
            _handoff = fade.Snapshot;
            GroupRegistry.Suppress(group, holder, CaptureHandoff,
                fades ? ApplyGroupFading : ApplyGroupSuppressed);
            _handoff = null;
            if (fades)
                BeginFade(fade, restoring: false, fadeSeconds);
            else
                Fades.Remove(fade);
        }
        else if (fade != null)
        {
            // The group is already winding out under another holder; a timed entry lets that fade run on.
            if (fades)
                GroupRegistry.Suppress(group, holder, CaptureGroup, null);
            else
            {
                Fades.Remove(fade);
                GroupRegistry.Suppress(group, holder, CaptureGroup, ApplyGroupSuppressed);
            }
        }
        else if (fades && group.alpha > 0f && !GroupRegistry.IsSuppressed(group))
        {
            GroupRegistry.Suppress(group, holder, CaptureGroup, ApplyGroupFading);
            GroupRegistry.TryGetSnapshot(group, out var captured);
            BeginFade(new GroupFade
            {
                Group = group,
                Snapshot = captured as GroupSnapshot,
            }, restoring: false, fadeSeconds);
        }
        else
            GroupRegistry.Suppress(group, holder, CaptureGroup, ApplyGroupSuppressed);

        if (element != null && GroupRegistry.TryGetSnapshot(group, out var stored) && stored is GroupSnapshot snapshot)
        {
            // The first holder that names the parent element hands its target to the snapshot. While
            // a fade runs the target follows the live alpha; otherwise it is held at zero.
            if (snapshot.Element == null)
            {
                snapshot.Element = element;
                snapshot.TargetAlpha = element.targetAlpha;
                element.targetAlpha = FindFade(group) != null ? group.alpha : 0f;
            }
        }
    }

    internal static bool Release(CanvasGroup group, string holder) => Release(group, holder, 0f);

    internal static bool Release(CanvasGroup group, string holder, float fadeSeconds)
    {
        if (group == null || string.IsNullOrEmpty(holder)) return false;
        if (!IsTimed(fadeSeconds)) return GroupRegistry.Release(group, holder, RestoreGroup);

        _releaseFadeSeconds = fadeSeconds;
        return GroupRegistry.Release(group, holder, RestoreGroupFading);
    }

    // Releases every group a holder still holds.
    internal static int ReleaseAll(string holder) => ReleaseAll(holder, 0f);

    /// <summary>
    /// Releases every group a holder still holds. A timed release winds each group it was the last
    /// holder of back in instead of cutting it.
    /// </summary>
    internal static int ReleaseAll(string holder, float fadeSeconds)
    {
        if (!IsTimed(fadeSeconds)) return GroupRegistry.ReleaseAll(holder, RestoreGroup);

        _releaseFadeSeconds = fadeSeconds;
        return GroupRegistry.ReleaseAll(holder, RestoreGroupFading);
    }

    internal static bool IsSuppressed(CanvasGroup group)
        => group != null && GroupRegistry.IsSuppressed(group);

    internal static int HolderCount(CanvasGroup group)
        => group != null ? GroupRegistry.HolderCount(group) : 0;

    internal static bool IsHeldBy(CanvasGroup group, string holder)
        => group != null && GroupRegistry.IsHeldBy(group, holder);

    internal static bool IsFadingIn(CanvasGroup group)
    {
        var fade = group != null ? FindFade(group) : null;
        return fade != null && fade.Restoring;
    }

    internal static bool IsFadingIn(CanvasGroup group, HUDElement element)
    {
        var fade = group != null && element != null ? FindFade(group) : null;
        return fade != null && fade.Restoring && fade.Snapshot?.Element == element;
    }

    internal static bool TryGetSnapshotAlpha(CanvasGroup group, out float alpha)
    {
        alpha = 0f;
        if (group == null || !GroupRegistry.TryGetSnapshot(group, out var stored)) return false;
        if (stored is GroupSnapshot snapshot) alpha = snapshot.Alpha;
        return true;
    }

    /// <summary>
    /// Rewrites the target a held group returns to, for an element whose vanilla target moved
    /// while the group stayed suppressed, so the fade-in lands there rather than at a snapshot
    /// taken before the move. Returns whether any held group backed that element.
    /// </summary>
    internal static bool UpdateHeldTarget(HUDElement element, float target)
    {
        if (element == null) return false;
        var matched = false;
        for (var i = 0; i < GroupRegistry.SuppressedCount; i++)
        {
            if (GroupRegistry.SnapshotAt(i) is GroupSnapshot snapshot && ReferenceEquals(snapshot.Element, element))
            {
                snapshot.TargetAlpha = target;
                matched = true;
            }
        }

        for (var i = 0; i < Fades.Count; i++)
        {
            var fade = Fades[i];
            if (fade.Restoring && ReferenceEquals(fade.Snapshot.Element, element))
                fade.Snapshot.TargetAlpha = target;
        }

        return matched;
    }

    // Hides a GameObject that has no CanvasGroup to fade, by deactivating it until its last holder
    // releases it; releasing puts back the active state it had before.
    internal static void SuppressObject(GameObject obj, string holder)
    {
        if (obj == null || string.IsNullOrEmpty(holder)) return;
        ObjectRegistry.Suppress(obj, holder, CaptureObject, ApplyObjectSuppressed);
    }

    internal static bool ReleaseObject(GameObject obj, string holder)
        => obj != null && !string.IsNullOrEmpty(holder) && ObjectRegistry.Release(obj, holder, RestoreObject);

    internal static int ReleaseAllObjects(string holder) => ObjectRegistry.ReleaseAll(holder, RestoreObject);

    /// <summary>
    /// Restores every suppressed group and object at once, whatever holders remain, and logs a
    /// warning with the counts when anything was still held.
    /// </summary>
    internal static void ForceRestoreAll(string reason)
    {
        // Land every fade that is winding back in on its target before the registries restore
        // what they hold.
        for (var i = 0; i < Fades.Count; i++)
        {
            var fade = Fades[i];
            if (!fade.Restoring) continue;
            var alpha = RestoreAlpha(fade.Snapshot);
            if (fade.Snapshot.Element != null) fade.Snapshot.Element.targetAlpha = alpha;
            if (fade.Group != null) fade.Group.alpha = alpha;
        }

        Fades.Clear();

        var groups = GroupRegistry.ForceRestoreAll(RestoreGroup);
        var objects = ObjectRegistry.ForceRestoreAll(RestoreObject);
        if (groups == 0 && objects == 0) return;

        CoreDiagnostics.Log.LogWarning(
            $"[HudSuppression] Force-restored every suppressed HUD element ({reason}): " +
            $"canvasGroups={groups}, gameObjects={objects}.");
    }

    // ----- CanvasGroup -----

    private static object? CaptureGroup(CanvasGroup group)
        => new GroupSnapshot
        {
            Alpha = group.alpha,
            Interactable = group.interactable,
            BlocksRaycasts = group.blocksRaycasts,
        };

    private static void ApplyGroupSuppressed(CanvasGroup group, object? stored)
    {
        if (group == null) return;
        group.alpha = 0f;
        group.interactable = false;
        group.blocksRaycasts = false;
        // Hold the parent element's target at zero too, so the element's own fade does not bring
        // the group back.
        if (stored is GroupSnapshot snapshot && snapshot.Element != null)
            snapshot.Element.targetAlpha = 0f;
    }

    private static void RestoreGroup(CanvasGroup group, object? stored)
    {
        if (!(stored is GroupSnapshot snapshot)) return;
        var fade = FindFade(group);
        if (fade != null) Fades.Remove(fade);
        if (snapshot.Element != null) snapshot.Element.targetAlpha = snapshot.TargetAlpha;
        // The group may already be gone (a scene unload destroyed it while held); the state this
        // entry was about ended with the object.
        if (group == null) return;
        group.alpha = snapshot.Alpha;
        group.interactable = snapshot.Interactable;
        group.blocksRaycasts = snapshot.BlocksRaycasts;
    }

    // A timed entry: controls stop taking input at once, the element's target follows the live
    // alpha, and the group alpha is left alone for the fade to wind out.
    private static void ApplyGroupFading(CanvasGroup group, object? stored)
    {
        if (group == null) return;
        group.interactable = false;
        group.blocksRaycasts = false;
        if (stored is GroupSnapshot snapshot && snapshot.Element != null)
            snapshot.Element.targetAlpha = group.alpha;
    }

    // Hands the winding fade's snapshot to the registry in place of a fresh capture.
    private static object? CaptureHandoff(CanvasGroup group) => _handoff;

    private static void RestoreGroupFading(CanvasGroup group, object? stored)
    {
        if (!(stored is GroupSnapshot snapshot)) return;
        if (group == null)
        {
            // The whole group is gone; nothing is left to wind.
            RestoreGroup(group, stored);
            return;
        }

        group.interactable = snapshot.Interactable;
        group.blocksRaycasts = snapshot.BlocksRaycasts;
        // The element's target follows the live alpha while the fade winds in.
        if (snapshot.Element != null) snapshot.Element.targetAlpha = group.alpha;

        // One record per group: a second exit on the same group adopts the live fade rather
        // than stacking a second record.
        var fade = FindFade(group);
        if (fade == null)
            fade = new GroupFade { Group = group, Snapshot = snapshot };
        BeginFade(fade, restoring: true, _releaseFadeSeconds);
    }

    /// <summary>
    /// Advances every timed fade. Returns whether any is still winding, so the caller keeps
    /// its own driver awake only while work remains.
    /// </summary>
    internal static bool AdvanceFades(float deltaSeconds)
    {
        var delta = deltaSeconds > 0f ? deltaSeconds : 0f;
        for (var i = Fades.Count - 1; i >= 0; i--)
        {
            var fade = Fades[i];
            var snapshot = fade.Snapshot;
            var group = fade.Group;
            var target = fade.Restoring ? RestoreAlpha(snapshot) : 0f;
            // A destroyed group settles at once.
            var settled = group == null || delta >= fade.Remaining - SettleSeconds;
            if (!settled)
            {
                target = group.alpha + (target - group.alpha) * (delta / fade.Remaining);
                fade.Remaining -= delta;
            }

            // The group alpha and the element's target move together.
            if (group != null) group.alpha = target;
            if (snapshot.Element != null) snapshot.Element.targetAlpha = target;

            if (settled) Fades.RemoveAt(i);
        }

        return Fades.Count > 0;
    }

    private static bool IsTimed(float fadeSeconds)
        => fadeSeconds > 0f && !float.IsInfinity(fadeSeconds);

    private static void BeginFade(GroupFade fade, bool restoring, float seconds)
    {
        fade.Restoring = restoring;
        fade.Remaining = seconds;
        if (!Fades.Contains(fade)) Fades.Add(fade);
        HudSuppressionFader.Wake();
    }

    private static GroupFade? FindFade(CanvasGroup group)
    {
        for (var i = 0; i < Fades.Count; i++)
            if (ReferenceEquals(Fades[i].Group, group)) return Fades[i];
        return null;
    }

    private static float RestoreAlpha(GroupSnapshot snapshot)
        => snapshot.Element == null ? snapshot.Alpha : snapshot.TargetAlpha;

    // ----- GameObject -----

    private static object? CaptureObject(GameObject obj) => new ObjectSnapshot { WasActive = obj.activeSelf };

    private static void ApplyObjectSuppressed(GameObject obj, object? stored)
    {
        if (obj != null) obj.SetActive(false);
    }

    private static void RestoreObject(GameObject obj, object? stored)
    {
        if (obj != null && stored is ObjectSnapshot snapshot) obj.SetActive(snapshot.WasActive);
    }

    // What a group was before the registry hid it, and the target of the element it backs.
    private sealed class GroupSnapshot
    {
        internal float Alpha;
        internal bool Interactable;
        internal bool BlocksRaycasts;
        internal HUDElement? Element;
        internal float TargetAlpha;
    }

    private sealed class ObjectSnapshot
    {
        internal bool WasActive;
    }

    /// <summary>
    /// One group's timed fade: its snapshot, whether the group is winding back in or out to
    /// nothing, and the seconds left.
    /// </summary>
    private sealed class GroupFade
    {
        internal CanvasGroup? Group;
        internal GroupSnapshot? Snapshot;
        internal bool Restoring;
        internal float Remaining;
    }
}
