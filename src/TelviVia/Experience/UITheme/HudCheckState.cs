/*
 * States a checklist line can show: open, done or failed.
 */
namespace TelviVia.Experience.UITheme
{
    public enum HudCheckState
    {
        Open,
        Done,
        Failed
    }
}
