/*
 * Contracts for inspecting a monitor wall. A node reaches its parent through Parent, which is a
 * struct of the node's own type, and a slots view answers material and shader questions per index.
 * MonitorWallScreen names two screens.
 */
using UnityEngine;

namespace TelviVia.Core.Compat
{
    internal interface IMonitorWallNode<TNode> where TNode : struct, IMonitorWallNode<TNode>
    {
        /// <summary>
        /// Nodes are structs and can never be null, so whether a node is there is read from Exists.
        /// </summary>
        bool Exists { get; }
        string Name { get; }
        TNode Parent { get; }
    }

    internal interface IMonitorWallSlots
    {
        int Count { get; }
        bool HasMaterial(int slot);
        string MaterialName(int slot);
        string ShaderName(int slot);
        bool HasUnlitColorMap(int slot);
        bool MainTextureIsRenderTexture(int slot);
    }

    internal enum MonitorWallScreen
    {
        Cube001 = 0,
        SingleScreen = 1
    }
}
