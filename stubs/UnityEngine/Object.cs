// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour):
// objects live in one in-process list; AddComponent creates the component and runs its Awake/OnEnable.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _nextId = 1;
        private readonly int _id;
        internal bool Destroyed;

        public Object()
        {
            _id = _nextId++;
            lock (Live)
            {
                Live.Add(this);
            }
        }

        public string name { get; set; } = string.Empty;

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public override string ToString() => name;

        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a);
            bool bn = IsNull(b);
            if (an || bn)
            {
                return an && bn;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => _id;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.Destroyed;

        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void Destroy(Object obj, float t) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }

            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray())
                {
                    DestroyImmediate(child.gameObject);
                }

                foreach (Component c in go.Components.ToArray())
                {
                    DestroyImmediate(c);
                }

                go.transform.SetParent(null);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour mb)
                {
                    mb.Invoke("OnDisable");
                    mb.Invoke("OnDestroy");
                }

                component.gameObject?.Components.Remove(component);
            }

            obj.Destroyed = true;
            lock (Live)
            {
                Live.Remove(obj);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            lock (Live)
            {
                return Live.OfType<T>().Where(o => includeInactive || !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);

        public static Object[] FindObjectsOfType(Type type)
        {
            lock (Live)
            {
                return Live.Where(type.IsInstanceOfType).ToArray();
            }
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go)
            {
                return Clone(go, go.name + "(Clone)") as T;
            }

            var clone = (T)original.MemberwiseClone();
            return clone;
        }

        // Copies the whole hierarchy: every component but the object's own transform, then each child
        // under the copy with its own name, local pose and active state.
        private static GameObject Clone(GameObject go, string name)
        {
            var copy = new GameObject(name);
            foreach (Component c in go.Components)
            {
                if (c != go.transform)
                {
                    Component added = copy.AddComponent(c.GetType());
                    // The component's own fields are copied, as Unity copies serialized fields.
                    for (Type t = c.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
                    {
                        foreach (var field in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                        {
                            field.SetValue(added, field.GetValue(c));
                        }
                    }
                }
            }

            foreach (Transform child in go.transform.Children)
            {
                GameObject childCopy = Clone(child.gameObject, child.gameObject.name);
                childCopy.transform.SetParent(copy.transform, false);
                (childCopy.transform.localPosition, childCopy.transform.localRotation, childCopy.transform.localScale) = (child.localPosition, child.localRotation, child.localScale);
                childCopy.SetActive(child.gameObject.activeSelf);
            }

            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = Instantiate(original);
            (copy is GameObject go ? go.transform : (copy as Component)?.transform)?.SetParent(parent, worldPositionStays);
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original);
            Transform placed = copy is GameObject go ? go.transform : (copy as Component)?.transform;
            if (placed != null)
            {
                placed.SetParent(parent, false);
                placed.position = position;
                placed.rotation = rotation;
            }

            return copy;
        }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            Components.Add(transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; }
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }

            _activeSelf = value;
            foreach (MonoBehaviour mb in Components.OfType<MonoBehaviour>().ToArray())
            {
                if (mb.enabled)
                {
                    mb.Invoke(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            Components.Add(component);
            if (component is MonoBehaviour mb && activeInHierarchy)
            {
                mb.Invoke("Awake");
                mb.Invoke("OnEnable");
            }

            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }

            result.AddRange(go.Components.OfType<T>());
            foreach (Transform child in go.transform.Children)
            {
                Collect(child.gameObject, includeInactive, result);
            }
        }

        public static GameObject Find(string name)
        {
            lock (Live)
            {
                return Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
            }
        }

        public bool CompareTag(string value) => tag == value;
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include,
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID,
    }

    public partial class Component : Object
    {
        private GameObject _gameObject;

        internal virtual void Attach(GameObject owner)
        {
            _gameObject = owner;
            name = owner.name;
        }

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public string tag => _gameObject?.tag;

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(_gameObject.GetComponentsInChildren<T>(includeInactive));
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(_gameObject.GetComponents<T>());
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public bool CompareTag(string value) => _gameObject.CompareTag(value);
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }

                _enabled = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy)
                {
                    mb.Invoke(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;

        internal void Invoke(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    object result = method.Invoke(this, null);
                    if (result is IEnumerator routine)
                    {
                        StartCoroutine(routine);
                    }

                    return;
                }
            }
        }

        /// <summary>Runs the routine to its end at once: there is no frame loop in this host.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            int steps = 0;
            while (stack.Count > 0 && steps++ < 100000)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                }
                else if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                }
            }

            return new Coroutine();
        }

        public void StopCoroutine(Coroutine routine)
        {
        }

        public void StopCoroutine(IEnumerator routine)
        {
        }

        public void StopAllCoroutines()
        {
        }
    }

    public sealed partial class Coroutine
    {
    }

    public partial class YieldInstruction
    {
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds)
        {
        }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction
    {
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
