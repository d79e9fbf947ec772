using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// <summary>One check row of the contract card: its text and the state of its mark.</summary>
    public readonly struct HudCheckRow
    {
        public HudCheckRow(string text, HudCheckState state)
        {
            Text = text;
            State = state;
        }

        public string Text { get; }
        public HudCheckState State { get; }
    }

    /// <summary>
    /// Everything the rendering surface needs to draw the contract card: plain data with a title, up to
    /// four objectives, an optional side row, fault and result texts, and the belt line.
    /// </summary>
    public sealed class HudContractCardState
    {
        public HudContractCardState() { }

        public string Title { get; set; }

        public Sprite Icon { get; set; }

        public string IconName { get; set; }

        /// <summary>Up to four objectives.</summary>
        public List<HudCheckRow> Objectives { get; } = new List<HudCheckRow>();

        public bool HasSide { get; set; }

        /// <summary>Present when <see cref="HasSide"/> is true; ignored otherwise.</summary>
        public HudCheckRow Side { get; set; }

        /// <summary>Rendered as supplied. Null or empty raises no fault row.</summary>
        public string Fault { get; set; }

        /// <summary>Rendered as supplied. Null or empty raises no result row.</summary>
        public string Result { get; set; }

        /// <summary>The bottom dock's single line, rendered as supplied.</summary>
        public string BeltText { get; set; }

        /// <summary>With <see cref="BeltText"/> set, selects the belt's lethal palette.</summary>
        public bool BeltLethal { get; set; }

    }
}
