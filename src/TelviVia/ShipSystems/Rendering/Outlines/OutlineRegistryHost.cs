/*
 * Exposes the outline registry through object-typed parameters, casting them to Camera, Renderer
 * and OutlineEffect and ignoring any argument that does not cast. Attach creates a registry host
 * on a camera and returns it as an opaque handle, and every other method takes that handle back.
 * ResolveRegistryHost turns any handle that is not a registry host into null, which makes the call
 * do nothing or return false or zero. Every method that changes the targets calls
 * SyncCustomPassVolume on the same registry immediately afterwards.
 */
using UnityEngine;

namespace TelviVia.ShipSystems.Rendering.Outlines
{
    public static class OutlineRegistryHost
    {
        public const int ProtocolVersion = 1;
        /// <summary>
        /// These channel numbers match OutlineHaloStyle.ChannelColor: 1 is green, 2 is blue, and 0
        /// or any other value is red.
        /// </summary>
        public const int RedChannel = 0;
        public const int GreenChannel = 1;
        public const int BlueChannel = 2;

        /// <summary>
        /// Used when the caller passes a null, empty or whitespace name; non-blank names are
        /// trimmed instead.
        /// </summary>
        private const string DefaultHostName = "ZENRIRIX_OutlineRegistryHost";
        private const string DefaultLeaseName = "outline-registry";

        /// <summary>
        /// Returns null when camera is not a Camera; otherwise returns the result of
        /// AttachRegistryHost, which callers pass back to the other methods.
        /// </summary>
        public static object Attach(object camera, string hostName, string leaseName)
        {
            Camera attachmentCamera = camera as Camera;
            if (attachmentCamera == null)
                return null;

            string resolvedHostName = string.IsNullOrWhiteSpace(hostName)
                ? DefaultHostName
                : hostName.Trim();
            string resolvedLeaseName = string.IsNullOrWhiteSpace(leaseName)
                ? DefaultLeaseName
                : leaseName.Trim();

            return OutlineEffect.AttachRegistryHost(attachmentCamera, resolvedHostName, resolvedLeaseName);
        }

        public static void Destroy(object host)
        {
            OutlineEffect registry = ResolveRegistryHost(host);
            if (registry == null)
                return;

            // Targets are cleared and synced before the object goes away, so the pass volume is
            // updated while the registry still exists.
            registry.ClearTargets();
            registry.SyncCustomPassVolume();

            GameObject hostGameObject = registry.gameObject;
            if (hostGameObject == null)
                return;

            // Object.Destroy takes effect only at the end of the frame, so deactivating first
            // stops the host from running for the rest of this frame.
            hostGameObject.SetActive(false);
            Object.Destroy(hostGameObject);
        }

        /// <summary>
        /// Shorthand for full opacity 1.
        /// </summary>
        public static void SetTarget(object host, object renderer, int channel)
        {
            SetTarget(host, renderer, channel, 1f);
        }

        public static void SetTarget(object host, object renderer, int channel, float opacity)
        {
            OutlineEffect registry = ResolveRegistryHost(host);
            Renderer rendererValue = renderer as Renderer;
            if (registry == null || rendererValue == null)
                return;

            // NaN, both infinities and non-positive values all become 0, while positive values
            // pass through unclamped, so 2.5 stays 2.5. The channel is passed on unchecked.
            float resolvedOpacity = float.IsNaN(opacity) || float.IsInfinity(opacity) || opacity <= 0f
                ? 0f
                : opacity;
            registry.SetTarget(rendererValue, channel, resolvedOpacity);
            registry.SyncCustomPassVolume();
        }

        public static void RemoveTarget(object host, object renderer)
        {
            OutlineEffect registry = ResolveRegistryHost(host);
            Renderer rendererValue = renderer as Renderer;
            if (registry == null || rendererValue == null)
                return;

            registry.RemoveTarget(rendererValue);
            registry.SyncCustomPassVolume();
        }

        public static void ClearTargets(object host)
        {
            OutlineEffect registry = ResolveRegistryHost(host);
            if (registry == null)
                return;

            registry.ClearTargets();
            registry.SyncCustomPassVolume();
        }

        public static bool HasActiveTargets(object host)
        {
            OutlineEffect registry = ResolveRegistryHost(host);
            return registry != null && registry.HasActiveOutlines();
        }

        public static bool IsPassActive(object host)
        {
            OutlineEffect registry = ResolveRegistryHost(host);
            return registry != null && registry.IsCustomPassVolumeEnabled;
        }

        public static int GetTargetCount(object host)
        {
            OutlineEffect registry = ResolveRegistryHost(host);
            return registry != null ? registry.TargetCount : 0;
        }

        /// <summary>
        /// Only an OutlineEffect with IsRegistryHost set counts as a host; any other object yields
        /// null.
        /// </summary>
        private static OutlineEffect ResolveRegistryHost(object host)
        {
            OutlineEffect registry = host as OutlineEffect;
            return registry != null && registry.IsRegistryHost
                ? registry
                : null;
        }
    }
}
