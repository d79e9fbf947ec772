using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// Looks up components by path in a prefab instance, keeping the last resolved node so repeated lookups on one path find it
/// once. Missing required components are collected in <see cref="Failures"/>, missing optional ones in <see cref="Absent"/>.
/// </summary>
internal sealed class HudPrefabBinding
{
    private readonly Transform _root;
    private string _path = null!;
    private Transform? _node;

    internal HudPrefabBinding(GameObject instance)
    {
        Instance = instance;
        _root = instance.transform;
    }

    internal GameObject Instance { get; }
    internal List<string>? Failures { get; private set; }
    internal List<string>? Absent { get; private set; }

    internal T Require<T>(string path = "") where T : Component
    {
        var component = Find<T>(path);
        if (component != null)
            return component;
        (Failures ??= new List<string>()).Add($"{HudPrefabContract.DisplayPath(path)} lacks {typeof(T).Name}");
        return null!;
    }

    internal T Optional<T>(string path) where T : Component
    {
        var component = Find<T>(path);
        if (component != null)
            return component;
        (Absent ??= new List<string>()).Add($"{HudPrefabContract.DisplayPath(path)} {typeof(T).Name}");
        return null!;
    }

    /// <summary>Values carry color tags, so rich text is turned on.</summary>
    internal TextMeshProUGUI RequireText(string path)
    {
        var component = Require<TextMeshProUGUI>(path);
        if (component != null)
            component.richText = true;
        return component;
    }

    internal TextMeshProUGUI OptionalText(string path)
    {
        var component = Optional<TextMeshProUGUI>(path);
        if (component != null)
            component.richText = true;
        return component;
    }

    private T Find<T>(string path) where T : Component
    {
        if (!string.Equals(path, _path, System.StringComparison.Ordinal))
        {
            _path = path;
            _node = path.Length == 0 ? _root : _root.Find(path);
        }
        return _node != null ? _node.GetComponent<T>() : null!;
    }
}
