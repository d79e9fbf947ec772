/*
 * Binds eight hotbar slots, each with a selection group, a frame group, an index group and an
 * icon, plus a hands-full marker. SetSlotCount shows the unlocked cells. SetSlot writes the icon
 * and records a selection target of 0 or 1 in an array shared with a lazily added
 * HudPrefabSelectionFader. The fader eases the groups toward those targets on unscaled time and
 * switches itself off once all of them settle. A NaN target means a slot has none yet, so its next
 * write poses it instantly, and slots held by the suppression registry are moved by neither path.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Renders the inventory hotbar from its prefab: eight slots with icons, an eased selection frame on the equipped slot, and a hands-full marker.
    /// </summary>
    public sealed class HudHotbarPrefabRenderer : HudPrefabRenderer
    {
        public HudHotbarPrefabRenderer(IHudPrefabSource source, Func<Transform> parent)
            : base("Hotbar", source, parent) { }

        internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
            => new HudHotbarPrefabAttachment(binding);
    }

    /// <summary>Live handles over hotbar prefab's parts.</summary>
    internal sealed class HudHotbarPrefabAttachment : HudPrefabAttachment, IHudHotbarView
    {
        /// <summary>Eight cells, always allocated; SetSlotCount decides how many are shown.</summary>
        private const int SlotCount = 8;

        private readonly GameObject[] _slots = new GameObject[SlotCount];
        private readonly CanvasGroup[] _selected = new CanvasGroup[SlotCount], _frames = new CanvasGroup[SlotCount], _indices = new CanvasGroup[SlotCount];
        private readonly Image[] _icons = new Image[SlotCount];
        /// <summary>
        /// This same array is handed to the fader by reference in Bind, so targets written here are
        /// read by the fader on its next Update.
        /// </summary>
        private readonly float[] _selectedTarget = UnsetCaches(SlotCount);

        /// <remarks>The icon sprite each slot last showed and its presence.</remarks>
        private readonly Sprite[] _iconSprites = new Sprite[SlotCount];
        private readonly bool[] _iconKnown = new bool[SlotCount];
        private readonly CanvasGroup _handsFull;

        /// <remarks>Created on the first eased selection change and disabled while idle.</remarks>
        private HudPrefabSelectionFader _fader;

        /// <remarks>A negative value means no count has been set this life.</remarks>
        private int _unlocked = -1;

        /// <summary>
        /// Image and TextMeshPro components are required on each child, but only the CanvasGroups
        /// are stored, since they carry the alpha that Pose and the fader write.
        /// </summary>
        internal HudHotbarPrefabAttachment(HudPrefabBinding binding)
            : base(binding)
        {
            for (int i = 0; i < SlotCount; i++)
            {
                string slot = HudPrefabContract.HotbarPath.Slot(i);
                // The wrapper node is what locks a cell out; the collapsed state is its active bit.
                RectTransform node = binding.Require<RectTransform>(slot);
                binding.Require<CanvasGroup>(slot);
                _slots[i] = node != null ? node.gameObject : null;
                string frame = HudPrefabContract.HotbarPath.SlotChild(i, "Frame");
                binding.Require<Image>(frame);
                _frames[i] = binding.Require<CanvasGroup>(frame);

                string select = HudPrefabContract.HotbarPath.SlotChild(i, "Selected");
                binding.Require<Image>(select);
                _selected[i] = binding.Require<CanvasGroup>(select);

                string index = HudPrefabContract.HotbarPath.SlotChild(i, "Index");
                binding.Require<TMPro.TextMeshProUGUI>(index);
                _indices[i] = binding.Require<CanvasGroup>(index);
                _icons[i] = binding.Require<Image>(HudPrefabContract.HotbarPath.SlotChild(i, "Icon"));
            }

            binding.Require<TMPro.TextMeshProUGUI>("HandsFull");
            _handsFull = binding.Require<CanvasGroup>("HandsFull");
        }

        /// <summary>
        /// Example: 12 clamps to 8 and -3 clamps to 0. The -1 start means the first call always
        /// applies, and a repeat of the same count is ignored.
        /// </summary>
        public void SetSlotCount(int unlocked)
        {
            if (!Alive)
            {
                return;
            }

            unlocked = Math.Max(0, Math.Min(SlotCount, unlocked));
            if (unlocked == _unlocked)
            {
                return;
            }

            _unlocked = unlocked;
            for (int i = 0; i < SlotCount; i++)
            {
                bool shown = i < unlocked;
                if (_slots[i].activeSelf != shown)
                {
                    _slots[i].SetActive(shown);
                }

                if (!shown)
                {
                    // A cell withdrawn while selected must re-pose from the hidden state, never start a fade aimed at a hidden cell.
                    _selectedTarget[i] = float.NaN;
                }
            }
        }

        public void SetSlot(int index, Sprite icon, bool selected)
        {
            // The uint cast turns negative indices into values above SlotCount, so one compare
            // rejects both ends.
            if ((uint)index >= SlotCount || !Alive)
            {
                return;
            }

            WriteSprite(_icons[index], ref _iconSprites[index], ref _iconKnown[index], icon);

            float target = selected ? 1f : 0f;
            float previous = _selectedTarget[index];
            CanvasGroup selectedFade = _selected[index], frame = _frames[index], indexFade = _indices[index];
            // For a slot, the same target only re-poses when idle. A new target is stored first;
            // then a held slot waits, a slot with no prior target snaps, one already at the target
            // stops, and any other starts the fader.
            if (target == previous)
            {
                // An unchanged target re-poses a drifted slot while no fade is running.
                if (_fader == null || !_fader.enabled)
                    if (!HudPrefabSelectionFader.IsPosed(selectedFade, frame, indexFade, target) && !HudPrefabSelectionFader.IsHeld(selectedFade, frame, indexFade))
                        HudPrefabSelectionFader.Pose(selectedFade, frame, indexFade, target);

                return;
            }

            _selectedTarget[index] = target;
            // The target is stored before the held check, so once the hold lifts a later call with
            // the same target can re-pose the slot.
            if (HudPrefabSelectionFader.IsHeld(selectedFade, frame, indexFade))
            {
                return;
            }

            // The first write after the unset sentinel poses the slot without easing.
            if (float.IsNaN(previous))
            {
                HudPrefabSelectionFader.Pose(selectedFade, frame, indexFade, target);
                return;
            }

            // Only the selection group's alpha is compared, since the frame and index follow it in
            // Pose.
            if (selectedFade.alpha == target)
            {
                // Already at the target; nothing to ease.
                return;
            }

            // There is one fader per attachment, added to the instance on first need and bound to
            // every slot at once; later changes only re-enable it.
            if (_fader == null)
            {
                _fader = Instance.AddComponent<HudPrefabSelectionFader>();
                _fader.Bind(_selected, _frames, _indices, _selectedTarget);
            }

            _fader.enabled = true;
        }

        /// <summary>
        /// WriteAlpha receives only 1 or 0, so this method never leaves the marker partly visible.
        /// </summary>
        public void SetHandsFull(bool full) => WriteAlpha(_handsFull, full ? 1f : 0f);

        protected override void Drive(HudMotionCue cue)
        {
            if (cue == HudMotionCue.Select)
            {
                Trigger("Select");
            }
        }
    }

}
