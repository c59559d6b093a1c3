// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform): only the members the plug-in and the example call. A destroyed object compares equal
// to null, AddComponent runs Awake, and the find and GetComponent calls walk the real objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

#pragma warning disable CS0660, CS0661 // == follows Unity's destroyed-is-null rule; Equals stays by reference
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool Destroyed;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        private static bool Dead(Object o) => o is null || o.Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (Dead(a) || Dead(b)) return Dead(a) && Dead(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !Dead(o);

        public override string ToString() => name;

        public static void Destroy(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject go) go.DestroyAll();
            else if (o is Component c) c.DestroyComponent();
            else o.Destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Components of type T on active objects, in creation order.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.Live.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.Components).OfType<T>().Where(c => !c.Destroyed).ToArray();
        }
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            Live.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (c is MonoBehaviour mb) Engine.Added(mb);
            return c;
        }

        public T GetComponent<T>() => Components.Where(c => !c.Destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();

        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.Children.ToArray())
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        internal void DestroyAll()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyAll();
            foreach (var c in Components.ToArray()) c.DestroyComponent();
            transform.SetParent(null);
            Destroyed = true;
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set { if (gameObject != null) gameObject.name = value; }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return gameObject.Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        internal virtual void DestroyComponent()
        {
            Destroyed = true;
            gameObject.Components.Remove(this);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (parent != null) parent.Children.Remove(this);
            parent = p;
            if (p != null) p.Children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!value && gameObject != null && gameObject.activeInHierarchy) Engine.Call(this, "OnDisable");
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;

        internal override void DestroyComponent()
        {
            if (isActiveAndEnabled) Engine.Call(this, "OnDisable");
            Engine.Call(this, "OnDestroy");
            base.DestroyComponent();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Done = true; }
    }
}
