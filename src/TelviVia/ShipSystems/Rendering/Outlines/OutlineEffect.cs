/*
 * Stand-in for the outline renderer: the camera effect that draws halos around outlined renderers
 * through a custom pass. It keeps what the renderer would draw - every enabled Outline, and a
 * registry host's explicit targets with their channel and opacity - and turns its pass volume on
 * while anything is to be drawn. It draws nothing itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.ShipSystems.Rendering.Outlines
{
    public sealed class OutlineEffect : MonoBehaviour
    {
        private static readonly LinkedSet<Outline> Outlines = new LinkedSet<Outline>();
        private readonly OutlineTargetSet<Renderer> _targets = new OutlineTargetSet<Renderer>();

        internal bool IsRegistryHost { get; private set; }
        internal string LeaseName { get; private set; }
        internal bool IsCustomPassVolumeEnabled { get; private set; }
        internal int TargetCount => _targets.Count;

        internal static void RegisterOutline(Outline outline) => Outlines.Add(outline);

        internal static void UnregisterOutline(Outline outline) => Outlines.Remove(outline);

        /// <summary>A registry host: an effect on its own object under the camera, drawing only its targets.</summary>
        internal static OutlineEffect AttachRegistryHost(Camera camera, string hostName, string leaseName)
        {
            var host = new GameObject(hostName);
            host.transform.SetParent(camera.transform, false);
            OutlineEffect effect = host.AddComponent<OutlineEffect>();
            effect.IsRegistryHost = true;
            effect.LeaseName = leaseName;
            return effect;
        }

        internal void SetTarget(Renderer renderer, int channel, float opacity) => _targets.Set(renderer, channel, opacity);

        internal void RemoveTarget(Renderer renderer) => _targets.Remove(renderer);

        internal void ClearTargets() => _targets.Clear();

        internal bool HasActiveOutlines()
        {
            for (int i = 0; i < _targets.Count; i++)
            {
                if (_targets[i].Target != null && _targets[i].Opacity > 0f) return true;
            }

            return !IsRegistryHost && Outlines.Count > 0;
        }

        /// <summary>The pass volume runs only while there is something to draw.</summary>
        internal void SyncCustomPassVolume()
        {
            _targets.RemoveAll(renderer => renderer == null);
            IsCustomPassVolumeEnabled = HasActiveOutlines();
        }
    }
}
