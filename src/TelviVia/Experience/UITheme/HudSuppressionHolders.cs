/*
 * Fixed holder names for HUD suppression, kept as constants so every caller uses identical
 * strings.
 */
namespace TelviVia.Experience.UITheme
{
    internal static class HudSuppressionHolders
    {
        internal const string MonitorTakeover = "monitor-takeover";
        internal const string RoundEndReport = "round-end-report";
        internal const string PrefabTheme = "prefab-theme";
    }
}
