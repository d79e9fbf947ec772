/*
 * Quota banner adapter. The renderer binds it to a prefab whose root must carry a CanvasGroup and
 * whose DaysLeft and NewQuota panels carry their layout and text nodes, and it hides the stock
 * DaysLeft, MetQuota and NewQuota nodes under the surface root. The instance starts inactive; the
 * first Show or Advance cue activates it, replays the remembered Urgent flag and then fires the
 * matching trigger. Setters go through the base writers, so a repeated value costs nothing.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// The quota banners (days left, new quota, overtime, quota met) drawn by a pack prefab.
/// </summary>
public sealed class HudQuotaBannersPrefabRenderer : HudPrefabRenderer
{
    public HudQuotaBannersPrefabRenderer(IHudPrefabSource source, Func<Transform> parent) : base("QuotaBanners", source, parent)
    {
    }

    internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding) => new HudQuotaBannersPrefabAttachment(binding);
}

internal sealed class HudQuotaBannersPrefabAttachment : HudPrefabAttachment, IHudQuotaBannersView
{
    private static readonly string[] StockPanels = { "DaysLeft", "MetQuota", "NewQuota" };

    private readonly Animator _animator;
    private readonly TextMeshProUGUI _daysValue;
    private readonly TextMeshProUGUI _daysLabel;
    private readonly TextMeshProUGUI _quotaLabel;
    private readonly TextMeshProUGUI _quotaValue;
    private readonly TextMeshProUGUI _overtime;
    private readonly GameObject? _met;
    private string? _overtimeText;
    private string? _daysValueText;
    private string? _daysLabelText;
    private string? _quotaLabelText;
    private string? _quotaValueText;
    /// <summary>
    /// -1 means nothing has been written yet, so the first write of each always goes through.
    /// </summary>
    private int _overtimeActive = -1, _metActive = -1, _urgent = -1, _rootActive = -1;

    internal HudQuotaBannersPrefabAttachment(HudPrefabBinding binding) : base(binding, StockPanels)
    {
        binding.Require<CanvasGroup>(string.Empty);
        // Read directly, because the base constructor already recorded a failure if the root lacks
        // an Animator.
        _animator = binding.Instance.GetComponent<Animator>();
        binding.Require<RectTransform>("DaysLeft");
        binding.Require<CanvasGroup>("DaysLeft");
        binding.Require<VerticalLayoutGroup>("DaysLeft");
        binding.Require<RectTransform>("NewQuota");
        binding.Require<CanvasGroup>("NewQuota");
        binding.Require<VerticalLayoutGroup>("NewQuota");
        _daysValue = binding.RequireText("DaysLeft/Value");
        _daysLabel = binding.RequireText("DaysLeft/Label");
        _quotaLabel = binding.RequireText("NewQuota/Label");
        _quotaValue = binding.RequireText("NewQuota/Value");
        _overtime = binding.RequireText("NewQuota/Overtime");
        var met = binding.RequireText("NewQuota/Met");
        _met = met != null ? met.gameObject : null;
        // Starts hidden, which leaves _rootActive at 0 so the first opening cue knows to activate
        // it.
        WriteActive(Instance, ref _rootActive, false);
    }

    public void SetDaysLeft(string value, string label)
    {
        WriteText(_daysValue, ref _daysValueText, value);
        WriteText(_daysLabel, ref _daysLabelText, label);
    }

    /// <summary>
    /// The state is stored even when SetBool fails on the inactive animator, so Drive can replay it
    /// once the root is active.
    /// </summary>
    public void SetUrgent(bool urgent)
    {
        var state = urgent ? 1 : 0;
        if (!Alive || _urgent == state)
            return;
        _urgent = state;
        SetBool("Urgent", urgent);
    }

    public void SetNewQuota(string label, string value)
    {
        WriteText(_quotaLabel, ref _quotaLabelText, label);
        WriteText(_quotaValue, ref _quotaValueText, value);
    }

    /// <summary>The overtime line; its node is hidden while the text is empty.</summary>
    public void SetOvertime(string text)
    {
        WriteText(_overtime, ref _overtimeText, text);
        // Empty or null text hides the node: SetOvertime("") deactivates it, and any other text
        // shows it.
        WriteActive(_overtime != null ? _overtime.gameObject : null, ref _overtimeActive, !string.IsNullOrEmpty(text));
    }

    public void SetMet(bool shown) => WriteActive(_met, ref _metActive, shown);

    protected override void Drive(HudMotionCue cue)
    {
        var opening = cue == HudMotionCue.Show || cue == HudMotionCue.Advance;
        // The root is activated only once; Hide just fires its trigger and never deactivates the
        // root.
        if (opening && _rootActive == 0)
        {
            WriteActive(Instance, ref _rootActive, true);
            // A negative _urgent means SetUrgent was never called, so no value is forced.
            if (_urgent >= 0)
                SetBool("Urgent", _urgent != 0);
        }
        switch (cue)
        {
            case HudMotionCue.Show:
                Trigger("Show");
                break;
            case HudMotionCue.Advance:
                Trigger("Advance");
                break;
            case HudMotionCue.Hide:
                Trigger("Hide");
                break;
        }
        // A zero-length update evaluates the animator now, with the trigger just set, rather than
        // at its next regular update.
        if (opening && _animator is not null && _animator.isActiveAndEnabled)
            _animator.Update(0f);
    }
}
