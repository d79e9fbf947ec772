// Stand-in for Unity's Input System: actions with their bindings, the project-wide action asset
// and the action-change notice; only the members src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionChange
    {
        ActionEnabled,
        ActionDisabled,
        BoundControlsAboutToChange,
        BoundControlsChanged,
    }

    public partial struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;

        // A mask matches when every field it sets agrees; groups match when they share one group.
        public bool Matches(InputBinding binding)
        {
            if (path != null && !string.Equals(path, binding.effectivePath, StringComparison.OrdinalIgnoreCase)) return false;
            if (name != null && !string.Equals(name, binding.name, StringComparison.OrdinalIgnoreCase)) return false;
            if (groups != null)
            {
                string[] wanted = groups.Split(';', StringSplitOptions.RemoveEmptyEntries);
                string[] have = (binding.groups ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries);
                if (!wanted.Any(g => have.Contains(g, StringComparer.OrdinalIgnoreCase))) return false;
            }

            return true;
        }
    }

    public partial class InputAction
    {
        public InputAction(string name)
        {
            this.name = name;
        }

        public string name { get; }
        public InputBinding? bindingMask { get; set; }
        public List<InputBinding> bindings { get; } = new List<InputBinding>();

        // The control's name from the end of the binding path: "<Gamepad>/buttonSouth" gives "buttonSouth".
        public string GetBindingDisplayString(int bindingIndex)
        {
            string path = bindings[bindingIndex].effectivePath ?? string.Empty;
            return path.Substring(path.LastIndexOf('/') + 1);
        }
    }

    public partial class InputActionAsset : ScriptableObject
    {
        public List<InputAction> Actions { get; } = new List<InputAction>();

        public InputAction FindAction(string actionNameOrId) =>
            Actions.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
    }

    public static partial class InputSystem
    {
        public static InputActionAsset actions { get; set; }

        public static event Action<object, InputActionChange> onActionChange;
    }
}
