/*
 * Declares UI style enums for color theme, frame, selection marker and label casing.
 */
namespace TelviVia.Experience.UITheme
{
    public enum UiColorTheme { Orange, Green, Blue }
    public enum UiFrameStyle { None, Box, CornerTicks }
    public enum UiSelectionStyle { Frame, Underline }
    public enum UiLabelCasing { AsAuthored, Upper }
}
