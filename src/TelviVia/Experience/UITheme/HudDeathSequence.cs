/*
 * Runs the death screen's timeline as a function of elapsed seconds and sends only changes to an
 * IHudDeathSink. Play seeds the scramble, resets every cached value and writes the blank starting
 * state. Each Advance call then recomputes root alpha, figure rows, band width, begun lines,
 * decode steps, barcode and cursor from t, and sends each one only when it differs from what was
 * last sent. Log lines begin in order from 100 ms, 60 ms apart, but never past the log's current
 * LineCount, so the item and closing lines wait until the log is settled, which SettlementDue
 * signals from 0.52 s.
 */
using System;

using System.Runtime.CompilerServices;




namespace TelviVia.Experience.UITheme;

internal sealed class HudDeathSequence
{
    /// <summary>The root fades in over the first 100 ms - opacity, never a scale.</summary>
    internal const float FieldIn = 0.1f;

    /// <summary>The log begins its first line a hundred milliseconds in.</summary>
    private const int LogAtMs = 100;

    /// <summary>Each successive log line begins sixty milliseconds after the last.</summary>
    private const int LogEveryMs = 60;

    /// <summary>
    /// Each log line decodes over 100 ms, which is two 50 ms steps.
    /// </summary>
    private const int LogWindowMs = 100;

    internal const float LogWindow = LogWindowMs / 1000f;

    /// <summary>The figure's scan begins walking the art downward at 300 ms.</summary>
    internal const float FigureAt = 0.3f;

    /// <summary>The figure is fully shown at one second.</summary>
    internal const float FigureEnd = 1f;

    /// <summary>
    /// The figure is revealed in this many rows, and the screen divides the art height by the same
    /// number.
    /// </summary>
    internal const int FigureRows = 52;

    /// <summary>The cause line starts decoding at 460 ms.</summary>
    internal const float CauseAt = 0.46f;

    /// <summary>
    /// The windows are decode lengths in seconds, which LastLock turns into 50 ms step counts: 0.25
    /// s is 5 steps and 0.2 s is 4.
    /// </summary>
    internal const float CauseWindow = 0.25f;

    /// <summary>The where line opens just after the cause.</summary>
    internal const float WhereAt = 0.51f;

    internal const float WhereWindow = 0.2f;

    /// <summary>From this instant the item rows are due to be settled into the log; up to
    /// <see cref="HudDeathLog.MaxItemRows"/> of them sit between the items-lost line and the vitals line.</summary>
    internal const float ItemsSettle = 0.52f;

    /// <summary>The band opens its width from nothing; the barcode tag then swaps patterns for a few steps before it
    /// locks on its own.</summary>
    internal const float BandAt = 1f;
    internal const float BandEnd = 1.1f;
    internal const float TagAt = 1f;
    /// <summary>
    /// Swapped patterns show for steps 0 to 3 after TagAt, and from step 4 on the tag shows its own
    /// pattern.
    /// </summary>
    internal const int BarcodeLockSteps = 4;

    /// <summary>The employee name, then the alert headline and the subtitle beneath it.</summary>
    internal const float TagNameAt = 1.05f;
    internal const float TagNameWindow = 0.2f;
    internal const float HeadAt = 1.1f;
    internal const float HeadWindow = 0.5f;
    internal const float SubAt = 1.6f;
    internal const float SubWindow = 0.2f;
    internal const int CursorBlinkSteps = 5;
    /// <summary>
    /// The root fades to zero between these two instants, and Advance reports the sequence finished
    /// from FadeEnd on.
    /// </summary>
    internal const float FadeAt = 2.567f;
    internal const float FadeEnd = 2.817f;
    internal const float ReleaseCap = 4.25f;

    internal const string Headline = "[CRITICAL SYSTEM FAILURE]";
    internal const string Sub = "LIFE SUPPORT: OFFLINE";

    private const float TagNameAlpha = HudDeathLog.ItemAlpha;
    private const int TextCount = 5;
    /// <summary>
    /// Seed slots 0..15 serve the log lines, 16..20 the five texts and 21 the barcode, which makes
    /// 22 in all.
    /// </summary>
    private const int BarcodeSeedKey = HudDeathLog.MaxLines + TextCount;
    private const int MaxSeedKeys = 22;

    private static readonly float[] TextStarts = { CauseAt, WhereAt, TagNameAt, HeadAt, SubAt };
    private static readonly int[] TextLasts =
    {
        LastLock(CauseWindow), LastLock(WhereWindow), LastLock(TagNameWindow), LastLock(HeadWindow), LastLock(SubWindow)
    };
    /// <summary>
    /// 2 steps for the 100 ms line window.
    /// </summary>
    private static readonly int LineLast = LastLock(LogWindow);

    private readonly IHudDeathSink _sink;
    private readonly float _dim;

    /// <summary>The body log's lines.</summary>
    private readonly HudDecodeLine[] _lines = new HudDecodeLine[HudDeathLog.MaxLines];

    /// <summary>The cause, where, tag name, headline and subtitle lines.</summary>
    private readonly HudDecodeLine[] _texts = new HudDecodeLine[TextCount];

