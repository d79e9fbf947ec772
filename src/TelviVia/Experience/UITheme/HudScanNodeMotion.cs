/*
 * Works out a scan node's grow-in and shrink-away as a pure function of time. Appear, Hide and Cut
 * switch between Rest, Grow, Hide and Replay, saving the start time and the scale and alpha to
 * move from. Evaluate then samples Growing or Shrinking at any instant. Each transition starts
 * from what Evaluate shows at that moment, so a node interrupted mid-motion continues without a
 * jump. Being a mutable struct, it must be held in a field and called in place, because calling on
 * a copy changes only the copy.
 */
namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// The scan node's appearance and disappearance, as data: given an instant, what the node
    /// shows, with no clocks, no camera and no Unity objects. The renderer samples
    /// the result; the motion is decided before the node is ever drawn.
    /// </summary>
    internal struct HudScanNodeMotion
    {
        /// <summary>The grow's length in seconds.</summary>
        internal const float GrowSeconds = 0.15f;
        /// <summary>The box's fade-in in seconds.</summary>
        internal const float FadeInSeconds = 0.05f;
        /// <summary>The hide's shrink in seconds.</summary>
        internal const float HideSeconds = 0.1f;
        internal const float TagDelaySeconds = 0.05f;

        // Text and barcode progress are per step; the step cap is what ends each phase.
        internal const int LastDecodeStep = 4;
        internal const int LastSwapStep = 2;

        /// <summary>
        /// Replay is a shrink that turns into a fresh grow at _growStart.
        /// </summary>
        enum Mode : byte { Rest, Grow, Hide, Replay }

        Mode _mode;
        float _growStart, _growFromScale, _growFromAlpha;
        float _hideStart, _hideScale, _hideBoxAlpha, _hideTagAlpha;

        /// <summary>The node is shown: it grows from wherever a shrink was shown, or from zero.</summary>
        internal void Appear(float now)
        {
            var d = Evaluate(now);
            if (!d.Active)
            {
                // At Rest or after a finished hide, the node grows from nothing.
                StartGrow(now, 0f, 0f);
                return;
            }

            if (InShrink(now))
            {
                // Already shrinking, whether a Hide or the shrink part of a Replay: it turns
                // around from the current scale and alpha.
                StartGrow(now, d.Scale, d.BoxAlpha);
            }
            else
            {
                // The node is still growing: it shrinks away first, and the grow replays from zero
                // once the shrink ends.
                StartShrink(now, d);
                // The replay grow starts exactly when the shrink ends, so Evaluate passes from
                // Shrinking to Growing with no gap.
                _growStart = now + HideSeconds;
                _growFromScale = 0f;
                _growFromAlpha = 0f;
                _mode = Mode.Replay;
            }
        }

        /// <summary>The node is hidden: it shrinks from wherever it is shown.</summary>
        internal void Hide(float now)
        {
            if (_mode == Mode.Rest)
                return;

            var d = Evaluate(now);
            if (!d.Active)
            {
                // The hide has already finished, so the node simply settles at Rest.
                _mode = Mode.Rest;
                return;
            }

            // A Replay still in its shrink becomes a plain Hide: the pending grow is dropped and
            // the shrink under way continues.
            if (InShrink(now))
                _mode = Mode.Hide;
            else
            {
                StartShrink(now, d);
                _mode = Mode.Hide;
            }
        }

        /// <summary>Immediate absence, as for a selection cut: no afterglow.</summary>
        internal void Cut()
        {
            _mode = Mode.Rest;
        }

        /// <summary>
        /// Grow has no end time and stays Active until Hide or Cut. Hide returns default, which is
        /// inactive, once HideSeconds have passed since the shrink began.
        /// </summary>
        internal readonly HudScanNodeDraw Evaluate(float now)
        {
            switch (_mode)
            {
                case Mode.Grow:
                    return Growing(now);
                case Mode.Hide:
                    return now >= _hideStart + HideSeconds ? default : Shrinking(now);
                case Mode.Replay:
                    return now >= _growStart ? Growing(now) : Shrinking(now);
                default:
                    return default;
            }
        }

        readonly bool InShrink(float now) => _mode == Mode.Hide || (_mode == Mode.Replay && now < _growStart);

        void StartGrow(float now, float fromScale, float fromAlpha)
        {
            _growStart = now;
            _growFromScale = fromScale;
            _growFromAlpha = fromAlpha;
            _mode = Mode.Grow;
        }

        void StartShrink(float now, in HudScanNodeDraw d)
        {
            _hideStart = now;
            _hideScale = d.Scale;
            _hideBoxAlpha = d.BoxAlpha;
            _hideTagAlpha = d.TagAlpha;
        }

        readonly HudScanNodeDraw Growing(float now)
        {
            float elapsed = now - _growStart;
            // Scale eases from the start scale toward 1 over GrowSeconds, so a grow starting at
            // 0.4 covers only the remaining 0.6.
            float scale = _growFromScale + (1f - _growFromScale) * HudEasing.Evaluate(HudEase.OutCubic, elapsed / GrowSeconds);
            // Alpha is linear and clamped: starting from 0, it is 0.5 at 0.025 s in and 1 from
            // 0.05 s on.
            float alpha = _growFromAlpha + (1f - _growFromAlpha) * Clamp01(elapsed / FadeInSeconds);

            // Steps count from the end of the fade-in, so text and barcode start only once the box
            // is fully visible. A negative step means they have not started.
            int step = HudMotionStep.Index(_growStart + FadeInSeconds, now);
            bool text = step >= 0;
            // Steps 0 to 4 decode and step 5 onward settles; before step 0 the text scrambles and
            // the tag stays hidden.
            var textPhase = text
                ? (step <= LastDecodeStep ? HudScanTextPhase.Decode : HudScanTextPhase.Settled)
                : HudScanTextPhase.Scramble;

            bool barcode = step >= 0;
            // Steps 0 to 2 swap and step 3 onward shows the tag's own pattern.
            var barcodePhase = barcode
                ? (step <= LastSwapStep ? HudScanBarcodePhase.Swap : HudScanBarcodePhase.Own)
                : HudScanBarcodePhase.None;

            return new HudScanNodeDraw(
                active: true,
                scale: scale,
                boxAlpha: alpha,
                tagAlpha: text ? 1f : 0f,
                textPhase,
                textStep: textPhase == HudScanTextPhase.Decode ? step : 0,
                barcodePhase,
                barcodeStep: barcodePhase == HudScanBarcodePhase.Swap ? step : 0);
        }

        // The box holds its alpha for the first half of the shrink, then fades out over the second.
        readonly HudScanNodeDraw Shrinking(float now)
        {
            float progress = Clamp01((now - _hideStart) / HideSeconds);
            float scale = _hideScale * HudEasing.Evaluate(HudEase.OutCubic, 1f - progress);
            // Example: at progress 0.75 the box alpha is 2 × 0.25 = 0.5 of its alpha when the hide
            // began, and at progress 1 it reaches 0.
            float alpha = _hideBoxAlpha * (progress <= 0.5f ? 1f : 2f * (1f - progress));

            // Shrink steps count from the hide's start; the text scrambles and the barcode swaps
            // throughout.
            int step = HudMotionStep.Index(_hideStart, now);
            return new HudScanNodeDraw(
                active: true,
                scale: scale,
                boxAlpha: alpha,
                tagAlpha: _hideTagAlpha * (1f - progress),
                HudScanTextPhase.Scramble, step,
                HudScanBarcodePhase.Swap, step);
        }

        /// <summary>
        /// NaN fails both comparisons and maps to 0.
        /// </summary>
        static float Clamp01(float v) => v > 0f ? (v < 1f ? v : 1f) : 0f;
    }
}
