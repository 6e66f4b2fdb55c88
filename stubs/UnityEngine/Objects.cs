// Stand-in for Unity's engine (UnityEngine) and Il2CppInterop's object base, which these machines
// lack: plain objects that draw nothing, with a real transform hierarchy, Unity's null for destroyed
// objects and a registry for FindObjectsOfType. Only the members Hl2Hud and the example host call.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] _items;
        public Il2CppStructArray(long size) { _items = new T[size]; }
        public int Length => _items.Length;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
    }
}

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object : Il2CppObjectBase
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        /// <summary>Destroyed objects compare equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Immediate, unlike Unity's end-of-frame destroy.</summary>
        public static void Destroy(Object o)
        {
            if (o is GameObject go) go.Kill();
            else if (o is Component c && !(o is Transform)) { c.gameObject.comps.Remove(c); c.destroyed = true; }
            else if (!(o is null)) o.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.dontDestroy = true;
        }

        /// <summary>Components of type T on active GameObjects, in creation order.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.comps.OfType<T>()).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> comps = new();
        internal bool dontDestroy;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            Attach(new Transform());
            All.Add(this);
        }

        public Transform transform => (Transform)comps[0];
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>A Canvas, a Graphic or an added RectTransform turns the Transform into a
        /// RectTransform, keeping its pose, parent and children.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(T) == typeof(RectTransform) || typeof(T) == typeof(Canvas) || typeof(UI.Graphic).IsAssignableFrom(typeof(T)))
                ToRect();
            if (typeof(T) == typeof(RectTransform)) return (T)(Component)transform;
            return Attach(new T());
        }

        private T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            comps.Add(c);
            return c;
        }

        private void ToRect()
        {
            var old = transform;
            if (old is RectTransform) return;
            var rt = new RectTransform { gameObject = this, name = name, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            rt.children.AddRange(old.children);
            foreach (var ch in rt.children) ch._parent = rt;
            rt._parent = old._parent;
            if (old._parent != null) old._parent.children[old._parent.children.IndexOf(old)] = rt;
            comps[0] = rt;
            old.destroyed = true;
        }

        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal void Collect<T>(List<T> into, bool includeInactive)
        {
            if (!includeInactive && !activeSelf) return;
            into.AddRange(comps.OfType<T>());
            foreach (var ch in transform.children) ch.gameObject.Collect(into, includeInactive);
        }

        internal void Kill()
        {
            if (destroyed) return;
            foreach (var ch in transform.children.ToArray()) ch.gameObject.Kill();
            transform.parent?.children.Remove(transform);
            foreach (var c in comps) c.destroyed = true;
            destroyed = true;
            All.Remove(this);
        }

        /// <summary>A scene unload: destroys every root object not kept by DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            foreach (var g in All.Where(g => g.transform.parent == null && !g.dontDestroy).ToArray()) g.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            gameObject.Collect(list, includeInactive);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }
    public class Renderer : Component { public bool enabled = true; }
    public class SkinnedMeshRenderer : Renderer { }

    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => _parent;
        public Transform root => _parent == null ? this : _parent.root;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            // Only position and rotation are kept; world scale is not, unlike Unity, which also
            // adjusts localScale when worldPositionStays is true.
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition);
            set => localPosition = _parent == null ? value
                : Vector3.Scale(Quaternion.Inverse(_parent.rotation) * (value - _parent.position), Vector3.Inverse(_parent.lossyScale));
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }

        /// <summary>The size: the parent's size over the anchors' span, plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                // x and y stay 0 here; Unity sets them to minus pivot times size, -50 for a
                // 100-wide rect with a centred pivot.
                var p = parent is RectTransform prt ? prt.rect : new Rect(0f, 0f, 0f, 0f);
                return new Rect(0f, 0f, p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x,
                                p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y);
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// These are settable and advanced only by the host; Unity's are read-only and advanced by
        /// the engine each frame.
        /// </summary>
        public static float time { get; set; }
        public static float deltaTime { get; set; }
    }
}
