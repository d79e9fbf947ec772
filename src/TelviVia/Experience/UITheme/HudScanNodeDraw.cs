/*
 * Holds one sampled frame of a scan node: its scale, box and tag opacity, and its text and barcode
 * phases with their steps. It is an immutable value that HudScanNodeMotion builds and the renderer
 * reads.
 */
namespace TelviVia.Experience.UITheme
{
    /// <summary>What a scan node shows at one instant.</summary>
    internal readonly struct HudScanNodeDraw
    {
        /// <summary>
        /// default has Active false with everything zero, which is what Evaluate returns when
        /// nothing is shown.
        /// </summary>
        internal HudScanNodeDraw(bool active, float scale, float boxAlpha, float tagAlpha, HudScanTextPhase textPhase, int textStep, HudScanBarcodePhase barcodePhase, int barcodeStep)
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