    /// <summary>Each line's applied decode step, -1 before it starts.</summary>
    private readonly int[] _lineApplied = new int[HudDeathLog.MaxLines];
    private readonly int[] _textApplied = new int[TextCount];
    /// <summary>
    /// Seeds derived per play from the play seed, one per key, so each line and text scrambles on
    /// its own seed.
    /// </summary>
    private readonly int[] _seeds = new int[MaxSeedKeys];
    private HudDeathLog? _log;

    /// <summary>How many lines have begun - reset on every play.</summary>
    private int _begun;

    /// <summary>The barcode pattern the tag locks on.</summary>
    private int _ownBarcode;
    /// <summary>
    /// The last values sent to the sink; each writer compares against these and skips values that
    /// have not changed.
    /// </summary>
    private float _rootAlpha;
    private int _figureRows;
    private float _bandOpen;
    private int _barcodePattern;
    private float _barcodeAlpha;
    private int _cursorLine;
    private bool _cursorVisible;

    internal HudDeathSequence(IHudDeathSink sink, float dim)
    {
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _dim = dim;
        // Each decode buffer gets the capacity the log cuts that slot's text to.
        for (var line = 0; line < _lines.Length; line++)
        {
            _lines[line] = new HudDecodeLine(HudDeathLog.LineCapacity);
        }
        _texts[(int)HudDeathText.CauseWord] = new HudDecodeLine(HudDeathLog.CauseCap);
        _texts[(int)HudDeathText.Where] = new HudDecodeLine(HudDeathLog.WhereCapacity);
        _texts[(int)HudDeathText.TagName] = new HudDecodeLine(HudDeathLog.TagCap);
        _texts[(int)HudDeathText.Headline] = new HudDecodeLine(Headline.Length);
        _texts[(int)HudDeathText.Sub] = new HudDecodeLine(Sub.Length);
    }

