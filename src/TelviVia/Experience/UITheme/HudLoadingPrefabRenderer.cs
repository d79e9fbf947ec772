/*
 * Binds the loading cover's moon, weather, contract, hint and status texts and starts the instance
 * inactive. Setters write text only on change, and the weather, contract and hint lines are also
 * hidden while empty. A Show cue activates the root before firing its trigger and forces one
 * animator evaluation; Hide only fires its trigger.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Renders the loading cover from its prefab: a top band with the moon, weather and contract lines, a bottom band, a hint and a status line.
    /// </summary>
    public sealed class HudLoadingPrefabRenderer : HudPrefabRenderer
    {
        /// <summary>
        /// The stock loading screen's children, handed to the attachment's base.
        /// </summary>
        internal static readonly string[] StockChildren =
        {
            "DarkenScreen",
            "TextBG",
            "LoadText",
            "LoadTextB",
        };

        public HudLoadingPrefabRenderer(IHudPrefabSource source, Func<Transform> parent)
            : base("Loading", source, parent)
        {
        }

        internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
            => new HudLoadingPrefabAttachment(binding);
    }

    /// <summary>
    /// Live handles over loading-cover prefab's parts. Every write
    /// is change-guarded so the loading screen's per-frame status writes are a handful of string compares.
    /// </summary>
    internal sealed class HudLoadingPrefabAttachment : HudPrefabAttachment, IHudLoadingView
    {
        private readonly Animator _animator;
        private readonly TMPro.TextMeshProUGUI _moon, _weather, _contract, _hint, _status;
        private string _moonText, _weatherText, _contractText, _hintText, _statusText;
        /// <summary>
        /// Every cache starts at -1, before any write has recorded a state.
        /// </summary>
        private int _hintActive = -1, _weatherActive = -1, _contractActive = -1, _rootActive = -1;

        internal HudLoadingPrefabAttachment(HudPrefabBinding binding)
            : base(binding, HudLoadingPrefabRenderer.StockChildren)
        {
            // The root carries an opacity group, following the desk-sale card's pattern.
            binding.Require<CanvasGroup>(string.Empty);
            // The bands are required but not written.
            binding.Require<Image>("TopBand");
            binding.Require<Image>("BottomBand");
            // This may be null; Show checks it before forcing an evaluation.
            _animator = binding.Instance.GetComponent<Animator>();
            _moon = binding.RequireText("TopBand/Moon");
            _weather = binding.RequireText("TopBand/Weather");
            _contract = binding.RequireText("TopBand/Contract");
            _hint = binding.RequireText("Hint");
            _status = binding.RequireText("Status");
            // The cover starts hidden until a show cue.
            WriteActive(Instance, ref _rootActive, false);
        }

        /// <summary>
        /// The status and moon lines stay active even when empty; only their text changes.
        /// </summary>
        public void SetStatus(string text) => WriteText(_status, ref _statusText, text);

        public void SetHint(string text)
        {
            WriteText(_hint, ref _hintText, text);
            // Null or empty text hides the hint, and any other text shows it.
            WriteActive(_hint != null ? _hint.gameObject : null, ref _hintActive, !string.IsNullOrEmpty(text));
        }

        public void SetMoon(string text) => WriteText(_moon, ref _moonText, text);

        public void SetWeather(string text)
        {
            WriteText(_weather, ref _weatherText, text);
            WriteActive(_weather != null ? _weather.gameObject : null, ref _weatherActive, !string.IsNullOrEmpty(text));
        }

        public void SetContract(string text)
        {
            WriteText(_contract, ref _contractText, text);
            WriteActive(_contract != null ? _contract.gameObject : null, ref _contractActive, !string.IsNullOrEmpty(text));
        }

        protected override void Drive(HudMotionCue cue)
        {
            switch (cue)
            {
                case HudMotionCue.Show:
                    // Active before its trigger, so the entrance can play.
                    WriteActive(Instance, ref _rootActive, true);
                    Trigger("Show");
                    // Evaluating at zero elapsed time applies the Show state in this call, so the
                    // entrance starts from its first pose; a missing or inactive animator is
                    // skipped.
                    if (!(_animator is null) && _animator.isActiveAndEnabled)
                    {
                        _animator.Update(0f);
                    }

                    break;
                case HudMotionCue.Hide:
                    // The root is not deactivated here; it stays active after the Hide trigger.
                    Trigger("Hide");
                    break;
            }
        }
    }
}
