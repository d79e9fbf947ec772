/*
 * Drives a scan node's show and hide animation as a small state machine over Rest, Grow, Hide and
 * Replay that stores only start times and starting values. Appear and Hide switch mode at a given
 * time, and Evaluate derives a HudScanNodeDraw from those stored values and the time passed in,
 * with no per-frame state. Hide shrinks from whatever the node shows at that moment. Appear grows
 * from nothing, resumes from a mid-shrink size, or, when it interrupts a grow, schedules a shrink
 * and then a fresh grow. A default draw is inactive and means nothing is shown.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    // The scan node's show and hide motion: a node grows in while its text decodes and its
    // barcodes swap, shrinks out while both scramble, and a show during a grow replays the
    // shrink before growing again from nothing.
    internal struct HudScanNodeMotion
    {
        /// <summary>
        /// Text and barcode steps start counting TagDelaySeconds after a grow begins; the box alpha
        /// fades in faster than the scale grows.
        /// </summary>
        internal const float GrowSeconds = 0.15f, FadeInSeconds = 0.05f, HideSeconds = 0.1f, TagDelaySeconds = 0.05f;
        /// <summary>
        /// Decode runs through step 4 and then shows the final text; barcodes swap through step 2
        /// and then settle.
        /// </summary>
        internal const int LastDecodeStep = 4, LastSwapStep = 2;
        enum Mode : byte { Rest, Grow, Hide, Replay }
        Mode _mode;
        float _growStart;
        float _growFromScale;
        float _growFromAlpha;
        float _hideStart;
        float _hideScale;
        float _hideBoxAlpha;
        float _hideTagAlpha;

        // The show edge: reveal at the node's current size and values.
        internal void Appear(float now)
        {
            var d = Evaluate(now);
            // Nothing is shown, so the grow starts from zero scale and zero alpha.
            if (!d.Active) { StartGrow(now, 0f, 0f); return; }
            // Growing from the mid-shrink values also cancels any pending replay grow.
            if (InShrink(now)) { StartGrow(now, d.Scale, d.BoxAlpha); return; }
            // Mid-grow, the current values already show the final text:
            // retake until the shrink has replayed the content, then grow once from nothing.
            StartShrink(now, d);
            // The grow is timed to start as the shrink ends: Appear at t=1.0 shrinks until 1.1,
            // then grows from zero.
            _growStart = now + HideSeconds;
            _growFromScale = 0f;
            _growFromAlpha = 0f;
            _mode = Mode.Replay;
        }

        // The hide edge: reverse-reveal the text, then shrink and fade the node.
        internal void Hide(float now)
        {
            // Hiding a node at rest does nothing.
            if (_mode == Mode.Rest) return;
            var d = Evaluate(now);
            if (!d.Active) { _mode = Mode.Rest; return; }
            // Already shrinking: the shrink keeps its timing, and switching Replay to Hide drops
            // the pending grow.
            if (InShrink(now)) { _mode = Mode.Hide; return; }
            StartShrink(now, d);
            _mode = Mode.Hide;
        }

        internal void Cut()
        {
            _mode = Mode.Rest;
        }

        internal readonly HudScanNodeDraw Evaluate(float now)
        {
            switch (_mode)
            {
                case Mode.Rest:
                    return default;
                case Mode.Grow:
                    return Growing(now);
                case Mode.Hide:
                    // Once the shrink ends the draw is inactive, though the mode stays Hide until
                    // the next Appear.
                    return now >= _hideStart + HideSeconds ? default : Shrinking(now);
                default:
                    // Replay mode: shrinking until the scheduled grow start, growing after it.
                    return now >= _growStart ? Growing(now) : Shrinking(now);
            }
        }

        readonly bool InShrink(float now)
        {
            return _mode == Mode.Hide || (_mode == Mode.Replay && now < _growStart);
        }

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
            float t = now - _growStart;
            float scale = _growFromScale + (1f - _growFromScale)
                * HudEasing.Evaluate(HudEase.OutCubic, t / GrowSeconds);
            float alpha = _growFromAlpha + (1f - _growFromAlpha)
                * Clamp01(t / FadeInSeconds);
            // Before the tag delay the step is negative: the text holds mid-character, the
            // barcodes restart and the tag alpha is 0.
            int step = HudMotionStep.Index(_growStart + TagDelaySeconds, now);
            var textPhase = step < 0 ? HudScanTextPhase.MidChar
                : step <= LastDecodeStep ? HudScanTextPhase.Decode : HudScanTextPhase.Final;
            var barcodePhase = step < 0 ? HudScanBarcodePhase.Restart
                : step <= LastSwapStep ? HudScanBarcodePhase.Swap : HudScanBarcodePhase.Settle;
            return new HudScanNodeDraw(true, scale, alpha, step < 0 ? 0f : 1f,
                textPhase, textPhase == HudScanTextPhase.Decode ? step : 0,
                barcodePhase, barcodePhase == HudScanBarcodePhase.Swap ? step : 0);
        }

        readonly HudScanNodeDraw Shrinking(float now)
        {
            float t = Clamp01((now - _hideStart) / HideSeconds);
            float eased = HudEasing.Evaluate(HudEase.OutCubic, 1f - t);
            // The box holds full alpha for the first half and then falls linearly, so t=0.75 gives
            // half the starting alpha.
            float boxAlpha = _hideBoxAlpha * (t <= 0.5f ? 1f : 2f * (1f - t));
            int step = HudMotionStep.Index(_hideStart, now);
            return new HudScanNodeDraw(true, _hideScale * eased, boxAlpha,
                _hideTagAlpha * (1f - t), HudScanTextPhase.Scramble, step,
                HudScanBarcodePhase.Swap, step);
        }

        static float Clamp01(float v)
        {
            // Written as negated comparisons so that NaN returns 0.
            if (!(v > 0f)) return 0f;
            if (!(v < 1f)) return 1f;
            return v;
        }
    }

    internal readonly struct HudScanNodeDraw
    {
        internal HudScanNodeDraw(bool active, float scale, float boxAlpha, float tagAlpha,
            HudScanTextPhase textPhase, int textStep, HudScanBarcodePhase barcodePhase, int barcodeStep)
        {
            Active = active;
            Scale = scale;
            BoxAlpha = boxAlpha;
            TagAlpha = tagAlpha;
            TextPhase = textPhase;
            TextStep = textStep;
            BarcodePhase = barcodePhase;
            BarcodeStep = barcodeStep;
        }

        internal bool Active { get; }
        internal float Scale { get; }
        internal float BoxAlpha { get; }
        internal float TagAlpha { get; }
        internal HudScanTextPhase TextPhase { get; }
        internal int TextStep { get; }
        internal HudScanBarcodePhase BarcodePhase { get; }
        internal int BarcodeStep { get; }
    }
}