    internal void Play(HudDeathLog log, int seed)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        for (var key = 0; key < _seeds.Length; key++)
        {
            _seeds[key] = (int)HudScramble.Hash(seed, key, 0);
        }
        _begun = 0;
        _ownBarcode = log.BarcodeIndex;
        Array.Clear(_lineApplied, 0, _lineApplied.Length);
        // The texts are loaded now but decode from their own start steps; the where line alone
        // uses the dim alpha.
        _texts[(int)HudDeathText.CauseWord].Begin(log.CauseWord, 1f);
        _texts[(int)HudDeathText.Where].Begin(log.Where, _dim);
        _texts[(int)HudDeathText.TagName].Begin(log.TagName, TagNameAlpha);
        _texts[(int)HudDeathText.Headline].Begin(Headline, 1f);
        _texts[(int)HudDeathText.Sub].Begin(Sub, 1f);
        for (var text = 0; text < TextCount; text++)
        {
            _textApplied[text] = -1;
        }
        _rootAlpha = 0f;
        _figureRows = 0;
        _bandOpen = 0f;
        _barcodePattern = -1;
        _barcodeAlpha = 0f;
        _cursorLine = 0;
        _cursorVisible = true;
        // Pushes the whole reset state so nothing from a previous play stays on screen.
        _sink.SetRootAlpha(_rootAlpha);
        _sink.SetFigureRows(_figureRows);
        _sink.SetBandOpen(_bandOpen);
        _sink.HideLines();
        for (var text = 0; text < TextCount; text++)
        {
            _sink.WriteText((HudDeathText)text, _texts[text]);
        }
        _sink.SetBarcode(_barcodePattern, _barcodeAlpha);
        _sink.SetCursor(_cursorLine, _cursorVisible);
    }

    internal bool SettlementDue(float t) => _log != null && !_log.Settled && t >= ItemsSettle;

    /// <summary>
    /// Advances the whole sequence to <paramref name="t"/> seconds in. Returns true while the sequence is still running;
    /// false once the fade has finished.
    /// </summary>
    internal bool Advance(float t)
    {
        if (_log == null)
        {
            return false;
        }

        // Every writer derives its state from t alone, so frames may be skipped; only the
        // begun-line count carries over from call to call.
        WriteRoot(t);
        WriteFigure(t);
        WriteBand(t);
        BeginLines(t);
        DecodeLines(t);
        DecodeTexts(t);
        WriteBarcode(t);
        WriteCursor(t);
        return t < FadeEnd;
    }

    /// <summary>The instant a log line begins.</summary>
    private static float LineStart(int line) => (LogAtMs + line * LogEveryMs) / 1000f;

    /// <summary>The last decode step of a window: its length in fifty-millisecond steps, at least one.</summary>
    private static int LastLock(float window) => Math.Max(1, (int)Math.Round(window / 0.05f));

    /// <summary>
    /// Returns 0 until t passes from, rises linearly in between, and is 1 from to onward; e.g.
    /// Ramp(0.3, 1, 0.65) is 0.5. The negated test also returns 0 for a NaN t.
    /// </summary>
    private static float Ramp(float from, float to, float t)
    {
        if (!(t > from))
        {
            return 0f;
        }
        return t >= to ? 1f : (t - from) / (to - from);
    }

    private void WriteRoot(float t)
    {
        // E.g. at t = 0.05 the alpha is 0.5, and it is 0.5 again halfway through the fade at t =
        // 2.692.
        var alpha = Ramp(0f, FieldIn, t) * (1f - Ramp(FadeAt, FadeEnd, t));
        if (alpha == _rootAlpha)
        {
            return;
        }
        _rootAlpha = alpha;
        _sink.SetRootAlpha(alpha);
    }

    private void WriteFigure(float t)
    {
        // The scan reveals the figure row by row, sweeping downward, until every row shows.
        var rows = t < FigureAt
            ? 0
            : Math.Min(FigureRows, (int)(FigureRows * Ramp(FigureAt, FigureEnd, t)) + 1);
        // The +1 shows the first row at 0.3 s itself; at 0.65 s 27 rows show, and Min caps the 53
        // computed at 1 s down to 52.
        if (rows == _figureRows)
        {
            return;
        }
        _figureRows = rows;
        _sink.SetFigureRows(rows);
    }

    private void WriteBand(float t)
    {
        // Eased so the band opens quickly and then slows; it is fully open at 1.1 s.
        var open = HudEasing.Evaluate(HudEase.OutCubic, Ramp(BandAt, BandEnd, t));
        if (open == _bandOpen)
        {
            return;
        }
        _bandOpen = open;
        _sink.SetBandOpen(open);
    }

    private void BeginLines(float t)
    {
        var count = _log!.LineCount;
        // Begins every line whose start time has passed, several in one call if t jumped, but
        // never at or past LineCount.
        while (_begun < count && HudMotionStep.Index(LineStart(_begun), t) >= 0)
        {
            var line = _begun++;
            _lines[line].Begin(_log.Value(line), _log.ValueAlpha(line));
            // Reset so that the line's first decode step always counts as a change.
            _lineApplied[line] = -1;
            _sink.BeginLine(line);
        }
    }

    private void DecodeLines(float t)
    {
        for (var line = 0; line < _begun; line++)
        {
            if (Decode(_lines[line], ref _lineApplied[line], HudMotionStep.Index(LineStart(line), t), LineLast,
                _seeds[line]))
            {
                _sink.WriteLine(line, _lines[line]);
            }
        }
    }

    private void DecodeTexts(float t)
    {
        for (var text = 0; text < TextCount; text++)
        {
            if (Decode(_texts[text], ref _textApplied[text], HudMotionStep.Index(TextStarts[text], t), TextLasts[text],
                _seeds[HudDeathLog.MaxLines + text]))
            {
                _sink.WriteText((HudDeathText)text, _texts[text]);
            }
        }
    }

    /// <summary>Moves a line to its decode step, blank before it starts and held at its last step; true when the line
    /// changed.</summary>
    private bool Decode(HudDecodeLine line, ref int applied, int step, int last, int seed)
    {
        // Before the start the target is -1, and after the window it holds at last; e.g. a 2-step
        // line window keeps step 5 at 2, so each step is decoded only once.
        var target = step < 0 ? -1 : Math.Min(step, last);
        if (target == applied)
        {
            return false;
        }
        applied = target;
        return line.Decode(target, 1, last, seed, false, _dim);
    }

    private void WriteBarcode(float t)
    {
        var step = HudMotionStep.Index(TagAt, t);
        int pattern;
        float alpha;
        if (step < 0)
        {
            pattern = -1;
            alpha = 0f;
        }
        else if (step >= BarcodeLockSteps)
        {
            pattern = _ownBarcode;
            alpha = 1f;
        }
        else
        {
            // Steps 0 to 3 show swapped patterns at the dim alpha, with the swap seeded from key
            // 21.
            pattern = HudBarcode.SwapIndex(_ownBarcode, step, _seeds[BarcodeSeedKey]);
            alpha = _dim;
        }
        if (pattern == _barcodePattern && alpha == _barcodeAlpha)
        {
            return;
        }
        _barcodePattern = pattern;
        _barcodeAlpha = alpha;
        _sink.SetBarcode(pattern, alpha);
    }

    /// <summary>
    /// The cursor sits on the line after the last one begun. It stays lit until the log's last line has decoded, then
    /// blinks, <see cref="CursorBlinkSteps"/> steps on and as many off.
    /// </summary>
    private void WriteCursor(float t)
    {
        // Release is when the last current line finishes decoding: 0.1 + 0.06 × (LineCount − 1) +
        // 0.1 s, which is 1.1 s for a full 16-line log; before settlement it is worked out from 8
        // lines.
        var releaseStep = HudMotionStep.Index((LogAtMs + (_log!.LineCount - 1) * LogEveryMs + LogWindowMs) / 1000f, t);
        // Before release the cursor stays lit; after it, steps 0–4 are on, steps 5–9 are off, and
        // so on.
        var visible = releaseStep < 0 || releaseStep / CursorBlinkSteps % 2 == 0;
        if (_begun == _cursorLine && visible == _cursorVisible)
        {
            return;
        }
        _cursorLine = _begun;
        _cursorVisible = visible;
        _sink.SetCursor(_begun, visible);
    }
}
