// Stand-in for Unity's player loop and clock (the Unity engine can't be had here). The host calls
// Engine.RunFrame() once a frame: the clocks advance by one fixed step, then FixedUpdate, the physics
// step with its collision messages, Update, LateUpdate and the destroys that are due.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<KeyValuePair<Object, double>> destroys = new List<KeyValuePair<Object, double>>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame of 0.02 s.</summary>
        public static void RunFrame()
        {
            Time.Advance();
            Each("FixedUpdate");
            Physics.Simulate(Time.fixedDeltaTime);
            Each("Update");
            Each("LateUpdate");
            DestroyDue();
        }

        /// <summary>Runs frames for the given game time.</summary>
        public static void Run(float seconds) { for (double end = Time.timeAsDouble + seconds - 1e-9; Time.timeAsDouble < end;) RunFrame(); }

        /// <summary>Empties the scene at once, for a fresh world; the clocks keep running.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) if (go && go.transform.parent == null) go.DestroyNow();
            objects.Clear(); destroys.Clear();
        }

        internal static void ScheduleDestroy(Object obj, double due) => destroys.Add(new KeyValuePair<Object, double>(obj, due));

        private static void DestroyDue()
        {
            for (bool any = true; any;)
            {
                any = false;
                foreach (KeyValuePair<Object, double> entry in destroys.ToArray())
                {
                    if (entry.Value > Time.timeAsDouble + 1e-9) continue;
                    destroys.Remove(entry); any = true;
                    if (entry.Key) entry.Key.DestroyNow();
                }
            }
        }

        private static void Each(string message)
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (!go || go.IsPrefab) continue;
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour mb && mb && mb.awoken && mb.enabled) Send(mb, message);
            }
        }

        /// <summary>Sends a message to one script, as Unity does: a method of that name, private or public, if the script has one.</summary>
        internal static void Send(MonoBehaviour target, string message, params object[] args)
        {
            MethodInfo method = Find(target.GetType(), message, args.Length);
            if (method == null) return;
            try { method.Invoke(target, method.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>Sends a message to every live script of a GameObject.</summary>
        internal static void SendMessage(GameObject go, string message, params object[] args)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb && mb && mb.awoken && mb.enabled) Send(mb, message, args);
        }

        private static MethodInfo Find(Type type, string message, int count)
        {
            if (messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == message && m.GetParameters().Length <= count) { found = m; break; }
            return messages[(type, message)] = found;
        }

        internal static void Awake(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.awoken) return;
            mb.awoken = true;
            Send(mb, "Awake");
        }

        /// <summary>Wakes every script of a hierarchy that was copied or taken out of the prefabs.</summary>
        internal static void Wake(GameObject root)
        {
            foreach (Component c in root.GetComponentsInChildren<Component>()) if (c) Awake(c);
        }

        /// <summary>
        /// Copies a hierarchy: engine components with all their state, scripts with their public fields;
        /// references into the copied hierarchy point at the copies. A kept-aside copy is a prefab.
        /// </summary>
        internal static GameObject Copy(GameObject source, string name, bool keepAside, out Dictionary<Object, Object> map)
        {
            Dictionary<Object, Object> pairs = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<Component> copies = new List<Component>();
            GameObject Clone(GameObject s, Transform parent)
            {
                GameObject g = new GameObject(s.name, parent == null && keepAside) { layer = s.layer };
                pairs[s] = g; pairs[s.transform] = g.transform;
                if (parent != null) g.transform.SetParent(parent, false);
                g.transform.localPosition = s.transform.localPosition; g.transform.localRotation = s.transform.localRotation; g.transform.localScale = s.transform.localScale;
                foreach (Component c in s.components)
                {
                    if (c is Transform || !c) continue;
                    Component copy = c.CopyForInstantiate();
                    copy.gameObject = g; g.components.Add(copy); pairs[c] = copy; copies.Add(copy);
                }
                foreach (Transform child in s.transform.children) Clone(child.gameObject, g.transform);
                return g;
            }
            GameObject root = Clone(source, null);
            root.name = name;
            foreach (Component copy in copies)
                for (Type t = copy.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly && f.GetValue(copy) is Object o && pairs.TryGetValue(o, out Object mapped)) f.SetValue(copy, mapped);
            map = pairs;
            return root;
        }
    }

    public static class Time
    {
        private static double now;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time => (float)now;
        public static double timeAsDouble => now;
        public static float unscaledTime => (float)now;
        public static double fixedTimeAsDouble => now;
        internal static void Advance() { now += Math.Round(fixedDeltaTime, 6); }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
