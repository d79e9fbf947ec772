/*
 * Builds the text of the death screen's suit log as parallel per-line arrays of kind, key, value,
 * alpha, danger flag and column choice, which the screen reads back by line index. Begin must come
 * first: it fills the first eight lines, derives the cause, moon-and-time and bracketed-name
 * strings, and marks the log unsettled. SettleItems then appends the item rows and four closing
 * lines exactly once, raising LineCount from 8 to at most 16. Every value is uppercased and cut to
 * a fixed cap so it fits the screen's preallocated decode buffers, while FormatClock stands alone
 * and turns a normalized day time into a 12-hour clock string.
 */
using System;

using System.Globalization;
using System.Runtime.CompilerServices;



namespace TelviVia.Experience.UITheme;

/// <summary>
/// The body log the death screen prints. The fixed fields are written when the log begins; the item rows, and the lines
/// behind them, are settled once the carried items are known, and the log does not change after that.
/// </summary>
internal sealed class HudDeathLog
{
    /// <summary>The most item rows the log prints; past that, the last row counts the remaining items.</summary>
    internal const int MaxItemRows = 4;

    /// <summary>The lines a body log has besides its item rows.</summary>
    internal const int FixedLines = 12;

    /// <summary>The most lines a body's log is: the fixed lines plus one per item row.</summary>
    internal const int MaxLines = FixedLines + MaxItemRows;

    /// <summary>The most characters one log line holds: a field value or the closing sentence.</summary>
    internal static readonly int LineCapacity = Math.Max(ValueCap, ClosingText.Length);

    /// <summary>The most characters the moon-and-time line holds.</summary>
    internal static readonly int WhereCapacity = MoonCap + WhereSeparator.Length + ValueCap;

    /// <summary>The most characters a field value holds.</summary>
    internal const int ValueCap = 32;

    /// <summary>The most characters the bracketed cause word holds.</summary>
    internal const int CauseCap = 22;

    /// <summary>The most characters the moon name holds on the moon-and-time line.</summary>
    internal const int MoonCap = 28;

    /// <summary>The most characters the bracketed employee tag holds.</summary>
    internal const int TagCap = 24;

    private const string Unknown = "UNKNOWN";
    private const string NoClock = "--:--";
    private const string NoItems = "NONE";
    /// <summary>
    /// Its length counts toward WhereCapacity, so changing this separator changes the size of the
    /// where buffer.
    /// </summary>
    private const string WhereSeparator = " · ";
    private const string Ellipsis = "…";

    private const string BodyName = "BODY";
    private const string BodyPrefix = "BODY: ";
    private const string ItemName = "ITEM";
    private const string NoNumber = "#----";
    private const int ItemsLine = 7;
    private const int BegunLines = 8;
    private const int NumberLength = 7;
    /// <summary>
    /// 25 characters: the 32-character row budget minus two spaces and a five-character number such
    /// as #0042; Bracket then keeps 23 of them for the name itself.
    /// </summary>
    private const int ItemNameCap = ValueCap - NumberLength;

    /// <summary>The closing sentence, carried on the last settled line.</summary>
    internal const string ClosingText = "  THE COMPANY THANKS YOU FOR YOUR SERVICE.";

    internal const float ItemAlpha = 0.85f;

    private const string HeaderKey = "> SUIT LOG";
    private const string EmployeeKey = "  EMPLOYEE .........";
    private const string DaysKey = "  DAYS ON THE JOB ..";
    private const string MoonKey = "  MOON .............";
    private const string TimeKey = "  TIME OF DAY ......";
    private const string CauseKey = "  CAUSE OF DEATH ...";
    private const string ItemsKey = "  ITEMS LOST .......";
    private const string VitalsKey = "  VITALS ...........";
    private const string TelemetryKey = "  SUIT TELEMETRY ...";

    private const string VitalsValue = "0 HP · NO PULSE";
    private const string TelemetryValue = "LOST";

    private readonly HudDeathLineKind[] _kind = new HudDeathLineKind[MaxLines];
    private readonly string[] _key = new string[MaxLines];
    private readonly string[] _value = new string[MaxLines];
    private readonly float[] _alpha = new float[MaxLines];
    private readonly bool[] _danger = new bool[MaxLines];
    private readonly bool[] _atKeyColumn = new bool[MaxLines];
    /// <summary>
    /// Starts true so that a SettleItems call made before any Begin does nothing; Begin clears it.
    /// </summary>
    private bool _settled = true;

    /// <summary>The cause of death, bracketed.</summary>
    internal string CauseWord { get; private set; } = string.Empty;

    /// <summary>The moon and the time of day, joined.</summary>
    internal string Where { get; private set; } = string.Empty;

    /// <summary>The employee name, bracketed.</summary>
    internal string TagName { get; private set; } = string.Empty;

