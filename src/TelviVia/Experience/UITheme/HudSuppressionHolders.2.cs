/*
 * Defines three internal string identifiers for HUD suppression holders, visible only within this
 * assembly.
 */
namespace TelviVia.Experience.UITheme
{
    /// <summary>Named holders for HUD suppression.</summary>
    internal static class HudSuppressionHolders
    {
        internal const string MonitorTakeover = "monitor-takeover";
        internal const string RoundEndReport = "round-end-report";
        internal const string PrefabTheme = "prefab-theme";
    }
}
