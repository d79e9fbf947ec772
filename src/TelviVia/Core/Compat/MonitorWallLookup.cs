/*
 * Resolves the ship's monitor-wall screens in the loaded scene and turns a screen renderer's
 * materials and parent chain into the value snapshots that MonitorWallSlotScoring and
 * MonitorWallHierarchy decide on. A screen can be found by absolute scene path or relative to the
 * live elevator transform. The map slot comes from StartOfRound.mapScreen when it targets the same
 * renderer. A slot to repurpose is picked by scoring the remaining materials. Reading
 * sharedMaterials is wrapped so that a renderer that throws yields -1 rather than an exception.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TelviVia.Core.Compat
{
    /// <summary>
    /// The Unity-facing half of the monitor-wall contract. <see cref="MonitorWallSlotScoring"/>
    /// picks slots from value snapshots; this type reads a mesh renderer's
    /// <c>sharedMaterials</c> and its parent chain into those snapshots, so every
    /// ZENRIRIX mod agrees on the wall's structure rather than re-deriving it. The map
    /// screen is the slot <c>StartOfRound.mapScreen</c> points at on this renderer;
    /// slot 1 is only a fallback. Slot identity is the MATERIAL SLOT, not the screen
    /// object.
    /// </summary>
    internal static class MonitorWallLookup
    {
        /// <summary>
        /// Absolute path used with GameObject.Find. WallShipPath below is the same wall relative to
        /// the elevator transform, so the two must name the same chain below the ship root.
        /// </summary>
        internal const string WallScenePath = "Environment/HangarShip/ShipModels2b/MonitorWall";
        internal const string WallShipPath = "ShipModels2b/MonitorWall";

        internal static GameObject FindWallRoot()
        {
            return GameObject.Find(WallScenePath);
        }

        /// <summary>
        /// By canonical path, unfiltered: callers attach to these names.
        /// </summary>
        internal static GameObject FindScreenObject(MonitorWallScreen screen)
        {
            // Cube001 maps to Cube.001 and every other enum value maps to SingleScreen.
            return GameObject.Find(screen == MonitorWallScreen.Cube001 ? WallScenePath + "/Cube.001" : WallScenePath + "/SingleScreen");
        }

        internal static MeshRenderer FindScreenRenderer(MonitorWallScreen screen)
        {
            GameObject screenObject = FindScreenObject(screen);
            // Returns null when the object is absent, so callers must null-check before resolving
            // slots.
            return screenObject != null ? screenObject.GetComponent<MeshRenderer>() : null;
        }

        /// <summary>
        /// The same screen resolved via StartOfRound.elevatorTransform — the live
        /// ship elevator — rather than absolute scene paths.
        /// </summary>
        internal static MeshRenderer FindScreenRendererUnderShip(MonitorWallScreen screen)
        {
            // With no StartOfRound instance or no elevator transform this yields null and never
            // throws.
            Transform screenTransform = StartOfRound.Instance != null && StartOfRound.Instance.elevatorTransform != null
                ? StartOfRound.Instance.elevatorTransform.Find(screen == MonitorWallScreen.Cube001 ? WallShipPath + "/Cube.001" : WallShipPath + "/SingleScreen")
                : null;
            return screenTransform != null ? screenTransform.GetComponent<MeshRenderer>() : null;
        }

        internal static int ResolveMapScreenSlot(MeshRenderer renderer)
        {
            Material[] materials;
            // Any exception from sharedMaterials, such as a null renderer, becomes -1, the same
            // "no slot" value that the scoring helpers return.
            try
            {
                materials = renderer.sharedMaterials;
            }
            catch
            {
                return -1;
            }

            ManualCameraRenderer mapScreen = StartOfRound.Instance?.mapScreen;
            // The managed screen's materialIndex counts only when its mesh is this renderer.
            // Otherwise -1 is passed and MapScreenSlot falls back, so a three-material renderer
            // not targeted by mapScreen still resolves to slot 1.
            int mapScreenSlot = mapScreen != null && mapScreen.mesh == renderer ? mapScreen.materialIndex : -1;
            return MonitorWallSlotScoring.MapScreenSlot(mapScreenSlot, materials.Length);
        }

        /// <summary>
        /// The screen slot to repurpose, or -1. A null material is not an
        /// acceptable slot.
        /// </summary>
        internal static int ResolveSecondaryScreenSlot(MeshRenderer renderer, ReadOnlySpan<int> excludedSlots, Func<string, bool> skipMaterialName, int scoreFloor)
        {
            Material[] materials;
            try
            {
                materials = renderer.sharedMaterials;
            }
            catch
            {
                return -1;
            }

            return MonitorWallSlotScoring.PickSecondaryScreenSlot(new MaterialSlots(materials), excludedSlots, skipMaterialName, scoreFloor);
        }

        /// <summary>
        /// The ownership test over the transform's parent chain. Kept separate from
        /// the slot rule on purpose: ownership picks which wall a dedicated screen
        /// belongs to, while slot choice picks the surface to repurpose.
        /// </summary>
        internal static bool IsUnderMonitorWall(Transform transform, bool includeSelf, StringComparison comparison)
        {
            return MonitorWallHierarchy.IsUnderWall(new TransformNode(transform), includeSelf, comparison);
        }

        /// <summary>
        /// Adapter over the material array. PickSecondaryScreenSlot checks HasMaterial before
        /// calling the other accessors, so those may dereference the slot without a null check.
        /// </summary>
        private readonly struct MaterialSlots : IMonitorWallSlots
        {
            private readonly Material[] _materials;

            internal MaterialSlots(Material[] materials)
            {
                _materials = materials;
            }

            public int Count => _materials.Length;

            public bool HasMaterial(int slot) => _materials[slot] != null;

            /// <summary>
            /// The name is coalesced to empty so that the IndexOf calls in Score never see null.
            /// </summary>
            public string MaterialName(int slot) => _materials[slot].name ?? string.Empty;

            public string ShaderName(int slot)
            {
                Shader shader = _materials[slot].shader;
                return shader != null ? shader.name : string.Empty;
            }

            public bool HasUnlitColorMap(int slot) => _materials[slot].HasProperty("_UnlitColorMap");

            public bool MainTextureIsRenderTexture(int slot) => _materials[slot].mainTexture is RenderTexture;
        }

        /// <summary>
        /// Adapter for the parent walk. Parent of the root wraps a null transform, whose Exists is
        /// false. Unity's overloaded != also treats a destroyed transform as missing.
        /// </summary>
        private readonly struct TransformNode : IMonitorWallNode<TransformNode>
        {
            private readonly Transform _transform;

            internal TransformNode(Transform transform)
            {
                _transform = transform;
            }

            public bool Exists => _transform != null;

            public string Name => _transform.name;

            public TransformNode Parent => new TransformNode(_transform.parent);
        }
    }
}
