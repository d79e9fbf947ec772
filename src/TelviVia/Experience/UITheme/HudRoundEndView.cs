/*
 * The round-end view draws the report, fines, experience rank and fired panels, switched by
 * SetPanel, and plays cues. Footer cells arrive as a span the view cannot keep past the call. The
 * reveal methods take a slot and mirror the names of the HudRoundEndBeat values, so they carry the
 * same slot and value that IHudRoundEndSource.Beat does.
 */
using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    // Which of the report's panels is on screen.
    public enum HudRoundEndPanel
    {
        Report,
        Fines,
        XpRank,
        Fired
    }

    // Progress beats on the report's presentation timeline.
    public enum HudRoundEndBeat
    {
        Begin,
        Reveal,
        Value,
        Confirm,
        End
    }

    public interface IHudRoundEndView
    {
        void SetPanel(HudRoundEndPanel panel);
        void SetTitle(string text);
        void SetOutcome(string text, bool success);
        void SetRowCount(int count);
        void SetRow(int index, string name, string notes);
        void SetRowState(int index, Sprite state);
        void SetFooterCells(ReadOnlySpan<HudRoundEndFooterCell> cells);
        void SetAllDead(bool shown);
        void SetFines(string title, string line, string total);
        void SetXpRank(string rank, string value, bool promoted);
        void SetXpFill(float fill);
        void SetXpDetail(int gain, string next, int remaining);
        void SetXpRankColor(Color? color);
        void SetFired(string title, string body);
        float Play(HudMotionCue cue);

        void BeginReveal();
        void RevealCell(int slot);
        void SetCellValue(int slot, string value);
        void ConfirmCell(int slot);
        void EndReveal();
    }
}
