// Stand-in for the Unity engine: GameObject, Component, Behaviour, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, asset;
        /// <summary>
        /// This stub keeps any int as the layer; Unity accepts only layers 0 to 31 and logs an
        /// error for any other value.
        /// </summary>
        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            EngineHost.objects.Add(this);
        }

        // Host only (bundle loading, tests): a root outside the scene; it and everything parented under it get no
        // messages and are not found by FindObjectsByType. Instantiate of it gives a scene object.
        public static GameObject CreateAsset(string name) => new GameObject(name) { asset = true };
        internal bool IsAsset => transform.root.gameObject.asset;

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.p is null || transform.p.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) EngineHost.Activate(this, value);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(list, includeInactive);
            return list.ToArray();
        }
        void Collect<T>(List<T> list, bool all)
        {
            list.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) if (all || child.gameObject.active) child.gameObject.Collect(list, all);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = Attach((Component)Activator.CreateInstance(componentType, true));
            if (c is MonoBehaviour b && EngineHost.hold == 0 && activeInHierarchy && !IsAsset) EngineHost.Wake(b);
            return c;
        }

        T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) EngineHost.behaviours.Add(b);
            return c;
        }

        internal override void Kill()
        {
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour b) EngineHost.Retire(b);
                c.destroyed = true;
            }
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Kill();
            transform.p?.children.Remove(transform);
            EngineHost.objects.Remove(this);
            destroyed = true;
        }

        // Instantiate: the hierarchy with every component, serialized fields copied and references into it remapped;
        // Awake/OnEnable run once the whole copy exists.
        internal static GameObject Clone(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            GameObject Make(GameObject o, Transform parent)
            {
                var g = new GameObject(o.name) { active = o.active, layer = o.layer };
                map[o] = g;
                map[o.transform] = g.transform;
                g.transform.localPosition = o.transform.localPosition;
                g.transform.localRotation = o.transform.localRotation;
                g.transform.localScale = o.transform.localScale;
                if (parent) g.transform.SetParent(parent, false);
                foreach (Component c in o.components)
                    if (!(c is Transform))
                    {
                        Component k = g.Attach((Component)Activator.CreateInstance(c.GetType(), true));
                        map[c] = k;
                        pairs.Add((c, k));
                    }
                foreach (Transform child in o.transform.children) Make(child.gameObject, g.transform);
                return g;
            }
            EngineHost.hold++;
            GameObject root;
            try
            {
                root = Make(original, null);
                root.name = original.name + "(Clone)";
                foreach (var (from, to) in pairs) CopyFields(from, to, map);
            }
            finally { EngineHost.hold--; }
            if (root.active) EngineHost.Activate(root, true);
            return root;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void Kill()
        {
            if (this is MonoBehaviour b) EngineHost.Retire(b);
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour b && b.awoken && gameObject.activeInHierarchy) EngineHost.Send(b, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_Enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartCoroutine(this, routine);
    }
}
