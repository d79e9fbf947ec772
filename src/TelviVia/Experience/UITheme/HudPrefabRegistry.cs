/*
 * Enum values equal Unity's animator parameter types, so casting between the two keeps the
 * meaning. Prefabs are handed out as disposable leases rented from a source.
 */
using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme;

public enum HudPrefabParameterType
{
    Float = AnimatorControllerParameterType.Float,
    Int = AnimatorControllerParameterType.Int,
    Bool = AnimatorControllerParameterType.Bool,
    Trigger = AnimatorControllerParameterType.Trigger
}

public interface IHudPrefabLease : IDisposable
{
    GameObject Prefab { get; }
}

public interface IHudPrefabSource
{
    IHudPrefabLease Rent();
}
