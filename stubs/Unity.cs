// Stand-in for the Unity engine (UnityEngine, UnityEngine.Events, UnityEngine.UI): a plain scene of
// GameObjects and components, only the members that the plug-in and the example host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, every GameObject here gets a RectTransform even with no UI parent, and
    /// SetActive and Instantiate call no Awake, OnEnable or OnDisable.
    /// </summary>
    public class Object
    {
        /// <summary>A deep copy with its children and components, added as the parent's last child.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            return Copy(original, parent, original.name + "(Clone)");
        }

        private static GameObject Copy(GameObject original, Transform parent, string name)
        {
            var copy = new GameObject(name);
            copy.SetActive(original.activeSelf);
            copy.transform.SetParent(parent);
            // Only sizeDelta is copied here, while Unity's copy also keeps the anchors, pivot and
            // position.
            copy.GetComponent<RectTransform>().sizeDelta = original.GetComponent<RectTransform>().sizeDelta;
            foreach (var component in original.components.Skip(1))
                copy.components.Add(component.CopyTo(copy));
            foreach (var child in original.transform.children)
                Copy(child.gameObject, copy.transform, child.gameObject.name);
            return copy;
        }
    }

    public class GameObject : Object
    {
        // Objects without a parent, the roots that Find starts from
        private static readonly List<GameObject> roots = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public string name;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new RectTransform { gameObject = this };
            components.Add(transform);
            roots.Add(this);
        }

        internal static void SetRoot(GameObject gameObject, bool root)
        {
            roots.Remove(gameObject);
            if (root) roots.Add(gameObject);
        }

        /// <summary>Finds an active object by a '/' path from a root.</summary>
        public static GameObject Find(string path)
        {
            var names = path.Split('/');
            // Only root objects are searched here, even for a single name, which Unity looks up
            // among all active objects.
            var found = roots.FirstOrDefault(r => r.activeSelf && r.name == names[0])?.transform;
            foreach (var name in names.Skip(1))
                found = found?.children.FirstOrDefault(c => c.gameObject.activeSelf && c.gameObject.name == name);
            return found?.gameObject;
        }

        public T GetComponent<T>() where T : Component { return components.OfType<T>().FirstOrDefault(); }

        /// <summary>Adds a component and calls its Awake, as Unity does.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = Activator.CreateInstance<T>();
            component.gameObject = this;
            components.Add(component);
            // Awake runs here even on an inactive object, where Unity waits until the object is
            // activated, and OnEnable is never called.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public void SetActive(bool value) { activeSelf = value; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }

        internal virtual Component CopyTo(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount { get { return children.Count; } }

        public Transform GetChild(int index) { return children[index]; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
            GameObject.SetRoot(gameObject, parent == null);
        }

        public void SetSiblingIndex(int index)
        {
            parent.children.Remove(this);
            parent.children.Insert(index, this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public class Texture2D : Object { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { listeners.Add(call); }

        public void Invoke()
        {
            foreach (var listener in listeners.ToList())
                listener();
        }
    }
}

namespace UnityEngine.UI
{
    public class LayoutElement : Behaviour
    {
        public float minWidth;
    }
}
