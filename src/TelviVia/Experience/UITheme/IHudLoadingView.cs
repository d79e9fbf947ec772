namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Loading screen view contract: status, hint, moon, weather and contract text, plus cue
    /// playback.
    /// </summary>
    public interface IHudLoadingView
    {
        void SetStatus(string text);
        void SetHint(string text);
        void SetMoon(string text);
        void SetWeather(string text);
        void SetContract(string text);
        float Play(HudMotionCue cue);
    }
}
