/*
 * The round-end source pairs reads of its current state with beats raised along the view's
 * timeline. A separate capacity contract lets a view state how many report rows fit.
 */
using System;

namespace TelviVia.Experience.UITheme
{
    // The provider behind the round-end panels.
    public interface IHudRoundEndSource : IHudSurfaceSource
    {
        HudRoundEndState Current { get; }

        // Nudges the source to read its state again now.
        void Poll();

        // Progress beats from the view's presentation timeline, with a slot and a value.
        event Action<HudRoundEndBeat, int, string> Beat;
    }

    // How many report rows a view can show.
    public interface IHudRoundEndRowCapacity
    {
        int MaxReportRows { get; }
    }
}