    /// <summary>
    /// 8 after Begin, then 12 plus the item row count (12 to 16) after SettleItems; the sequence
    /// never begins a line at or past this count.
    /// </summary>
    internal int LineCount { get; private set; }

    /// <summary>Whether the item rows are in and the body log will not change again.</summary>
    internal bool Settled => _settled;

    /// <summary>The barcode pattern picked for the employee.</summary>
    internal int BarcodeIndex { get; private set; }

    internal HudDeathLineKind Kind(int line) => _kind[line];
    internal string Key(int line) => _key[line];
    internal string Value(int line) => _value[line];
    internal float ValueAlpha(int line) => _alpha[line];
    internal bool IsDanger(int line) => _danger[line];

    /// <summary>Whether the value sits ON the key's end column rather than from its own next column.</summary>
    internal bool ValueAtKeyColumn(int line) => _atKeyColumn[line];

    /// <summary>
    /// Writes the fixed lines. The employee, the days, the moon, the clock and the cause are taken from outside; the
    /// rest is the log's own vocabulary.
    /// </summary>
    internal void Begin(string playerName, int daysSpent, string planetName, string clock, int cause, string causeName)
    {
        // Blank or whitespace names fall back to UNKNOWN; the uppercased name then feeds the
        // employee field, the tag and the barcode pick alike.
        var employee = Missing(playerName) ? Unknown : playerName.ToUpperInvariant();
        // Spaces become hyphens so a multi-word moon reads as one hyphenated token on both the
        // moon line and the where line.
        var moonName = Missing(planetName) ? Unknown : planetName.ToUpperInvariant().Replace(' ', '-');
        var when = Cut(Missing(clock) ? NoClock : clock, ValueCap);

        // Without a cause name the numeric cause is shown instead, e.g. cause 3 reads [CAUSE 3];
        // this form is not cut to CauseCap.
        CauseWord = string.IsNullOrEmpty(causeName)
            ? "[CAUSE " + cause.ToString(CultureInfo.InvariantCulture) + "]"
            : Bracket(causeName.ToUpperInvariant(), CauseCap);
        // At most 28 + 3 + 32 characters, which is exactly how WhereCapacity is sized.
        Where = Cut(moonName, MoonCap) + WhereSeparator + when;
        TagName = Bracket(employee, TagCap);
        BarcodeIndex = HudBarcode.IndexFor(employee);

        // The fixed head of the log, in order.
        Set(0, HudDeathLineKind.Header, HeaderKey, string.Empty, 1f, danger: false, atKeyColumn: false);
        Set(1, HudDeathLineKind.Rule, string.Empty, string.Empty, 1f, danger: false, atKeyColumn: false);
        Set(2, HudDeathLineKind.Field, EmployeeKey, Cut(employee, ValueCap), 1f, danger: false, atKeyColumn: false);
        // Negative day counts print as 0.
        Set(3, HudDeathLineKind.Field, DaysKey, Math.Max(0, daysSpent).ToString(CultureInfo.InvariantCulture), 1f,
            danger: false, atKeyColumn: false);
        Set(4, HudDeathLineKind.Field, MoonKey, Cut(moonName, ValueCap), 1f, danger: false, atKeyColumn: false);
        Set(5, HudDeathLineKind.Field, TimeKey, when, 1f, danger: false, atKeyColumn: false);
        // The cause value is the only line flagged as danger, so the screen can color it apart
        // from the rest.
        Set(6, HudDeathLineKind.Field, CauseKey, CauseWord, 1f, danger: true, atKeyColumn: false);
        // The items-lost value stays empty until SettleItems writes the count and total into it.
        Set(7, HudDeathLineKind.Field, ItemsKey, string.Empty, 1f, danger: false, atKeyColumn: false);
        LineCount = FixedLines - 4;
        _settled = false;
    }

