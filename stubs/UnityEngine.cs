// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): objects, components, transforms, physics
// raycasts against box colliders, input, time, IMGUI and coroutines, with the members the plug-in calls. Nothing is
// rendered. Engine is the host's side: the frame loop that Unity's player would run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout }

    // Unity's numeric values.
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        CapsLock = 301, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330,
    }

    public class Object
    {
        internal bool destroyed;
        private string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        // Takes effect at the end of the frame, as in Unity.
        public static void Destroy(Object o) { if (!Dead(o)) Engine.destroyQueue.Add(o); }
        public static void DontDestroyOnLoad(Object o) { } // nothing here loads another scene
        internal Object Copy() => (Object)MemberwiseClone();

        /// <summary>
        /// The sort mode is ignored and only components on active GameObjects are searched, in
        /// creation order; Unity sorts by instance ID when asked and can also return GameObjects
        /// and loaded ScriptableObjects.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();

        // Clones a GameObject with its children and components, then wakes the copies.
        public static T Instantiate<T>(T original) where T : Object
        {
            // Only a GameObject can be cloned here, and passing a component fails this cast; Unity
            // clones the component's GameObject and returns the matching component of the copy.
            var go = (GameObject)(Object)original;
            var copy = go.CloneTree(null);
            copy.name = go.name + "(Clone)";
            foreach (var b in copy.GetComponentsInChildren<Behaviour>().Where(b => b.gameObject.activeInHierarchy)) Engine.Awake(b);
            return (T)(Object)copy;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance; Unity calls both on a new
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(typeof(Transform));
            Engine.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: no Awake, OnEnable or OnDisable is sent, so a behaviour added
        /// while inactive is never awoken; Unity sends these messages when an object is activated
        /// or deactivated.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>().sharedMaterial = Engine.DefaultMaterial;
            // Unlike Unity, no MeshFilter is added and Plane and Quad get no MeshCollider; only a
            // Cube's BoxCollider can be hit by raycasts here.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        // Awake runs at once on an active object, also for a component that is disabled, as in Unity.
        public Component AddComponent(Type type)
        {
            var c = Attach(type);
            if (activeInHierarchy) Engine.Awake(c);
            return c;
        }

        private Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        /// <summary>
        /// Inactive children and their components are included; Unity's overload without arguments
        /// leaves out inactive GameObjects.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
            => GetComponents<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal GameObject CloneTree(Transform parent)
        {
            var copy = new GameObject(name) { active = active };
            var from = transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = from.localPosition;
            copy.transform.localRotation = from.localRotation;
            copy.transform.localScale = from.localScale;
            foreach (var c in components.Skip(1))
            {
                // Every field is copied as it is, unserialized ones included, and references into
                // the cloned tree still point at the originals; Unity copies serialized fields and
                // remaps references within the tree to the copies.
                var k = (Component)c.Copy();
                k.gameObject = copy;
                if (k is Behaviour b) b.awoken = false;
                copy.components.Add(k);
            }
            foreach (var child in from.children.ToArray()) child.gameObject.CloneTree(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool awoken;
        private bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (awoken && gameObject.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs the routine up to its first yield now, then once a frame after Update.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, routine = routine };
            if (Engine.Advance(c)) Engine.coroutines.Add(c);
            return c;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// Only world position and rotation are kept; Unity with worldPositionStays also changes
        /// localScale to keep the world scale.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; }
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 TransformPoint(Vector3 p)
        {
            var l = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentTransform == null ? l : parentTransform.TransformPoint(l);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentTransform != null) p = parentTransform.InverseTransformPoint(p);
            return Vector3.Scale(Quaternion.Inverse(localRotation) * (p - localPosition), Inverse(localScale));
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            if (parentTransform != null) v = parentTransform.InverseTransformVector(v);
            return Vector3.Scale(Quaternion.Inverse(localRotation) * v, Inverse(localScale));
        }

        // A surface normal given in this transform's space, in world space (the inverse transpose of the scale).
        internal Vector3 NormalToWorld(Vector3 n)
        {
            n = localRotation * Vector3.Scale(n, Inverse(localScale));
            return parentTransform == null ? n.normalized : parentTransform.NormalToWorld(n);
        }

        private static Vector3 Inverse(Vector3 s) => new Vector3(1f / s.x, 1f / s.y, 1f / s.z);
    }

    public class Collider : Component { }
    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // Slab test in the box's own space; a ray that starts inside the box does not hit it, as in Unity.
        internal bool Intersect(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 o = transform.InverseTransformPoint(origin) - center, d = transform.InverseTransformVector(dir);
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                float half = size[i] * 0.5f;
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -half || o[i] > half) return false;
                    continue;
                }
                float a = (-half - o[i]) / d[i], b = (half - o[i]) / d[i];
                if (a > b) { float s = a; a = b; b = s; }
                if (a > near) { near = a; axis = i; }
                if (b < far) far = b;
            }
            if (near > far || near < 0f || near > maxDistance) return false;
            var n = Vector3.zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            hit = new RaycastHit { point = origin + dir * near, normal = transform.NormalToWorld(n), distance = near, collider = this };
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance)
        {
            var hits = RaycastAll(origin, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        // Unordered, as in Unity.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            // The layerMask and query arguments are ignored and only BoxColliders are tested, so
            // spheres, capsules and trigger settings play no part; Unity tests every enabled
            // collider on the masked layers.
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var box in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
                if (box.Intersect(origin, dir, maxDistance, out var hit)) hits.Add(hit);
            return hits.ToArray();
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    // No simulation: a body stays where it is put.
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public class Shader : Object
    {
        // The shaders the plug-in asks for, with the properties each one has.
        private static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            { "Universal Render Pipeline/Lit", new[] { "_BaseColor", "_Metallic", "_Smoothness", "_EmissionColor" } },
            { "Universal Render Pipeline/Unlit", new[] { "_BaseColor" } },
            { "Standard", new[] { "_Color", "_Metallic", "_Glossiness", "_EmissionColor" } },
            { "Sprites/Default", new[] { "_Color" } },
            { "UI/Default", new[] { "_Color" } },
        };
        internal string[] properties;
        /// <summary>
        /// Each call builds a new Shader, so two finds of one name are different objects under ==;
        /// Unity returns the same loaded shader.
        /// </summary>
        public static Shader Find(string name) => known.TryGetValue(name, out var p) ? new Shader { name = name, properties = p } : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        // The main colour is _BaseColor where the shader has it, else _Color.
        private string MainColor => HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public bool HasProperty(string property) => Array.IndexOf(shader.properties, property) >= 0;
        public void SetColor(string property, Color c) => values[property] = c;
        public Color GetColor(string property) => values.TryGetValue(property, out var v) ? (Color)v : Color.white;
        public void SetFloat(string property, float f) => values[property] = f;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture { get; } = White();
        private static Texture2D White()
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = Color.white;
            return t;
        }

        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i]; }
        public void Apply() { } // no GPU to upload to
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) => new Font { name = fontNames[0] };
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080; Unity reports the current resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        public static Vector2 mouseScrollDelta { get; private set; }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        // The host's side: a key goes down (down this frame, then held) or up; the wheel turns for one frame.
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (!pressed) held.Remove(key);
            else if (held.Add(key)) down.Add(key);
        }
        public static void SetScroll(float notches) => mouseScrollDelta = new Vector2(0f, notches);

        internal static void EndFrame() { down.Clear(); mouseScrollDelta = Vector2.zero; }
    }

    public class Event
    {
        public EventType type;
        public static Event current { get; internal set; }
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState { public Color textColor; }

    // Text is measured at about half the font size a character, as a proportional font would be.
    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public Font font;
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; font = other.font;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        private float Size => fontSize > 0 ? fontSize : 13f;
        public Vector2 CalcSize(GUIContent content) => new Vector2(content.text.Length * Size * 0.55f, Size * 1.25f);
        public float CalcHeight(GUIContent content, float width)
            => Size * 1.25f * (wordWrap ? Mathf.Max(1, Mathf.CeilToInt(CalcSize(content).x / Mathf.Max(1f, width))) : 1);
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(); }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        public static void DrawTexture(Rect position, Texture image) { } // nothing is rendered
        // Records the text, so the host can read what the frame showed.
        public static void Label(Rect position, string text, GUIStyle style) => Engine.labels.Add(text);
    }

    // The host's side: Unity's player loop. Step runs one frame: queued network events, FixedUpdate, Update,
    // coroutines, LateUpdate, OnGUI (Repaint), then the frame's Destroys.
    public static class Engine
    {
        public const float FrameSeconds = 1f / 60f;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<string> labels = new List<string>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly Material DefaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };

        // Texts drawn by GUI.Label in the last frame, in order.
        public static IReadOnlyList<string> Labels => labels;
        // What the plug-ins threw (Unity logs it and goes on).
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static void Step()
        {
            Time.deltaTime = Time.unscaledDeltaTime = FrameSeconds;
            Time.time += FrameSeconds; Time.unscaledTime += FrameSeconds; Time.frameCount++;
            Photon.Pun.PhotonNetwork.DispatchIncoming();
            // FixedUpdate runs exactly once a frame with a deltaTime of 1/60 second; Unity runs it
            // zero or more times a frame on its fixed timestep, with Time.deltaTime then equal to
            // fixedDeltaTime.
            Broadcast("FixedUpdate");
            Broadcast("Update");
            foreach (var c in coroutines.ToArray())
                if (!Advance(c)) coroutines.Remove(c);
            Broadcast("LateUpdate");
            labels.Clear();
            // Only a Repaint event is sent; Unity also calls OnGUI for Layout before it and for
            // each input event.
            Event.current = new Event { type = EventType.Repaint };
            Broadcast("OnGUI");
            Event.current = null;
            while (destroyQueue.Count > 0)
            {
                var o = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                DestroyNow(o);
            }
            Input.EndFrame();
        }

        public static void Run(float seconds) { for (int i = Mathf.RoundToInt(seconds / FrameSeconds); i > 0; i--) Step(); }

        // Destroys every object at once and starts the clock again.
        public static void Reset()
        {
            foreach (var g in objects.ToArray()) DestroyNow(g);
            objects.Clear(); destroyQueue.Clear(); coroutines.Clear(); labels.Clear(); Exceptions.Clear();
            Input.held.Clear(); Input.EndFrame();
            Time.time = Time.unscaledTime = 0f; Time.frameCount = 0;
            GUI.color = Color.white;
        }

        public static void Report(Exception e)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            Exceptions.Add(e);
            Console.Error.WriteLine("[Exception] " + e);
        }

        internal static bool Advance(Coroutine c)
        {
            // A routine ends when its owner is destroyed; Unity also ends a behaviour's coroutines
            // when its GameObject is deactivated, which this loop never does.
            if (c.owner == null) return false;
            if (Time.time < c.resumeAt) return true;
            try
            {
                if (!c.routine.MoveNext()) return false;
            }
            catch (Exception e) { Report(e); return false; }
            // Only WaitForSeconds delays; any other yielded value, a Coroutine included, resumes
            // next frame, whereas Unity waits for a yielded Coroutine to finish.
            if (c.routine.Current is WaitForSeconds w) c.resumeAt = Time.time + w.seconds;
            return true;
        }

        internal static void Awake(Component c)
        {
            // Only Awake is sent here, never OnEnable or Start; Unity sends OnEnable right after
            // Awake to an enabled behaviour and Start before its first Update.
            if (!(c is Behaviour b) || b.awoken) return;
            b.awoken = true;
            Send(b, "Awake");
        }

        private static void Broadcast(string message)
        {
            var targets = objects.ToArray().SelectMany(g => g.components).OfType<MonoBehaviour>().ToArray();
            foreach (var b in targets)
                if (b.enabled && b.awoken && !b.destroyed && b.gameObject.activeInHierarchy) Send(b, message);
        }

        internal static void Send(Behaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (Exception e) { Report(e); }
        }

        private static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in g.components) Kill(c);
                g.transform.parent?.children.Remove(g.transform);
                objects.Remove(g);
            }
            else if (o is Component c)
            {
                if (c is Transform) return; // Unity refuses to destroy a Transform
                Kill(c);
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }

        private static void Kill(Component c)
        {
            if (c is Behaviour b && b.awoken)
            {
                if (b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnDisable");
                Send(b, "OnDestroy");
            }
            c.destroyed = true;
        }
    }
}
