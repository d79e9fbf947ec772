using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Desk sale view contract: heading, rows, scroll fraction, scroll hint, a labeled total and
    /// cue playback. Rows arrive as a span the view cannot keep past the call.
    /// </summary>
    public interface IHudDeskSaleView
    {
        void SetHeading(string text);
        void SetRows(ReadOnlySpan<HudDeskSaleRow> rows);
        void SetScroll(float fraction);
        void SetScrollHint(string text);
        void SetTotal(string label, string value);
        float Play(HudMotionCue cue);
    }
}