    /// <summary>
    /// Writes the item rows for what the body carried, and the fixed lines behind them. The items-lost line gets the
    /// item count and the sum of their value. Settles the log; later calls do nothing.
    /// </summary>
    internal void SettleItems(HudDeathItem[] lost, int count)
    {
        if (_settled)
        {
            return;
        }

        // count is clamped to 0..lost.Length and a null array counts as no items, so the loops
        // below never index past the array.
        count = lost == null ? 0 : Math.Max(0, Math.Min(count, lost.Length));
        var value = 0;
        // Only items that have a value add to the total; items without one still count toward the
        // item number.
        for (var slot = 0; slot < count; slot++)
        {
            if (lost[slot].HasValue)
            {
                value += lost[slot].Value;
            }
        }

        // E.g. three items worth 40 and 115 plus one with no value give count 3 and "3 · $155"; no
        // items at all give NONE.
        _value[7] = count == 0
            ? NoItems
            : count.ToString(CultureInfo.InvariantCulture) + " · $" +
              value.ToString(CultureInfo.InvariantCulture);
        var rows = Math.Min(count, MaxItemRows);
        var line = FixedLines - 4;
        for (var row = 0; row < rows; row++)
        {
            // With more than four items the fourth row becomes a counter of what is left: six
            // items print three named rows, then [+3 MORE] for the last three.
            var text = count > MaxItemRows && row == MaxItemRows - 1
                ? "[+" + (count - (MaxItemRows - 1)).ToString(CultureInfo.InvariantCulture) + " MORE]"
                : ItemRow(in lost[row]);
            Set(line++, HudDeathLineKind.Item, string.Empty, text, ItemAlpha, danger: false, atKeyColumn: false);
        }
        Set(line++, HudDeathLineKind.Field, VitalsKey, VitalsValue, 1f, danger: false, atKeyColumn: false);
        Set(line++, HudDeathLineKind.Field, TelemetryKey, TelemetryValue, 1f, danger: false, atKeyColumn: false);
        Set(line++, HudDeathLineKind.Rule, string.Empty, string.Empty, 1f, danger: false, atKeyColumn: false);
        // The closing line has no key, so it is the only line whose value starts at the key
        // column.
        Set(line++, HudDeathLineKind.Closing, string.Empty, ClosingText, 1f, danger: false, atKeyColumn: true);
        // 12 plus the row count, never more than MaxLines.
        LineCount = line;
        _settled = true;
    }

    /// <summary>
    /// A body shows its name under the BODY: prefix and other items show their own name, each with
    /// a fallback when blank. The name is bracketed into 25 characters and followed by two spaces
    /// and the value as four digits, e.g. 42 gives #0042, or #---- when the item has no value.
    /// </summary>
    private static string ItemRow(in HudDeathItem item)
    {
        string name;
        if (item.IsBody)
        {
            name = Missing(item.BodyName) ? BodyName : (BodyPrefix + item.BodyName).ToUpperInvariant();
        }
        else
        {
            name = Missing(item.Name) ? ItemName : item.Name.ToUpperInvariant();
        }

        var number = item.HasValue ? "#" + item.Value.ToString("0000", CultureInfo.InvariantCulture) : NoNumber;
        return Bracket(name, ItemNameCap) + "  " + number;
    }

    /// <summary>
    /// Turns the day fraction into minutes after 06:00 and formats them on a 12-hour clock with no
    /// leading zero. For example, 0.5 of an 18-hour day is 540 minutes, so raw is 900 and the hour
    /// is 15, which gives 3:00 PM; hour 12 stays 12 and reads PM.
    /// </summary>
    internal static string FormatClock(float normalizedTime, float numberOfHours)
    {
        var raw = (int)(normalizedTime * (60f * numberOfHours)) + 360;
        // The day starts at six in the morning; only the minute wraps, and an hour past midnight reads as 12:00 AM.
        var hour = raw / 60;
        if (hour >= 24)
        {
            return "12:00 AM";
        }
        var half = hour < 12 ? " AM" : " PM";
        if (hour > 12)
        {
            hour %= 12;
        }
        // TrimStart drops only the hour's tens zero, e.g. 09:15 becomes 9:15.
        return (hour.ToString("00", CultureInfo.InvariantCulture) + ":" +
                (raw % 60).ToString("00", CultureInfo.InvariantCulture)).TrimStart('0') + half;
    }

    /// <summary>
    /// Writes all six parallel entries of one line together, so the arrays never fall out of step
    /// with each other.
    /// </summary>
    private void Set(int line, HudDeathLineKind kind, string key, string value, float alpha, bool danger,
        bool atKeyColumn)
    {
        _kind[line] = kind;
        _key[line] = key;
        _value[line] = value;
        _alpha[line] = alpha;
        _danger[line] = danger;
        _atKeyColumn[line] = atKeyColumn;
    }

    /// <summary>
    /// Whitespace-only text counts as missing, the same as null or empty.
    /// </summary>
    private static bool Missing(string text) => string.IsNullOrWhiteSpace(text);

    /// <summary>
    /// The cap includes both brackets, so the inner text gets cap - 2 characters; e.g. TagCap 24
    /// leaves 22 for the name.
    /// </summary>
    private static string Bracket(string inner, int cap) => "[" + Cut(inner, cap - 2) + "]";

    /// <summary>
    /// Returns text unchanged when it fits; otherwise keeps cap - 1 characters and adds an
    /// ellipsis, so the result is exactly cap long, e.g. Cut("ABCDEFG", 5) gives ABCD…. It expects
    /// non-null text and a cap of at least 2.
    /// </summary>
    private static string Cut(string text, int cap)
    {
        if (text.Length <= cap)
        {
            return text;
        }

        var take = cap - 1;
        // Steps back one more character when the cut would split a surrogate pair, which leaves
        // the result one character shorter than cap.
        if (char.IsHighSurrogate(text[take - 1]))
        {
            take--;
        }

        return text.Substring(0, take) + Ellipsis;
    }
}
