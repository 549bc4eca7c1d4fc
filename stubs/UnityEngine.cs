/*
 * Stand-in for the Unity engine core (UnityEngine and UnityEngine.Events), which no registry
 * serves. It holds only what the mod and the example host call: objects with Unity's destroyed-is-
 * null equality, game objects with components, a transform tree with active state, Awake on
 * AddComponent and OnDisable when an object leaves the active hierarchy, plain vector and colour
 * maths, and a flat rect layout in place of a renderer. Destroy takes effect at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = string.Empty;
        internal bool m_destroyed;

        public virtual string name { get => _name; set => _name = value ?? string.Empty; }

        public int GetInstanceID() => _id;

        public static void Destroy(Object? obj)
        {
            // Destroying a Transform does nothing here, where Unity refuses it with an error.
            if (obj is GameObject go) go.DestroyTree(true);
            else if (obj is Component component && !(component is Transform)) component.gameObject.RemoveComponent(component);
        }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            return GameObject.Live.Where(go => go.activeInHierarchy).SelectMany(go => go.Components.OfType<T>()).ToArray();
        }

        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public static implicit operator bool(Object? obj) => obj != null;

        public override bool Equals(object? other) => other is Object o ? this == o : other == null && this == null;

        public override int GetHashCode() => _id;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            Transform transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            this.transform = transform;
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !m_destroyed
            && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only an exact name matches, unlike Unity, which reads a name containing a slash as a
        /// path through the hierarchy.
        /// </summary>
        public static GameObject? Find(string name)
        {
            return Live.FirstOrDefault(go => go.activeInHierarchy && go.name == name);
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            // Activation sends nothing, unlike Unity, which calls OnEnable, and Awake if it has
            // not run, on components entering the active hierarchy.
            _activeSelf = value;
            if (wasActive && !activeInHierarchy) SendDisable(this);
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault()!;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true)!;
            component.gameObject = this;
            Components.Add(component);
            // Awake runs at once even on an inactive object and no OnEnable follows, unlike Unity,
            // which delays both until the object is active.
            component.SendMessage("Awake");
            return component;
        }

        internal void RemoveComponent(Component component)
        {
            if (activeInHierarchy) component.SendMessage("OnDisable");
            component.m_destroyed = true;
            Components.Remove(component);
        }

        internal void DestroyTree(bool detach)
        {
            if (m_destroyed) return;
            if (detach && activeInHierarchy) SendDisable(this);
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyTree(false);
            if (detach) transform.SetParent(null);
            foreach (Component component in Components) component.m_destroyed = true;
            m_destroyed = true;
            Live.Remove(this);
        }

        private static void SendDisable(GameObject go)
        {
            // OnDisable reaches every component that declares it, whether enabled or not, as in
            // RemoveComponent, unlike Unity, which calls it only on enabled behaviours.
            foreach (Component component in go.Components.ToList()) component.SendMessage("OnDisable");
            foreach (Transform child in go.transform.children.ToList())
            {
                if (child.gameObject.activeSelf) SendDisable(child.gameObject);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>Calls a lifecycle method such as Awake or OnDisable, public or not, as Unity does.</summary>
        internal void SendMessage(string method)
        {
            for (Type? type = GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                MethodInfo? info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info == null) continue;
                info.Invoke(this, null);
                return;
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this calls neither OnEnable nor OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Camera : Behaviour { }

    public sealed class CanvasRenderer : Component { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform? parent { get; private set; }
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// Only the parent's x scale is multiplied in, unlike Unity, which combines every axis.
        /// </summary>
        public Vector3 lossyScale => parent == null ? localScale : localScale * parent.lossyScale.x;
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored, and moving under an inactive parent sends no OnDisable,
        /// unlike Unity.
        /// </summary>
        public void SetParent(Transform? newParent, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Only a direct child's exact name matches, while Unity also accepts a slash-separated
        /// path.
        /// </summary>
        public Transform? Find(string name) => children.FirstOrDefault(child => child.gameObject.name == name);

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }

        /// <summary>
        /// Only the origin is subtracted, while Unity also undoes rotation and scale.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 point) => point - WorldOrigin();

        internal virtual Vector3 WorldOrigin() => position;
    }

    /// <summary>
    /// Unity's anchor, pivot and offset arithmetic on an unscaled plane; a rect with no parent
    /// rect is measured against a 1920 by 1080 screen.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect().size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 origin = WorldOrigin();
            corners[0] = origin + new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = origin + new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = origin + new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = origin + new Vector3(r.xMax, r.yMin, 0f);
        }

        internal override Vector3 WorldOrigin()
        {
            Rect p = ParentRect();
            Vector2 anchor = new Vector2(
                p.xMin + p.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                p.yMin + p.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            Vector3 parentOrigin = parent == null ? Vector3.zero : parent.WorldOrigin();
            return parentOrigin + (Vector3)(anchor + anchoredPosition);
        }

        private Rect ParentRect() => parent is RectTransform p ? p.rect : new Rect(-960f, -540f, 1920f, 1080f);
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and the point comes back unchanged, unlike Unity, which projects
        /// it through the camera when one is given.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera? camera, Vector3 worldPoint) => worldPoint;

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera? camera, out Vector2 localPoint)
        {
            // Always true and the camera is ignored, unlike Unity, which returns false when the
            // point cannot reach the rectangle's plane.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => "(" + x + ", " + y + ")";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1E-44f);
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Texture2D : Object
    {
        private byte[] _pixels = Array.Empty<byte>();

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }

        /// <summary>RGBA32 takes exactly four bytes a pixel.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length != width * height * 4) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            _pixels = data;
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        private Sprite(Texture2D texture) { this.texture = texture; }
        public Texture2D texture { get; }
        /// <summary>
        /// rect, pivot and pixelsPerUnit are ignored, so the sprite keeps only its texture, unlike
        /// Unity.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite(texture);
    }

    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void Invoke() { foreach (UnityAction call in _listeners.ToList()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in _listeners.ToList()) call(arg0); }
    }
}
