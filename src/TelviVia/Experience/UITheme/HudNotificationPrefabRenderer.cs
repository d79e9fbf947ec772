/*
 * Binds three notification lanes (tip, global, status) of three cards each. Per-card node,
 * animator, header, body and badge handles are kept in flat arrays indexed by lane * 3 + card.
 * SetCard toggles a card and writes only changed text. PlayShow, PlayHide and PlayWarning fire a
 * card's trigger and return the lane's clip length, so the caller can time what follows. Those
 * lengths are read once at construction from each lane's first card's controller, falling back to
 * the renderer's constants. Lane opacity goes through a CanvasGroup, which is added when the lane
 * lacks one.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Renders the notification lanes from their prefab: three lanes of three cards apiece, activated when offered.
    /// </summary>
    public sealed class HudNotificationPrefabRenderer : HudPrefabRenderer
    {
        /// <remarks>
        /// Show, hide and warning lengths, used when a clip is absent from the prefab's controller.
        /// </remarks>
        public const float ShowFallbackSeconds = 0.2f;

        /// <summary>
        /// The hide and warning fallbacks, in seconds, are used the same way as
        /// ShowFallbackSeconds.
        /// </summary>
        public const float HideFallbackSeconds = 0.25f;
        public const float WarningFallbackSeconds = 0.9f;

        public HudNotificationPrefabRenderer(IHudPrefabSource source, Func<Transform> parent)
            : base("Notifications", source, parent)
        {
        }

        internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
            => new HudNotificationPrefabAttachment(binding);
    }

    /// <summary>Live handles over notification prefab's parts.</summary>
    internal sealed class HudNotificationPrefabAttachment : HudPrefabAttachment, IHudNotificationView
    {
        /// <summary>The lanes and the cards each carries.</summary>
        private const int LaneCount = 3;
        private const int CardCount = 3;
        /// <summary>
        /// There are nine cards in all: per-card arrays are sized by this, and per-lane arrays by
        /// LaneCount.
        /// </summary>
        private const int Cards = LaneCount * CardCount;

        private readonly GameObject[] _cards = new GameObject[Cards];
        private readonly Animator[] _animators = new Animator[Cards];
        private readonly TMPro.TextMeshProUGUI[] _headers = new TMPro.TextMeshProUGUI[Cards];
        private readonly TMPro.TextMeshProUGUI[] _bodies = new TMPro.TextMeshProUGUI[Cards];
        private readonly CanvasGroup[] _badges = new CanvasGroup[Cards];
        private readonly float[] _showSeconds = new float[LaneCount];
        private readonly float[] _hideSeconds = new float[LaneCount];
        private readonly float[] _warningSeconds = new float[LaneCount];
        private readonly CanvasGroup[] _laneGroups = new CanvasGroup[LaneCount];
        /// <summary>
        /// There is one active-state cache per card, in the same slot order as _cards.
        /// </summary>
        private readonly int[] _active = UnsetStates(Cards);

        /// <summary>
        /// The trigger parameter cache per card, built on demand.
        /// </summary>
        private readonly string[][] _parameters = new string[Cards][];

        #region THE LAST STRINGS THE CARDS SHOWED

        private readonly string[] _headerTexts = new string[Cards];
        private readonly string[] _bodyTexts = new string[Cards];
        #endregion THE LAST STRINGS THE CARDS SHOWED

        internal HudNotificationPrefabAttachment(HudPrefabBinding binding)
            : base(binding)
        {
            // The enum's integer value indexes these arrays directly, so it must be below
            // LaneCount for these writes and for Slot to stay in range.
            _laneGroups[(int)HudNotificationLane.Tip] = LaneGroup(binding.Require<RectTransform>("Tips"));
            binding.Require<VerticalLayoutGroup>("Tips");

            _laneGroups[(int)HudNotificationLane.Global] = LaneGroup(binding.Require<RectTransform>("Globals"));
            binding.Require<VerticalLayoutGroup>("Globals");

            _laneGroups[(int)HudNotificationLane.Status] = LaneGroup(binding.Require<RectTransform>("Statuses"));
            binding.Require<VerticalLayoutGroup>("Statuses");

            // Despite its name, the counter is a card index: each pass binds that card in the tip,
            // global and status lanes.
            for (int lane = 0; lane < LaneCount; lane++)
            {
                // Tip cards, which alone carry a header over a rule and a separate accent badge.
                int slot = Slot(HudNotificationLane.Tip, lane);
                string card = BindCard(binding, slot, HudPrefabContract.NotificationPath.Tip(lane));
                _headers[slot] = binding.RequireText(Child(card, "Header"));
                _bodies[slot] = binding.RequireText(Child(card, "Body"));
                string badge = Child(card, "Badge");
                // The badge's image is required, though only its opacity group is driven.
                binding.Require<Image>(badge);
                _badges[slot] = binding.Require<CanvasGroup>(badge);
                // The rule is required but not driven here.
                binding.Require<Image>(Child(card, "Rule"));

                // Global cards, body only inside its two short rules.
                slot = Slot(HudNotificationLane.Global, lane);
                card = BindCard(binding, slot, HudPrefabContract.NotificationPath.Global(lane));
                // Global cards have no header or badge, so those slots stay null and SetCard skips
                // them.
                _bodies[slot] = binding.RequireText(Child(card, "Body"));
                binding.Require<Image>(Child(card, "RuleL"));
                binding.Require<Image>(Child(card, "RuleR"));

                // Status cards: a header, a body and a tick.
                slot = Slot(HudNotificationLane.Status, lane);
                card = BindCard(binding, slot, HudPrefabContract.NotificationPath.Status(lane));
                _headers[slot] = binding.RequireText(Child(card, "Header"));
                _bodies[slot] = binding.RequireText(Child(card, "Body"));
                // The tick is required but not driven here.
                binding.Require<Image>(Child(card, "Tick"));
            }

            for (int lane = 0; lane < LaneCount; lane++)
            {
                // A lane's timings come from its card 0's controller and apply to all three cards
                // in that lane.
                AnimationClip[] clips = ClipsOf(_animators[lane * CardCount]);
                _showSeconds[lane] = ClipSeconds(clips, "Show", HudNotificationPrefabRenderer.ShowFallbackSeconds);
                _hideSeconds[lane] = ClipSeconds(clips, "Hide", HudNotificationPrefabRenderer.HideFallbackSeconds);
                _warningSeconds[lane] = ClipSeconds(clips, "Warning", HudNotificationPrefabRenderer.WarningFallbackSeconds);
            }
        }

        public void SetCard(HudNotificationLane lane, int index, string header, string body, bool warning, bool active)
        {
            // The uint casts reject negative lanes and indices as well as those past the end, and
            // nothing is written once the attachment is no longer alive.
            if ((uint)lane >= LaneCount || (uint)index >= CardCount || !Alive)
            {
                return;
            }

            int slot = Slot(lane, index);
            // Visibility is written before the texts, and the text caches are updated even for a
            // card being deactivated.
            WriteActive(_cards[slot], ref _active[slot], active);
            if (_headers[slot] != null)
            {
                WriteText(_headers[slot], ref _headerTexts[slot], header);
            }

            WriteText(_bodies[slot], ref _bodyTexts[slot], body);
            // Only tip cards have a badge: 1 shows the warning accent and 0 hides it.
            if (_badges[slot] != null)
            {
                WriteAlpha(_badges[slot], warning ? 1f : 0f);
            }
        }

        public float PlayShow(HudNotificationLane lane, int index)
            => PlayCard(lane, index, "Show", _showSeconds);

        public float PlayHide(HudNotificationLane lane, int index)
            => PlayCard(lane, index, "Hide", _hideSeconds);

        public float PlayWarning(HudNotificationLane lane, int index)
            => PlayCard(lane, index, "Warning", _warningSeconds);

        public void SetLaneAlpha(HudNotificationLane lane, float alpha)
        {
            // NaN is dropped here, and other values reach WriteAlpha without being clamped by this
            // method.
            if ((uint)lane >= LaneCount || float.IsNaN(alpha))
            {
                return;
            }

            WriteAlpha(_laneGroups[(int)lane], alpha);
        }

        /// <summary>
        /// Whole-surface cues are ignored; cards move only through the Play methods.
        /// </summary>
        protected override void Drive(HudMotionCue cue)
        {
        }

        /// <returns>The lane's clip length, or its fallback.</returns>
        private float PlayCard(HudNotificationLane lane, int index, string trigger, float[] seconds)
        {
            // An out-of-range lane returns 0 seconds. An out-of-range index still returns the
            // lane's length but fires no trigger.
            if ((uint)lane >= LaneCount)
            {
                return 0f;
            }

            if ((uint)index < CardCount)
            {
                int slot = Slot(lane, index);
                // _parameters[slot] is passed by ref, so the card's trigger parameter cache can be
                // filled on first use and reused afterwards.
                TriggerPooled(_animators[slot], ref _parameters[slot], trigger);
            }

            return seconds[(int)lane];
        }

        /// <returns>The card's path, the base for its children's paths.</returns>
        private string BindCard(HudPrefabBinding binding, int slot, string card)
        {
            RectTransform node = binding.Require<RectTransform>(card);
            _cards[slot] = node != null ? node.gameObject : null;
            // The card carries a canvas group and its animator.
            binding.Require<CanvasGroup>(card);
            _animators[slot] = binding.Require<Animator>(card);
            return card;
        }

        private static CanvasGroup LaneGroup(RectTransform lane)
        {
            if (lane == null)
            {
                return null;
            }

            CanvasGroup group = lane.GetComponent<CanvasGroup>();
            // Adding a group when absent means SetLaneAlpha always has a target for a bound lane
            // node.
            return group != null ? group : lane.gameObject.AddComponent<CanvasGroup>();
        }

        private static AnimationClip[] ClipsOf(Animator animator)
        {
            RuntimeAnimatorController controller = animator != null ? animator.runtimeAnimatorController : null;
            return controller != null ? controller.animationClips : null;
        }

        /// <param name="fallback">The built-in length, so a transition stays timed when its clip is absent from the asset.</param>
        private static float ClipSeconds(AnimationClip[] clips, string trigger, float fallback)
        {
            // A missing animator or controller gives the fallback for all three lengths.
            if (clips == null)
            {
                return fallback;
            }

            for (int i = 0; i < clips.Length; i++)
            {
                AnimationClip clip = clips[i];
                if (clip == null)
                {
                    continue;
                }

                string clipName = clip.name;
                if (clipName == null)
                {
                    continue;
                }

                if (string.Equals(clipName, trigger, StringComparison.OrdinalIgnoreCase))
                {
                    return clip.length;
                }

                // A clip whose name ends in the trigger after a '.' or '_'.
                int tail = clipName.Length - trigger.Length - 1;
                if (tail >= 0 && (clipName[tail] == '.' || clipName[tail] == '_')
                    && clipName.EndsWith(trigger, StringComparison.OrdinalIgnoreCase))
                {
                    return clip.length;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Example: a lane whose integer value is 2, with card 1, gives slot 7.
        /// </summary>
        private static int Slot(HudNotificationLane lane, int index) => (int)lane * CardCount + index;

        private static string Child(string card, string child) => card + "/" + child;
    }
}
