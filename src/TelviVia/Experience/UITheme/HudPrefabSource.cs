/*
 * A prefab source hands out leases on a HUD prefab, and disposing a lease ends it. The parameter
 * type values are not contiguous and match Unity's AnimatorControllerParameterType values.
 */
using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    public enum HudPrefabParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public interface IHudPrefabLease : IDisposable
    {
        GameObject Prefab { get; }
    }

    public interface IHudPrefabSource
    {
        IHudPrefabLease Rent();
    }
}
