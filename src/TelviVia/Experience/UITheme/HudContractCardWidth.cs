namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Rounds the contract card's content width up in 40px steps, between a minimum width and the plate's
    /// authored width; the card is docked at three-quarter scale.
    /// </summary>
    internal static class HudContractCardWidth
    {
        internal const float StepPx = 40f;
        internal const float MinWidthPx = 320f;
        internal const float PlateWidthPx = 560f;
        internal const float DockedScale = 0.75f;

        // Rounds up to the next step, keeps a wider previous width unless rebound, and clamps to the plate width.
        internal static float Compute(float contentPx, float previousPx, bool rebound)
        {
            var width = contentPx > MinWidthPx
                ? System.MathF.Ceiling(contentPx / StepPx) * StepPx : MinWidthPx;
            if (!rebound && previousPx > width) width = previousPx;
            return width < PlateWidthPx ? width : PlateWidthPx;
        }
    }
}
