// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// MonoBehaviour, Transform, RectTransform) and its frame loop. No renderer: a RectTransform only
// works out its screen rectangle, with world space taken as screen pixels (an overlay canvas at
// scale 1, origin bottom-left).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        /// <summary>Destroys the object at the end of the current frame, as the engine does.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null) EngineLoop.PendingDestroy.Add(obj);
        }

        // A destroyed object compares equal to null, which the plugin's null checks rely on.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // A RectTransform asked for up front takes the place of the plain Transform.
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = (Transform)AddComponent(rect ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            }
        }

        public bool activeSelf => active;

        public bool activeInHierarchy =>
            !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                EngineLoop.Behaviours.Add(mb);
                // Awake runs at once on an active object, otherwise when it is first activated.
                if (activeInHierarchy) EngineLoop.Awake(mb);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed) return t;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed) found.Add(t);
            }
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        public void SetActive(bool value)
        {
            active = value;
            if (!activeInHierarchy) return;
            // Only Awake is sent on activation; unlike Unity, the stub never calls OnEnable or
            // OnDisable, and deactivating sends nothing.
            foreach (MonoBehaviour mb in GetComponentsInChildren<MonoBehaviour>(false)) EngineLoop.Awake(mb);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        // The stand-in keeps local positions on a re-parent whatever worldPositionStays says; the
        // plugin only re-parents fresh objects.
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = p;
            if (p != null) p.children.Add(this);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A root transform reports 0 here, whereas Unity gives its index among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);

        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        /// <summary>The screen point of this transform's local origin.</summary>
        internal virtual Vector2 Origin => parentTransform == null ? Vector2.zero : parentTransform.Origin;

        /// <summary>
        /// Both only add or subtract the origin offset; Unity's versions also apply rotation and
        /// scale, which this stub does not model.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => (Vector3)Origin + p;
        public Vector3 InverseTransformPoint(Vector3 p) => p - (Vector3)Origin;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        RectTransform ParentRect()
        {
            for (Transform t = parent; t != null; t = t.parent)
            {
                if (t is RectTransform r) return r;
            }
            return null;
        }

        // A rect with no RectTransform above it is the root canvas and fills the screen.
        void Compute(out Vector2 min, out Vector2 size, out Vector2 origin)
        {
            RectTransform p = ParentRect();
            if (p == null)
            {
                min = Vector2.zero;
                size = new Vector2(Screen.width, Screen.height);
                origin = new Vector2(size.x * pivot.x, size.y * pivot.y);
                return;
            }
            p.Compute(out Vector2 pMin, out Vector2 pSize, out _);
            size = new Vector2((anchorMax.x - anchorMin.x) * pSize.x + sizeDelta.x,
                               (anchorMax.y - anchorMin.y) * pSize.y + sizeDelta.y);
            // anchoredPosition is the pivot's offset from the anchors' reference point.
            float refX = pMin.x + pSize.x * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x);
            float refY = pMin.y + pSize.y * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y);
            origin = new Vector2(refX + anchoredPosition.x, refY + anchoredPosition.y);
            min = new Vector2(origin.x - pivot.x * size.x, origin.y - pivot.y * size.y);
        }

        internal override Vector2 Origin
        {
            get { Compute(out _, out _, out Vector2 o); return o; }
        }

        /// <summary>Stand-in only: the bottom-left corner on screen.</summary>
        public Vector2 ScreenMin
        {
            get { Compute(out Vector2 min, out _, out _); return min; }
        }

        /// <summary>Stand-in only: the top-right corner on screen.</summary>
        public Vector2 ScreenMax
        {
            get { Compute(out Vector2 min, out Vector2 size, out _); return min + size; }
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            // The cam argument is ignored and the rectangle is taken in screen pixels, as for
            // Unity's overlay canvas with a null camera.
            Vector2 min = rect.ScreenMin, max = rect.ScreenMax;
            return screenPoint.x >= min.x && screenPoint.x <= max.x && screenPoint.y >= min.y && screenPoint.y <= max.y;
        }
    }

    /// <summary>
    /// Stand-in only: the engine's player loop, driven by the host one frame at a time.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static int FrameCount { get; private set; }

        static void Call(MonoBehaviour mb, string message)
        {
            for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, AnyInstance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(mb, null);
                return;
            }
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            Call(mb, "Awake");
        }

        /// <summary>Runs one frame: Update on every behaviour of an active object, then the frame's Destroys.</summary>
        public static void Frame()
        {
            // Only Awake and Update are ever sent; unlike Unity's loop, Start, LateUpdate,
            // OnEnable, OnDisable and OnDestroy never run.
            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (!mb.destroyed && mb.gameObject.activeInHierarchy) Call(mb, "Update");
            }
            foreach (Object o in PendingDestroy.ToArray()) Remove(o);
            PendingDestroy.Clear();
            Input.EndFrame();
            FrameCount++;
        }

        static void Remove(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Remove(child.gameObject);
                go.transform.SetParent(null, false);
                foreach (Component c in go.components) Remove(c);
                go.destroyed = true;
                return;
            }
            o.destroyed = true;
            if (o is MonoBehaviour mb) Behaviours.Remove(mb);
        }
    }
}
