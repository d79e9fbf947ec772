/*
 * Death screen vocabulary: the kinds of line drawn and the named text slots. A view plays a death
 * log with a seed and is driven by time. A sink receives the drawn result as root alpha, figure
 * rows, band opening, lines, text slots, a barcode pattern and a cursor.
 */
namespace TelviVia.Experience.UITheme
{
    internal enum HudDeathLineKind
    {
        Header,
        Rule,
        Field,
        Item,
        Closing
    }

    internal enum HudDeathText
    {
        CauseWord,
        Where,
        TagName,
        Headline,
        Sub
    }

    internal interface IHudDeathScreenView
    {
        void Play(HudDeathLog log, int seed);
        bool Advance(float t);
        bool SettlementDue(float t);
        bool StockTextShowing { get; }
        bool StockClaimed { get; }
        bool InstanceAlive { get; }
    }

    internal interface IHudDeathSink
    {
        void SetRootAlpha(float alpha);
        void SetFigureRows(int rows);
        void SetBandOpen(float open);
        void BeginLine(int line);
        void HideLines();
        void WriteLine(int line, HudDecodeLine value);
        void WriteText(HudDeathText slot, HudDecodeLine text);
        void SetBarcode(int pattern, float alpha);
        void SetCursor(int line, bool visible);
    }
}
