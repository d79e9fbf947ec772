using System;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme;

// SURFACE HUD-7: three lanes of three pooled cards — tips, globals, statuses —
// each playing Show, Hide and Warning motion.
public sealed class HudNotificationPrefabRenderer : HudPrefabRenderer {
    // The animation fallback: clip lengths are read at bind; a missing clip
    // charges these defaults.
    public const float ShowFallbackSeconds = 0.2f;
    public const float HideFallbackSeconds = 0.25f;
    public const float WarningFallbackSeconds = 0.9f;

    public HudNotificationPrefabRenderer(IHudPrefabSource source, Func<Transform> parent) : base("Notifications", source, parent) { }

    internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding) => new HudNotificationPrefabAttachment(binding);
}

internal sealed class HudNotificationPrefabAttachment : HudPrefabAttachment, IHudNotificationView {
    // Three lanes x three cards.
    private const int LaneCount = 3;
    private const int CardCount = 3;
    private const int Cards = LaneCount * CardCount; // contract id = lane * 3 + index

    private readonly GameObject[] _cards = new GameObject[Cards];
    private readonly Animator[] _animators = new Animator[Cards];
    private readonly TMPro.TextMeshProUGUI[] _headers = new TMPro.TextMeshProUGUI[Cards];
    private readonly TMPro.TextMeshProUGUI[] _bodies = new TMPro.TextMeshProUGUI[Cards];
    // The tip badge ("!"): shown while the tip carries a warning.
    private readonly CanvasGroup[] _badges = new CanvasGroup[Cards];
    private readonly float[] _showSeconds = new float[LaneCount];
    private readonly float[] _hideSeconds = new float[LaneCount];
    private readonly float[] _warningSeconds = new float[LaneCount];
    private readonly CanvasGroup[] _laneGroups = new CanvasGroup[LaneCount];
    private readonly int[] _active = UnsetStates(Cards);
    // Per-card trigger parameter caches for the pooled animators.
    private readonly string[][] _parameters = new string[Cards][];
    private readonly string[] _headerTexts = new string[Cards];
    private readonly string[] _bodyTexts = new string[Cards];

    internal HudNotificationPrefabAttachment(HudPrefabBinding binding) : base(binding) {
        _laneGroups[0] = LaneGroup(binding.Require<RectTransform>("Tips"));
        binding.Require<VerticalLayoutGroup>("Tips");
        _laneGroups[1] = LaneGroup(binding.Require<RectTransform>("Globals"));
        binding.Require<VerticalLayoutGroup>("Globals");
        _laneGroups[2] = LaneGroup(binding.Require<RectTransform>("Statuses"));
        binding.Require<VerticalLayoutGroup>("Statuses");
        for (var i = 0; i < LaneCount; i++) {
            // Tips: header + body + the "!" badge + the rule.
            var slot = Slot(HudNotificationLane.Tip, i);
            var card = BindCard(binding, slot, HudPrefabContract.NotificationPath.Tip(i));
            _headers[slot] = binding.RequireText(Child(card, "Header"));
            _bodies[slot] = binding.RequireText(Child(card, "Body"));
            var badgePath = Child(card, "Badge");
            binding.Require<Image>(badgePath);
            _badges[slot] = binding.Require<CanvasGroup>(badgePath);
            binding.Require<Image>(Child(card, "Rule"));
            // Globals: body only + the two divider rules.
            slot = Slot(HudNotificationLane.Global, i);
            card = BindCard(binding, slot, HudPrefabContract.NotificationPath.Global(i));
            _bodies[slot] = binding.RequireText(Child(card, "Body"));
            binding.Require<Image>(Child(card, "RuleL"));
            binding.Require<Image>(Child(card, "RuleR"));
            // Statuses: header + body + the check glyph Image.
            slot = Slot(HudNotificationLane.Status, i);
            card = BindCard(binding, slot, HudPrefabContract.NotificationPath.Status(i));
            _headers[slot] = binding.RequireText(Child(card, "Header"));
            _bodies[slot] = binding.RequireText(Child(card, "Body"));
            binding.Require<Image>(Child(card, "Tick"));
        }

        for (var lane = 0; lane < LaneCount; lane++) {
            var clips = ClipsOf(_animators[lane * CardCount]); // identical clips across a lane's cards
            _showSeconds[lane] = ClipSeconds(clips, "Show", HudNotificationPrefabRenderer.ShowFallbackSeconds);
            _hideSeconds[lane] = ClipSeconds(clips, "Hide", HudNotificationPrefabRenderer.HideFallbackSeconds);
            _warningSeconds[lane] = ClipSeconds(clips, "Warning", HudNotificationPrefabRenderer.WarningFallbackSeconds);
        }
    }

