// Stand-in for the game engine's player loop: sends MonoBehaviour messages, steps coroutines and destroys objects, frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> pending = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(MonoBehaviour b)
        {
            behaviours.Add(b);
            Send(b, "Awake");
            Send(b, "OnEnable");
        }

        public static void Frame()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            Time.timeSinceLevelLoad += Time.deltaTime;
            Time.unscaledTime += Time.deltaTime;
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (!b.started && b.enabled && b)
                {
                    b.started = true;
                    if (Send(b, "Start") is IEnumerator e) b.StartCoroutine(e);
                }
            // FixedUpdate runs exactly once per Frame and LateUpdate is never sent, whereas Unity
            // runs FixedUpdate zero or more times on a fixed step and sends LateUpdate after
            // Update.
            SendAll("FixedUpdate");
            SendAll("Update");
            foreach (Coroutine c in coroutines.ToArray()) c.Step();
            coroutines.RemoveAll(c => c.done);
            ScreenTrace.BeginFrame();
            // OnGUI is sent once per frame here, unlike Unity, which sends it once for each GUI
            // event.
            SendAll("OnGUI");
            ScreenTrace.EndFrame();
            FlushDestroyed();
        }

        public static void DestroySceneObjects()
        {
            Time.timeSinceLevelLoad = 0;
            foreach (GameObject g in gameObjects.ToArray())
                if (g.transform.parent == null && !g.keepOnLoad) MarkDestroy(g);
            FlushDestroyed();
        }

        static void SendAll(string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.started && b.enabled && b) Send(b, message);
        }

        static object Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return null;
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
            return null;
        }

        internal static void MarkDestroy(Object o)
        {
            if (o.destroyPending) return;
            o.destroyPending = true;
            pending.Add(o);
        }

        static void FlushDestroyed()
        {
            while (pending.Count > 0)
            {
                Object o = pending[0];
                pending.RemoveAt(0);
                DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform) DestroyNow(child.gameObject);
                for (int i = g.components.Count - 1; i > 0; i--) DestroyNow(g.components[i]);
                g.transform.SetParent(null, false);
                g.transform.destroyed = true;
                gameObjects.Remove(g);
            }
            else if (o is MonoBehaviour b)
            {
                // OnDisable is not sent first, as Unity does for an enabled behaviour that is
                // destroyed.
                Send(b, "OnDestroy");
                behaviours.Remove(b);
            }
            o.destroyed = true;
        }
    }
}
