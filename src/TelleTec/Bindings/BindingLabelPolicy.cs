/*
 * Chooses one display label for an action from its bindings. Pick walks them in order and returns
 * the first that yields a label. Keyboard and mouse paths become words through lookup tables or by
 * splitting camelCase. Controller bindings use the display string that arrives with them.
 * Composites are judged as a whole by CompositeLabel. Keyboard and mouse words are memoized per
 * path in a static dictionary that is never cleared, while Cache memoizes whole labels and
 * bracketed tokens per key.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TelleTec.Bindings
{
    internal static class BindingLabelPolicy
    {
        internal const string Unbound = "unbound";
        internal const string UnboundToken = "[unbound]";

        /// <summary>
        /// Maps an effective path to its word, or to null for a path that is neither keyboard nor
        /// mouse. Null results are stored too, so each path is worked out only once.
        /// </summary>
        private static readonly Dictionary<string, string> KeyboardMouseLabels =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// A plain snapshot of one input binding, so the picking rules work on strings and flags
        /// alone. DisplayString is null when BindingLabel builds keyboard and mouse labels.
        /// </summary>
        internal readonly struct Binding
        {
            internal readonly string EffectivePath;
            internal readonly string DisplayString;
            internal readonly bool IsComposite;
            internal readonly bool IsPartOfComposite;
            internal readonly string PartName;

            internal Binding(
                string effectivePath,
                string displayString,
                bool isComposite,
                bool isPartOfComposite,
                string partName)
            {
                EffectivePath = effectivePath;
                DisplayString = displayString;
                IsComposite = isComposite;
                IsPartOfComposite = isPartOfComposite;
                PartName = partName;
            }
        }

        /// <summary>
        /// Paths meaning a slot has no binding. IsGamepadPath refuses them even though they start
        /// with '&lt;'.
        /// </summary>
        private const string KeyboardMouseNotBound = "<InputUtils-Kbm-Not-Bound>";
        private const string GamepadNotBound = "<InputUtils-Gamepad-Not-Bound>";
        private const string KeyboardPrefix = "<Keyboard>/";
        private const string MousePrefix = "<Mouse>/";
        /// <summary>
        /// A part whose name starts with this text, in any case, is treated as a modifier, so
        /// modifier and Modifier1 both qualify.
        /// </summary>
        private const string ModifierPart = "modifier";

        /// <summary>
        /// Keyboard controls that print as a symbol instead of a titled word. Lookup ignores case,
        /// so digit1 and Digit1 both give 1.
        /// </summary>
        private static readonly Dictionary<string, string> KeyWords =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "leftBracket", "[" },
                { "rightBracket", "]" },
                { "semicolon", ";" },
                { "quote", "'" },
                { "comma", "," },
                { "period", "." },
                { "slash", "/" },
                { "backslash", "\\" },
                { "minus", "-" },
                { "equals", "=" },
                { "backquote", "`" },
                { "digit0", "0" },
                { "digit1", "1" },
                { "digit2", "2" },
                { "digit3", "3" },
                { "digit4", "4" },
                { "digit5", "5" },
                { "digit6", "6" },
                { "digit7", "7" },
                { "digit8", "8" },
                { "digit9", "9" },
            };

        /// <summary>
        /// The whole remainder after the mouse prefix is the lookup key, so sub-paths such as
        /// scroll/up have their own entries.
        /// </summary>
        private static readonly Dictionary<string, string> MouseWords =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "leftButton", "Left Mouse" },
                { "rightButton", "Right Mouse" },
                { "middleButton", "Middle Mouse" },
                { "backButton", "Mouse 4" },
                { "forwardButton", "Mouse 5" },
                { "scroll/up", "Wheel Up" },
                { "scroll/down", "Wheel Down" },
                { "scroll", "Wheel" },
                { "scroll/y", "Wheel" },
            };

        // Bindings arrive in authoring order and the first one that qualifies wins. A composite's
        // label is its chord ("Ctrl+Q"), so a qualifying composite is one label and its parts are
        // skipped.
        internal static string Pick(IReadOnlyList<Binding> bindings, bool controller)
        {
            // A null list counts as empty, so it yields the unbound text.
            int count = bindings?.Count ?? 0;
            for (int i = 0; i < count; i++)
            {
                Binding binding = bindings[i];
                if (binding.IsComposite)
                {
                    // A composite's parts follow its header directly, and end stops at the first
                    // binding that is not a part. Example: header, part, part, plain with i = 0
                    // gives end = 3.
                    int end = i + 1;
                    while (end < count && bindings[end].IsPartOfComposite)
                    {
                        end++;
                    }

                    string label = CompositeLabel(bindings, i, end, controller);
                    if (label != null)
                    {
                        return label;
                    }

                    // Jumps past the parts, and the loop's i++ then lands on end. A part with no
                    // header before it falls to the else branch and is ignored.
                    i = end - 1;
                }
                else if (!binding.IsPartOfComposite)
                {
                    // Plain bindings are judged only for the current mode: in controller mode a
                    // keyboard path yields null and is passed over, and the reverse holds too.
                    string label = controller ? GamepadLabel(binding) : KeyboardMouseLabel(binding.EffectivePath);
                    if (label != null)
                    {
                        return label;
                    }
                }
            }

            return Unbound;
        }

        internal static string KeyboardMouseLabel(string effectivePath)
        {
            // Null is returned before the lookup because a Dictionary key cannot be null.
            if (effectivePath == null)
            {
                return null;
            }

            string label;
            if (!KeyboardMouseLabels.TryGetValue(effectivePath, out label))
            {
                // Word can return null, for example for a gamepad path. That null is stored, so
                // later calls skip the string work.
                label = Word(effectivePath);
                KeyboardMouseLabels.Add(effectivePath, label);
            }

            return label;
        }

        private static string Word(string path)
        {
            // Both prefix checks ignore case, so <keyboard>/q qualifies as well as <Keyboard>/q.
            bool isMouse = path.StartsWith(MousePrefix, StringComparison.OrdinalIgnoreCase);
            if (!isMouse && !path.StartsWith(KeyboardPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string control = path.Substring(isMouse ? MousePrefix.Length : KeyboardPrefix.Length);
            // A bare prefix such as <Mouse>/ names no control and gives no label.
            if (control.Length == 0)
            {
                return null;
            }

            string word;
            if ((isMouse ? MouseWords : KeyWords).TryGetValue(control, out word))
            {
                return word;
            }

            // Titling a camelCase control path splits it at the case change: leftShift reads Left
            // Shift.
            var sb = new StringBuilder(control.Length + 4);
            sb.Append(char.ToUpperInvariant(control[0]));
            for (int i = 1; i < control.Length; i++)
            {
                char c = control[i];
                // The break comes only where a capital follows a lower-case letter or a digit. So
                // numpadEnter gives Numpad Enter and f12 gives F12, while a run of capitals stays
                // joined.
                if (char.IsUpper(c) && (char.IsLower(control[i - 1]) || char.IsDigit(control[i - 1])))
                {
                    sb.Append(' ');
                }

                sb.Append(c);
            }

            return sb.ToString();
        }

        private static string GamepadLabel(in Binding binding)
        {
            // A controller label needs both a controller device path and a non-blank display
            // string. Without either, the binding is passed over.
            if (!IsGamepadPath(binding.EffectivePath) || string.IsNullOrWhiteSpace(binding.DisplayString))
            {
                return null;
            }

            return binding.DisplayString;
        }

        private static bool IsGamepadPath(string path)
        {
            // Only paths of the form <Layout>/control are considered, and the two no-binding
            // placeholders are refused before the layout is read.
            if (string.IsNullOrEmpty(path) || path[0] != '<' ||
                string.Equals(path, KeyboardMouseNotBound, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(path, GamepadNotBound, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Searches only the layout name between '<' and '>', ignoring case.
            // <XInputController>/buttonSouth and <Gamepad>/start qualify and <Keyboard>/q does
            // not. A missing '>' gives -1, and an empty <> gives 1, so both fail close > 1.
            int close = path.IndexOf('>');
            return close > 1 &&
                (path.IndexOf("Gamepad", 1, close - 1, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    path.IndexOf("Controller", 1, close - 1, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // A composite qualifies as a unit, only when every part does. A keyboard and mouse chord
        // reads modifiers first joined by '+' ("Left Shift+Q"); without a modifier its parts are
        // joined by '/'. A composite that does not qualify falls through to the next binding.
        private static string CompositeLabel(
            IReadOnlyList<Binding> bindings,
            int header,
            int end,
            bool controller)
        {
            // A header with no parts has nothing to label.
            if (end == header + 1)
            {
                return null;
            }

            bool hasModifier = false;
            for (int i = header + 1; i < end; i++)
            {
                string path = bindings[i].EffectivePath;
                // Each part must suit the current mode: a gamepad or controller path in controller
                // mode, and otherwise a path that yields a keyboard or mouse word.
                bool parts = controller ? IsGamepadPath(path) : KeyboardMouseLabel(path) != null;
                if (!parts)
                {
                    return null;
                }

                // The flag stays set once any single part is a modifier.
                hasModifier |= IsModifier(bindings[i].PartName);
            }

            if (controller)
            {
                // In controller mode the header's display string stands for the whole composite,
                // and the parts' own strings are not used.
                string display = bindings[header].DisplayString;
                if (!string.IsNullOrWhiteSpace(display))
                {
                    return display;
                }

                return null;
            }

            char separator = hasModifier ? '+' : '/';
            var sb = new StringBuilder();
            // With a modifier, pass 0 writes the modifier parts and pass 1 writes the rest.
            // Without one, only pass 1 runs and every part is written in order. Example: modifier
            // <Keyboard>/leftCtrl with button <Keyboard>/q gives Left Ctrl+Q, while up
            // <Keyboard>/w with down <Keyboard>/s gives W/S.
            for (int group = hasModifier ? 0 : 1; group < 2; group++)
            {
                for (int i = header + 1; i < end; i++)
                {
                    if (!hasModifier || IsModifier(bindings[i].PartName) == (group == 0))
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append(separator);
                        }

                        // This cannot append null, because every part already produced a stored
                        // non-null word in the check above.
                        sb.Append(KeyboardMouseLabel(bindings[i].EffectivePath));
                    }
                }
            }

            return sb.ToString();
        }
        private static bool IsModifier(string partName)
        {
            // A null part name counts as a plain part.
            return partName != null && partName.StartsWith(ModifierPart, StringComparison.OrdinalIgnoreCase);
        }

        // Labels are read at every HUD composition, so they memoize: the cache is cleared when the
        // bindings change and whenever the controller choice, its second axis, flips. Keeping a
        // token per entry spares formatting "[Tab]" per frame too.
        internal sealed class Cache<TKey> where TKey : class
        {
            private readonly Func<TKey, bool, string> _resolve;
            private readonly Dictionary<TKey, (string Label, string Token)> _entries =
                new Dictionary<TKey, (string, string)>();
            /// <summary>
            /// The mode the stored entries were resolved for. It starts false, the keyboard and
            /// mouse mode.
            /// </summary>
            private bool _controller;

            internal Cache(Func<TKey, bool, string> resolve)
            {
                _resolve = resolve;
            }

            internal string Label(TKey key, bool controller)
            {
                return Entry(key, controller).Label;
            }

            internal string Token(TKey key, bool controller)
            {
                return Entry(key, controller).Token;
            }

            internal void Invalidate()
            {
                _entries.Clear();
            }

            private (string Label, string Token) Entry(TKey key, bool controller)
            {
                // Any flip clears the entries, including a flip back, so calls that alternate
                // modes resolve on every call.
                if (controller != _controller)
                {
                    _entries.Clear();
                    _controller = controller;
                }

                if (!_entries.TryGetValue(key, out var entry))
                {
                    string label = _resolve(key, controller);
                    // The token is built once here, so Token hands back the same string on each
                    // call. An unbound label gives [unbound], the same text as UnboundToken.
                    entry = (label, "[" + label + "]");
                    _entries.Add(key, entry);
                }

                return entry;
            }
        }
    }
}
