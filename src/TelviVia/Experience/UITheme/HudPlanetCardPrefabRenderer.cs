/*
 * Binds the planet card prefab's five text fields and pushes header, summary and risk strings into
 * them through the base's WriteText, each with its own cached string. The root is made inactive at
 * construction. The Show cue activates it, fires the Show trigger and, while the animator is
 * active, updates it by zero seconds so the first frame is applied at once. Hide only fires the
 * Hide trigger, leaving the root active.
 */
using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme;

// SURFACE HUD-7: the planet card — header, summary and risk rows.
public sealed class HudPlanetCardPrefabRenderer : HudPrefabRenderer {
    public HudPlanetCardPrefabRenderer(IHudPrefabSource source, Func<Transform> parent) : base("PlanetCard", source, parent) { }

    internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding) => new HudPlanetCardPrefabAttachment(binding);
}

internal sealed class HudPlanetCardPrefabAttachment : HudPrefabAttachment, IHudPlanetCardView {
    private readonly TMPro.TextMeshProUGUI _headerLabel;
    private readonly TMPro.TextMeshProUGUI _name;
    private readonly TMPro.TextMeshProUGUI _summary;
    private readonly TMPro.TextMeshProUGUI _riskLabel;
    private readonly TMPro.TextMeshProUGUI _riskValue;
    private readonly Animator _animator;
    private string _headerLabelText;
    private string _nameText;
    private string _summaryText;
    private string _riskLabelText;
    private string _riskValueText;
    /// <summary>
    /// Starts at -1 and is passed by ref to WriteActive alongside the root's wanted state.
    /// </summary>
    private int _rootActive = -1;

    internal HudPlanetCardPrefabAttachment(HudPrefabBinding binding) : base(binding, Array.Empty<string>()) {
        // Root carries the fade group; the layout pair lets the prefab's own
        // content keep fitting.
        binding.Require<CanvasGroup>(string.Empty);
        binding.Require<UnityEngine.UI.VerticalLayoutGroup>(string.Empty);
        binding.Require<UnityEngine.UI.ContentSizeFitter>(string.Empty);
        // May be null when the root has no Animator, which is why the Show branch checks it before
        // updating.
        _animator = binding.Instance.GetComponent<Animator>();
        _headerLabel = binding.RequireText("Header/Label");
        _name = binding.RequireText("Header/Name");
        _summary = binding.RequireText("Summary");
        _riskLabel = binding.RequireText("Risk/Label");
        _riskValue = binding.RequireText("Risk/Value");
        // Start hidden: the Show cue is the single opener.
        WriteActive(Instance, ref _rootActive, false);
    }

    public void SetHeader(string label, string name) {
        WriteText(_headerLabel, ref _headerLabelText, label);
        WriteText(_name, ref _nameText, name);
    }

    public void SetSummary(string text) {
        WriteText(_summary, ref _summaryText, text);
    }

    public void SetRisk(string label, string value) {
        WriteText(_riskLabel, ref _riskLabelText, label);
        WriteText(_riskValue, ref _riskValueText, value);
    }

    protected override void Drive(HudMotionCue cue) {
        // The prefab owns the whole appear/disappear vocabulary: Show activates
        // the root and opens it, Hide closes it.
        switch (cue) {
            case HudMotionCue.Show:
                // Must run before the zero-second update: while the root is inactive the animator
                // is not isActiveAndEnabled, so the update would be skipped.
                WriteActive(Instance, ref _rootActive, true);
                Trigger("Show");
                if (_animator is not null && _animator.isActiveAndEnabled) _animator.Update(0f);
                break;
            case HudMotionCue.Hide:
                // The root is not deactivated here, so it stays active after the Hide trigger
                // fires.
                Trigger("Hide");
                break;
        }
    }
}
