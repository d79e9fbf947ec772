/*
 * Immutable value carriers handed to HUD views: a scan node with a point, two text lines and a
 * visibility flag; a round-end footer cell with label, value, qualifier and a grade flag; and a
 * desk sale row of name and value. They only store what their constructors receive.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme;

public readonly struct HudScanNode
{
    public HudScanNode(Vector2 point, string header, string sub, bool visible)
    {
        Point = point;
        Header = header;
        Sub = sub;
        Visible = visible;
    }

    public Vector2 Point { get; }
    public string Header { get; }
    public string Sub { get; }
    public bool Visible { get; }
}

public readonly struct HudRoundEndFooterCell
{
    public readonly string Label;
    public readonly string Value;
    public readonly string Qualifier;
    public readonly bool IsGrade;

    public HudRoundEndFooterCell(string label, string value, string qualifier, bool isGrade)
    {
        Label = label;
        Value = value;
        Qualifier = qualifier;
        IsGrade = isGrade;
    }
}

public readonly struct HudDeskSaleRow
{
    public readonly string Name;
    public readonly string Value;

    public HudDeskSaleRow(string name, string value)
    {
        Name = name;
        Value = value;
    }
}
