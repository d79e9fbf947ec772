// Stand-in for Unity's Input System: only the types and members src/ calls.
namespace UnityEngine.InputSystem
{
    public partial class InputAction
    {
    }
}
