// Stand-in for the game engine's Object, GameObject, Component and Behaviour: a destroyed object compares equal to null.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        string _name = "";
        internal bool destroyed, destroyPending, keepOnLoad;

        public int GetInstanceID() => id;
        public HideFlags hideFlags { get; set; }

        public string name
        {
            get => this is Component c ? c.gameObject.name : _name;
            set { if (this is Component c) c.gameObject.name = value; else _name = value; }
        }

        public static void Destroy(Object obj) { if (obj) EngineLoop.MarkDestroy(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            // Walks up to the root and marks that instead; Unity applies DontDestroyOnLoad only to
            // root objects and warns when given a child.
            Transform t = target is Component c ? c.transform : ((GameObject)target).transform;
            while (t.parent != null) t = t.parent;
            t.gameObject.keepOnLoad = true;
        }

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            EngineLoop.gameObjects.Add(this);
        }

        public Transform transform => (Transform)components[0];

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) EngineLoop.Register(b);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c && c is T t) return t;
            return default;
        }
        /// <summary>
        /// includeInactive is ignored and nothing can be inactive, so every live component in the
        /// subtree is returned; Unity skips inactive objects unless it is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, List<T> list)
        {
            foreach (Component c in go.components) if (c && c is T t) list.Add(t);
            foreach (Transform child in go.transform) Collect(child.gameObject, list);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }
}
