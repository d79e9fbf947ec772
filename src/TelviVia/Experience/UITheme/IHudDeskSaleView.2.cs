/*
 * Declares the desk-sale view; rows arrive as a ReadOnlySpan, so a view must copy any rows it
 * keeps.
 */
using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    public interface IHudDeskSaleView
    {
        void SetHeading(string text);
        void SetRows(System.ReadOnlySpan<HudDeskSaleRow> rows);
        void SetScroll(float fraction);
        void SetScrollHint(string text);
        void SetTotal(string label, string value);
        float Play(HudMotionCue cue);
    }
}
