/*
 * Holds a round-end card's stock as four read-only lists of names: groups, graphics, names kept
 * drawn, and child groups. Each constructor argument is filtered into a new list, so later changes
 * to the caller's list do not show through.
 */
using System.Collections.Generic;
namespace TelviVia.Experience.UITheme;

public sealed class HudRoundEndStock {
    /// <summary>
    /// This three-list form leaves ChildGroupsOf empty.
    /// </summary>
    public HudRoundEndStock(IReadOnlyList<string> groups, IReadOnlyList<string> graphics, IReadOnlyList<string> keepDrawn) : this(groups, graphics, keepDrawn, null) { }

    public HudRoundEndStock(IReadOnlyList<string> groups, IReadOnlyList<string> graphics, IReadOnlyList<string> keepDrawn, IReadOnlyList<string> childGroupsOf) {
        Groups = Copy(groups);
        Graphics = Copy(graphics);
        KeepDrawn = Copy(keepDrawn);
        ChildGroupsOf = Copy(childGroupsOf);
    }

    public IReadOnlyList<string> Groups { get; }

    public IReadOnlyList<string> Graphics { get; }

    public IReadOnlyList<string> KeepDrawn { get; }

    /// <summary>Child group names shown under their parent group instead of hiding with Groups.</summary>
    public IReadOnlyList<string> ChildGroupsOf { get; }

    private static IReadOnlyList<string> Copy(IReadOnlyList<string> paths) {
        // A null input gives an empty list. Null and empty entries are dropped, so ["a", "", null,
        // "b"] becomes ["a", "b"].
        var copy = new List<string>(paths != null ? paths.Count : 0);
        if (paths != null) for (var i = 0; i < paths.Count; i++) if (!string.IsNullOrEmpty(paths[i])) copy.Add(paths[i]);
        return copy.AsReadOnly();
    }

    /// <summary>
    /// Shared stock with all four lists empty, used as the fallback when a card has no stock.
    /// </summary>
    public static HudRoundEndStock None { get; } = new HudRoundEndStock(null, null, null);
}
