using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Tracks the named owners of the critical HUD prompt. The prompt is active while any owner holds it,
    /// and <see cref="Changed"/> fires when it turns on or off. An entry is cleared only by its own owner.
    /// </summary>
    public static class HudCriticalPrompt
    {
        private static readonly HashSet<string> Owners = new HashSet<string>(StringComparer.Ordinal);
        // Raised when the prompt turns on or off.
        internal static event Action Changed;

        public static bool Active => Owners.Count > 0;

        public static void Begin(string owner)
        {
            if (string.IsNullOrEmpty(owner) || !Owners.Add(owner)) return;
            if (Owners.Count == 1) RaiseChanged();
        }

        public static void End(string owner)
        {
            if (string.IsNullOrEmpty(owner) || !Owners.Remove(owner)) return;
            if (Owners.Count == 0) RaiseChanged();
        }

        internal static void Clear()
        {
            if (Owners.Count == 0) return;
            Owners.Clear();
            RaiseChanged();
        }

        // One handler's throw must not starve the handlers registered after it, nor unwind the caller.
        private static void RaiseChanged()
        {
            var changed = Changed;
            if (changed == null) return;
            foreach (Action listener in changed.GetInvocationList())
            {
                try { listener(); }
                catch (Exception) { }
            }
        }
    }

    public sealed class HudDeskSalePrefabRenderer : HudPrefabRenderer
    {
        public HudDeskSalePrefabRenderer(IHudPrefabSource source, Func<Transform> parent)
            : base("DeskSale", source, parent) { }

        internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
        {
            return new HudDeskSalePrefabAttachment(binding);
        }
    }
}
