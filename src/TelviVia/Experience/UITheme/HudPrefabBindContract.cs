/*
 * Describes HUD prefab structure as plain data. A bind point is what a prefab must provide at a
 * path: components, fill method and origin, and layout and parent-group flags. A snapshot lists
 * the nodes a prefab has, each with its components, font, fill settings and animator parameters.
 * Bind points are immutable and can be rebased under a member path with At; snapshot nodes are
 * filled through setters and looked up by exact path.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// A bind point: a path in the prefab, the components it must carry, and the image fill and layout settings it requires.
/// <see cref="Optional"/> marks a point the prefab may leave out.
/// </summary>
public sealed class HudPrefabBindPoint
{
    /// <summary>
    /// Shorthand for a required point with no fill origin and no layout or parent-group
    /// requirement.
    /// </summary>
    public HudPrefabBindPoint(string path, string fillMethod, params string[] components) : this(path, fillMethod, false, components) { }

    public HudPrefabBindPoint(string path, string fillMethod, bool requiresIgnoreLayout, params string[] components)
        : this(path, fillMethod, null, requiresIgnoreLayout, false, false, components)
    { }

    public HudPrefabBindPoint(
        string path,
        string fillMethod,
        int? fillOrigin,
        bool requiresIgnoreLayout,
        bool requiresIgnoreParentGroups,
        bool optional,
        params string[] components)
    {
        Path = path;
        FillMethod = fillMethod;
        FillOrigin = fillOrigin;
        RequiresIgnoreLayout = requiresIgnoreLayout;
        RequiresIgnoreParentGroups = requiresIgnoreParentGroups;
        Optional = optional;
        Components = Array.AsReadOnly(components);
    }

    /// <summary>
    /// Copies every setting except the path; the component list is shared with the template.
    /// </summary>
    private HudPrefabBindPoint(HudPrefabBindPoint template, string path)
    {
        Path = path;
        FillMethod = template.FillMethod;
        FillOrigin = template.FillOrigin;
        RequiresIgnoreLayout = template.RequiresIgnoreLayout;
        RequiresIgnoreParentGroups = template.RequiresIgnoreParentGroups;
        Optional = template.Optional;
        Components = template.Components;
    }

    public string Path { get; }
    public IReadOnlyList<string> Components { get; }
    public string? FillMethod { get; }
    public int? FillOrigin { get; }
    public bool RequiresIgnoreLayout { get; }
    public bool RequiresIgnoreParentGroups { get; }
    public bool Optional { get; }

    /// <summary>
    /// Rebases the point under a member: path "Value" at "DaysLeft" gives "DaysLeft/Value", and an
    /// empty path gives "DaysLeft" itself.
    /// </summary>
    internal HudPrefabBindPoint At(string member) => new(this, Path.Length == 0 ? member : member + "/" + Path);
}

public sealed class HudPrefabParameter
{
    public HudPrefabParameter(string name, HudPrefabParameterType type)
    {
        Name = name;
        Type = type;
    }

    public string Name { get; }
    public HudPrefabParameterType Type { get; }
}

public sealed class HudPrefabNode
{
    public HudPrefabNode(string path) => Path = path;

    public string Path { get; }
    public List<string> Components { get; } = new();
    public string? FontName { get; set; }
    public string? FillMethod { get; set; }
    public int? FillOrigin { get; set; }
    /// <summary>
    /// Null until set, which is distinct from an explicit false.
    /// </summary>
    public bool? IgnoreLayout { get; set; }
    public bool? IgnoreParentGroups { get; set; }
    public bool HasController { get; set; }
    /// <summary>
    /// Starts null despite the non-nullable type, until it is assigned.
    /// </summary>
    public List<HudPrefabParameter> Parameters { get; set; } = null!;
}

public sealed class HudPrefabPooledRoot
{
    public HudPrefabPooledRoot(string path, IReadOnlyList<HudPrefabParameter> parameters)
    {
        Path = path;
        Parameters = parameters;
    }

    public string Path { get; }
    public IReadOnlyList<HudPrefabParameter> Parameters { get; }
}

public sealed class HudPrefabSnapshot
{
    public List<HudPrefabNode> Nodes { get; } = new();
    public bool HasAnimator { get; set; }
    public bool HasController { get; set; }
    public List<HudPrefabParameter> Parameters { get; set; } = null!;

    /// <summary>
    /// A linear ordinal scan that returns the first node with exactly that path, or null.
    /// </summary>
    public HudPrefabNode? Find(string path)
    {
        for (var i = 0; i < Nodes.Count; i++)
            if (string.Equals(Nodes[i].Path, path, StringComparison.Ordinal))
                return Nodes[i];
        return null;
    }
}
