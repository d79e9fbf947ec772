/*
 * Hosts the death screen's prefab instance and turns the sequence's calls into Unity UI changes.
 * The renderer only builds an attachment and hands it the dim alpha. The attachment looks up every
 * required child by path, caches the authored positions, colors and sizes, and owns a
 * HudDeathSequence that calls back into it through IHudDeathSink. Play hands a log to that
 * sequence, and Advance and SettlementDue pass through to it only while the instance is alive.
 * Most setters remember the last value they wrote and return early when nothing has changed, so
 * calling them every frame stays cheap.
 */
using System;
using DunGen;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace TelviVia.Experience.UITheme;

/// <summary>
/// Draws the player's death screen from its prefab: a terminal log, a scanned figure, a cause band and a barcode tag,
/// all driven by a <see cref="HudDeathSequence"/>.
/// </summary>
public sealed class HudDeathScreenPrefabRenderer : HudPrefabRenderer
{
    /// <summary>
    /// The stock child this screen claims in place of the game's own game-over text; entry 0 is
    /// also the name looked up under the HUD's game-over animator.
    /// </summary>
    internal static readonly string[] StockChildren = { "GameOverText" };

    /// <summary>
    /// Alpha for dimmed text, passed to each attachment and from there into its sequence.
    /// </summary>
    private readonly float _dim;

    public HudDeathScreenPrefabRenderer(IHudPrefabSource source, Func<Transform?> parent, float dim)
        : base("DeathScreen", source, parent)
    {
        _dim = dim;
    }

    internal override HudPrefabAttachment? CreateAttachment(HudPrefabBinding binding) =>
        new HudDeathScreenPrefabAttachment(binding, _dim);
}

internal sealed class HudDeathScreenPrefabAttachment : HudPrefabAttachment, IHudDeathScreenView, IHudDeathSink
{
    private const int LineCount = HudDeathLog.MaxLines;
    private const int RuleCount = 2;
    private const int TextCount = 5;
    private const int BarcodePatternCount = 8;

    /// <summary>
    /// A one-element buffer written with a length of zero, which empties a label without allocating
    /// a string.
    /// </summary>
    private static readonly char[] NoChars = new char[1];

    private readonly CanvasGroup _root;
    private readonly TMP_Text? _stockText;
    private readonly TextMeshProUGUI _prompt;
    private readonly TextMeshProUGUI _cursor;
    private readonly RectTransform _figure;
    private readonly Image _scanLine;
    private readonly Image _barcode;
    private readonly RectTransform _band;

    private readonly GameObject[] _lineNodes = new GameObject[LineCount];
    private readonly RectTransform[] _lineRects = new RectTransform[LineCount];
    private readonly TextMeshProUGUI[] _keys = new TextMeshProUGUI[LineCount];
    private readonly TextMeshProUGUI[] _valueLabels = new TextMeshProUGUI[LineCount];
    private readonly HudDecodeText[] _values = new HudDecodeText[LineCount];
    private readonly Image[] _rules = new Image[RuleCount];
    private readonly TextMeshProUGUI[] _textLabels = new TextMeshProUGUI[TextCount];
    private readonly HudDecodeText[] _texts = new HudDecodeText[TextCount];
    private readonly Sprite?[] _barcodeSprites = new Sprite?[BarcodePatternCount];

    /// <summary>
    /// Authored layout read once at bind time; the setters place every element relative to these
    /// values, so moving a child in the prefab moves it on screen.
    /// </summary>
    private readonly float[] _lineY = new float[LineCount];
    private readonly float[] _keyX = new float[LineCount];
    private readonly float[] _valueX = new float[LineCount];
    private readonly Color[] _valueColors = new Color[LineCount];
    private readonly string?[] _keyTexts = new string?[LineCount];
    /// <summary>
    /// Last-written state for each line and rule, starting unset and handed by ref to the base
    /// class's write helpers.
    /// </summary>
    private readonly int[] _lineActive = UnsetStates(LineCount);
    private readonly int[] _valueAtKey = UnsetStates(LineCount);
    private readonly Color[] _valueColorApplied = new Color[LineCount];
    /// <summary>
    /// Whether a value label may hold text; it is true at bind time so that the first HideLines
    /// also clears any text the prefab was authored with.
    /// </summary>
    private readonly bool[] _valueHeld = new bool[LineCount];
    private readonly int[] _ruleActive = UnsetStates(RuleCount);
    private readonly int[] _ruleLine = UnsetStates(RuleCount);

