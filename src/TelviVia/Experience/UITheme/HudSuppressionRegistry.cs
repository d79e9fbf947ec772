/*
 * Dims or hides HUD canvas groups and game objects for named holders. Per-holder counting is
 * handed to two RefCountedSuppressionRegistry instances, which are given capture, apply and
 * restore callbacks that save and put back alpha, interactable, blocksRaycasts or active state. A
 * group's GroupSnapshot holds the values to hand back, an optional HUDElement whose targetAlpha is
 * kept in step, and per-holder floors that let a group rest above 0. Timed claims and releases
 * queue a GroupFade, and AdvanceFades moves each one every frame toward its held or hand-back
 * value. The callbacks take no extra arguments, so the pending floor, the handoff snapshot and the
 * release duration travel through static fields set just before each registry call.
 */
using System.Collections.Generic;
using TelleTec;
using static TelleTec.CoreDiagnostics;
using TelleTec.Modules.Hud;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    internal static class HudSuppressionRegistry
    {
        /// <summary>
        /// State captured for one suppressed group. Alpha, Interactable and BlocksRaycasts are what
        /// RestoreGroup writes back. Element and TargetAlpha are filled in only when a caller
        /// passes a HUDElement, and then TargetAlpha, not Alpha, is the hand-back value.
        /// </summary>
        private sealed class GroupSnapshot
        {
            internal float Alpha;
            internal bool Interactable;
            internal bool BlocksRaycasts;
            internal HUDElement Element;
            internal float TargetAlpha;

            // Per-holder value floors. The snapshot is shared by every claim
            // on a group, while the floor is per-claim.
            internal List<HeldFloor> Floors;
        }

        /// <summary>
        /// Only the object's own active flag is kept; activeSelf ignores whether its parents are
        /// active.
        /// </summary>
        private sealed class ObjectSnapshot
        {
            internal bool WasActive;
        }

        /// <summary>
        /// A running fade on one group. Restoring picks the endpoint: the hand-back value when
        /// true, the held target when false. Remaining counts down the seconds left and shrinks by
        /// each frame's delta in AdvanceFades.
        /// </summary>
        private sealed class GroupFade
        {
            internal CanvasGroup Group;
            internal GroupSnapshot Snapshot;
            internal bool Restoring;
            internal float Remaining;
        }

        /// <summary>
        /// A fade settles when the frame delta reaches Remaining minus this margin, so a leftover
        /// of a tenth of a millisecond or less ends the fade on the current frame instead of taking
        /// one more.
        /// </summary>
        private const float SettleSeconds = 0.0001f;

        private static readonly RefCountedSuppressionRegistry<CanvasGroup> GroupRegistry =
            new RefCountedSuppressionRegistry<CanvasGroup>("canvasGroups");

        private static readonly RefCountedSuppressionRegistry<GameObject> ObjectRegistry =
            new RefCountedSuppressionRegistry<GameObject>("gameObjects");

        /// <summary>
        /// Fades in flight, at most one per group, because Suppress and RestoreGroupFading create a
        /// new one only when FindFade finds none and BeginFade skips entries already listed.
        /// </summary>
        private static readonly List<GroupFade> Fades = new List<GroupFade>();
        /// <summary>
        /// Duration carried from Release or ReleaseAll to RestoreGroupFading, whose callback
        /// signature has no room for it.
        /// </summary>
        private static float _releaseFadeSeconds;
        /// <summary>
        /// The restoring fade's snapshot, returned by CaptureHandoff so that a group reclaimed
        /// mid-restore keeps its original captured values instead of capturing its partly faded
        /// alpha as the hand-back value.
        /// </summary>
        private static GroupSnapshot _handoff;
        /// <summary>
        /// Holder and floor of the claim currently inside Suppress, read by RecordPendingFloor from
        /// the apply callbacks; the holder is set back to null once the registry call returns.
        /// </summary>
        private static string _floorHolder;
        private static float _floorAlpha;

        internal static int SuppressedGroupCount => GroupRegistry.SuppressedCount;
        internal static int SuppressedObjectCount => ObjectRegistry.SuppressedCount;

        internal static string DescribeHolders()
        {
            return GroupRegistry.Describe() + "; " + ObjectRegistry.Describe();
        }

        internal static void Suppress(CanvasGroup group, string holder, HUDElement element = null)
        {
            Suppress(group, holder, element, 0f);
        }

        internal static void Suppress(
            CanvasGroup group,
            string holder,
            HUDElement element,
            float fadeSeconds)
        {
            Suppress(group, holder, element, fadeSeconds, 0f);
        }

        /// <summary>
        /// Claims a group for a holder. A finite fadeSeconds above 0 fades instead of snapping.
        /// floorAlpha, clamped to 0..1, lets the group rest at that alpha rather than 0 while this
        /// holder holds it. A null group or an empty holder is ignored.
        /// </summary>
        internal static void Suppress(
            CanvasGroup group,
            string holder,
            HUDElement element,
            float fadeSeconds,
            float floorAlpha)
        {
            if (group == null || string.IsNullOrEmpty(holder))
            {
                return;
            }

            var timed = IsTimed(fadeSeconds);
            var fade = FindFade(group);
            // Set before any branch because every apply callback below reads them through
            // RecordPendingFloor.
            _floorHolder = holder;
            _floorAlpha = floorAlpha;

            // Every path records this claim's value *floor*, so an untimed
            // claim reading `HeldTarget` does not drag the target straight
            // to 0 while a floored holder is still attached.
            if (fade != null && fade.Restoring)
            {
                // The group's last holder has released, so its snapshot now lives only in the
                // restore fade and is handed to the registry instead of being captured again; it
                // is cleared right after so no later capture can pick it up.
                _handoff = fade.Snapshot;
                GroupRegistry.Suppress(
                    group,
                    holder,
                    CaptureHandoff,
                    timed ? ApplyGroupFading : ApplyGroupSuppressed);
                _handoff = null;
                if (timed)
                {
                    // The same fade object changes direction and starts from the current partly
                    // restored alpha, running over the new duration.
                    BeginFade(fade, restoring: false, seconds: fadeSeconds);
                }
                else
                {
                    // Restore->suppress on a live fade: the untimed claim has
                    // already applied the held value, so the fade is dropped.
                    Fades.Remove(fade);
                }
            }
            else if (fade != null)
            {
                if (timed)
                {
                    // Holder add (or plain refresh) on a held group: no alpha
                    // disturbance; the live fade already owns the visuals.
                    GroupRegistry.Suppress(group, holder, CaptureGroup, ApplyGroupJoining);
                }
                else
                {
                    // Untimed claim adding to / refreshing a held group with a
                    // fade in flight: drop the fade, then the plain suppress
                    // path.
                    Fades.Remove(fade);
                    GroupRegistry.Suppress(group, holder, CaptureGroup, ApplyGroupSuppressed);
                }
            }
            else if (timed
                && group.alpha > FirstHoldTarget(group, element, floorAlpha)
                && !GroupRegistry.IsSuppressed(group))
            {
                // The `alpha >` guard keeps the fade first-touch-only: only an
                // idle group still above its floor earns a fade, so an
                // already-settled group stays inert.
                GroupRegistry.Suppress(group, holder, CaptureGroup, ApplyGroupFading);
                // The fade takes the registry's stored snapshot, so both share one object, and the
                // floors and the element adopted later are seen by the fade too.
                GroupRegistry.TryGetSnapshot(group, out var storedSnapshot);
                BeginFade(
                    new GroupFade
                    {
                        Group = group,
                        Snapshot = storedSnapshot as GroupSnapshot,
                    },
                    restoring: false,
                    seconds: fadeSeconds);
            }
            else
            {
                // Reached by untimed claims, by timed claims on a group that is already held
                // without a fade, and by timed claims on a group already at or below its
                // first-hold target. Example: with floor 0.4, alpha 0.3 and no element, HeldTarget
                // caps 0.4 by the captured 0.3, so the group stays at 0.3 with input disabled.
                GroupRegistry.Suppress(group, holder, CaptureGroup, ApplyGroupSuppressed);
            }

            // The claim's floor has been recorded by now; clearing the holder leaves
            // RecordPendingFloor inert until the next Suppress.
            _floorHolder = null;

            // Every path above ends with this claim recorded, and the group
            // has a snapshot here: adopting `Element` lets a claim routed
            // through any path reach `targetAlpha` too.
            if (element == null || !GroupRegistry.TryGetSnapshot(group, out var stored))
            {
                return;
            }

            // Only the first element passed for a group is adopted, and a later claim passing a
            // different element leaves Element unchanged. TargetAlpha saves the element's target
            // from before the claim as the hand-back value.
            if (stored is GroupSnapshot groupSnapshot && groupSnapshot.Element == null)
            {
                groupSnapshot.Element = element;
                groupSnapshot.TargetAlpha = element.targetAlpha;
                if (FindFade(group) != null)
                {
                    // A live fade is driving the visuals: adopt its actual
                    // value as the render's anchor so the in-flight fade is
                    // not snapped.
                    element.targetAlpha = group.alpha;
                }
                else
                {
                    // The render anchor follows the held value (the floor
                    // while a claim holds one, otherwise 0), and the alpha is
                    // brought down to it if it is above.
                    var held = HeldTarget(group, groupSnapshot);
                    // Example: floor 0.5, element target 0.8 before the claim and alpha 1 give
                    // held = min(0.8, 0.5) = 0.5, so the anchor and the alpha both become 0.5.
                    element.targetAlpha = held;
                    if (group.alpha > held)
                    {
                        group.alpha = held;
                    }
                }
            }
        }

        internal static bool Release(CanvasGroup group, string holder)
        {
            return Release(group, holder, 0f);
        }

        /// <summary>
        /// Drops one holder's claim. A finite positive fadeSeconds restores through
        /// RestoreGroupFading instead of snapping through RestoreGroup. Returns the registry's
        /// result, or false for a null group or an empty holder.
        /// </summary>
        internal static bool Release(CanvasGroup group, string holder, float fadeSeconds)
        {
            if (group == null || string.IsNullOrEmpty(holder))
            {
                return false;
            }

            if (!IsTimed(fadeSeconds))
            {
                return GroupRegistry.Release(group, holder, RestoreGroup);
            }

            // Stored here because the restore callback's signature cannot carry a duration.
            _releaseFadeSeconds = fadeSeconds;
            return GroupRegistry.Release(group, holder, RestoreGroupFading);
        }

        internal static int ReleaseAll(string holder)
        {
            return ReleaseAll(holder, 0f);
        }

        internal static int ReleaseAll(string holder, float fadeSeconds)
        {
            if (!IsTimed(fadeSeconds))
            {
                return GroupRegistry.ReleaseAll(holder, RestoreGroup);
            }

            _releaseFadeSeconds = fadeSeconds;
            // The same duration applies to every group this release restores; the registry's count
            // is returned.
            return GroupRegistry.ReleaseAll(holder, RestoreGroupFading);
        }

        internal static bool IsSuppressed(CanvasGroup group)
        {
            return group != null && GroupRegistry.IsSuppressed(group);
        }

        internal static int HolderCount(CanvasGroup group)
        {
            return group != null ? GroupRegistry.HolderCount(group) : 0;
        }

        internal static bool IsHeldBy(CanvasGroup group, string holder)
        {
            return group != null && GroupRegistry.IsHeldBy(group, holder);
        }

        // True while a restore fade is still in flight on the group.
        internal static bool IsFadingIn(CanvasGroup group)
        {
            var fade = group != null ? FindFade(group) : null;
            return fade != null && fade.Restoring;
        }

        // The same fade restoring THIS element.
        internal static bool IsFadingIn(CanvasGroup group, HUDElement element)
        {
            var fade = group != null && element != null ? FindFade(group) : null;
            // Matched by reference, so a restore fade on the group whose snapshot adopted a
            // different element reports false.
            return fade != null && fade.Restoring && fade.Snapshot != null
                && ReferenceEquals(fade.Snapshot.Element, element);
        }

        internal static bool TryGetSnapshotAlpha(CanvasGroup group, out float alpha)
        {
            alpha = 0f;
            if (group == null
                || !GroupRegistry.TryGetSnapshot(group, out var stored))
            {
                return false;
            }

            // A stored object of another type still counts as held and leaves alpha at 0.
            if (stored is GroupSnapshot snapshot)
            {
                alpha = snapshot.Alpha;
            }

            return true;
        }

        /// <summary>
        /// The value the group ends at once released: the element's saved target when an element
        /// was adopted, else the captured alpha. It is looked up in the registry first, then in a
        /// running restore fade.
        /// </summary>
        internal static bool TryGetHandBackAlpha(CanvasGroup group, out float alpha)
        {
            alpha = 0f;
            if (group == null)
            {
                return false;
            }

            GroupSnapshot snapshot;
            if (GroupRegistry.TryGetSnapshot(group, out var stored))
            {
                snapshot = stored as GroupSnapshot;
            }
            else
            {
                snapshot = null;
            }

            if (snapshot == null)
            {
                // Snapshot-gone fallback: after the last holder released, the
                // snapshot only survives in a running restore fade.
                var fade = FindFade(group);
                snapshot = fade != null && fade.Restoring
                    ? fade.Snapshot
                    : null;
            }

            if (snapshot == null)
            {
                return false;
            }

            alpha = RestoreAlpha(snapshot);
            return true;
        }

        /// <summary>
        /// Rewrites the saved hand-back target of every held group that adopted this element, so a
        /// release restores the caller's newer value instead of the one saved at claim time.
        /// Returns true only if a held snapshot matched; matching restore fades are updated but do
        /// not count.
        /// </summary>
        internal static bool UpdateHeldTarget(HUDElement element, float target)
        {
            if (element == null)
            {
                return false;
            }

            var rewrote = false;
            // Walked by index through SnapshotAt because nothing stops one element from being
            // adopted by several groups' snapshots.
            for (var i = 0; i < GroupRegistry.SuppressedCount; i++)
            {
                if (GroupRegistry.SnapshotAt(i) is GroupSnapshot snapshot
                    && ReferenceEquals(snapshot.Element, element))
                {
                    snapshot.TargetAlpha = target;
                    rewrote = true;
                }
            }

            // Restore fades still in flight for the element follow the
            // caller's target too.
            for (var i = 0; i < Fades.Count; i++)
            {
                var fade = Fades[i];
                if (fade.Restoring
                    && ReferenceEquals(fade.Snapshot.Element, element))
                {
                    fade.Snapshot.TargetAlpha = target;
                }
            }

            return rewrote;
        }

        /// <summary>
        /// Scale every claim's held display value on a group by
        /// <paramref name="factor"/>.
        /// </summary>
        internal static bool ScaleHeld(CanvasGroup group, float factor)
        {
            if (group == null)
            {
                return false;
            }

            // Scales the registry's snapshot. Shared-group holders all read
            // this same snapshot, so one scale covers every one of them.
            GroupSnapshot snapshot;
            if (GroupRegistry.TryGetSnapshot(group, out var stored))
            {
                snapshot = stored as GroupSnapshot;
            }
            else
            {
                snapshot = null;
            }

            if (snapshot != null)
            {
                Scale(snapshot, factor);
            }

            // And a restoring holder's own snapshot still fading back: a
            // group that gains a holder while a restore fade is in flight
            // holds two snapshots, and both are scaled.
            var fade = FindFade(group);
            var separateRestoreHolder = fade != null
                && fade.Restoring
                && fade.Snapshot != null
                && !ReferenceEquals(fade.Snapshot, snapshot);
            if (separateRestoreHolder)
            {
                Scale(fade.Snapshot, factor);
            }

            return snapshot != null || separateRestoreHolder;
        }

        private static void Scale(GroupSnapshot snapshot, float factor)
        {
            // Both endpoints: the captured alpha and, for element-backed
            // groups, the held display target.
            snapshot.Alpha = Scaled(snapshot.Alpha, factor);
            if (snapshot.Element != null)
            {
                snapshot.TargetAlpha = Scaled(snapshot.TargetAlpha, factor);
            }
        }

        /// <summary>
        /// Clamps to 0..1: a factor of 2 on alpha 0.7 gives 1, and any negative factor gives 0.
        /// </summary>
        private static float Scaled(float value, float factor)
        {
            var scaled = value * factor;
            return scaled < 0f ? 0f : scaled > 1f ? 1f : scaled;
        }

        /// <summary>
        /// Hides an object with SetActive(false) for a holder; RestoreObject later puts back the
        /// activeSelf that CaptureObject saved.
        /// </summary>
        internal static void SuppressObject(GameObject obj, string holder)
        {
            if (obj == null || string.IsNullOrEmpty(holder))
            {
                return;
            }

            ObjectRegistry.Suppress(
                obj,
                holder,
                CaptureObject,
                ApplyObjectSuppressed);
        }

        internal static bool ReleaseObject(GameObject obj, string holder)
        {
            return obj != null
                && !string.IsNullOrEmpty(holder)
                && ObjectRegistry.Release(obj, holder, RestoreObject);
        }

        internal static int ReleaseAllObjects(string holder)
        {
            return ObjectRegistry.ReleaseAll(holder, RestoreObject);
        }

        internal static void ForceRestoreAll(string reason)
        {
            // The emergency net does not wait for fades: every restoring
            // fade jumps straight to its hand-back value.
            for (var i = 0; i < Fades.Count; i++)
            {
                var fade = Fades[i];
                if (fade.Restoring)
                {
                    var alpha = RestoreAlpha(fade.Snapshot);
                    if (fade.Snapshot.Element != null)
                    {
                        fade.Snapshot.Element.targetAlpha = alpha;
                    }

                    if (fade.Group != null)
                    {
                        fade.Group.alpha = alpha;
                    }
                }
            }

            // Suppressing fades stay listed here; their groups are still in the registry, so
            // ForceRestoreAllExcept restores them (dropping the fade) unless they are kept, and a
            // kept group's fade runs on to its held value.
            Fades.RemoveAll(f => f.Restoring);

            // Claims owned by `prefab-theme` are exempt from the emergency
            // restore.
            var restored = GroupRegistry.ForceRestoreAllExcept(
                "prefab-theme", RestoreGroup, out var keptGroups);
            var restoredObjects = ObjectRegistry.ForceRestoreAllExcept(
                "prefab-theme", RestoreObject, out var keptObjects);
            // The warning is logged only when at least one group or object was actually restored;
            // the kept count reports claims left in place.
            if (restored == 0 && restoredObjects == 0)
            {
                return;
            }

            var kept = keptGroups + keptObjects;
            Log.LogWarning(
                "[HudSuppression] Force-restored every suppressed HUD element (" + reason + "): "
                    + $"canvasGroups={restored}, gameObjects={restoredObjects}; "
                    + $"kept {kept} prefab-theme claim(s).");
        }

        /// <summary>
        /// Passed to the registry to capture the state before suppression; Element, TargetAlpha and
        /// Floors are filled in later by Suppress and RecordFloor.
        /// </summary>
        private static object CaptureGroup(CanvasGroup group)
        {
            return new GroupSnapshot
            {
                Alpha = group.alpha,
                Interactable = group.interactable,
                BlocksRaycasts = group.blocksRaycasts
            };
        }

        /// <summary>
        /// Untimed apply: records the pending floor first, even when the group is null, then snaps
        /// the alpha to the held target and disables input.
        /// </summary>
        private static void ApplyGroupSuppressed(CanvasGroup group, object stored)
        {
            var snapshot = stored as GroupSnapshot;
            RecordPendingFloor(snapshot);
            if (group == null)
            {
                return;
            }

            // The value settles at the floor, not at 0; with no claim
            // holding a floor this is exactly 0. Alpha and the element's
            // anchor move together.
            var target = HeldTarget(group, snapshot);
            group.alpha = target;
            group.interactable = false;
            group.blocksRaycasts = false;

            if (snapshot?.Element != null)
            {
                snapshot.Element.targetAlpha = target;
            }
        }

        /// <summary>
        /// Untimed restore: drops the group's fade, then writes back the element target, the
        /// captured alpha and the input flags. RestoreGroupFading also falls back to it when the
        /// group is null.
        /// </summary>
        private static void RestoreGroup(CanvasGroup group, object stored)
        {
            var snapshot = stored as GroupSnapshot;
            if (snapshot == null)
            {
                return;
            }

            snapshot.Floors = null;

            var fade = FindFade(group);
            if (fade != null)
            {
                Fades.Remove(fade);
            }

            if (snapshot.Element != null)
            {
                snapshot.Element.targetAlpha = snapshot.TargetAlpha;
            }

            if (group == null)
            {
                return;
            }

            group.alpha = snapshot.Alpha;
            group.interactable = snapshot.Interactable;
            group.blocksRaycasts = snapshot.BlocksRaycasts;
        }

        /// <summary>
        /// Timed first apply: disables input but leaves the alpha where it is, pinning the element
        /// anchor to the current alpha so AdvanceFades can carry both down together.
        /// </summary>
        private static void ApplyGroupFading(CanvasGroup group, object stored)
        {
            var snapshot = stored as GroupSnapshot;
            RecordPendingFloor(snapshot);
            if (group == null)
            {
                return;
            }

            group.interactable = false;
            group.blocksRaycasts = false;

            if (snapshot?.Element != null)
            {
                snapshot.Element.targetAlpha = group.alpha;
            }
        }

        private static void ApplyGroupJoining(CanvasGroup group, object stored)
        {
            // Suppress with a fade already attached: nothing else to drive,
            // but the claim's floor is still recorded.
            RecordPendingFloor(stored as GroupSnapshot);
        }

        /// <summary>
        /// Returns the snapshot parked in _handoff instead of capturing; only meaningful during the
        /// Suppress call that sets it.
        /// </summary>
        private static object CaptureHandoff(CanvasGroup group)
        {
            return _handoff;
        }

        /// <summary>
        /// Timed restore: gives input back at once and starts or reverses a restore fade from the
        /// current alpha toward RestoreAlpha. The fade keeps the snapshot alive after the registry
        /// lets go of it.
        /// </summary>
        private static void RestoreGroupFading(CanvasGroup group, object stored)
        {
            var snapshot = stored as GroupSnapshot;
            if (snapshot == null)
            {
                return;
            }

            // Cleared because this snapshot lives on in the restore fade and can be handed back
            // through CaptureHandoff; otherwise a holder reclaiming the group would keep its old
            // floor.
            snapshot.Floors = null;

            if (group == null)
            {
                // Nothing to fade: fall back to the plain restore.
                RestoreGroup(group, stored);
                return;
            }

            group.interactable = snapshot.Interactable;
            group.blocksRaycasts = snapshot.BlocksRaycasts;
            if (snapshot.Element != null)
            {
                // The element's render anchor starts from the current alpha;
                // the fade moves it toward the hand-back value each tick.
                snapshot.Element.targetAlpha = group.alpha;
            }

            // A suppressing fade already on the group is reused and reversed, so it restores from
            // wherever it had reached.
            var fade = FindFade(group);
            if (fade == null)
            {
                fade = new GroupFade { Group = group, Snapshot = snapshot };
            }

            BeginFade(fade, restoring: true, seconds: _releaseFadeSeconds);
        }

        /// <summary>
        /// Drive every in-flight fade one frame. Returns true while any fade
        /// is still running.
        /// </summary>
        internal static bool AdvanceFades(float deltaSeconds)
        {
            // Negative deltas count as 0, so a bad frame time never moves a fade backwards or
            // lengthens Remaining.
            var dt = deltaSeconds > 0f ? deltaSeconds : 0f;
            for (var i = Fades.Count - 1; i >= 0; i--)
            {
                var fade = Fades[i];
                var snapshot = fade.Snapshot;
                var group = fade.Group;

                // The target re-reads every tick, so a restoring group the
                // game retargeted mid-fade fades toward the new endpoint.
                var target = fade.Restoring ? RestoreAlpha(snapshot) : HeldTarget(group, snapshot);
                // A fade also settles at once when its group is null or destroyed, so it is
                // dropped instead of lingering.
                var settle = group == null || dt >= fade.Remaining - SettleSeconds;
                if (!settle)
                {
                    // Each step covers dt/Remaining of the gap. Example: alpha 1, target 0,
                    // Remaining 0.2 and dt 0.05 give alpha 0.75 and Remaining 0.15. The next step
                    // closes a third of the remaining 0.75 and gives 0.5, so the path is linear
                    // while the target holds still.
                    target = group.alpha + (target - group.alpha) * (dt / fade.Remaining);
                    fade.Remaining -= dt;
                }

                if (group != null)
                {
                    group.alpha = target;
                }

                if (snapshot.Element != null)
                {
                    snapshot.Element.targetAlpha = target;
                }

                if (settle)
                {
                    // Removing from the back of a reverse loop keeps the indices not yet visited
                    // valid.
                    Fades.RemoveAt(i);
                }
            }

            return Fades.Count > 0;
        }

        private static bool IsTimed(float fadeSeconds)
        {
            // Zero, negatives, NaN and infinity all count as untimed, so those durations take the
            // snapping paths.
            return fadeSeconds > 0f && !float.IsInfinity(fadeSeconds);
        }

        /// <summary>
        /// Used both to start a fade and to reverse an existing one; Remaining is reset to the full
        /// duration either way.
        /// </summary>
        private static void BeginFade(GroupFade fade, bool restoring, float seconds)
        {
            fade.Restoring = restoring;
            fade.Remaining = seconds;
            if (!Fades.Contains(fade))
            {
                Fades.Add(fade);
            }

            HudSuppressionFader.Wake();
        }

        private static GroupFade FindFade(CanvasGroup group)
        {
            for (var i = 0; i < Fades.Count; i++)
            {
                if (ReferenceEquals(Fades[i].Group, group))
                {
                    return Fades[i];
                }
            }

            return null;
        }

        private static float RestoreAlpha(GroupSnapshot snapshot)
        {
            // Element-backed: the hand-back is the element's target alpha.
            // Element-less: the captured alpha.
            return snapshot.Element == null ? snapshot.Alpha : snapshot.TargetAlpha;
        }

        private static float FloorOf(float floorAlpha)
        {
            // Written as !(x > 0) so that NaN, like zero and negatives, becomes 0.
            if (!(floorAlpha > 0f))
            {
                return 0f;
            }

            return floorAlpha >= 1f ? 1f : floorAlpha;
        }

        /// <summary>
        /// The alpha a first timed claim on an idle group fades toward: its
        /// floor, bounded by the current anchor. With no floor this is 0.
        /// </summary>
        private static float FirstHoldTarget(CanvasGroup group, HUDElement element, float floorAlpha)
        {
            // Example: floor 0.6 with element target 0.4 gives 0.4, so a group already at alpha
            // 0.4 fails the alpha guard in Suppress and gets no fade.
            var floor = FloorOf(floorAlpha);
            if (floor <= 0f)
            {
                return 0f;
            }

            var anchor = element != null ? element.targetAlpha : group.alpha;
            return anchor < floor ? anchor : floor;
        }

        /// <summary>
        /// The alpha a held group should settle at: the smallest surviving
        /// floor, bounded by the captured hand-back value. Ignores any holder
        /// that no longer holds, and falls back to 0 when some holder has no
        /// recorded floor — see <see cref="RecordFloor"/>.
        /// </summary>
        private static float HeldTarget(CanvasGroup group, GroupSnapshot snapshot)
        {
            var floors = snapshot?.Floors;
            if (floors == null || floors.Count == 0)
            {
                return 0f;
            }

            // A floor is HELD, not remembered: a floor whose holder no longer
            // holds the group is dropped.
            var floor = 1f;
            // Walked backwards so removals keep the remaining indices valid; floor starts at 1,
            // the highest value FloorOf returns.
            for (var i = floors.Count - 1; i >= 0; i--)
            {
                if (!GroupRegistry.IsHeldBy(group, floors[i].Holder))
                {
                    floors.RemoveAt(i);
                    continue;
                }

                if (floors[i].Floor < floor)
                {
                    floor = floors[i].Floor;
                }
            }

            // Also fall back to 0 when the recorded floors do not cover the
            // group's whole holder count — a holder without a floor wants
            // the group hidden.
            if (floors.Count == 0
                || GroupRegistry.HolderCount(group) > floors.Count)
            {
                return 0f;
            }

            // Example: holders A (floor 0.3) and B (floor 0.6) on a group whose hand-back value is
            // 0.5 settle at min(0.5, 0.3) = 0.3. If a third holder C claims with no floor, 3
            // holders exceed 2 floors and the group goes to 0.
            var handBack = RestoreAlpha(snapshot);
            return handBack < floor ? handBack : floor;
        }

        /// <summary>
        /// Record <paramref name="floorAlpha"/> against one holder's claim,
        /// replacing that holder's earlier floor, or removing it when the new
        /// floor is 0.
        /// </summary>
        private static void RecordFloor(GroupSnapshot snapshot, string holder, float floorAlpha)
        {
            var floor = FloorOf(floorAlpha);
            var floors = snapshot.Floors;
            if (floors == null)
            {
                // With no list yet, a zero floor needs no entry, so nothing is allocated.
                if (floor > 0f)
                {
                    snapshot.Floors = new List<HeldFloor>
                    {
                        new HeldFloor { Holder = holder, Floor = floor },
                    };
                }

                return;
            }

            // Each holder has at most one entry because an existing one is replaced in place;
            // HeldFloor is a struct, so the slot is overwritten with a new value.
            for (var i = 0; i < floors.Count; i++)
            {
                if (floors[i].Holder != holder)
                {
                    continue;
                }

                if (floor > 0f)
                {
                    floors[i] = new HeldFloor { Holder = holder, Floor = floor };
                }
                else
                {
                    floors.RemoveAt(i);
                }

                return;
            }

            if (floor > 0f)
            {
                floors.Add(new HeldFloor { Holder = holder, Floor = floor });
            }
        }

        private static void RecordPendingFloor(GroupSnapshot snapshot)
        {
            // Does nothing when no Suppress call is in progress or the stored object is not a
            // GroupSnapshot.
            if (snapshot != null && _floorHolder != null)
            {
                RecordFloor(snapshot, _floorHolder, _floorAlpha);
            }
        }

        private static object CaptureObject(GameObject obj)
        {
            return new ObjectSnapshot { WasActive = obj.activeSelf };
        }

        private static void ApplyObjectSuppressed(GameObject obj, object stored)
        {
            if (obj != null)
            {
                obj.SetActive(false);
            }
        }

        /// <summary>
        /// Puts back the saved activeSelf, so an object that was inactive before its first claim
        /// stays inactive after the last release.
        /// </summary>
        private static void RestoreObject(GameObject obj, object stored)
        {
            if (obj != null && stored is ObjectSnapshot snapshot)
            {
                obj.SetActive(snapshot.WasActive);
            }
        }

        /// <summary>
        /// One holder's record of the value floor it asked for.
        /// </summary>
        private struct HeldFloor
        {
            internal string Holder;
            internal float Floor;
        }
    }
}
