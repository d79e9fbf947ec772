using System;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme;

// SURFACE HUD-6: the full-set variant. Eight slot nodes, each with a frame,
// a selection glint, a slot number and an item icon.
public sealed class HudHotbarPrefabRenderer : HudPrefabRenderer {
    public HudHotbarPrefabRenderer(IHudPrefabSource source, Func<Transform> parent) : base("Hotbar", source, parent) { }

    internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding) => new HudHotbarPrefabAttachment(binding);
}

internal sealed class HudHotbarPrefabAttachment : HudPrefabAttachment, IHudHotbarView {
    private const int SlotCount = 8;
    private readonly GameObject[] _slots = new GameObject[SlotCount];
    private readonly Image[] _icons = new Image[SlotCount];
    private readonly Sprite[] _iconSprites = new Sprite[SlotCount];
    private readonly bool[] _iconKnown = new bool[SlotCount];
    private readonly CanvasGroup[] _selected = new CanvasGroup[SlotCount];
    private readonly CanvasGroup[] _frames = new CanvasGroup[SlotCount];
    private readonly CanvasGroup[] _indices = new CanvasGroup[SlotCount];
    private readonly CanvasGroup _handsFull;
    private readonly float[] _selectedTarget = UnsetCaches(SlotCount);
    private int _unlocked = -1;
    private HudPrefabSelectionFader _fader;

    internal HudHotbarPrefabAttachment(HudPrefabBinding binding) : base(binding) {
        for (var i = 0; i < SlotCount; i++) {
            var path = HudPrefabContract.HotbarPath.Slot(i);
            var slot = binding.Require<RectTransform>(path);
            // The slot's own fade group.
            binding.Require<CanvasGroup>(path);
            _slots[i] = slot == null ? null : slot.gameObject;
            // The bare square: drawn under every item.
            var framePath = HudPrefabContract.HotbarPath.SlotChild(i, "Frame");
            binding.Require<Image>(framePath);
            _frames[i] = binding.Require<CanvasGroup>(framePath);
            // The glint that marks the selected square, and rests where alpha 0.
            var selectedPath = HudPrefabContract.HotbarPath.SlotChild(i, "Selected");
            binding.Require<Image>(selectedPath);
            _selected[i] = binding.Require<CanvasGroup>(selectedPath);
            // The slot number: hidden while the slot is selected.
            var indexPath = HudPrefabContract.HotbarPath.SlotChild(i, "Index");
            binding.Require<TMPro.TextMeshProUGUI>(indexPath);
            _indices[i] = binding.Require<CanvasGroup>(indexPath);
            // The item icon.
            _icons[i] = binding.Require<Image>(
                HudPrefabContract.HotbarPath.SlotChild(i, "Icon"));
        }

        binding.Require<TMPro.TextMeshProUGUI>("HandsFull");
        _handsFull = binding.Require<CanvasGroup>("HandsFull");
    }

    public void SetSlotCount(int unlocked) {
        if (!Alive) return;
        unlocked = Math.Max(0, Math.Min(SlotCount, unlocked));
        if (unlocked == _unlocked) return;
        _unlocked = unlocked;
        for (var i = 0; i < SlotCount; i++) {
            var active = i < unlocked;
            if (_slots[i].activeSelf != active) _slots[i].SetActive(active);
            // Reactivation shows the node again — the target cache must not
            // swallow that SetSelected.
            if (!active) _selectedTarget[i] = float.NaN;
        }
    }

    public void SetSlot(int index, Sprite icon, bool selected) {
        if ((uint)index >= SlotCount || !Alive) return;
        WriteSprite(_icons[index], ref _iconSprites[index], ref _iconKnown[index], icon);
        var alpha = selected ? 1f : 0f;
        var previous = _selectedTarget[index];
        var ring = _selected[index];
        var frame = _frames[index];
        var index2 = _indices[index];
        if (alpha == previous) {
            // A re-entrant issue at the live target must NOT clear the tween:
            // the fader still owns deltas (HUD-8 follow-up, review 861d979). Pose
            // only when unheld, unmoving, and the resting triad has been
            // disturbed — re-issuing the same alpha stays free.
            if (_fader != null && _fader.enabled) return;
            if (!HudPrefabSelectionFader.IsPosed(ring, frame, index2, alpha) &&
                !HudPrefabSelectionFader.IsHeld(ring, frame, index2))
                HudPrefabSelectionFader.Pose(ring, frame, index2, alpha);
            return;
        }
        _selectedTarget[index] = alpha;
        if (HudPrefabSelectionFader.IsHeld(ring, frame, index2)) return; // the fader gates per member
        if (float.IsNaN(previous)) {
            HudPrefabSelectionFader.Pose(ring, frame, index2, alpha);
            return;
        }
        if (ring.alpha == alpha) return;
        if (_fader == null) {
            _fader = Instance.AddComponent<HudPrefabSelectionFader>();
            _fader.Bind(_selected, _frames, _indices, _selectedTarget);
        }

        _fader.enabled = true;
    }

    public void SetHandsFull(bool full) => WriteAlpha(_handsFull, full ? 1f : 0f);

    // HUD-8: Select retriggers the slot animation from the animator's own pose.
    protected override void Drive(HudMotionCue cue) {
        if (cue == HudMotionCue.Select) Trigger("Select");
    }
}