    private readonly HudDeathSequence _sequence;
    private readonly Color _danger;
    private readonly Color _barcodeColor;
    private readonly float _pitch;
    private readonly float _ruleOffset;
    private readonly float _cursorX;
    private readonly float _cursorY;
    private readonly float _promptX;
    private readonly float _rowHeight;
    private readonly float _figureHeight;
    private readonly float _scanY;
    private readonly float _bandAuthored;
    private HudDeathLog? _log;
    /// <summary>
    /// How many of the two rule images have been placed in the current play; HideLines resets it.
    /// </summary>
    private int _rulesShown;
    private float _bandFull;
    private Sprite? _barcodeSprite;
    /// <summary>
    /// -1 and NaN mean "not yet written"; neither matches a real value (NaN never compares equal),
    /// so the first call to each setter always writes through.
    /// </summary>
    private int _promptOn = -1;
    private int _cursorOn = -1;
    private int _cursorLine = -1;
    private int _scanOn = -1;
    private int _barcodeOn = -1;
    private int _figureRows = -1;
    private float _bandWidth = float.NaN;
    private float _barcodeAlpha = float.NaN;

    internal HudDeathScreenPrefabAttachment(HudPrefabBinding binding, float dim)
        : base(binding, HudDeathScreenPrefabRenderer.StockChildren)
    {
        _root = binding.Require<CanvasGroup>(string.Empty);
        _prompt = binding.Require<TextMeshProUGUI>("Log/Prompt");
        _cursor = binding.Require<TextMeshProUGUI>("Log/Cursor");
        for (var line = 0; line < LineCount; line++)
        {
            var path = HudPrefabContract.DeathScreenPath.Line(line);
            _lineRects[line] = binding.Require<RectTransform>(path);
            _keys[line] = binding.Require<TextMeshProUGUI>(path + "/Key");
            _valueLabels[line] = binding.Require<TextMeshProUGUI>(path + "/Value");
        }

        for (var rule = 0; rule < RuleCount; rule++)
        {
            _rules[rule] = binding.Require<Image>(HudPrefabContract.DeathScreenPath.Rule(rule));
        }

        _textLabels[0] = binding.Require<TextMeshProUGUI>("Cause/Word");
        _textLabels[1] = binding.Require<TextMeshProUGUI>("Cause/Where");
        _textLabels[2] = binding.Require<TextMeshProUGUI>("Tag/Name");
        _textLabels[3] = binding.Require<TextMeshProUGUI>("Headline");
        _textLabels[4] = binding.Require<TextMeshProUGUI>("Sub");
        _figure = binding.Require<RectTransform>("Figure");
        var art = binding.Require<RectTransform>("Figure/Art");
        _scanLine = binding.Require<Image>("Figure/ScanLine");
        _barcode = binding.Require<Image>("Tag/Barcode");
        _band = binding.Require<RectTransform>("Band");
        for (var pattern = 0; pattern < BarcodePatternCount; pattern++)
        {
            _barcodeSprites[pattern] = SpriteOf(binding.Require<Image>(HudPrefabContract.DeathScreenPath.BarcodeSprite(pattern)));
        }
        // When any required child is missing, the constructor stops here and leaves the caches and
        // the sequence unset.
        if (binding.Failures != null)
        {
            return;
        }

        _stockText = StockText();
        for (var line = 0; line < LineCount; line++)
        {
            _lineNodes[line] = _lineRects[line].gameObject;
            _lineY[line] = _lineRects[line].anchoredPosition.y;
            _keyX[line] = _keys[line].rectTransform.anchoredPosition.x;
            _valueX[line] = _valueLabels[line].rectTransform.anchoredPosition.x;
            _valueColors[line] = _valueLabels[line].color;
            _valueColorApplied[line] = UnsetColor;
            _valueHeld[line] = true;
            _values[line] = new HudDecodeText(_valueLabels[line]);
        }
        for (var text = 0; text < TextCount; text++)
        {
            _texts[text] = new HudDecodeText(_textLabels[text]);
        }
        // The danger color is whatever color the cause word label was authored with.
        _danger = _textLabels[0].color;
        _barcodeColor = _barcode.color;
        _pitch = _lineY[0] - _lineY[1];
        _ruleOffset = _rules[0].rectTransform.anchoredPosition.y - _lineY[1];
        _cursorX = _cursor.rectTransform.anchoredPosition.x;
        _cursorY = _cursor.rectTransform.anchoredPosition.y;
        _promptX = _prompt.rectTransform.anchoredPosition.x;
        // The height of one of the figure's 52 art rows, including the art's vertical scale.
        _rowHeight = art.rect.height * art.localScale.y / HudDeathSequence.FigureRows;
        _figureHeight = _figure.sizeDelta.y;
        _scanY = _scanLine.rectTransform.anchoredPosition.y;
        _bandAuthored = _band.sizeDelta.x;
        _sequence = new HudDeathSequence(this, dim);
    }

