/*
 * The tone a round-end footer cell's value is drawn in: the cell's own ink colour, or the success
 * or failure colour.
 */
namespace TelviVia.Experience.UITheme
{
    public enum HudRoundEndCellTone
    {
        Ink,
        Success,
        Failure,
    }
}
