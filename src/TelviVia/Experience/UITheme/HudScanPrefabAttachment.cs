/*
 * Draws a scan overlay from a bound prefab, advanced by one call per frame. The setters only
 * record node, pin, threat, total and sweep values, mark text dirty or queue packed appear, hide
 * and cut cues. Advance(now) then plays the queued cues in order and draws every visible node and
 * pin. It sorts node tags nearest first, hands changed boxes to the shared tag layout, and steps
 * the quota total's show and hide animation. The constructor binds every child by path and builds
 * the decode buffers. Each Unity write is compared against a cached last value, and NaN or unset
 * caches force the first write through.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Experience.Fonts;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Nodes fill tag slots 0 to 15 and pins fill slots 16 to 19. Each slot's per-tag arrays are
    /// indexed by that slot, so a slot t of NodeCount or more is pin t - NodeCount, which LayOut
    /// relies on when it picks an anchor.
    /// </summary>
    internal sealed class HudScanPrefabAttachment : HudPrefabAttachment, IHudScanView
    {
        // The draw loop runs every frame, so every per-child write is gated on change (PERF-6).
        private const int NodeCount = 16;
        private const int PinCount = 4;
        private const int TagCount = NodeCount + PinCount;
        private const int SubLines = 4;
        private const int NameGlyphs = 32;
        private const int SubLineGlyphs = 32;
        private const int TotalGlyphs = 40;
        /// <summary>
        /// A cue packs the node index above the low two bits and the kind into them: HideNode(5)
        /// stores (5 &lt;&lt; 2) | 1 = 21, and Advance reads it back as node 21 &gt;&gt; 2 = 5 and
        /// kind 21 &amp; 3 = 1. The capacity allows four cues per node between two Advance calls.
        /// </summary>
        private const int CueCapacity = NodeCount * 4;
        private const int CueShift = 2;
        private const int CueKindMask = 3;
        private const int AppearCue = 0;
        private const int HideCue = 1;
        private const int CutCue = 2;

        /// <summary>
        /// Every tag-space pixel constant is multiplied by this factor before use, and it is also
        /// passed to the layout. For example, one text line's pitch is 21 * 0.46875 = 9.84375 and
        /// the barcode gap is 5 * 0.46875 = 2.34375.
        /// </summary>
        private const float TagPixel = 0.46875f;
        private const float LinePitchPx = 21f;
        private const float TickLeadPx = 7f;
        private const float TickTopPx = 16f;
        private const float BarcodeGapPx = 5f;
        private const float PinBracketPx = 28f;
        private const float PinDotPx = 4f;
        private const float EdgeTagReachPx = 24f;
        private const float TagInsetPx = 4f;
        /// <summary>
        /// A cosine of the aim angle above 0.5 or below -0.5 (within 60 degrees of horizontal) puts
        /// an edge tag beside the point. Any other angle puts it above or below the point, centred.
        /// </summary>
        private const float EdgeSideCos = 0.5f;
        private const float InkDim = 0.55f;
        private const float SubAlpha = 0.85f;
        /// <summary>
        /// The total decodes through steps 1 to 5 while showing and then settles. While hiding it
        /// scrambles with the step capped at 2, fading over 0.1 s, and its rules widen over 0.15 s
        /// on show.
        /// </summary>
        private const int FirstLockStep = 1;
        private const int TotalLastLockStep = 5;
        private const float TotalWipeSeconds = 0.15f;
        private const float TotalHideSeconds = 0.1f;
        private const int TotalHideLastStep = 2;
        /// <summary>
        /// _totalCue holds a requested motion until the next AdvanceTotal consumes it, and
        /// _totalMotion is the motion currently being played from _totalStart.
        /// </summary>
        private enum TotalMotion : int
        {
            Rest,
            Show,
            Hide,
        }
        private const int TotalSeed = 1013904242;
        private const int ScrapClass = 0;
        /// <summary>
        /// Sizes are scaled by the root height over 1080, so on a 2160-high panel the 1.5 px sweep
        /// stroke becomes 3 and the 3 px bar gap becomes 6.
        /// </summary>
        private const float ReferenceHeight = 1080f;
        private const float SweepStrokePx = 1.5f;
        private const float SweepFeatherPx = 1f;
        private const float SweepOvershoot = 1.05f;
        private const float SweepPeakAlpha = 0.6f;
        private const float BarHeightPx = 1f;
        private const float BarGapPx = 3f;
        private const float BarTrackAlpha = 0.2f;
        private const string SweepName = "Sweep";
        private const string BarName = "QuotaBar";
        private const string BarFillName = "Fill";

        /// <summary>
        /// Indexed by node class. SetNodeClass rejects classes outside this array, and ClassColour
        /// falls back to the ink colour for any index outside it.
        /// </summary>
        private readonly Color[] _classColours;
        private readonly Color _ink;
        /// <summary>
        /// The ink colour packed as 0xRRGGBB by Rgb, used for the dimmed runs of every sub line.
        /// </summary>
        private readonly int _inkRgb;
        private readonly RectTransform _root;

        // Written by the cue calls, read by the next Advance. Cues never touch the clock on their own.
        private readonly int[] _cues = new int[CueCapacity];
        private int _cueCount;

        // Bound once in the constructor.
        private readonly GameObject[] _nodeObjects = new GameObject[NodeCount];
        private readonly RectTransform[] _nodeRects = new RectTransform[NodeCount];
        private readonly RectTransform[] _boxes = new RectTransform[NodeCount];
        private readonly CanvasGroup[] _boxGroups = new CanvasGroup[NodeCount];
        private readonly GameObject[] _threatObjects = new GameObject[NodeCount];
        private readonly CanvasGroup[] _threatGroups = new CanvasGroup[NodeCount];
        private readonly Sprite[] _barcodeSprites = new Sprite[8];
        private readonly RectTransform[] _tagRects = new RectTransform[TagCount];
        private readonly CanvasGroup[] _tagGroups = new CanvasGroup[TagCount];
        private readonly TextMeshProUGUI[] _names = new TextMeshProUGUI[TagCount];
        private readonly TextMeshProUGUI[] _subs = new TextMeshProUGUI[TagCount];
        private readonly Image[] _ticks = new Image[TagCount];
        private readonly RectTransform[] _tickRects = new RectTransform[TagCount];
        private readonly Image[] _barcodes = new Image[TagCount];
        private readonly RectTransform[] _barcodeRects = new RectTransform[TagCount];
        private readonly Vector2[] _tagAnchors = new Vector2[TagCount];
        private readonly Vector2[] _tagCorners = new Vector2[TagCount];
        private readonly Vector2[] _tickAnchors = new Vector2[TagCount];
        private readonly Vector2[] _tickCorners = new Vector2[TagCount];
        private readonly Vector2[] _barcodeAnchors = new Vector2[TagCount];
        private readonly Vector2[] _barcodeCorners = new Vector2[TagCount];
        private readonly Color[] _barcodeColours = new Color[TagCount];

        private readonly HudDecodeLine[] _nameLines = new HudDecodeLine[TagCount];
        private readonly HudDecodeText[] _nameTexts = new HudDecodeText[TagCount];
        /// <summary>
        /// Flattened: line l of tag t lives at t * SubLines + l. _subVersions keeps the last
        /// Version seen for each line, so DrawText knows when the joined text must be rebuilt.
        /// </summary>
        private readonly HudDecodeLine[] _subLines = new HudDecodeLine[TagCount * SubLines];
        private readonly int[] _subVersions = new int[TagCount * SubLines];
        /// <summary>
        /// Per-tag joined buffer, sized by JoinedCapacity so all lines plus separators fit.
        /// WriteSub passes it to TextMeshPro with an explicit length instead of building strings.
        /// </summary>
        private readonly char[][] _subChars = new char[TagCount][];
        private readonly int[] _subLineCounts = new int[TagCount];
        /// <summary>
        /// Set by Rebuild so the next DrawText rejoins the sub text even if no line's Version
        /// moved.
        /// </summary>
        private readonly bool[] _subStale = new bool[TagCount];
        private readonly bool[] _textDirty = new bool[TagCount];
        /// <summary>
        /// Per-tag scramble seed derived from the header in Rebuild. It feeds the name, each sub
        /// line (through a further hash) and the barcode swap sequence.
        /// </summary>
        private readonly int[] _seeds = new int[TagCount];
        private readonly Vector2[] _tagSizes = new Vector2[TagCount];
        // Per-child redraw guards, keyed by child; NaN / UnsetState is the unwritten sentinel (PERF-6).
        private readonly int[] _textPhases = UnsetStates(TagCount);
        private readonly int[] _textSteps = UnsetStates(TagCount);
        private readonly Color[] _tickColours = new Color[TagCount];
        private readonly int[] _tickOn = UnsetStates(TagCount);
        private readonly int[] _barcodeOn = UnsetStates(TagCount);
        private readonly int[] _barcodeShown = UnsetStates(TagCount);
        private readonly float[] _barcodeAlphas = UnsetCaches(TagCount);
        private readonly Vector2[] _tagPositions = NaNPoints(TagCount);
        private readonly Vector2[] _tickPositions = NaNPoints(TagCount);
        private readonly Vector2[] _barcodePositions = NaNPoints(TagCount);
        /// <summary>
        /// Tags drawn this frame: visible nodes sorted nearest first, then non-edge pins.
        /// _placedOrder is the order last given to the layout, so LayOut can skip identical frames.
        /// </summary>
        private readonly int[] _order = new int[TagCount];
        private readonly int[] _placedOrder = new int[TagCount];
        /// <summary>
        /// The last box and tag size each slot gave the layout. The sizes start as NaN, so the
        /// first ListTag always registers the slot.
        /// </summary>
        private readonly Rect[] _listedBoxes = new Rect[TagCount];
        private readonly Vector2[] _listedSizes = NaNPoints(TagCount);
        private readonly HudScanTagLayout _layout = new HudScanTagLayout();

        private Rect _screen;
        private bool _screenSet;
        private int _count;
        /// <summary>
        /// Threat overlay alpha. It stays at full until SetThreatPulse gives a value, and a NaN
        /// pulse also maps to full.
        /// </summary>
        private float _pulse = 1f;
        /// <summary>
        /// -1 can never equal a frame's tag count, so the first LayOut always places.
        /// </summary>
        private int _placedCount = -1;
        private bool _layoutDirty;
        private Rect _placedScreen;
        /// <summary>
        /// Non-null only when a distinct underlaid material was acquired in the constructor.
        /// ReleaseOtherStock returns it and clears the field.
        /// </summary>
        private Material _underlaid;

        private string _totalSource = string.Empty;
        private bool _totalDirty = true;
        /// <summary>
        /// The fade last computed by AdvanceTotal, so SetTotal between frames shows the total at
        /// the current hide fade and does not snap it back to full.
        /// </summary>
        private float _totalFade = 1f;
        /// <summary>
        /// NaN never compares equal, so the first AdvanceTotal always writes the rule and bar
        /// scale.
        /// </summary>
        private float _totalScale = float.NaN;
        private int _totalPhase = -1;
        private int _totalStep = -1;
        private readonly TextMeshProUGUI _total;
        private readonly CanvasGroup _totalGroup;
        private readonly RectTransform _totalRect;
        private readonly RectTransform _ruleUpper;
        private readonly RectTransform _ruleLower;
        private readonly HudDecodeLine? _totalLine;
        private readonly HudDecodeText _totalText;
        private bool _totalVisible;
        private TotalMotion _totalMotion;
        private TotalMotion _totalCue;
        private float _totalStart;

        private GameObject? _sweepObject;
        private CanvasGroup? _sweepGroup;
        private HudScanSweepRing? _sweep;
        /// <summary>
        /// -1 means the active state is unknown. BuildSweep sets it to 1 because a new GameObject
        /// starts active.
        /// </summary>
        private int _sweepActive = -1;
        private GameObject? _barObject;
        private RectTransform? _barRect;
        private RectTransform? _barFillRect;
        private float _barBase;
        /// <summary>
        /// Both NaN so the first SetTotalBar writes the fill anchor, bar position and height.
        /// </summary>
        private float _barPixel = float.NaN;
        private float _barFraction = float.NaN;
        private int _barActive = -1;

        private readonly GameObject[] _pinObjects = new GameObject[PinCount];
        private readonly RectTransform[] _pinRects = new RectTransform[PinCount];
        private readonly CanvasGroup[] _pinGroups = new CanvasGroup[PinCount];
        private readonly GameObject[] _cornerObjects = new GameObject[PinCount];
        private readonly RectTransform[] _corners = new RectTransform[PinCount];
        private readonly GameObject[] _dotObjects = new GameObject[PinCount];
        private readonly RectTransform[] _dots = new RectTransform[PinCount];
        private readonly GameObject[] _chevronObjects = new GameObject[PinCount];
        private readonly RectTransform[] _chevrons = new RectTransform[PinCount];
        private readonly HudScanPin[] _pins = new HudScanPin[PinCount];
        private readonly HudScanNodeMotion[] _pinMotions = new HudScanNodeMotion[PinCount];
        /// <summary>
        /// Set by SetPin when a pin becomes visible or is renamed while visible. DrawPin consumes
        /// it to restart that pin's appear motion from the beginning.
        /// </summary>
        private readonly bool[] _pinStarts = new bool[PinCount];
        private readonly int[] _pinActive = UnsetStates(PinCount);
        private readonly int[] _cornerActive = UnsetStates(PinCount);
        private readonly int[] _dotActive = UnsetStates(PinCount);
        private readonly int[] _chevronActive = UnsetStates(PinCount);
        private readonly Vector2[] _pinPoints = NaNPoints(PinCount);
        private readonly float[] _pinScales = UnsetCaches(PinCount);
        /// <summary>
        /// Last chevron rotation in degrees, so localEulerAngles is written only when the angle
        /// moves.
        /// </summary>
        private readonly float[] _chevronAngles = UnsetCaches(PinCount);

        private readonly HudScanNode[] _nodes = new HudScanNode[NodeCount];
        private readonly HudScanNodeMotion[] _motions = new HudScanNodeMotion[NodeCount];
        private readonly int[] _classes = UnsetStates(NodeCount);
        private readonly bool[] _threats = new bool[NodeCount];
        private readonly int[] _nodeActive = UnsetStates(NodeCount);
        private readonly int[] _threatActive = UnsetStates(NodeCount);
        private readonly Vector2[] _centres = NaNPoints(NodeCount);
        private readonly Vector2[] _boxSizes = NaNPoints(NodeCount);

        internal HudScanPrefabAttachment(
            HudPrefabBinding binding,
            Color[] classColours,
            Color ink) : base(binding)
        {
            _classColours = classColours;
            _ink = ink;
            _inkRgb = Rgb(ink);
            // The rect bound at the empty path is _root. Its size drives the sweep radius, the bar
            // and sweep unit, and the layout bounds until SetScreen is called.
            _root = binding.Require<RectTransform>(string.Empty);

            for (int node = 0; node < NodeCount; node++)
            {
                string path = HudPrefabContract.ScanPath.Node(node);
                RectTransform rect = binding.Require<RectTransform>(path);
                _nodeRects[node] = rect;
                // Each GameObject is taken only from a non-null bound component, so a failed
                // binding leaves a null slot here rather than throwing during construction.
                _nodeObjects[node] = rect != null ? rect.gameObject : null;

                string box = Child(path, "Box");
                _boxes[node] = binding.Require<RectTransform>(box);
                _boxGroups[node] = binding.Require<CanvasGroup>(box);

                string threat = Child(path, "Box/Threat");
                RectTransform threatRect = binding.Require<RectTransform>(threat);
                _threatObjects[node] = threatRect != null ? threatRect.gameObject : null;
                _threatGroups[node] = binding.Require<CanvasGroup>(threat);

                BindTag(binding, node, path);
            }

            // The eight barcode sprites are read once from their template images. DrawBarcode then
            // swaps these sprite references on a tag's barcode image by pattern index.
            for (int i = 0; i < _barcodeSprites.Length; i++)
            {
                Image image = binding.Require<Image>(HudPrefabContract.ScanPath.BarcodeSprite(i));
                _barcodeSprites[i] = image != null ? image.sprite : null;
            }

            for (int pin = 0; pin < PinCount; pin++)
            {
                string path = HudPrefabContract.ScanPath.Pin(pin);
                RectTransform rect = binding.Require<RectTransform>(path);
                _pinRects[pin] = rect;
                _pinObjects[pin] = rect != null ? rect.gameObject : null;
                _pinGroups[pin] = binding.Require<CanvasGroup>(path);

                RectTransform corners = binding.Require<RectTransform>(Child(path, "Corners"));
                _corners[pin] = corners;
                _cornerObjects[pin] = corners != null ? corners.gameObject : null;

                Image dot = binding.Require<Image>(Child(path, "Dot"));
                _dots[pin] = dot != null ? dot.rectTransform : null;
                _dotObjects[pin] = dot != null ? dot.gameObject : null;

                RectTransform chevron = binding.Require<RectTransform>(Child(path, "Chevron"));
                _chevrons[pin] = chevron;
                _chevronObjects[pin] = chevron != null ? chevron.gameObject : null;

                // Pin tags take the slots after the nodes, matching the NodeCount + index slot
                // used by SetPin, DrawPin and LayOut.
                BindTag(binding, NodeCount + pin, path);
            }

            // The total is optional. Without its text, SetTotal and SetTotalBar return at once,
            // and AdvanceTotal returns because _totalLine stays null.
            _total = binding.OptionalText("Total");
            _totalGroup = binding.Optional<CanvasGroup>("Total");
            _totalRect = _total != null ? _total.rectTransform : null;
            _ruleUpper = binding.Optional<RectTransform>("Total/RuleUpper");
            _ruleLower = binding.Optional<RectTransform>("Total/RuleLower");

            // When any binding failed, the rest of the setup is skipped: no decode lines, joined
            // buffers or underlaid material are created.
            if (binding.Failures != null)
            {
                return;
            }

            for (int t = 0; t < TagCount; t++)
            {
                _nameLines[t] = new HudDecodeLine(NameGlyphs);
                _nameTexts[t] = new HudDecodeText(_names[t]);
                for (int line = 0; line < SubLines; line++)
                {
                    _subLines[t * SubLines + line] = new HudDecodeLine(SubLineGlyphs);
                }
                // This must follow the loop that creates the tag's sub lines, because
                // JoinedCapacity reads their Chars arrays.
                _subChars[t] = new char[JoinedCapacity(t)];
                _textDirty[t] = true;
                // The unwritten colour sentinel makes the first Rebuild always colour the tick.
                _tickColours[t] = UnsetColor;
            }
            if (_total != null)
            {
                _totalLine = new HudDecodeLine(TotalGlyphs);
                _totalText = new HudDecodeText(_total);
            }

            // One underlaid material for every tag's text.
            Material source = _names[0].fontSharedMaterial;
            Material acquired = VanillaFonts.AcquireUnderlaid(source, VanillaFonts.HudClockMaterial());
            // No distinct material means nothing is swapped and _underlaid stays null, so
            // ReleaseOtherStock later has nothing to return.
            if (acquired == null || ReferenceEquals(acquired, source))
            {
                return;
            }
            _underlaid = acquired;
            for (int t = 0; t < TagCount; t++)
            {
                Underlay(_names[t], source);
                Underlay(_subs[t], source);
            }
        }

        /// <summary>
        /// Stores the rect given in the root's coordinates. From then on it replaces the root rect
        /// as the layout and edge-tag bounds; nothing clears it again.
        /// </summary>
        public void SetScreen(Vector2 min, Vector2 max)
        {
            _screen = new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
            _screenSet = true;
        }

        public void SetNodeCount(int active)
        {
            // Clamped to 0..16, so 20 becomes 16 and -3 becomes 0. DrawNode hides every node at or
            // past this count even if its data is still set.
            _count = Math.Max(0, Math.Min(NodeCount, active));
        }

        /// <summary>
        /// The unsigned cast rejects negative indices too. Only header, tail, sub and accent
        /// changes mark the text dirty. Centre, size, distance, visibility and barcode are read
        /// fresh by DrawNode every frame without a rebuild.
        /// </summary>
        public void SetNode(int index, in HudScanNode node)
        {
            if ((uint)index >= NodeCount)
            {
                return;
            }
            ref HudScanNode current = ref _nodes[index];
            if (!string.Equals(current.Header, node.Header, StringComparison.Ordinal)
                || current.HeaderTail != node.HeaderTail
                || !string.Equals(current.Sub, node.Sub, StringComparison.Ordinal)
                || current.AccentStart != node.AccentStart
                || current.AccentEnd != node.AccentEnd)
            {
                _textDirty[index] = true;
            }
            _nodes[index] = node;
        }

        /// <summary>
        /// A valid new class forces a text rebuild, because the class colour drives both the tick
        /// and the accent runs. Repeating the same class does nothing.
        /// </summary>
        public void SetNodeClass(int index, int nodeClass)
        {
            if ((uint)index >= NodeCount || (uint)nodeClass >= (uint)_classColours.Length || _classes[index] == nodeClass)
            {
                return;
            }
            _classes[index] = nodeClass;
            _textDirty[index] = true;
        }

        /// <summary>
        /// The appear, hide and cut calls only queue a cue. Its motion starts at the next Advance,
        /// using that call's time.
        /// </summary>
        public void PlayNodeAppear(int index)
        {
            Cue(index, AppearCue);
        }

        public void HideNode(int index)
        {
            Cue(index, HideCue);
        }

        public void CutNode(int index)
        {
            Cue(index, CutCue);
        }

        /// <summary>
        /// NaN fails both comparisons, so it hides the ring just as an out-of-range value does. On
        /// a 1920x1080 root the radius is half the diagonal, about 1101.4, times 1.05 = 1156.5.
        /// Progress 0.5 then gives a radius of about 578 at alpha 0.6 * 0.5 = 0.3, with a 1.5 px
        /// stroke.
        /// </summary>
        public void SetSweep(float progress)
        {
            if (!Alive)
            {
                return;
            }
            if (!(progress >= 0f && progress <= 1f))
            {
                WriteActive(_sweepObject, ref _sweepActive, false);
                return;
            }
            if (_sweep is null)
            {
                BuildSweep();
            }
            Rect rect = _root.rect;
            float unit = rect.height / ReferenceHeight;
            // Past the farthest corner.
            float radius = 0.5f * Mathf.Sqrt(rect.width * rect.width + rect.height * rect.height) * SweepOvershoot;
            _sweep.Radius = progress * radius;
            _sweep.Thickness = SweepStrokePx * unit;
            _sweep.Feather = SweepFeatherPx * unit;
            WriteAlpha(_sweepGroup, SweepPeakAlpha * (1f - progress));
            WriteActive(_sweepObject, ref _sweepActive, true);
        }

        public void SetTotal(string text, bool visible)
        {
            if (_total is null)
            {
                return;
            }
            // Null is treated as empty. The decode line is restarted only when the text really
            // changes, so repeating the same quota keeps its current animation.
            text ??= string.Empty;
            if (!string.Equals(text, _totalSource, StringComparison.Ordinal))
            {
                _totalSource = text;
                _totalDirty = true;
            }
            _totalVisible = visible;
            WriteAlpha(_totalGroup, visible ? _totalFade : 0f);
        }

        /// <summary>
        /// A negative or NaN fraction hides the bar, and anything above 1 fills it completely. The
        /// fill's right anchor is the fraction, so 0.25 covers the left quarter of the track.
        /// </summary>
        public void SetTotalBar(float fraction)
        {
            if (_totalRect is null || !Alive)
            {
                return;
            }
            if (!(fraction >= 0f))
            {
                WriteActive(_barObject, ref _barActive, false);
                return;
            }
            if (_barObject is null)
            {
                BuildBar();
            }
            float share = fraction < 1f ? fraction : 1f;
            if (share != _barFraction)
            {
                _barFraction = share;
                _barFillRect.anchorMax = new Vector2(share, 1f);
            }
            // Re-read every tick: the panel's height can change between frames.
            float unit = _root.rect.height / ReferenceHeight;
            if (unit != _barPixel)
            {
                _barPixel = unit;
                // The bar's pivot is its top-right corner, so this puts its top edge one gap below
                // the lowest child edge found in BuildBar. For example, a base of -20 at unit 1
                // gives y = -23 and a height of 1.
                _barRect.anchoredPosition = new Vector2(0f, _barBase - BarGapPx * unit);
                _barRect.sizeDelta = new Vector2(0f, BarHeightPx * unit);
            }
            WriteActive(_barObject, ref _barActive, true);
        }

        public void SetNodeThreat(int index, bool threat)
        {
            if ((uint)index < NodeCount)
            {
                _threats[index] = threat;
            }
        }

        public void SetThreatPulse(float alpha)
        {
            // The pulse is shared by every threatened node, and DrawNode applies it only to nodes
            // whose threat flag is set.
            _pulse = float.IsNaN(alpha) ? 1f : Mathf.Clamp(alpha, 0f, 1f);
        }

        // A pin re-draws only when its own fields move, the same gate the nodes get in SetNode.
        public void SetPin(int index, in HudScanPin pin)
        {
            if ((uint)index >= PinCount)
            {
                return;
            }
            ref HudScanPin current = ref _pins[index];
            bool nameChanged = !string.Equals(current.Name, pin.Name, StringComparison.Ordinal);
            if (nameChanged
                || !string.Equals(current.Sub, pin.Sub, StringComparison.Ordinal)
                || current.AccentStart != pin.AccentStart
                || current.AccentEnd != pin.AccentEnd)
            {
                _textDirty[NodeCount + index] = true;
            }
            // Using !(current.Alpha > 0f) makes a NaN old alpha count as hidden. So a pin coming
            // into view, or renamed while visible, replays its appear motion, while an unchanged
            // visible pin keeps its motion running.
            if (pin.Alpha > 0f && (!(current.Alpha > 0f) || nameChanged))
            {
                _pinStarts[index] = true;
            }
            _pins[index] = pin;
        }

        public void PlayShow()
        {
            Play(HudMotionCue.Show);
        }

        public void PlayHide()
        {
            Play(HudMotionCue.Hide);
        }

        // The panel's single per-frame call: play the cues, draw every live node and pin, then settle the envelope.
        public void Advance(float now)
        {
            if (!Alive)
            {
                return;
            }

            for (int i = 0; i < _cueCount; i++)
            {
                // Cues run in the order they were queued, so an appear followed by a cut of the
                // same node in one frame ends cut. Only a cut also drops the node's layout entry.
                int cue = _cues[i];
                int node = cue >> CueShift;
                switch (cue & CueKindMask)
                {
                    case AppearCue:
                    {
                        _motions[node].Appear(now);
                        break;
                    }
                    case HideCue:
                    {
                        _motions[node].Hide(now);
                        break;
                    }
                    case CutCue:
                    {
                        _motions[node].Cut();
                        _layout.Forget(node);
                        _layoutDirty = true;
                        break;
                    }
                }
            }
            _cueCount = 0;

            int count = 0;
            // Every node's motion is evaluated each frame, even when hidden, and only nodes
            // actually shown join the order. They are sorted before pins are appended, so pins
            // always come after every node.
            for (int n = 0; n < NodeCount; n++)
            {
                if (DrawNode(n, now))
                {
                    _order[count++] = n;
                }
            }
            SortNearestFirst(count);

            // SetScreen's rect wins once it has been called; before that, the root rect is used.
            Rect screen = _screenSet ? _screen : _root.rect;
            for (int n = 0; n < PinCount; n++)
            {
                if (DrawPin(n, now, screen))
                {
                    _order[count++] = NodeCount + n;
                }
            }

            // The tags are placed before the total is advanced. The total has no part in the
            // layout.
            LayOut(count, screen);
            AdvanceTotal(now);
        }

        /// <summary>
        /// Only Show and Hide are recorded, and nothing moves here. AdvanceTotal applies the cue at
        /// its next call, using that frame's time as the motion's start.
        /// </summary>
        protected override void Drive(HudMotionCue cue)
        {
            switch (cue)
            {
                case HudMotionCue.Show:
                    _totalCue = TotalMotion.Show;
                    break;
                case HudMotionCue.Hide:
                    _totalCue = TotalMotion.Hide;
                    break;
            }
        }

        protected override void ReleaseOtherStock()
        {
            // The field is cleared before release, so a second call finds null and returns.
            Material material = _underlaid;
            if (material is null)
            {
                return;
            }
            _underlaid = null;
            VanillaFonts.ReleaseUnderlaid(material);
        }

        // ---- tag --------------------------------------------------------------------------------------------------

        private void BindTag(HudPrefabBinding binding, int t, string parent)
        {
            string tag = Child(parent, "Tag");
            RectTransform rect = binding.Require<RectTransform>(tag);
            _tagRects[t] = rect;
            _tagGroups[t] = binding.Require<CanvasGroup>(tag);
            _names[t] = binding.RequireText(Child(parent, "Tag/Name"));
            _subs[t] = binding.RequireText(Child(parent, "Tag/Sub"));

            Image tick = binding.Require<Image>(Child(parent, "Tag/Tick"));
            Image barcode = binding.Require<Image>(Child(parent, "Barcode"));
            _ticks[t] = tick;
            _barcodes[t] = barcode;

            // Anchor and corner are read from the prefab's rest pose, before anything has moved
            // the rects. The barcode's authored colour is saved so DrawBarcode scales that
            // colour's alpha instead of compounding earlier writes.
            ReadPlacement(rect, out _tagAnchors[t], out _tagCorners[t]);
            if (tick != null)
            {
                _tickRects[t] = tick.rectTransform;
                ReadPlacement(_tickRects[t], out _tickAnchors[t], out _tickCorners[t]);
            }
            if (barcode != null)
            {
                _barcodeRects[t] = barcode.rectTransform;
                ReadPlacement(_barcodeRects[t], out _barcodeAnchors[t], out _barcodeCorners[t]);
                _barcodeColours[t] = barcode.color;
            }
        }

        // ---- nodes and pins ---------------------------------------------------------------------------------------

        private void Cue(int index, int cue)
        {
            // A cue with a bad index, or one arriving when 64 cues are already queued, is dropped
            // without notice.
            if ((uint)index >= NodeCount || _cueCount == CueCapacity)
            {
                return;
            }
            _cues[_cueCount++] = (index << CueShift) | cue;
        }

        private bool DrawNode(int n, float now)
        {
            ref HudScanNode node = ref _nodes[n];
            HudScanNodeDraw draw = _motions[n].Evaluate(now);
            Vector2 centre = node.Centre;
            Vector2 size = node.Size;
            // A node is shown only if its motion is active, it lies under the node count, it is
            // visible and not merged, and its centre and size are finite. A NaN from upstream
            // therefore hides the node instead of being written to the transforms.
            bool seen = draw.Active
                && n < _count
                && node.Visible
                && !node.Merged
                && Finite(centre)
                && Finite(size);
            WriteActive(_nodeObjects[n], ref _nodeActive[n], seen);
            if (!seen)
            {
                return false;
            }

            WritePosition(_nodeRects[n], ref _centres[n], centre);
            // Only the box is scaled by the motion. The node's position and the box handed to the
            // layout use the unscaled size.
            WriteSize(_boxes[n], ref _boxSizes[n], new Vector2(size.x * draw.Scale, size.y * draw.Scale));
            WriteAlpha(_boxGroups[n], draw.BoxAlpha);
            bool threat = _threats[n];
            WriteActive(_threatObjects[n], ref _threatActive[n], threat);
            if (threat)
            {
                WriteAlpha(_threatGroups[n], _pulse);
            }

            if (_textDirty[n])
            {
                Rebuild(n, node.Header, node.HeaderTail, node.Sub, node.AccentStart, node.AccentEnd,
                    ClassColour(_classes[n]));
            }
            WriteEnabled(_ticks[n], ref _tickOn[n], true);
            DrawText(n, draw);
            // Relative to the node centre, this is the box's left edge, just below its bottom. A
            // 100x60 box gives (-50, -30 - 2.34375) = (-50, -32.34).
            DrawBarcode(n, draw, node.Barcode,
                new Vector2(-size.x * 0.5f, -size.y * 0.5f - BarcodeGapPx * TagPixel));
            ListTag(n, new Rect(centre.x - size.x * 0.5f, centre.y - size.y * 0.5f, size.x, size.y), hasBox: true);
            return true;
        }

        private bool DrawPin(int p, float now, Rect screen)
        {
            ref HudScanPin pin = ref _pins[p];
            Vector2 point = pin.Point;
            bool seen = pin.Alpha > 0f && Finite(point);
            WriteActive(_pinObjects[p], ref _pinActive[p], seen);
            if (!seen)
            {
                return false;
            }
            // Cut then Appear restarts the pin's motion from zero at this frame's time rather than
            // continuing an old one.
            if (_pinStarts[p])
            {
                _pinStarts[p] = false;
                _pinMotions[p].Cut();
                _pinMotions[p].Appear(now);
            }
            HudScanNodeDraw draw = _pinMotions[p].Evaluate(now);
            int slot = NodeCount + p;
            bool edge = pin.Edge;

            WritePosition(_pinRects[p], ref _pinPoints[p], point);
            WriteAlpha(_pinGroups[p], pin.Alpha);
            WriteActive(_cornerObjects[p], ref _cornerActive[p], !edge);
            WriteActive(_dotObjects[p], ref _dotActive[p], !edge);
            WriteActive(_chevronObjects[p], ref _chevronActive[p], edge);

            if (_textDirty[slot])
            {
                Rebuild(slot, pin.Name, -1, pin.Sub, pin.AccentStart, pin.AccentEnd, ClassColour(ScrapClass));
            }
            WriteEnabled(_ticks[slot], ref _tickOn[slot], !edge);
            DrawText(slot, draw);

            // Edge pins show only the chevron, with no tick and no barcode (pattern -1). They
            // place their own tag and return false, so they never enter the shared layout or the
            // sort order.
            if (edge)
            {
                // The aim line's head, pointed along the reported angle.
                float angle = Finite(pin.Angle) ? pin.Angle : 0f;
                if (angle != _chevronAngles[p])
                {
                    _chevronAngles[p] = angle;
                    _chevrons[p].localEulerAngles = new Vector3(0f, 0f, angle);
                }
                DrawBarcode(slot, draw, -1, default(Vector2));
                PlaceEdgeTag(slot, point, angle, screen);
                return false;
            }

            // At motion scale 1 the bracket is 28 * 0.46875 = 13.125 and the dot is 1.875. Both
            // are resized only when the motion scale changes.
            float componentScale = draw.Scale;
            if (componentScale != _pinScales[p])
            {
                _pinScales[p] = componentScale;
                float bracket = PinBracketPx * TagPixel * componentScale;
                _corners[p].sizeDelta = new Vector2(bracket, bracket);
                float dot = PinDotPx * TagPixel * componentScale;
                _dots[p].sizeDelta = new Vector2(dot, dot);
            }
            // The barcode offset and the box given to the layout use the unscaled half bracket,
            // 6.5625, so the layout does not shift while the bracket animates.
            float half = PinBracketPx * 0.5f * TagPixel;
            DrawBarcode(slot, draw, pin.Barcode, new Vector2(-half, -half - BarcodeGapPx * TagPixel));
            ListTag(slot, new Rect(point.x - half, point.y - half, 2f * half, 2f * half), hasBox: false);
            return true;
        }

        private void Rebuild(int t, string header, int tail, string sub, int accentStart, int accentEnd, Color colour)
        {
            _textDirty[t] = false;
            header ??= string.Empty;
            sub ??= string.Empty;
            // The seed depends only on the header and the slot, so the same header at the same
            // slot always scrambles the same way.
            _seeds[t] = (int)HudScramble.Hash((int)HudBarcode.Crc32Upper(header), t, 0);

            HudDecodeLine name = _nameLines[t];
            name.Begin(header, 1f);
            // The unsigned cast sends the -1 tail that pins pass, and any index past the header,
            // to no dimmed run.
            if ((uint)tail < (uint)header.Length)
            {
                name.Run(tail, SubAlpha);
            }

            int rgb = Rgb(colour);
            int line = 0;
            int drawn = 0;
            // Sub text splits on newlines into up to four lines, and the fourth takes everything
            // left, including further newlines. "a\n\nb" gives three lines with an empty middle
            // one. It counts as a line but not as drawn, so it adds no height.
            for (int start = 0; start < sub.Length && line < SubLines; line++)
            {
                int end = line == SubLines - 1 ? -1 : sub.IndexOf('\n', start);
                if (end < 0)
                {
                    end = sub.Length;
                }
                if (end > start)
                {
                    drawn++;
                }
                BeginSubLine(_subLines[t * SubLines + line], sub, start, end, accentStart, accentEnd, rgb);
                start = end + 1;
            }

            int capacity = JoinedCapacity(t);
            if (_subChars[t].Length < capacity)
            {
                _subChars[t] = new char[capacity];
            }
            _subLineCounts[t] = line;
            _subStale[t] = true;
            // Forces a redraw on the first Advance, and again under every new seed (PERF-6).
            _textPhases[t] = -1;
            WriteColor(_ticks[t], ref _tickColours[t], colour);

            float width = _names[t].GetPreferredValues(header).x;
            if (drawn > 0)
            {
                width = Math.Max(width, _subs[t].GetPreferredValues(sub).x);
            }
            // One header line plus each non-empty sub line. Two drawn sub lines give 3 * 21 *
            // 0.46875 = 29.53.
            float height = (1 + drawn) * LinePitchPx * TagPixel;
            _tagSizes[t] = new Vector2(width, height);

            Vector2 corner = _tagCorners[t];
            // The tick goes left of the tag's top-left corner by the lead, and up from the tag's
            // bottom by 16 * TagPixel, so it tracks the height just measured.
            PlaceTopLeft(_tickRects[t], _tickAnchors[t], _tickCorners[t], ref _tickPositions[t],
                new Vector2(corner.x - TickLeadPx * TagPixel, corner.y - height + TickTopPx * TagPixel));
        }

        // Everything but the accent is dimmed.
        private void BeginSubLine(HudDecodeLine line, string sub, int start, int end, int accentStart, int accentEnd,
            int rgb)
        {
            int length = end - start;
            line.Begin(sub.Substring(start, length), SubAlpha);
            // The accent range indexes the whole sub string and is clipped here to this line. With
            // sub "ab\ncdef" and accent 4..6, line two spans 3..7, giving from 1 and to 3. The
            // runs are then dim from 0, class colour at full alpha from 1, and dim again from 3.
            int from = Math.Max(accentStart, start) - start;
            int to = Math.Min(accentEnd, end) - start;
            if (from >= to)
            {
                line.Run(0, SubAlpha, _inkRgb);
                return;
            }
            if (from > 0)
            {
                line.Run(0, SubAlpha, _inkRgb);
            }
            line.Run(from, 1f, rgb);
            if (to < length)
            {
                line.Run(to, SubAlpha, _inkRgb);
            }
        }

        private void DrawText(int t, in HudScanNodeDraw draw)
        {
            WriteAlpha(_tagGroups[t], draw.TagAlpha);
            // The tag alpha is written every frame. The decode text is recomputed only when the
            // motion's phase or step moves, or when Rebuild resets the cached phase.
            int phase = (int)draw.TextPhase;
            int step = draw.TextStep;
            if (phase == _textPhases[t] && step == _textSteps[t])
            {
                return;
            }
            _textPhases[t] = phase;
            _textSteps[t] = step;

            int seed = _seeds[t];
            HudDecodeLine name = _nameLines[t];
            Emit(name, draw.TextPhase, step, seed, 4);
            _nameTexts[t].Write(name);

            int lines = _subLineCounts[t];
            bool stale = _subStale[t];
            for (int line = 0; line < lines; line++)
            {
                int record = t * SubLines + line;
                HudDecodeLine sub = _subLines[record];
                // Each sub line's seed is hashed from the tag seed and its line number, so lines
                // scramble differently from the name and from each other.
                Emit(sub, draw.TextPhase, step, (int)HudScramble.Hash(seed, line + 1, 0), 4);
                int version = sub.Version;
                if (version != _subVersions[record])
                {
                    _subVersions[record] = version;
                    stale = true;
                }
            }
            if (!stale)
            {
                return;
            }
            _subStale[t] = false;
            WriteSub(t, lines);
        }

        // One joined array and one SetCharArray per tag: every settled line is the same bytes on every frame.
        private void WriteSub(int t, int lines)
        {
            char[] joined = _subChars[t];
            int length = 0;
            // Empty lines are skipped, so separators fall only between non-empty lines: lines "a",
            // "" and "b" join to "a\nb".
            for (int line = 0; line < lines; line++)
            {
                HudDecodeLine sub = _subLines[t * SubLines + line];
                int count = sub.Length;
                if (count == 0)
                {
                    continue;
                }
                if (length > 0)
                {
                    joined[length++] = '\n';
                }
                Array.Copy(sub.Chars, 0, joined, length, count);
                length += count;
            }
            _subs[t].SetCharArray(joined, 0, length);
        }

        private void DrawBarcode(int t, in HudScanNodeDraw draw, int pattern, Vector2 topLeft)
        {
            // The barcode shows only for a pattern within the eight sprites and a phase other than
            // None. The Own phase shows the tag's own pattern; any other phase swaps through
            // patterns chosen from the step and the tag seed.
            int shown = -1;
            if ((uint)pattern < (uint)_barcodeSprites.Length && draw.BarcodePhase != HudScanBarcodePhase.None)
            {
                shown = draw.BarcodePhase == HudScanBarcodePhase.Own
                    ? pattern
                    : HudBarcode.SwapIndex(pattern, draw.BarcodeStep, _seeds[t]);
            }
            Image image = _barcodes[t];
            WriteEnabled(image, ref _barcodeOn[t], shown >= 0);
            if (shown < 0)
            {
                return;
            }
            if (shown != _barcodeShown[t])
            {
                _barcodeShown[t] = shown;
                image.sprite = _barcodeSprites[shown];
            }
            // The owner keeps full ink; everything else is dimmed, and the tag's alpha rides along so a hidden tag
            // never leaves one standing.
            float alpha = (draw.BarcodePhase == HudScanBarcodePhase.Own ? 1f : InkDim) * draw.TagAlpha;
            if (alpha != _barcodeAlphas[t])
            {
                _barcodeAlphas[t] = alpha;
                Color colour = _barcodeColours[t];
                colour.a *= alpha;
                image.color = colour;
            }
            PlaceTopLeft(_barcodeRects[t], _barcodeAnchors[t], _barcodeCorners[t], ref _barcodePositions[t], topLeft);
        }

        // ---- overlap ----------------------------------------------------------------------------------------

        private void ListTag(int t, Rect box, bool hasBox)
        {
            // The layout is told about a tag only when its box or measured size actually changes;
            // exact float equality is the test. Any change marks the whole layout for re-placing.
            Rect cached = _listedBoxes[t];
            Vector2 size = _tagSizes[t];
            Vector2 listed = _listedSizes[t];
            if (box.x == cached.x && box.y == cached.y && box.width == cached.width && box.height == cached.height
                && size.x == listed.x && size.y == listed.y)
            {
                return;
            }
            _listedBoxes[t] = box;
            _listedSizes[t] = size;
            _layout.Set(t, box, hasBox, size);
            _layoutDirty = true;
        }

        /// <summary>
        /// Insertion sort on ascending Distance. Equal distances keep their index order, which
        /// keeps placement steady when distances tie. It only ever sees node slots, since pins are
        /// appended after it runs.
        /// </summary>
        private void SortNearestFirst(int count)
        {
            for (int i = 1; i < count; i++)
            {
                int current = _order[i];
                float distance = _nodes[current].Distance;
                int j = i - 1;
                while (j >= 0 && _nodes[_order[j]].Distance > distance)
                {
                    _order[j + 1] = _order[j];
                    j--;
                }
                _order[j + 1] = current;
            }
        }

        private void LayOut(int count, Rect screen)
        {
            // Placement reruns when a tag was listed or cut, the tag count or screen changed, or
            // the order differs. Otherwise the previous positions stand.
            bool changed = _layoutDirty || count != _placedCount || screen.x != _placedScreen.x
                || screen.y != _placedScreen.y || screen.width != _placedScreen.width
                || screen.height != _placedScreen.height;
            for (int i = 0; !changed && i < count; i++)
            {
                changed = _order[i] != _placedOrder[i];
            }
            if (!changed)
            {
                return;
            }
            _layoutDirty = false;
            _placedCount = count;
            _placedScreen = screen;
            Array.Copy(_order, _placedOrder, count);
            _layout.Place(_order, count, screen, TagPixel);
            for (int i = 0; i < count; i++)
            {
                // The layout returns corners in the same space as the anchors. The tag rect moves
                // with its node or pin, so the anchor is subtracted: anchor (400, 300) and corner
                // (420, 340) give a local top-left of (20, 40).
                int t = _order[i];
                Vector2 anchor = t < NodeCount ? _nodes[t].Centre : _pins[t - NodeCount].Point;
                Vector2 corner = _layout.TopLeft(t);
                PlaceTopLeft(_tagRects[t], _tagAnchors[t], _tagCorners[t], ref _tagPositions[t],
                    new Vector2(corner.x - anchor.x, corner.y - anchor.y));
            }
        }

        // The tag is pushed from the reported edge point back along the reported angle and clamped to the panel.
        // Invisible pins return before reaching this, so a hidden target still shows no tag.
        private void PlaceEdgeTag(int t, Vector2 tip, float angle, Rect screen)
        {
            // At angle 0 the tag sits left of the point, reach = 24 * 0.46875 = 11.25 back, and is
            // centred vertically on it. At 90 degrees it is centred horizontally, with its top
            // 11.25 below the point. The clamps then keep the whole tag 1.875 inside the bounds.
            float radians = angle * Mathf.Deg2Rad;
            float x = Mathf.Cos(radians);
            float y = Mathf.Sin(radians);
            Vector2 size = _tagSizes[t];
            float reach = EdgeTagReachPx * TagPixel;
            float left = tip.x - x * reach;
            float top = tip.y - y * reach;
            bool horizontal = x > EdgeSideCos || x < -EdgeSideCos;
            float placedLeft = x > EdgeSideCos ? left - size.x : x < -EdgeSideCos ? left : left - 0.5f * size.x;
            float placedTop = horizontal ? top + 0.5f * size.y : y > 0f ? top : top + size.y;
            float inset = TagInsetPx * TagPixel;
            placedLeft = Mathf.Clamp(placedLeft, screen.xMin + inset, screen.xMax - inset - size.x);
            placedTop = Mathf.Clamp(placedTop, screen.yMin + inset + size.y, screen.yMax - inset);
            PlaceTopLeft(_tagRects[t], _tagAnchors[t], _tagCorners[t], ref _tagPositions[t],
                new Vector2(placedLeft - tip.x, placedTop - tip.y));
        }

        // ---- motion -----------------------------------------------------------------------------------------------

        private void AdvanceTotal(float now)
        {
            HudDecodeLine? line = _totalLine;
            if (line == null)
            {
                return;
            }
            // Show always restarts the motion. A Hide cue arriving while already hiding is
            // ignored, so repeated hides do not reset the fade.
            if (_totalCue != TotalMotion.Rest
                && (_totalCue != TotalMotion.Hide || _totalMotion != TotalMotion.Hide))
            {
                _totalMotion = _totalCue;
                _totalStart = now;
            }
            _totalCue = TotalMotion.Rest;

            HudScanTextPhase phase = HudScanTextPhase.Settled;
            int step = 0;
            float scale = 1f;
            float fade = 1f;
            float elapsed = now - _totalStart;
            if (_totalMotion == TotalMotion.Show)
            {
                // Once the lock step passes 5, the phase stays Settled. Show stays the current
                // motion, so the text rests settled at full fade until the next cue.
                int lock_ = HudMotionStep.Index(_totalStart, now);
                if (lock_ <= TotalLastLockStep)
                {
                    phase = HudScanTextPhase.Decode;
                    step = lock_;
                }
                scale = HudEasing.Evaluate(HudEase.OutCubic, elapsed / TotalWipeSeconds);
            }
            else if (_totalMotion == TotalMotion.Hide)
            {
                phase = HudScanTextPhase.Scramble;
                step = Math.Min(HudMotionStep.Index(_totalStart, now), TotalHideLastStep);
                // Linear fade: at 0.05 s it is 0.5, and from 0.1 s it holds at 0. Since Hide stays
                // the current motion, the total stays invisible until a Show cue arrives.
                fade = 1f - Mathf.Clamp01(elapsed / TotalHideSeconds);
            }

            if (_totalDirty)
            {
                _totalDirty = false;
                line.Begin(_totalSource, 1f);
                // A new source restarts the decode line, and -1 forces it to be emitted and
                // written this frame, whatever the phase.
                _totalPhase = -1;
            }
            if ((int)phase != _totalPhase || step != _totalStep)
            {
                _totalPhase = (int)phase;
                _totalStep = step;
                Emit(line, phase, step, TotalSeed, TotalLastLockStep);
                _totalText.Write(line);
            }

            if (scale != _totalScale)
            {
                _totalScale = scale;
                // Only the x axis scales, so the rules and the quota bar widen from their pivots
                // while the text keeps its size.
                Vector3 squash = new Vector3(scale, 1f, 1f);
                if (_ruleUpper is not null)
                {
                    _ruleUpper.localScale = squash;
                }
                if (_ruleLower is not null)
                {
                    _ruleLower.localScale = squash;
                }
                if (_barRect is not null)
                {
                    _barRect.localScale = squash;
                }
            }

            _totalFade = fade;
            WriteAlpha(_totalGroup, _totalVisible ? fade : 0f);
        }

        private void BuildSweep()
        {
            GameObject shape = new GameObject(SweepName, typeof(RectTransform));
            shape.layer = _root.gameObject.layer;
            RectTransform rect = (RectTransform)shape.transform;
            rect.SetParent(_root, false);
            // Drawn before the nodes.
            rect.SetAsFirstSibling();
            Vector2 middle = new Vector2(0.5f, 0.5f);
            rect.anchorMin = middle;
            rect.anchorMax = middle;
            rect.pivot = middle;
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;

            CanvasGroup group = shape.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            group.ignoreParentGroups = false;
            HudScanSweepRing ring = shape.AddComponent<HudScanSweepRing>();
            ring.color = _ink;
            ring.raycastTarget = false;

            _sweepObject = shape;
            _sweepGroup = group;
            _sweep = ring;
            _sweepActive = 1;
        }

        private void BuildBar()
        {
            // The lowest bottom edge among the total's children is measured from the total's
            // bottom edge. It starts at 0, so the bar never sits above the total itself. A child
            // anchored at the bottom with offsetMin.y of -6 gives a base of -6.
            float height = _totalRect.rect.height;
            float bottom = 0f;
            for (int i = 0; i < _totalRect.childCount; i++)
            {
                if (!(_totalRect.GetChild(i) is RectTransform child))
                {
                    continue;
                }
                float edge = child.anchorMin.y * height + child.offsetMin.y;
                if (edge < bottom)
                {
                    bottom = edge;
                }
            }
            _barBase = bottom;

            int layer = _totalRect.gameObject.layer;
            GameObject shape = new GameObject(BarName, typeof(RectTransform));
            shape.layer = layer;
            RectTransform rect = (RectTransform)shape.transform;
            rect.SetParent(_totalRect, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(1f, 0f);
            // The pivot is the right end, so the wipe's x scale grows the track from the right.
            // The scale is copied from the current wipe so a bar built mid-animation matches the
            // rules.
            rect.pivot = new Vector2(1f, 1f);
            rect.localScale = new Vector3(float.IsNaN(_totalScale) ? 1f : _totalScale, 1f, 1f);

            Image track = shape.AddComponent<Image>();
            track.raycastTarget = false;
            track.color = new Color(_ink.r, _ink.g, _ink.b, _ink.a * BarTrackAlpha);

            GameObject fill = new GameObject(BarFillName, typeof(RectTransform)) { layer = layer };
            RectTransform fillRect = (RectTransform)fill.transform;
            fillRect.SetParent(rect, false);
            fillRect.anchorMin = Vector2.zero;
            // The fill starts zero-wide. SetTotalBar sets its right anchor to the filled share of
            // the track.
            fillRect.anchorMax = new Vector2(0f, 1f);
            fillRect.pivot = new Vector2(0f, 0.5f);
            fillRect.anchoredPosition = Vector2.zero;
            fillRect.sizeDelta = Vector2.zero;
            Image fillImage = fill.AddComponent<Image>();
            fillImage.raycastTarget = false;
            fillImage.color = _ink;

            _barObject = shape;
            _barRect = rect;
            _barFillRect = fillRect;
            _barActive = 1;
        }

        // ---- write paths ------------------------------------------------------------------------------------------

        private int JoinedCapacity(int t)
        {
            // Three separators plus the full capacity of all four lines, so WriteSub can never run
            // past the joined buffer.
            int capacity = SubLines - 1;
            for (int line = 0; line < SubLines; line++)
            {
                capacity += _subLines[t * SubLines + line].Chars.Length;
            }
            return capacity;
        }

        private void Underlay(TextMeshProUGUI text, Material source)
        {
            // Only text still using the shared source material is swapped. The padding is
            // recomputed afterwards because the underlaid material needs a different mesh padding.
            if (!ReferenceEquals(text.fontSharedMaterial, source))
            {
                return;
            }
            text.fontSharedMaterial = _underlaid;
            text.UpdateMeshPadding();
        }

        private Color ClassColour(int nodeClass)
        {
            return (uint)nodeClass >= (uint)_classColours.Length ? _ink : _classColours[nodeClass];
        }

        /// <summary>
        /// Tags pass 4 as their last lock step and the total passes 5. Any phase other than Decode,
        /// Scramble or Settled clears the line.
        /// </summary>
        private static void Emit(HudDecodeLine line, HudScanTextPhase phase, int step, int seed, int lastLockStep)
        {
            switch (phase)
            {
                case HudScanTextPhase.Decode:
                    line.Decode(step, FirstLockStep, lastLockStep, seed, false, InkDim);
                    break;
                case HudScanTextPhase.Scramble:
                    line.Scramble(step, seed, false, InkDim);
                    break;
                case HudScanTextPhase.Settled:
                    line.Settle();
                    break;
                default:
                    line.Clear();
                    break;
            }
        }

        // ---- placement caches -------------------------------------------------------------------------------------

        // Anchor and pivot are fixed by the prefab; the rest is recovered once from the bound rects rather than copied
        // out in a second place.
        private static void ReadPlacement(RectTransform rect, out Vector2 anchor, out Vector2 corner)
        {
            anchor = default;
            corner = default;
            if (rect == null)
            {
                return;
            }
            Vector2 position = rect.anchoredPosition;
            Vector3 local = rect.localPosition;
            // localPosition minus anchoredPosition is the anchor reference point in the parent's
            // space. For example, local (10, 5) and anchored (4, 5) give (6, 0). The corner is the
            // rect's top-left relative to its own pivot.
            anchor = new Vector2(local.x - position.x, local.y - position.y);
            Rect r = rect.rect;
            corner = new Vector2(r.xMin, r.yMax);
        }

        // Anchor-relative, so the corner the rect draws at is exactly the point the layout reserved.
        private static void PlaceTopLeft(RectTransform rect, Vector2 anchor, Vector2 corner, ref Vector2 cache, Vector2 topLeft)
        {
            // This solves for the anchoredPosition that puts the rect's top-left on topLeft. With
            // corner (-50, 10) and anchor (6, 0), a target of (20, 40) gives (64, 30).
            Vector2 position = new Vector2(topLeft.x - corner.x - anchor.x, topLeft.y - corner.y - anchor.y);
            if (position.x == cache.x && position.y == cache.y)
            {
                return;
            }
            cache = position;
            rect.anchoredPosition = position;
        }

        private static void WritePosition(RectTransform rect, ref Vector2 cache, Vector2 position)
        {
            if (position.x == cache.x && position.y == cache.y)
            {
                return;
            }
            cache = position;
            rect.anchoredPosition = position;
        }

        private static void WriteSize(RectTransform rect, ref Vector2 cache, Vector2 size)
        {
            if (size.x == cache.x && size.y == cache.y)
            {
                return;
            }
            cache = size;
            rect.sizeDelta = size;
        }

        private static int Rgb(Color colour)
        {
            // Each channel is clamped and rounded to 0..255, so (1, 0.5, 0) packs to 0xFF8000,
            // because 0.5 * 255 + 0.5 truncates to 128.
            return (Channel(colour.r) << 16) | (Channel(colour.g) << 8) | Channel(colour.b);
        }

        private static int Channel(float value)
        {
            return (int)(Mathf.Clamp01(value) * 255f + 0.5f);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static bool Finite(Vector2 value)
        {
            return Finite(value.x) && Finite(value.y);
        }

        private static Vector2[] NaNPoints(int length)
        {
            Vector2[] array = new Vector2[length];
            for (int i = 0; i < length; i++)
            {
                // NaN never equals any value, including NaN, so caches filled this way always let
                // the first write through.
                array[i] = new Vector2(float.NaN, float.NaN);
            }
            return array;
        }

        private static string Child(string node, string child)
        {
            return node + "/" + child;
        }

        /// <summary>
        /// Both explicit interface members forward the in-parameters to the public methods, so the
        /// interface path runs the same change checks.
        /// </summary>
        void IHudScanView.SetNode(int index, in HudScanNode node)
        {
            SetNode(index, in node);
        }

        void IHudScanView.SetPin(int index, in HudScanPin pin)
        {
            SetPin(index, in pin);
        }
    }
}
