namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Chat view contract: log, hint and input text, each with its own visibility, plus overall
    /// alpha and the surrounding chrome.
    /// </summary>
    public interface IHudChatView
    {
        void SetLog(string text);
        void SetHint(string text, bool shown);
        void SetInput(string text, bool shown);
        void SetAlpha(float alpha);
        void SetChrome(bool shown);
    }
}
