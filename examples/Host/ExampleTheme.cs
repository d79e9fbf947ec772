// A theme plug-in's part for one HUD surface: a package that draws the clock from a prefab, laid out as
// the core's clock renderer needs it, which the package itself hands out as the prefab source.
using System;
using TelviVia.Experience.UITheme;
using UnityEngine;
using UnityEngine.UI;

public sealed class ExampleClockTheme : HudThemePackage, IHudPrefabSource, IHudPrefabLease
{
    private readonly HudClockPrefabRenderer _clock;

    public ExampleClockTheme(bool withTime, Func<Transform> parent) : base(HudTheme.Hairline, "Example Hairline")
    {
        _clock = new HudClockPrefabRenderer(this, parent);
        Prefab = new GameObject("ExampleClock", typeof(RectTransform), typeof(Animator), typeof(CanvasGroup));
        Prefab.GetComponent<Animator>().parameters = new[] { new AnimatorControllerParameter { name = "visible", type = AnimatorControllerParameterType.Bool } };
        Transform container = Node("Container", Prefab.transform, typeof(RectTransform), typeof(CanvasGroup));
        Node("Tape", Node("Compass", container, typeof(RectTransform), typeof(RectMask2D)), typeof(RawImage));
        if (withTime) Node("Time", container, typeof(TMPro.TextMeshProUGUI));
        Node("ShipLeaving", container, typeof(Image), typeof(CanvasGroup));
    }

    public override bool IsAvailable => true;
    public override HudSurfaceRenderer GetRenderer(HudSurface surface) => surface == HudSurface.Clock ? _clock : null;
    public GameObject Prefab { get; }
    public IHudPrefabLease Rent() => this;
    public void Dispose() { }

    private static Transform Node(string name, Transform parent, params Type[] components)
    {
        var node = new GameObject(name, components);
        node.transform.SetParent(parent, false);
        return node.transform;
    }
}
