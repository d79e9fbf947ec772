namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Clock view contract: animator visibility, separate clock and compass alpha, time text, a
    /// ship-leaving notice and the compass heading. Play returns a float for each cue.
    /// </summary>
    public interface IHudClockView
    {
        void SetVisible(bool animatorVisible);
        void SetAlpha(float alpha);
        void SetCompassAlpha(float alpha);
        void SetTime(string text);
        void SetShipLeaving(bool shown);
        void SetHeading(float uv);
        float Play(HudMotionCue cue);
    }
}