    public bool StockTextShowing => _stockText != null && _stockText.enabled;

    public bool StockClaimed => HoldsStock(HudDeathScreenPrefabRenderer.StockChildren[0]);

    public bool InstanceAlive => Alive;

    public void Play(HudDeathLog log, int seed)
    {
        if (!Alive || log == null)
        {
            return;
        }
        _log = log;
        // The full band width is measured again at every play, so a layer resized between deaths
        // is picked up.
        _bandFull = LayerWidth();
        _sequence.Play(log, seed);
    }

    public bool Advance(float t) => Alive && _sequence.Advance(t);

    public bool SettlementDue(float t) => Alive && _sequence.SettlementDue(t);

    protected override void Drive(HudMotionCue cue)
    {
    }

    public void SetRootAlpha(float alpha)
    {
        WriteAlpha(_root, alpha);
    }

    public void SetFigureRows(int rows)
    {
        if (rows == _figureRows || !Alive)
        {
            return;
        }
        _figureRows = rows;
        var height = rows * _rowHeight;
        var size = _figure.sizeDelta;
        size.y = height;
        _figure.sizeDelta = size;
        var scan = _scanLine.rectTransform;
        var position = scan.anchoredPosition;
        position.y = _scanY + _figureHeight - height;
        scan.anchoredPosition = position;
        WriteEnabled(_scanLine, ref _scanOn, rows > 0 && rows < HudDeathSequence.FigureRows);
    }

    public void SetBandOpen(float open)
    {
        // open runs from 0 to 1 on the sequence's eased curve, so the band grows from nothing to
        // the full layer width.
        var width = open * _bandFull;
        if (width == _bandWidth || !Alive)
        {
            return;
        }
        _bandWidth = width;
        var size = _band.sizeDelta;
        size.x = width;
        _band.sizeDelta = size;
    }

    public void BeginLine(int line)
    {
        var log = _log;
        // The uint cast also rejects negative line numbers.
        if ((uint)line >= (uint)LineCount || log == null || !Alive)
        {
            return;
        }
        WriteText(_keys[line], ref _keyTexts[line], log.Key(line));
        var atKeyColumn = log.ValueAtKeyColumn(line) ? 1 : 0;
        // The value label moves only when its column choice changes; at the key column it takes
        // the key's x.
        if (atKeyColumn != _valueAtKey[line])
        {
            _valueAtKey[line] = atKeyColumn;
            var value = _valueLabels[line].rectTransform;
            var position = value.anchoredPosition;
            position.x = atKeyColumn == 1 ? _keyX[line] : _valueX[line];
            value.anchoredPosition = position;
        }
        WriteColor(_valueLabels[line], ref _valueColorApplied[line],
            log.IsDanger(line) ? _danger : _valueColors[line]);
        // The log's two rule lines take the two rule images in the order they begin.
        if (log.Kind(line) == HudDeathLineKind.Rule && _rulesShown < RuleCount)
        {
            var slot = _rulesShown++;
            // A rule is repositioned only when its assigned line changes, e.g. when a different
            // item count moves the second rule to another line.
            if (_ruleLine[slot] != line)
            {
                _ruleLine[slot] = line;
                var rule = _rules[slot].rectTransform;
                var position = rule.anchoredPosition;
                position.y = _lineY[line] + _ruleOffset;
                rule.anchoredPosition = position;
            }
            WriteActive(_rules[slot].gameObject, ref _ruleActive[slot], true);
        }
        // The prompt shows over an empty log and goes away once the header line starts.
        if (line == 0)
        {
            WriteEnabled(_prompt, ref _promptOn, false);
        }
        WriteActive(_lineNodes[line], ref _lineActive[line], true);
    }

