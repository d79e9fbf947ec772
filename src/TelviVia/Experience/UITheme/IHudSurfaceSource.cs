/*
 * Declares the base HUD source contract, a parameterless Changed event that the other sources
 * inherit.
 */
using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    public interface IHudSurfaceSource
    {
        event Action Changed;
    }
}
