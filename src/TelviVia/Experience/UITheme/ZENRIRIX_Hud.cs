/*
 * Holds value records for the compass scan display, the round-end footer and sale rows,
 * process-wide presentation preferences, and the quota-banner renderer with its attachment. The
 * renderer builds a new attachment from each binding. The attachment claims the three stock banner
 * plates, caches every text, active and urgent write so a repeated value does nothing, and keeps
 * its instance switched off until a Show or Advance cue. KeepHidden drives the round-end hide and
 * switches the instance off once its root rests hidden; the next Show or Advance switches it back
 * on.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// One scanned node on the compass display: its rect, the header and sub strings with their accent
/// run, a barcode, whether it was visible or merged, and how far off it reads.
/// </summary>
public readonly struct HudScanNode
{
    public HudScanNode(Vector2 centre, Vector2 size, string header, int headerTail, string sub,
        int accentStart, int accentEnd, int barcode, bool visible, bool merged, float distance)
    {
        Centre = centre;
        Size = size;
        Header = header;
        HeaderTail = headerTail;
        Sub = sub;
        AccentStart = accentStart;
        AccentEnd = accentEnd;
        Barcode = barcode;
        Visible = visible;
        Merged = merged;
        Distance = distance;
    }

    public Vector2 Centre { get; }
    public Vector2 Size { get; }
    public string Header { get; }
    public int HeaderTail { get; }
    public string Sub { get; }
    public int AccentStart { get; }
    public int AccentEnd { get; }
    public int Barcode { get; }
    public bool Visible { get; }
    public bool Merged { get; }
    public float Distance { get; }
}

/// <summary>
/// One reading the compass display holds: a point, its name and sub strings with their accent run,
/// a barcode, an alpha, and whether it is pinned to the edge at an angle.
/// </summary>
public readonly struct HudScanPin
{
    public const int MaxCount = 4;

    public HudScanPin(Vector2 point, string name, string sub, int accentStart, int accentEnd, int barcode,
        float alpha, bool edge, float angle)
    {
        Point = point;
        Name = name;
        Sub = sub;
        AccentStart = accentStart;
        AccentEnd = accentEnd;
        Barcode = barcode;
        Alpha = alpha;
        Edge = edge;
        Angle = angle;
    }

    public Vector2 Point { get; }
    public string Name { get; }
    public string Sub { get; }
    public int AccentStart { get; }
    public int AccentEnd { get; }
    public int Barcode { get; }
    public float Alpha { get; }
    public bool Edge { get; }
    public float Angle { get; }
}

/// <summary>
/// One cell of the round-end footer strip: its label, value and qualifier, whether it is a grade
/// row, and the tone it is drawn in.
/// </summary>
public readonly struct HudRoundEndFooterCell
{
    public readonly string Label;
    public readonly string Value;
    public readonly string Qualifier;
    public readonly bool IsGrade;
    public readonly HudRoundEndCellTone Tone;

    // Defaults the tone to Ink.
    public HudRoundEndFooterCell(string label, string value, string qualifier, bool isGrade) : this(label, value, qualifier, isGrade, HudRoundEndCellTone.Ink) { }

    public HudRoundEndFooterCell(string label, string value, string qualifier, bool isGrade, HudRoundEndCellTone tone)
    {
        Label = label;
        Value = value;
        Qualifier = qualifier;
        IsGrade = isGrade;
        Tone = tone;
    }
}

/// <summary>
/// One sale line: a name and its value column.
/// </summary>
public readonly struct HudDeskSaleRow
{
    public readonly string Name;
    public readonly string Value;

    public HudDeskSaleRow(string name, string value)
    {
        Name = name;
        Value = value;
    }
}

/// <summary>
/// Process-wide presentation preferences: reduced motion and the clip for an objective cue.
/// </summary>
public static class HudPresentationPreferences
{
    public static bool ReduceMotion { get; set; }

    // Resolves the audio clip for an objective cue.
    public static System.Func<HudObjectiveCue, AudioClip> ObjectiveClip { get; set; }
}

/// <summary>
/// Renders the quota banners (days left, quota met, new quota) from a themed prefab.
/// </summary>
public sealed class HudQuotaBannersPrefabRenderer : HudPrefabRenderer
{
    public HudQuotaBannersPrefabRenderer(IHudPrefabSource source, Func<Transform> parent)
        : base("QuotaBanners", source, parent)
    {
    }

    /// <summary>
    /// Each binding yields a fresh attachment.
    /// </summary>
    internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding) =>
        new HudQuotaBannersPrefabAttachment(binding);
}

// The stock claim is the three plates rather than a group: DaysLeft, MetQuota and NewQuota.
internal sealed class HudQuotaBannersPrefabAttachment : HudPrefabAttachment, IHudQuotaBannersView
{
    /// <summary>
    /// Claimed by path through the base class; a plate missing from the stock layout is left
    /// untouched, and MetQuota is claimed without any binding lookup here.
    /// </summary>
    static readonly string[] StockPanels = { "DaysLeft", "MetQuota", "NewQuota" };

    /// <summary>
    /// A second handle to the root Animator, read with GetComponent; it is null when the instance
    /// has none.
    /// </summary>
    readonly Animator _animator;
    readonly CanvasGroup _rootGroup;
    readonly TextMeshProUGUI _daysValue;
    readonly TextMeshProUGUI _daysLabel;
    readonly TextMeshProUGUI _quotaLabel;
    readonly TextMeshProUGUI _quotaValue;
    readonly TextMeshProUGUI _overtime;
    readonly GameObject _met;
    string _daysValueText;
    string _daysLabelText;
    string _quotaLabelText;
    string _quotaValueText;
    string _overtimeText;
    /// <summary>
    /// -1 means nothing written yet, so the first write of either value lands.
    /// </summary>
    int _overtimeActive = -1;
    int _metActive = -1;
    int _urgent = -1;
    /// <summary>
    /// 0 means this attachment switched the instance off; KeepHidden and Drive test for exactly
    /// that value.
    /// </summary>
    int _rootActive = -1;

    internal HudQuotaBannersPrefabAttachment(HudPrefabBinding binding)
        : base(binding, StockPanels)
    {
        _rootGroup = binding.Require<CanvasGroup>();
        _animator = binding.Instance.GetComponent<Animator>();
        // Keeps the machine's state while the instance is switched off.
        if (_animator != null) _animator.keepAnimatorStateOnDisable = true;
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
        // The met marker is toggled as a whole object rather than through its text.
        _met = met != null ? met.gameObject : null;
        // Idle until the first cue: a freshly bound instance stays off the screen.
        WriteActive(Instance, ref _rootActive, false);
    }

    public void SetDaysLeft(string value, string label)
    {
        WriteText(_daysValue, ref _daysValueText, value);
        WriteText(_daysLabel, ref _daysLabelText, label);
    }

    public void SetUrgent(bool urgent)
    {
        int value = urgent ? 1 : 0;
        // The cached value is kept even when SetBool declines, so Drive can apply it again once
        // the instance comes back on.
        if (!Alive || _urgent == value) return;
        _urgent = value;
        SetBool("Urgent", urgent);
    }

    public void SetNewQuota(string label, string value)
    {
        WriteText(_quotaLabel, ref _quotaLabelText, label);
        WriteText(_quotaValue, ref _quotaValueText, value);
    }

    public void SetOvertime(string text)
    {
        WriteText(_overtime, ref _overtimeText, text);
        // Shown only for non-empty text; an empty or null string hides the overtime line.
        WriteActive(_overtime != null ? _overtime.gameObject : null,
            ref _overtimeActive, !string.IsNullOrEmpty(text));
    }

    public void SetMet(bool shown)
    {
        WriteActive(_met, ref _metActive, shown);
    }

    // Settles the round-end hide through HudPrefabAttachment.KeepRootHidden and switches the
    // instance off once its root rests hidden.
    internal HudRoundEndHold KeepHidden()
    {
        // An instance already switched off has nothing to hide; both -1 and 1 go on to settle.
        if (!Alive || _rootActive == 0) return HudRoundEndHold.None;
        var held = KeepRootHidden(_rootGroup);
        // Settling is checked on the same call, so a zeroed root with no animator is switched off
        // at once.
        if (RootSettledHidden(_rootGroup))
            WriteActive(Instance, ref _rootActive, false);
        return held;
    }

    protected override void Drive(HudMotionCue cue)
    {
        bool frame = cue == HudMotionCue.Show || cue == HudMotionCue.Advance;
        // A switched-off instance comes back on for a Show or Advance, with the cached urgent
        // state restored before the cue drives a transition.
        if (frame && _rootActive == 0)
        {
            WriteActive(Instance, ref _rootActive, true);
            // -1 means urgency was never set, so nothing is restored.
            if (_urgent >= 0) SetBool("Urgent", _urgent != 0);
        }
        // Any other cue fires no trigger.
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
        // Samples the triggered state on this frame for a Show or Advance.
        if (frame && _animator != null && _animator.isActiveAndEnabled)
            _animator.Update(0f);
    }
}
