// Stand-in for UnityEngine: the engine can't be had here. Plain data and the object rules the
// mod relies on (destroyed objects compare null, Find, child enumeration, AddComponent runs
// Awake, Destroy runs OnDestroy, Instantiate copies children and components). Rotation is a
// yaw about Y only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        public virtual string name { get; set; } = "";

        static bool IsNull(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction takes effect at once, so the object compares null right after this call;
        /// Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (IsNull(o)) return;
            if (o is GameObject go) go.DestroyAll();
            else if (o is Component c) { (c as MonoBehaviour)?.RunOnDestroy(); c.m_destroyed = true; c.gameObject.m_components.Remove(c); }
            else o.m_destroyed = true;
        }

        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go)
            {
                GameObject copy = go.Copy(parent);
                copy.name = go.name + "(Clone)";
                copy.AwakeAll();
                return copy as T;
            }
            // Anything other than a GameObject is copied field by field; Unity, given a component,
            // copies its whole GameObject and returns the copy's component.
            return (T)original.MemberwiseClone();
        }
    }

    public class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        bool m_active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; Attach(new Transform()); }

        public Transform transform { get; private set; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>Activating runs the Awake of components added while inactive, as Unity does.</summary>
        public void SetActive(bool value) { m_active = value; if (value) AwakeAll(); }

        void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is Transform t) transform = t;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            if (c is Transform t)
            {
                // A RectTransform takes the place of the plain Transform, keeping its place.
                Transform old = transform;
                t.CopyFrom(old);
                m_components.Remove(old);
                old.m_destroyed = true;
            }
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.RunAwake();
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        /// <summary>
        /// Includes inactive children, where Unity's overload with no argument skips them.
        /// </summary>
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(true).FirstOrDefault();
        public T GetComponentInParent<T>() { for (Transform t = transform; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) found.AddRange(m_components.OfType<T>());
            foreach (Transform child in transform) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        internal void DestroyAll()
        {
            foreach (Transform child in transform) child.gameObject.DestroyAll();
            foreach (MonoBehaviour mb in m_components.OfType<MonoBehaviour>().ToList()) mb.RunOnDestroy();
            foreach (Component c in m_components) c.m_destroyed = true;
            transform.SetParent(null);
            m_destroyed = true;
        }

        internal GameObject Copy(Transform parent)
        {
            var copy = new GameObject(name) { m_active = m_active };
            copy.m_components.Clear();
            foreach (Component c in m_components)
            {
                // Each component is a shallow field copy, so references into this hierarchy and
                // any lists stay shared with the original; Unity redirects such references to the
                // copies.
                copy.Attach(c.CloneComponent());
            }
            copy.transform.SetParent(parent, false);
            foreach (Transform child in transform) child.gameObject.Copy(copy.transform);
            return copy;
        }

        internal void AwakeAll()
        {
            if (!activeInHierarchy) return;
            foreach (MonoBehaviour mb in m_components.OfType<MonoBehaviour>().ToList()) mb.RunAwake();
            foreach (Transform child in transform) child.gameObject.AwakeAll();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        internal virtual Component CloneComponent() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        bool m_awoken;
        /// <summary>
        /// Only Awake and OnDestroy are ever called here; Unity also calls OnEnable, Start and
        /// Update.
        /// </summary>
        internal void RunAwake()
        {
            if (m_awoken) return;
            m_awoken = true;
            Run("Awake");
        }
        /// <summary>Destroying an awoken behaviour runs its OnDestroy, as Unity does.</summary>
        internal void RunOnDestroy() { if (m_awoken) Run("OnDestroy"); }
        void Run(string method) => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        internal override Component CloneComponent() { var c = (MonoBehaviour)base.CloneComponent(); c.m_awoken = false; return c; }
    }

    public class Transform : Component, IEnumerable
    {
        Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        Vector3 m_euler;

        public Vector3 eulerAngles
        {
            get => m_euler;
            set => m_euler = new Vector3(Wrap(value.x), Wrap(value.y), Wrap(value.z));
        }
        static float Wrap(float a) => ((a % 360f) + 360f) % 360f;

        public Vector3 position
        {
            // Parent rotation and scale are ignored, which Unity applies: a child at local (1,0,0)
            // under a parent at (10,0,0) with yaw 90 reads (11,0,0) here, (10,0,-1) in Unity.
            get => m_parent == null ? localPosition : m_parent.position + localPosition;
            set => localPosition = m_parent == null ? value : value - m_parent.position;
        }

        public Transform parent { get => m_parent; set => SetParent(value); }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays) position = world;
        }

        public void SetAsLastSibling()
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }

        /// <summary>
        /// Only direct children match, by exact name; Unity's Find also follows a path such as
        /// "a/b".
        /// </summary>
        public Transform Find(string n) => m_children.FirstOrDefault(c => c != null && c.name == n);

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        /// <summary>
        /// Undoes only this transform's position and yaw, not scale or parent rotation as Unity
        /// does; with yaw 90, world offset (0,0,1) gives local (-1,0,0).
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 d = p - position;
            float yaw = eulerAngles.y * Mathf.Deg2Rad;
            return new Vector3(d.x * (float)Math.Cos(yaw) - d.z * (float)Math.Sin(yaw), d.y, d.x * (float)Math.Sin(yaw) + d.z * (float)Math.Cos(yaw));
        }

        internal void CopyFrom(Transform old)
        {
            m_parent = old.m_parent;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(old)] = this;
            m_children = old.m_children;
            foreach (Transform c in m_children) c.m_parent = this;
            localPosition = old.localPosition; localScale = old.localScale; m_euler = old.m_euler;
        }

        internal override Component CloneComponent()
        {
            var t = (Transform)base.CloneComponent();
            t.m_parent = null;
            t.m_children = new List<Transform>();
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        /// <summary>
        /// These stay independent: setting offsetMin or offsetMax moves neither sizeDelta nor
        /// anchoredPosition, as it would in Unity.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// The size goes straight into sizeDelta, which matches Unity only when the anchors
        /// coincide on that axis.
        /// </summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size) => sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 positiveInfinity => new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);
        // As in Unity, == is near-equality (so infinities never compare equal); Equals is exact.
        public static bool operator ==(Vector3 a, Vector3 b) { Vector3 d = a - b; return d.x * d.x + d.y * d.y + d.z * d.z < 1e-10f; }
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color cyan => new Color(0f, 1f, 1f);
        public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f);
        public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static Color operator *(Color a, float f) => new Color(a.r * f, a.g * f, a.b * f, a.a * f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    /// <summary>The host sets the clock, screen, keys and fog; nothing here runs by itself.</summary>
    public static class Time { public static float time; }
    public static class Screen { public static int width = 1920; public static int height = 1080; }
    public static class RenderSettings { public static bool fog; public static float fogDensity; }

    public enum KeyCode { None = 0, Return = 13, Escape = 27, Space = 32, A = 97, C = 99, E = 101, F = 102, M = 109, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308 }

    public static class Input
    {
        /// <summary>Keys held now, and keys that went down this frame; the host fills both.</summary>
        public static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        internal Color[] m_pixels = new Color[0];
    }

    public enum TextureFormat { RGBA32 = 4 }

    /// <summary>A plain pixel array; nothing is drawn.</summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) => Resize(width, height);
        internal void Resize(int w, int h) { width = w; height = h; m_pixels = new Color[w * h]; }
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public void SetPixels(Color[] pixels) => m_pixels = (Color[])pixels.Clone();
        public void Apply() { }
        /// <summary>
        /// source, destX and destY are ignored: pixels are copied from the start, as many as both
        /// arrays hold, where Unity reads the given rectangle.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) => Array.Copy(RenderTexture.active.m_pixels, m_pixels, Math.Min(m_pixels.Length, RenderTexture.active.m_pixels.Length));
    }

    public static class ImageConversion
    {
        /// <summary>Reads width and height from the PNG header; no pixels are decoded.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Only PNG is accepted, where Unity also loads JPG; every pixel stays the default
            // colour.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int Read(int i) => (data[i] << 24) | (data[i + 1] << 16) | (data[i + 2] << 8) | data[i + 3];
            tex.Resize(Read(16), Read(20));
            return true;
        }
    }

    public enum RenderTextureFormat { Default }
    public enum RenderTextureReadWrite { Default, Linear }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture { width = width, height = height };
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies pixels unscaled and leaves dest's width and height as they were, where Unity
        /// scales to fit the destination.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) => dest.m_pixels = (Color[])source.m_pixels.Clone();
    }

    public class Sprite : Object
    {
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture.name };
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>Properties exist once set.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> m_props;
        /// <summary>
        /// The shader is ignored, so HasProperty answers false for a name until it is set, unlike
        /// Unity, which answers from the shader.
        /// </summary>
        public Material(Shader shader) { m_props = new Dictionary<string, object>(); }
        public Material(Material source) { m_props = new Dictionary<string, object>(source.m_props); name = source.name; }
        public bool HasProperty(string n) => m_props.ContainsKey(n);
        public Texture GetTexture(string n) => m_props.TryGetValue(n, out object v) ? v as Texture : null;
        public void SetTexture(string n, Texture t) => m_props[n] = t;
        public Color GetColor(string n) => m_props.TryGetValue(n, out object v) ? (Color)v : default;
        public void SetColor(string n, Color c) => m_props[n] = c;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class Light : Behaviour { public float intensity = 1f; }
    public class Rigidbody : Component { }
    public class ConfigurableJoint : Component { public Rigidbody connectedBody; }
}
