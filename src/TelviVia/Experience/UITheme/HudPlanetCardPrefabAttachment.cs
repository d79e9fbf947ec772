/*
 * Fills and shows a destination card. The renderer creates the attachment for the PlanetCard
 * prefab, and the attachment binds the header, summary, security and risk labels plus an optional
 * Animator. Each setter passes its string through WriteText with a cached last value, and the
 * security line is active only while its text is non-empty. The card root starts inactive; a Show
 * cue activates it, fires the Show trigger and evaluates the animator at once, while a Hide cue
 * only fires the Hide trigger.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Supplies the PlanetCard prefab name and builds a card attachment for each binding.
    /// </summary>
    public sealed class HudPlanetCardPrefabRenderer : HudPrefabRenderer
    {
        public HudPlanetCardPrefabRenderer(IHudPrefabSource source, Func<Transform> parent)
            : base("PlanetCard", source, parent)
        {
        }

        internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
        {
            return new HudPlanetCardPrefabAttachment(binding);
        }
    }

    internal sealed class HudPlanetCardPrefabAttachment : HudPrefabAttachment, IHudPlanetCardView
    {
        private readonly Animator _animator;
        private readonly TextMeshProUGUI _headerLabel;
        private readonly TextMeshProUGUI _name;
        private readonly TextMeshProUGUI _summary;
        private readonly TextMeshProUGUI _security;
        private readonly TextMeshProUGUI _riskLabel;
        private readonly TextMeshProUGUI _riskValue;

        private string _headerLabelText;
        private string _nameText;
        private string _summaryText;
        private string _securityText;
        private string _riskLabelText;
        private string _riskValueText;

        // Last written active state of the security line, shown only when it has text.
        private int _securityActive = -1;

        // Last written active state of the instanced root.
        private int _rootActive = -1;

        /// <summary>
        /// The root components are required only so that a missing one is recorded on the binding;
        /// the Animator is fetched without being required and may be null.
        /// </summary>
        internal HudPlanetCardPrefabAttachment(HudPrefabBinding binding)
            : base(binding, Array.Empty<string>())
        {
            // Presence-only members on the root.
            binding.Require<CanvasGroup>(string.Empty);
            binding.Require<VerticalLayoutGroup>(string.Empty);
            binding.Require<ContentSizeFitter>(string.Empty);
            _animator = binding.Instance.GetComponent<Animator>();
            _headerLabel = binding.RequireText("Header/Label");
            _name = binding.RequireText("Header/Name");
            _summary = binding.RequireText("Summary");
            _security = binding.RequireText("Security");
            // Runs before the risk labels bind, so the security line starts empty and inactive.
            SetSecurity(string.Empty);
            _riskLabel = binding.RequireText("Risk/Label");
            _riskValue = binding.RequireText("Risk/Value");
            // The root stays hidden until the first Show cue.
            WriteActive(Instance, ref _rootActive, false);
        }

        public void SetHeader(string label, string name)
        {
            WriteText(_headerLabel, ref _headerLabelText, label);
            WriteText(_name, ref _nameText, name);
        }

        public void SetSummary(string text)
        {
            WriteText(_summary, ref _summaryText, text);
        }

        public void SetSecurity(string text)
        {
            WriteText(_security, ref _securityText, text);
            // Null or empty text hides the security line; a missing label passes a null object to
            // WriteActive.
            WriteActive(_security != null ? _security.gameObject : null, ref _securityActive, !string.IsNullOrEmpty(text));
        }

        public void SetRisk(string label, string value)
        {
            WriteText(_riskLabel, ref _riskLabelText, label);
            WriteText(_riskValue, ref _riskValueText, value);
        }

        protected override void Drive(HudMotionCue cue)
        {
            switch (cue)
            {
                case HudMotionCue.Show:
                    // Evaluate the animator at once so the first shown frame already
                    // plays the show state.
                    WriteActive(Instance, ref _rootActive, true);
                    Trigger("Show");
                    if (!ReferenceEquals(_animator, null) && _animator.isActiveAndEnabled)
                    {
                        _animator.Update(0f);
                    }

                    break;
                case HudMotionCue.Hide:
                    // The root stays active here; any hiding is left to the triggered animation.
                    Trigger("Hide");
                    break;
            }
        }
    }
}
