// Stand-in for the Unity engine (UnityEngine) that hosts the game: objects that compare equal to
// null once destroyed, GameObjects with components and a transform hierarchy, Instantiate,
// assets that never run, the fixed-step loop, maths, textures and sphere queries. Written from
// this project's calls alone; only the members that it, the example and the tests use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>
    /// Every GameObject built here joins one scene-wide list; those made inside Scene.Assets, or
    /// parented under one, never run and no query finds them. Destroyed objects test false and
    /// equal null, and Step drops them from the list. Each Step then advances fixed time and calls
    /// Start, then FixedUpdate, through cached reflection lookups. Instantiate copies a hierarchy,
    /// points references into the copy, and wakes live copies. Awake runs only on components of
    /// active objects.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

    /// <summary>The host's printed lines: what the real game would show or play.</summary>
    internal static class Host
    {
        internal static void Print(string line) => System.Console.WriteLine(line);
    }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? b && ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroy takes effect at once here, while Unity waits until the end of the frame.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        /// <summary>
        /// No OnDisable or OnDestroy is called here, unlike Unity, which sends them to awoken
        /// scripts on the destroyed object.
        /// </summary>
        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                foreach (var t in g.transform.children.ToArray()) DestroyImmediate(t.gameObject);
                g.transform.SetParent(null, false);
                foreach (var c in g.components) c.destroyed = true;
            }
            else if (o is Component c) c.gameObject.components.Remove(c);
            o.destroyed = true;
        }

        /// <summary>Copies the whole hierarchy with its components in their order; references that
        /// lead inside the copy point at the copies. A copy under an asset, or made while assets are
        /// built, is an asset too; a live copy wakes.</summary>
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            var src = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = Copy(src, parent, map);
            copy.name = src.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            if (copy.live) Scene.Wake(copy);
            return (T)map[original];
        }

        static GameObject Copy(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name) { layer = src.layer, active = src.active };
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.SetParent(parent, false);
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localRotation = src.transform.localRotation;
            dst.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
                if (!(c is Transform)) map[c] = dst.Attach((Component)Activator.CreateInstance(c.GetType()));
            foreach (var child in src.transform.children) Copy(child.gameObject, dst.transform, map);
            return dst;
        }

        /// <summary>Copies what Unity serializes: public and [SerializeField] fields, not events.</summary>
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (var t = src.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && !f.IsInitOnly
                        && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        f.SetValue(dst, Remap(f.GetValue(src), map));
            if (src is Behaviour b) ((Behaviour)dst).enabled = b.enabled;
        }

        /// <summary>
        /// Lists and other non-Object class instances are shared with the original here, while
        /// Unity's serializer gives the copy its own.
        /// </summary>
        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var c) ? c : o;
            if (v is Array a)
            {
                var b = (Array)a.Clone();
                for (int i = 0; i < b.Length; i++) b.SetValue(Remap(b.GetValue(i), map), i);
                return b;
            }
            if (v is ValueType && !v.GetType().IsPrimitive && !v.GetType().IsEnum)
                foreach (var f in v.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(v, Remap(f.GetValue(v), map));
            return v;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        /// <summary>A prefab or other asset: it never runs and no query finds it.</summary>
        internal bool asset = Scene.makingAssets;
        internal bool active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            Scene.all.Add(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        internal bool live => !destroyed && !transform.root.gameObject.asset;

        /// <summary>
        /// No OnEnable or OnDisable is sent here, unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            if (value && live) Scene.Wake(this);
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type));
            // Only Awake runs here; Unity also calls OnEnable on an enabled script added to an
            // active object.
            if (live && activeInHierarchy) Scene.Awake(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }
    }

    public class Component : Object
    {
        internal bool awoken, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public Transform root => parentTransform ? parentTransform.root : this;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }

        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentTransform ? parentTransform.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(localRotation) * ((parentTransform ? parentTransform.InverseTransformPoint(p) : p) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }

    /// <summary>The running scene: every GameObject, the wake-up of live components and the
    /// fixed-step loop that the host advances.</summary>
    public static class Scene
    {
        internal static readonly List<GameObject> all = new();
        internal static bool makingAssets;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        internal static IEnumerable<GameObject> Live() => all.Where(g => g.live && g.activeInHierarchy).ToList();

        /// <summary>Runs fn with every GameObject it creates made an asset.</summary>
        internal static T Assets<T>(Func<T> fn)
        {
            bool was = makingAssets;
            makingAssets = true;
            try { return fn(); } finally { makingAssets = was; }
        }

        static void Call(Component c, string method)
        {
            var key = (c.GetType(), method);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        internal static void Awake(Component c)
        {
            if (c.awoken || !(c is Behaviour)) return;
            c.awoken = true;
            Call(c, "Awake");
        }

        internal static void Wake(GameObject root)
        {
            foreach (var g in root.Tree(false).ToList())
                foreach (var c in g.components.ToList()) Awake(c);
        }

        /// <summary>Advances the scene by fixed steps of Time.fixedDeltaTime: Start on components
        /// that have not started, then FixedUpdate on every live, enabled one.</summary>
        public static void Step(int steps = 1)
        {
            // Only Start and FixedUpdate are called; Update, LateUpdate and OnEnable, which
            // Unity's loop also sends, never run.
            for (int s = 0; s < steps; s++)
            {
                all.RemoveAll(g => g.destroyed);
                Time.fixedTime += Time.fixedDeltaTime;
                var live = Live().SelectMany(g => g.components.OfType<Behaviour>()).ToList();
                foreach (var c in live)
                    if (!c.started && c.enabled && !c.destroyed) { c.started = true; Call(c, "Start"); }
                foreach (var c in live)
                    if (c.enabled && !c.destroyed && c.gameObject.live) Call(c, "FixedUpdate");
            }
        }
    }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
        public static float fixedTime { get; internal set; }
    }

    public static class Random
    {
        static System.Random rng = new();
        public static void InitState(int seed) => rng = new System.Random(seed);
        /// <summary>
        /// NextDouble never returns 1, while Unity's value can. Unity also uses its own generator,
        /// so a seed gives a different sequence.
        /// </summary>
        public static float value => (float)rng.NextDouble();
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float k) => new(a.x * k, a.y * k, a.z * k);
        public static Vector3 operator *(float k, Vector3 a) => a * k;
        public static Vector3 operator /(Vector3 a, float k) => new(a.x / k, a.y / k, a.z / k);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        /// <summary>Degrees between two directions.</summary>
        public static float Angle(Vector3 a, Vector3 b)
        {
            float d = a.magnitude * b.magnitude;
            return d < 1e-10f ? 0f : (float)(Math.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * 180 / Math.PI);
        }

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1, 1);
        public static Color clear => new(0, 0, 0, 0);
        public static Color operator *(Color c, float k) => new(c.r * k, c.g * k, c.b * k, c.a * k);

        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);

        void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }

        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        /// <summary>
        /// A coordinate outside the texture throws here, while Unity wraps or clamps it by
        /// wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        /// <summary>
        /// Does nothing here; Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>Takes the size from a PNG's header; the image itself is not decoded.</summary>
        public bool LoadImage(byte[] data)
        {
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int Be(int i) => data[i] << 24 | data[i + 1] << 16 | data[i + 2] << 8 | data[i + 3];
            Resize(Be(16), Be(20));
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, name = texture.name };
    }

    public class Material : Object { }
    public class TextAsset : Object { public string text { get; internal set; } }
    public class RuntimeAnimatorController : Object { }
    public class Avatar : Object { }

    public class Renderer : Component { public Material sharedMaterial; }
    public class SkinnedMeshRenderer : Renderer { }
    public class Rigidbody : Component { public float mass = 1f; }

    public class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode;
        public bool applyRootMotion;
        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Unity takes the first enabled camera tagged MainCamera. Here any enabled camera on a
        /// live object counts, the earliest created first.
        /// </summary>
        public static Camera main => Scene.Live().SelectMany(g => g.components.OfType<Camera>()).FirstOrDefault(c => c.enabled);
    }

    public abstract class Collider : Component
    {
        /// <summary>Distance from a point to the collider's surface, negative inside.</summary>
        internal abstract float Distance(Vector3 p);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;

        internal override float Distance(Vector3 p)
        {
            // Only the x scale sizes the capsule here, and its axis is always local y. Unity
            // scales the height by y and the radius by the larger of x and z, and lets the axis be
            // set.
            float s = transform.lossyScale.x;
            var c = transform.TransformPoint(center);
            float half = Mathf.Max(0f, height / 2 - radius) * s;
            var up = transform.up;
            return Vector3.Distance(p, c + up * Mathf.Clamp(Vector3.Dot(p - c, up), -half, half)) - radius * s;
        }
    }

    public static class Physics
    {
        /// <summary>Live colliders on the layer mask that touch the sphere.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Scene.Live().Where(g => (layerMask & (1 << g.layer)) != 0)
                .SelectMany(g => g.components.OfType<Collider>()).Where(c => c.Distance(position) <= radius).ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
