/*
 * Planet card view contract: header label and name, summary, security and risk lines, and cue
 * playback.
 */
namespace TelviVia.Experience.UITheme
{
    public interface IHudPlanetCardView
    {
        void SetHeader(string label, string name);
        void SetSummary(string text);
        void SetSecurity(string text);
        void SetRisk(string label, string value);
        float Play(HudMotionCue cue);
    }
}
