// Stand-in for DunGen, the dungeon generator the game uses: only the types and members src/ calls.
using UnityEngine;

namespace DunGen.Graph
{
    public partial class DungeonFlow : ScriptableObject
    {
    }
}
