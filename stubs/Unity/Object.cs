// Stand-in for UnityEngine's object model (the Unity engine can't be had here): Object, GameObject,
// Component, Behaviour, MonoBehaviour and Transform, with the lifetime rules Unity applies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        internal int id = NextId();
        internal static int NextId() => ++lastId;
        internal bool destroyed;
        private string ownName = "";
        public virtual string name { get => ownName; set => ownName = value ?? ""; }
        public int GetInstanceID() => id;
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a, bLive = b;
            if (!aLive || !bLive) return aLive == bLive;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Destroys the object at the end of this frame.</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>Destroys the object at the end of the first frame that is t seconds later.</summary>
        public static void Destroy(Object obj, float t) { if (obj) Engine.ScheduleDestroy(obj, Time.timeAsDouble + Math.Max(0f, t)); }
        public static void DestroyImmediate(Object obj) { if (obj) obj.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>Copies a GameObject (or the GameObject of a component) with its children and components, then wakes the copy.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (!source) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject copy = Engine.Copy(source, source.name + "(Clone)", false, out Dictionary<Object, Object> map);
            copy.transform.position = position; copy.transform.rotation = rotation;
            Engine.Wake(copy);
            return (T)map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        /// <summary>A prefab root is kept aside: neither it nor anything under it runs its scripts.</summary>
        internal bool keptAside;
        public Transform transform { get; }
        public int layer { get; set; }

        public GameObject(string name) : this(name, false) { }
        internal GameObject(string name, bool prefab)
        {
            this.name = name; keptAside = prefab;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }
        internal bool IsPrefab { get { Transform t = transform; while (t.parent != null) t = t.parent; return t.gameObject.keptAside; } }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            c.Added();
            if (!IsPrefab) Engine.Awake(c);
            return c;
        }
        public T GetComponent<T>() { foreach (Component c in components) if (c && c is T t) return t; return default; }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) { T found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
            return default;
        }
        public T[] GetComponentsInChildren<T>()
        {
            List<T> found = new List<T>();
            void Walk(Transform t)
            {
                foreach (Component c in t.gameObject.components) if (c && c is T x) found.Add(x);
                foreach (Transform child in t.children.ToArray()) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            transform.SetParent(null, true);
            transform.destroyed = true; destroyed = true;
            Engine.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        /// <summary>Runs when the component is added; an engine component may add its companions here.</summary>
        internal virtual void Added() { }
        /// <summary>A copy for Instantiate: engine components keep all their state, scripts get fresh instances.</summary>
        internal virtual Component CopyForInstantiate()
        {
            Component c = (Component)MemberwiseClone();
            c.id = NextId(); c.destroyed = false;
            return c;
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            // This stub throws for a Transform, unlike Unity, which logs an error and leaves the
            // Transform in place.
            if (this is Transform) throw new InvalidOperationException("Can't destroy Transform component.");
            if (this is MonoBehaviour mb && mb.awoken)
            {
                if (mb.enabled) Engine.Send(mb, "OnDisable");
                Engine.Send(mb, "OnDestroy");
            }
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool awoken;
        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; isEnabled = value; if (awoken && this is MonoBehaviour mb) Engine.Send(mb, value ? "OnEnable" : "OnDisable"); }
        }
        public bool isActiveAndEnabled => isEnabled && this && gameObject && !gameObject.IsPrefab;
        internal override Component CopyForInstantiate() { Behaviour b = (Behaviour)base.CopyForInstantiate(); b.awoken = false; return b; }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Scripts are copied as Unity serializes them: a fresh instance whose public fields are set from the original.</summary>
        internal override Component CopyForInstantiate()
        {
            MonoBehaviour copy = (MonoBehaviour)Activator.CreateInstance(GetType(), true);
            // Every public non-readonly field is copied by reference in this stub. Unity copies by
            // its serialization rules instead: it also copies private [SerializeField] fields,
            // skips [NonSerialized] public ones, and gives the clone its own copy of serializable
            // plain-class fields.
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) f.SetValue(copy, f.GetValue(this));
            copy.enabled = enabled;
            return copy;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        private Vector3 local;
        private Quaternion localRot = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => parentTransform;
        public Vector3 localPosition { get => local; set => local = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 position
        {
            get => parentTransform == null ? local : parentTransform.TransformPoint(local);
            set => local = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRot : parentTransform.rotation * localRot;
            set => localRot = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = Quaternion.Inverse(rotation) * (point - position), s = lossyScale;
            return new Vector3(s.x == 0f ? 0f : p.x / s.x, s.y == 0f ? 0f : p.y / s.y, s.z == 0f ? 0f : p.z / s.z);
        }
        public bool IsChildOf(Transform other) { for (Transform t = this; t != null; t = t.parentTransform) if (t == other) return true; return false; }
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position; Quaternion r = rotation;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
        }
    }
}
