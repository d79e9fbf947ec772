namespace TelviVia.Experience.UITheme;

public interface IHudSettingsHost
{
    /// <summary>Adds a control to <paramref name="section"/>. False once the console is gone: registration
    /// during shutdown must not rebuild it.</summary>
    bool Register(string section, HudSettingsControl control);
}
