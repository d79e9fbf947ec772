/*
 * Tells whether a node of any hierarchy lies under an object named MonitorWall, through the struct
 * interface IMonitorWallNode that lets callers wrap their own node type.
 */
using System;

namespace TelviVia.Core.Compat
{
    internal static class MonitorWallHierarchy
    {
        internal const string WallName = "MonitorWall";

        internal static bool IsUnderWall<TNode>(TNode node, bool includeSelf, StringComparison comparison)
            where TNode : struct, IMonitorWallNode<TNode>
        {
            // Starts at the node itself when includeSelf is set or the node does not exist,
            // otherwise at its parent.
            for (TNode current = includeSelf || !node.Exists ? node : node.Parent; current.Exists; current = current.Parent)
            {
                if (string.Equals(current.Name, WallName, comparison))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
