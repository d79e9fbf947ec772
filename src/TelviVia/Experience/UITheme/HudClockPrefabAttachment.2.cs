/*
 * Drives the clock HUD prefab by pushing values into the parts the constructor binds by path: the
 * root and ship-leaving canvas groups, the compass tape image and the time text. SetVisible and
 * SetHeading skip repeated values and calls made after the prefab is gone. Visibility goes through
 * the animator's "visible" bool, which Drive sets from motion cues: Show and Intro show the clock,
 * Hide hides it, and any other cue changes nothing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme
{
    // Behavior for the ClockHUD control: the time readout, the compass tape offset, the
    // ship-leaving advisory, and the root fade group.
    internal sealed class HudClockPrefabAttachment : HudPrefabAttachment, IHudClockView
    {
        private readonly CanvasGroup _root;
        private readonly RawImage _tape;
        private readonly TextMeshProUGUI _time;
        private readonly CanvasGroup _shipLeaving;
        private string _timeText;
        /// <summary>
        /// -1 means no state has been written yet, so the first SetVisible call always goes
        /// through, because the next state is always 0 or 1.
        /// </summary>
        private int _visible = -1;
        /// <summary>
        /// NaN equals no float, so the first real heading is always applied.
        /// </summary>
        private float _heading = float.NaN;

        internal HudClockPrefabAttachment(HudPrefabBinding binding) : base(binding)
        {
            _root = binding.Require<CanvasGroup>(string.Empty);
            binding.Require<RectTransform>("Container");
            binding.Require<CanvasGroup>("Container");
            binding.Require<RectTransform>("Container/Compass");
            binding.Require<RectMask2D>("Container/Compass");
            _tape = binding.Require<RawImage>("Container/Compass/Tape");
            _time = binding.RequireText("Container/Time");
            binding.Require<Image>("Container/ShipLeaving");
            _shipLeaving = binding.Require<CanvasGroup>("Container/ShipLeaving");
        }

        public void SetVisible(bool animatorVisible)
        {
            var next = animatorVisible ? 1 : 0;
            if (next == _visible || !Alive) return;
            // The cache moves only when SetBool reports success, so a failed write is tried again
            // on the next call.
            if (SetBool("visible", animatorVisible)) _visible = next;
        }

        public void SetAlpha(float alpha) => WriteAlpha(_root, alpha);

        public void SetTime(string text) => WriteText(_time, ref _timeText, text);

        public void SetShipLeaving(bool shown) =>
            WriteAlpha(_shipLeaving, shown ? 1f : 0f);

        public void SetHeading(float uv)
        {
            if (uv == _heading || float.IsNaN(uv) || !Alive) return;
            _heading = uv;
            // Slides the tape texture sideways by uv while showing one full texture width; for
            // example, uv 0.25 starts the view a quarter of the way across.
            _tape.uvRect = new Rect(uv, 0f, 1f, 1f);
        }

        protected override void Drive(HudMotionCue cue)
        {
            switch (cue)
            {
                case HudMotionCue.Show:
                case HudMotionCue.Intro:
                    SetVisible(true);
                    break;
                case HudMotionCue.Hide:
                    SetVisible(false);
                    break;
            }
        }
    }
}