    public void SetCard(HudNotificationLane lane, int index, string header, string body, bool warning, bool active) {
        // Out-of-lane / out-of-card indices are ignored, never coerced: a bad
        // index would alias into the next lane's card.
        if ((uint)lane >= LaneCount || (uint)index >= CardCount) {
            return;
        }

        // Dead container: a released attachment is never written.
        if (!Alive) return;
        var slot = Slot(lane, index);
        WriteActive(_cards[slot], ref _active[slot], active);
        if (_headers[slot] != null) WriteText(_headers[slot], ref _headerTexts[slot], header);
        WriteText(_bodies[slot], ref _bodyTexts[slot], body);
        // The "!" badge exists on tip cards only.
        if (_badges[slot] != null) WriteAlpha(_badges[slot], warning ? 1f : 0f);
    }

    public float PlayShow(HudNotificationLane lane, int index) => PlayCard(lane, index, "Show", _showSeconds);

    public float PlayHide(HudNotificationLane lane, int index) => PlayCard(lane, index, "Hide", _hideSeconds);

    public float PlayWarning(HudNotificationLane lane, int index) => PlayCard(lane, index, "Warning", _warningSeconds);

    private float PlayCard(HudNotificationLane lane, int index, string trigger, float[] seconds) {
        // Clip length by lane, read at bind with the fallback defaults.
        if ((uint)lane >= LaneCount) return 0f; // no lane, no charge
        if ((uint)index < CardCount) {
            var slot = Slot(lane, index);
            TriggerPooled(_animators[slot], ref _parameters[slot], trigger);
        }

        return seconds[(int)lane];
    }

    // The lane's root group: alpha moves, card positions stay put.
    public void SetLaneAlpha(HudNotificationLane lane, float alpha) {
        // A NaN alpha never reaches the lane group.
        if ((uint)lane >= LaneCount || float.IsNaN(alpha)) {
            return;
        }

        WriteAlpha(_laneGroups[(int)lane], alpha);
    }

    // Notifications run their OWN per-card animators (Show/Hide/Warning):
    // host cues drive nothing here.
    protected override void Drive(HudMotionCue cue) { }

    private string BindCard(HudPrefabBinding binding, int slot, string card) {
        var root = binding.Require<RectTransform>(card);
        _cards[slot] = root == null ? null : root.gameObject;
        binding.Require<CanvasGroup>(card); // every card carries its own fade group
        _animators[slot] = binding.Require<Animator>(card);
        return card;
    }

    private static CanvasGroup LaneGroup(RectTransform lane) {
        if (lane == null) return null;
        var group = lane.GetComponent<CanvasGroup>();
        return group != null ? group : lane.gameObject.AddComponent<CanvasGroup>();
    }

    private static AnimationClip[] ClipsOf(Animator animator) {
        var controller = animator == null ? null : animator.runtimeAnimatorController;
        return controller == null ? null : controller.animationClips;
    }

    // Match the trigger whole or after a '.'/'_' state-name prefix, so
    // "Tips.Show" counts while a name merely ending in "Show" does not.
    private static float ClipSeconds(AnimationClip[] clips, string trigger, float fallback) {
        if (clips != null) {
            for (var i = 0; i < clips.Length; i++) {
                var clip = clips[i];
                if (clip == null) continue;
                var name = clip.name;
                if (name == null) {
                    continue;
                }

                if (string.Equals(name, trigger, StringComparison.OrdinalIgnoreCase)) return clip.length;
                var separator = name.Length - trigger.Length - 1;
                if (separator >= 0 && (name[separator] == '.' || name[separator] == '_') &&
                    name.EndsWith(trigger, StringComparison.OrdinalIgnoreCase)) return clip.length;
            }
        }

        return fallback;
    }

    // Contract id = lane*3 + index.
    private static int Slot(HudNotificationLane lane, int index) => (int)lane * CardCount + index;

    private static string Child(string card, string child) => card + "/" + child;
}
