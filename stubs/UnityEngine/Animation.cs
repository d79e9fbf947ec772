// Stand-in for Unity's animator, audio clip, sprite, texture, canvas-group and resource types:
// only the members src/ calls, holding the values set on them. The animator keeps its current
// state and parameters; nothing is played.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public partial class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }

    public partial struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
    }

    public partial class Animator : Behaviour
    {
        private readonly HashSet<int> _triggers = new HashSet<int>();
        private readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        private int _state;

        public bool keepAnimatorStateOnDisable { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        public HashSet<int> States { get; } = new HashSet<int>();

        /// <summary>
        /// Uses string.GetHashCode, so ids differ from Unity's and can change from one run to the
        /// next, unlike Unity's fixed ids.
        /// </summary>
        public static int StringToHash(string name) => (name ?? string.Empty).GetHashCode();

        public void SetTrigger(string name) => _triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => _triggers.Add(id);
        public void ResetTrigger(string name) => _triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => _triggers.Remove(id);
        public void SetBool(string name, bool value) => _bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => _bools[id] = value;
        public bool GetBool(int id) => _bools.TryGetValue(id, out bool value) && value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        /// <summary>
        /// Sets the state at once and ignores layer and normalizedTime, unlike Unity.
        /// </summary>
        public void Play(int stateNameHash, int layer, float normalizedTime) => _state = stateNameHash;
        public void Play(string stateName, int layer, float normalizedTime) => _state = StringToHash(stateName);
        public bool HasState(int layerIndex, int stateID) => States.Contains(stateID);
        /// <summary>
        /// Always false in this stub; Unity returns true while the layer is blending between
        /// states.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { shortNameHash = _state };
        /// <summary>
        /// Only clears the triggers; Unity's Update advances the state machine and clears a trigger
        /// only when a transition uses it.
        /// </summary>
        public void Update(float deltaTime) => _triggers.Clear();
    }

    public partial class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public partial class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public partial class AudioClip : Object
    {
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public partial class Texture2D : Texture
    {
        private Color[] _pixels = new Color[0];

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        // Uploads the pixels to the graphics card in Unity; there is none here.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; set; }
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }

    public static partial class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}";
        }
    }
}
