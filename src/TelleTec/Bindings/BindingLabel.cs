/*
 * Turns an input action into a readable key label for prompts and memoizes it per action in a
 * BindingLabelPolicy.Cache. Of and Token first call Prepare, which subscribes once to input action
 * changes and reports whether controller labels are wanted. A change of bound controls clears the
 * cache. On a miss, Resolve copies the action's bindings that pass its binding mask into a reused
 * buffer and hands them to BindingLabelPolicy.Pick.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace TelleTec.Bindings
{
    public static class BindingLabel
    {
        public const string Unbound = BindingLabelPolicy.Unbound;

        private static readonly BindingLabelPolicy.Cache<InputAction> Labels =
            new BindingLabelPolicy.Cache<InputAction>(Resolve);

        private static bool _listening;

        /// <summary>
        /// Looks the name up in the input system's project-wide action asset and yields null when
        /// no asset is set or no action has that name.
        /// </summary>
        public static InputAction Vanilla(string actionName)
        {
            InputActionAsset asset = InputSystem.actions;
            return asset != null ? asset.FindAction(actionName) : null;
        }

        public static string Of(InputAction action)
        {
            // A null action goes straight to the unbound text without touching the cache.
            return action != null ? Labels.Label(action, Prepare()) : Unbound;
        }

        public static string Token(InputAction action)
        {
            return action != null ? Labels.Token(action, Prepare()) : BindingLabelPolicy.UnboundToken;
        }

        /// <summary>
        /// The handler is attached on the first label request. The controller flag is false while
        /// StartOfRound.Instance is null, so keyboard and mouse labels are used until then.
        /// </summary>
        private static bool Prepare()
        {
            if (!_listening)
            {
                InputSystem.onActionChange += OnActionChange;
                _listening = true;
            }

            StartOfRound round = StartOfRound.Instance;
            return round != null && round.localPlayerUsingController;
        }

        private static void OnActionChange(object source, InputActionChange change)
        {
            if (change == InputActionChange.BoundControlsChanged)
            {
                Labels.Invalidate();
            }
        }

        private static readonly System.Collections.Generic.List<BindingLabelPolicy.Binding> Scratch =
            new System.Collections.Generic.List<BindingLabelPolicy.Binding>();

        // The binding sieve runs once per action per bindings change, so its working buffers are
        // reused rather than rebuilt; only the returned label string is a fresh allocation.
        private static string Resolve(InputAction action, bool controller)
        {
            Scratch.Clear();
            InputBinding? mask = action.bindingMask;
            var bindings = action.bindings;
            for (int i = 0; i < bindings.Count; i++)
            {
                InputBinding binding = bindings[i];
                // Composite headers are always kept so Pick can see where a chord starts. Parts
                // and plain bindings are kept only when they pass the mask.
                if (!mask.HasValue || binding.isComposite || MaskMatches(mask.Value, binding))
                {
                    Scratch.Add(new BindingLabelPolicy.Binding(
                        binding.effectivePath,
                        controller ? action.GetBindingDisplayString(i) : null,
                        binding.isComposite,
                        binding.isPartOfComposite,
                        binding.name));
                }
            }

            return BindingLabelPolicy.Pick(Scratch, controller);
        }

        // A binding that belongs to no group is matched regardless of the groups the mask names.
        private static bool MaskMatches(InputBinding mask, InputBinding binding)
        {
            if (string.IsNullOrEmpty(binding.groups))
            {
                // InputBinding is a struct and mask is a local copy, so clearing its groups leaves
                // the action's own mask unchanged.
                mask.groups = null;
            }

            return mask.Matches(binding);
        }
    }
}
