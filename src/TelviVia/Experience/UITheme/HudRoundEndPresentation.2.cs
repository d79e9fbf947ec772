/*
 * Declares the round-end panel, beat and internal hold enums, plus the round-end source and view
 * contracts. The source extends IHudSurfaceSource, so it raises Changed as well as its Beat event,
 * which carries a beat, an integer and a string. It also offers Poll and a current state.
 */
using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme;

public enum HudRoundEndPanel { Report, Fines, XpRank, Fired }
public enum HudRoundEndBeat { Begin, Reveal, Value, Confirm, End }

internal enum HudRoundEndHold { None, Hiding, Reasserted, Snapped, Zeroed }

public interface IHudRoundEndSource : IHudSurfaceSource
{
    HudRoundEndState Current { get; }
    void Poll();
    event Action<HudRoundEndBeat, int, string> Beat;
}

public interface IHudRoundEndView
{
    void SetPanel(HudRoundEndPanel panel);
    void SetTitle(string text);
    void SetOutcome(string text, bool success);
    void SetRowCount(int count);
    void SetRow(int index, string name, string notes);
    void SetRowState(int index, Sprite state);
    /// <summary>
    /// Cells arrive as a ReadOnlySpan, which cannot be stored in a field, so a view must copy any
    /// cells it keeps after the call.
    /// </summary>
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