    public void HideLines()
    {
        if (!Alive)
        {
            return;
        }
        // Hides every line and empties any value written since the last hide; resetting
        // _rulesShown makes the next play assign rules from the first image again.
        for (var line = 0; line < LineCount; line++)
        {
            WriteActive(_lineNodes[line], ref _lineActive[line], false);
            if (_valueHeld[line])
            {
                _valueHeld[line] = false;
                _valueLabels[line].SetCharArray(NoChars, 0, 0);
            }
        }
        for (var rule = 0; rule < RuleCount; rule++)
        {
            WriteActive(_rules[rule].gameObject, ref _ruleActive[rule], false);
        }
        _rulesShown = 0;
        WriteEnabled(_prompt, ref _promptOn, true);
    }

    public void WriteLine(int line, HudDecodeLine value)
    {
        if ((uint)line >= (uint)LineCount || !Alive)
        {
            return;
        }
        // Marks the label as holding text so the next HideLines empties it.
        _valueHeld[line] = true;
        _values[line].Write(value);
    }

    public void WriteText(HudDeathText slot, HudDecodeLine text)
    {
        if ((uint)slot >= (uint)TextCount || !Alive)
        {
            return;
        }
        _texts[(int)slot].Write(text);
    }

    public void SetBarcode(int pattern, float alpha)
    {
        if (!Alive)
        {
            return;
        }
        // Any pattern outside 0..7, such as the sequence's -1 before the tag appears, hides the
        // barcode.
        var show = (uint)pattern < (uint)BarcodePatternCount;
        if (show)
        {
            var sprite = _barcodeSprites[pattern];
            if (!ReferenceEquals(sprite, _barcodeSprite))
            {
                _barcodeSprite = sprite;
                _barcode.sprite = sprite;
            }
            if (alpha != _barcodeAlpha)
            {
                _barcodeAlpha = alpha;
                // The alpha is applied over the authored barcode color, so the hue is kept.
                var color = _barcodeColor;
                color.a = alpha;
                _barcode.color = color;
            }
        }
        WriteEnabled(_barcode, ref _barcodeOn, show);
    }

    public void SetCursor(int line, bool visible)
    {
        if (!Alive)
        {
            return;
        }
        if (line != _cursorLine)
        {
            _cursorLine = line;
            var rect = _cursor.rectTransform;
            var position = rect.anchoredPosition;
            position.x = line == 0 ? _cursorX : _promptX;
            position.y = _cursorY - line * _pitch;
            rect.anchoredPosition = position;
        }
        WriteEnabled(_cursor, ref _cursorOn, visible);
    }


    /// <summary>The band's open width: the width of the layer holding the instance, in the band's own scale, or the
    /// authored width when there is no such layer.</summary>
    private float LayerWidth()
    {
        // The layer is the instance's grandparent. Its width is converted into the band's own
        // units by the ratio of world scales, e.g. a 1920-wide layer at scale 0.5 with the band at
        // scale 1 gives 960. The !(> 0) test also rejects a NaN scale.
        var instance = Instance.transform.parent;
        var layer = instance != null ? instance.parent as RectTransform : null;
        var wordScale = _band.lossyScale.x;
        return layer == null || !(wordScale > 0f)
            ? _bandAuthored
            : layer.rect.width * layer.lossyScale.x / wordScale;
    }

    /// <summary>
    /// Finds the game's own game-over text under the HUD manager's game-over animator, returning
    /// null if any step along the way is missing.
    /// </summary>
    private static TMP_Text? StockText()
    {
        var hud = HUDManager.Instance;
        var animator = hud != null ? hud.gameOverAnimator : null;
        var child = animator != null ? animator.transform.Find(HudDeathScreenPrefabRenderer.StockChildren[0]) : null;
        return child != null ? child.GetComponent<TMP_Text>() : null;
    }

    private static Sprite? SpriteOf(Image? image) => image != null ? image.sprite : null;
}
