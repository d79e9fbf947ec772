/*
 * Holds one death-summary row: item name, scrap value clamped to 0..9999, scrap and body flags,
 * and a body's player name.
 */
namespace TelviVia.Experience.UITheme;

using System;

/// <summary>One wreck-summary row.</summary>
internal readonly struct HudDeathItem
{
    internal const int MaxValue = 9999;

    private HudDeathItem(string name, int value, bool isScrap, bool isBody, string bodyName)
    {
        Name = name;
        Value = value;
        IsScrap = isScrap;
        IsBody = isBody;
        BodyName = bodyName;
    }

    internal string Name { get; }

    internal int Value { get; }

    internal bool IsScrap { get; }

    internal bool IsBody { get; }

    internal string BodyName { get; }

    /// <summary>
    /// Only scrap that is not a body has a value.
    /// </summary>
    internal bool HasValue => IsScrap && !IsBody;

    internal static HudDeathItem From(string itemName, bool isScrap, int scrapValue, bool isBody, string bodyPlayerName)
        => new(itemName, Math.Max(0, Math.Min(MaxValue, scrapValue)), isScrap, isBody, bodyPlayerName);
}
