/*
 * Declares HUD themes with the fixed values 0, 2 and 3; the value 1 is unnamed.
 */
namespace TelviVia.Experience.UITheme
{
    public enum HudTheme { Vanilla = 0, Hairline = 2, Vintage = 3 }
}
