// Stand-in for Unity's player loop and its static services (Time, Input, Screen, Debug): the
// live objects, the messages Unity sends by name (Awake, OnEnable, Start, Update, LateUpdate,
// OnGUI, OnDisable, OnDestroy), deferred destruction and scene unloading. StandIn.Host drives it.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Runtime
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();

        internal static void Register(GameObject go) { objects.Add(go); }
        internal static List<GameObject> GameObjects() { return objects.FindAll(o => !o.destroyed); }

        internal static List<MonoBehaviour> LiveBehaviours()
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && !mb.destroyed && mb.enabled) list.Add(mb);
                }
            }
            return list;
        }

        /// <summary>Calls a message by name, private ones and those of base classes included, as Unity does.</summary>
        internal static void Call(MonoBehaviour target, string name, object arg)
        {
            MethodInfo method = Find(target.GetType(), name);
            if (method == null) return;
            try { method.Invoke(target, method.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        private static MethodInfo Find(Type type, string name)
        {
            string key = type.FullName + ":" + name;
            MethodInfo found;
            if (methods.TryGetValue(key, out found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length <= 1 && !m.IsAbstract) { found = m; break; }
                if (found != null) break;
            }
            methods[key] = found;
            return found;
        }

        internal static void Awaken(Component c)
        {
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb == null || mb.awoken) return;
            mb.awoken = true;
            Call(mb, "Awake", null);
            if (mb.enabled && !mb.destroyed) Call(mb, "OnEnable", null);
        }

        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb == null || mb.destroyed) continue;
                if (!mb.awoken) Awaken(mb);
                else if (mb.enabled) Call(mb, "OnEnable", null);
            }
            foreach (Transform child in go.transform.children.ToArray()) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb != null && !mb.destroyed && mb.awoken && mb.enabled) Call(mb, "OnDisable", null);
            }
            foreach (Transform child in go.transform.children.ToArray()) Deactivate(child.gameObject);
        }

        internal static void QueueDestroy(Object obj) { if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj); }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            GameObject go = obj as GameObject;
            Component component = obj as Component;
            if (go != null)
            {
                bool active = go.activeInHierarchy;
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) EndComponent(c, active);
                go.transform.SetParentRaw(null);
                go.destroyed = true;
                objects.Remove(go);
            }
            else if (component != null)
            {
                if (component is Transform) { DestroyNow(component.gameObject); return; }
                EndComponent(component, component.gameObject != null && component.gameObject.activeInHierarchy);
                if (component.gameObject != null) component.gameObject.components.Remove(component);
            }
            else obj.destroyed = true;
        }

        private static void EndComponent(Component c, bool active)
        {
            if (c.destroyed) return;
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null && mb.awoken)
            {
                if (active && mb.enabled) Call(mb, "OnDisable", null);
                Call(mb, "OnDestroy", null);
            }
            c.destroyed = true;
        }

        internal static void FlushDestroyed()
        {
            while (pendingDestroy.Count > 0)
            {
                Object obj = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        /// <summary>Ends every object of the scene, as a scene change does; DontDestroyOnLoad roots stay.</summary>
        internal static void UnloadScene()
        {
            foreach (GameObject go in objects.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.keepOnLoad) DestroyNow(go);
            FlushDestroyed();
        }

        /// <summary>Start on behaviours that have not started, then Update and LateUpdate.</summary>
        internal static void RunUpdates()
        {
            foreach (MonoBehaviour mb in LiveBehaviours())
                if (!mb.started && mb.awoken && !mb.destroyed) { mb.started = true; Call(mb, "Start", null); }
            foreach (MonoBehaviour mb in LiveBehaviours()) if (mb.started && !mb.destroyed) Call(mb, "Update", null);
            foreach (MonoBehaviour mb in LiveBehaviours()) if (mb.started && !mb.destroyed) Call(mb, "LateUpdate", null);
        }

        internal static void RunGUI()
        {
            foreach (MonoBehaviour mb in LiveBehaviours()) if (mb.started && !mb.destroyed) Call(mb, "OnGUI", null);
        }
    }

    public static class Time
    {
        internal static int frame;
        internal static float realtime;
        public static int frameCount { get { return frame; } }
        public static float realtimeSinceStartup { get { return realtime; } }
        public static float unscaledTime { get { return realtime; } }
        /// <summary>
        /// time, unscaledTime and realtimeSinceStartup all return the same realtime value. In
        /// Unity, Time.time is scaled game time taken at the start of the frame.
        /// </summary>
        public static float time { get { return realtime; } }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080, whereas Unity reports the real window or display
        /// size. The camera maths in Rendering.cs derives its focal length and pixel rectangle from
        /// these values.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly Dictionary<KeyCode, int> downFrame = new Dictionary<KeyCode, int>();
        internal static readonly Dictionary<KeyCode, int> upFrame = new Dictionary<KeyCode, int>();
        public static Vector3 mousePosition { get; internal set; }

        /// <summary>Sets a key or mouse button; GetKeyDown/GetKeyUp report it on the next frame.</summary>
        internal static void Set(KeyCode key, bool down)
        {
            if (down) { if (held.Add(key)) downFrame[key] = Time.frame + 1; }
            else if (held.Remove(key)) upFrame[key] = Time.frame + 1;
        }

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { int f; return downFrame.TryGetValue(key, out f) && f == Time.frame; }
        public static bool GetKeyUp(KeyCode key) { int f; return upFrame.TryGetValue(key, out f) && f == Time.frame; }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
    }

    public enum KeyCode
    {
        None = 0, Escape = 27, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, M = 109, Y = 121, Z = 122,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Every line written, oldest first; StandIn.Host.Log reads it.</summary>
        internal static readonly List<string> Lines = new List<string>();
        internal static void Write(string line) { Lines.Add(line); }
        public static void Log(object message) { Write(message != null ? message.ToString() : "Null"); }
        /// <summary>
        /// Warnings go into Lines exactly as plain logs do, with no marker that would tell them
        /// apart. Unity records them with the Warning log type.
        /// </summary>
        public static void LogWarning(object message) { Write(message != null ? message.ToString() : "Null"); }
        public static void LogException(Exception exception) { Write("Exception: " + exception); }
    }
}
