/*
 * Output side of pickup rows, addressed by row index: visibility, upward offset, stage, name size,
 * text for the head, name and number lines, and a barcode pattern with alpha.
 */
namespace TelviVia.Experience.UITheme
{
    internal enum HudPickupRowLine
    {
        Head,
        Name,
        Number
    }

    internal interface IHudPickupRowSink
    {
        void SetRowShown(int row, bool shown);
        void SetRowOffset(int row, float up);
        void SetRowStage(int row, int stage);
        void SetRowName(int row, bool small);
        void WriteRowText(int row, HudPickupRowLine line, HudDecodeLine text);
        void SetRowBarcode(int row, int pattern, float alpha);
    }
}
