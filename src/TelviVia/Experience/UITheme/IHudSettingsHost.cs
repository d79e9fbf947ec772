/*
 * A settings host takes controls of three kinds, a dropdown, a toggle or a slider, filed under a
 * section name. Register returns a bool for each control.
 */
namespace TelviVia.Experience.UITheme
{
    // Optional section names any HUD client may claim; nobody is required to.
    public static class HudSettingsSections
    {
        public const string HideHud = "Hide HUD";
    }

    public enum HudSettingsControlKind
    {
        Dropdown,
        Toggle,
        Slider
    }

    public interface IHudSettingsHost
    {
        bool Register(string section, HudSettingsControl control);
    }
}
