/*
 * Shows up to twelve control-tip lines and a cursor with a hold fill and tip text from a bound
 * prefab, writing only changed values. It caches how many text lines each tip wraps to until that
 * tip's text changes. HudCriticalPrompt is a separate static tally of named owners that raises
 * Changed only when the first owner arrives or the last one leaves.
 */
namespace TelviVia.Experience.UITheme;

using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Focus tips and contextual cursor.</summary>
public sealed class HudControlTipsPrefabRenderer : HudPrefabRenderer
{
    /// <summary>
    /// Binds the prefab named ControlTips under the transform the callback supplies; each binding
    /// becomes a HudControlTipsPrefabAttachment.
    /// </summary>
    public HudControlTipsPrefabRenderer(
        IHudPrefabSource source,
        Func<Transform> parent)
        : base("ControlTips", source, parent)
    {
    }

    internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
        => new HudControlTipsPrefabAttachment(binding);
}

internal sealed class HudControlTipsPrefabAttachment : HudPrefabAttachment, IHudControlTipsView
{
    private const int LineCount = 12;
    private readonly GameObject[] _lines = new GameObject[LineCount];
    private readonly CanvasGroup[] _lineGroups = new CanvasGroup[LineCount];
    private readonly TextMeshProUGUI[] _lineTexts = new TextMeshProUGUI[LineCount];
    private readonly RectTransform _cursor;
    private readonly CanvasGroup _cursorGroup;
    private readonly Image _hold;
    private readonly TextMeshProUGUI _cursorText;
    private readonly int[] _active = UnsetStates(LineCount);
    private readonly string[] _texts = new string[LineCount];
    /// <summary>
    /// Cached wrapped line count per tip; 0 means not yet measured.
    /// </summary>
    private readonly int[] _rows = new int[LineCount];
    /// <summary>
    /// NaN never equals a coordinate, so the first finite point always counts as different and is
    /// written.
    /// </summary>
    private Vector2 _point = new(float.NaN, float.NaN);
    private string _cursorTip;
    private float _holdFill = float.NaN;

    internal HudControlTipsPrefabAttachment(HudPrefabBinding binding)
        : base(binding)
    {
        binding.Require<RectTransform>("Lines");
        binding.Require<VerticalLayoutGroup>("Lines");
        for (var i = 0; i < LineCount; i++)
        {
            var row = HudPrefabContract.ControlTipsPath.Line(i);
            var instance = binding.Require<RectTransform>(row);
            _lines[i] = instance != null ? instance.gameObject : null;
            _lineGroups[i] = binding.Require<CanvasGroup>(row);
            _lineTexts[i] = binding.RequireText(row + "/Text");
        }
        _cursor = binding.Require<RectTransform>("Cursor");
        _cursorGroup = binding.Require<CanvasGroup>("Cursor");
        binding.Require<Image>("Cursor/Ring");
        _hold = binding.Require<Image>("Cursor/Hold");
        _cursorText = binding.RequireText("Cursor/Text");
    }

    public void SetLine(int index, string text, float alpha, bool active)
    {
        if ((uint)index >= LineCount || !Alive)
        {
            return;
        }
        WriteActive(_lines[index], ref _active[index], active);
        // New text clears the cached count so LineRows measures again; the alpha is written after
        // the text.
        if (WriteText(_lineTexts[index], ref _texts[index], text))
        {
            _rows[index] = 0;
        }
        WriteAlpha(_lineGroups[index], alpha);
    }

    public void SetCursor(bool visible, Vector2 point, float hold, string text)
    {
        if (!Alive)
        {
            return;
        }
        WriteAlpha(_cursorGroup, visible ? 1.0f : 0.0f);
        if (point.x != _point.x || point.y != _point.y)
        {
            // Non-finite points are dropped and the cursor keeps its last position.
            if (Finite(point.x) && Finite(point.y))
            {
                _point = point;
                _cursor.anchoredPosition = point;
            }
        }
        WriteFill(_hold, ref _holdFill, hold);
        WriteText(_cursorText, ref _cursorTip, text);
    }

    public int LineRows(int index)
    {
        // Lines that are not currently active report 0 rows.
        if ((uint)index >= LineCount || !Alive || _active[index] != 1)
        {
            return 0;
        }
        var cached = _rows[index];
        if (cached > 0)
        {
            return cached;
        }
        var text = _lineTexts[index];
        // Forces TextMeshPro to lay out now, even while inactive, so textInfo holds the current
        // line count. A count of 0 or 1, or missing info, counts as one row, and that value is
        // cached.
        text.ForceMeshUpdate(ignoreActiveState: true);
        var info = text.textInfo;
        cached = info != null && info.lineCount > 1 ? info.lineCount : 1;
        _rows[index] = cached;
        return cached;
    }

    /// <summary>
    /// No motion cues are animated for tips.
    /// </summary>
    protected override void Drive(HudMotionCue cue)
    {
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

/// <summary>True while at least one owner holds a critical prompt.</summary>
public static class HudCriticalPrompt
{
    /// <summary>
    /// Ordinal set of owner names: one entry per owner, however often it begins.
    /// </summary>
    private static readonly HashSet<string> Owners = new(StringComparer.Ordinal);

    /// <summary>Raised when the prompt turns active or inactive.</summary>
    internal static event Action Changed;

    public static bool Active => Owners.Count > 0;

    /// <summary>Marks a critical risk; one owner may request it repeatedly.</summary>
    public static void Begin(string owner)
    {
        // Empty names and repeat begins are ignored; Changed fires only on the change from 0
        // owners to 1.
        if (string.IsNullOrEmpty(owner) || !Owners.Add(owner))
        {
            return;
        }
        if (Owners.Count == 1)
        {
            RaiseChanged();
        }
    }

    /// <summary>Clears one owner's risk without disturbing other owners.</summary>
    public static void End(string owner)
    {
        // Unknown owners are ignored; Changed fires only when the last owner leaves.
        if (string.IsNullOrEmpty(owner) || !Owners.Remove(owner))
        {
            return;
        }
        if (Owners.Count == 0)
        {
            RaiseChanged();
        }
    }

    /// <summary>Clears all risks.</summary>
    internal static void Clear()
    {
        // With no owners there is nothing to clear and no event is raised.
        if (Owners.Count == 0)
        {
            return;
        }
        Owners.Clear();
        RaiseChanged();
    }

    private static void RaiseChanged()
    {
        var handlers = Changed;
        if (handlers == null)
        {
            return;
        }
        // Each handler runs separately and its exceptions are swallowed, so one failing handler
        // never stops the rest.
        foreach (var handler in handlers.GetInvocationList())
        {
            try
            {
                ((Action)handler)();
            }
            catch (Exception)
            {
            }
        }
    }
}
