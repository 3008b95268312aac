// Stand-in for the Unity engine's objects, components, clock, input and logging, written from
// what the plug-in calls. Nothing is rendered; the host drives frames and reads the objects back.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; } = "";

        /// <summary>
        /// Takes effect at once. A destroyed object compares equal to null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            obj._destroyed = true;
            obj.OnDestroyed();
        }

        /// <summary>
        /// Does nothing here; Unity keeps the object alive through scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        protected virtual void OnDestroyed() { }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object obj) { return obj != null; }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public sealed class GameObject : Object
    {
        /// <summary>
        /// Every live object of the scene, for the host to read back.
        /// </summary>
        public static readonly List<GameObject> Scene = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            Scene.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            _components.Add(component);
            return component;
        }

        /// <summary>
        /// The transform is not in the component list, so GetComponent&lt;Transform&gt;() gives
        /// null here, unlike Unity, which returns the transform.
        /// </summary>
        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in _components)
                if (component is T found) return found;
            return null;
        }

        protected override void OnDestroyed()
        {
            Scene.Remove(this);
            foreach (Component component in _components) Destroy(component);
            foreach (GameObject child in Scene.ToArray())
                if (child.transform.parent == transform) Destroy(child);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform { get { return gameObject.transform; } }

        internal void Attach(GameObject owner)
        {
            gameObject = owner;
            name = owner.name;
        }
    }

    /// <summary>
    /// Positions are kept in world space; the parent only carries the active state.
    /// </summary>
    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public void SetParent(Transform newParent, bool worldPositionStays) { parent = newParent; }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        /// <summary>
        /// Runs the routine up to its first yield at once, as the engine does.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            coroutine.Step();
            if (!coroutine.Done) Running.Add(coroutine);
            return coroutine;
        }

        /// <summary>
        /// The host steps every running coroutine once a frame, after Update.
        /// </summary>
        public static void StepCoroutines()
        {
            foreach (Coroutine coroutine in Running.ToArray()) coroutine.Step();
            Running.RemoveAll(coroutine => coroutine.Done);
        }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private bool _waiting;
        private object _wait;
        private int _waitFrame;
        private float _waitUntil;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        internal bool Done { get; private set; }

        internal void Step()
        {
            while (!Done)
            {
                // Only a destroyed owner ends the routine here; Unity also stops coroutines when
                // the owner's GameObject is deactivated.
                if (_owner == null) { Done = true; return; }
                if (_waiting && !Ready()) return;
                _waiting = false;
                IEnumerator top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogError(e.ToString());
                    Done = true;
                    return;
                }
                if (!more)
                {
                    _stack.Pop();
                    Done = _stack.Count == 0;
                    continue;
                }
                if (top.Current is IEnumerator nested) { _stack.Push(nested); continue; }
                _waiting = true;
                _wait = top.Current;
                _waitFrame = Time.frameCount;
                if (_wait is WaitForSeconds seconds) _waitUntil = Time.time + seconds.Seconds;
                return;
            }
        }

        private bool Ready()
        {
            if (_wait is WaitForSeconds) return Time.time >= _waitUntil;
            if (_wait is Coroutine inner) return inner.Done;
            if (_wait is AsyncOperation operation) return operation.isDone;
            return Time.frameCount > _waitFrame;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class AsyncOperation
    {
        public virtual bool isDone { get { return true; } }
    }

    /// <summary>
    /// A perspective camera over the screen; fieldOfView is vertical, in degrees.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        private float Focal { get { return Screen.height * 0.5f / (float)Math.Tan(fieldOfView * Math.PI / 360.0); } }

        /// <summary>
        /// Pixels with y up from the bottom; z is the depth along the view.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float z = Math.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(Screen.width * 0.5f + local.x / z * Focal, Screen.height * 0.5f + local.y / z * Focal, local.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector3 local = new Vector3((position.x - Screen.width * 0.5f) / Focal, (position.y - Screen.height * 0.5f) / Focal, 1f);
            // The ray starts at the camera's position here; in Unity it starts on the near clip
            // plane.
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>
    /// The host advances the clock each frame; time stands still while timeScale is 0.
    /// </summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }
    }

    /// <summary>
    /// The host sets what is held and pressed before each frame.
    /// </summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool MouseHeld;
        public static bool MouseWasHeld;

        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) { return Held.Contains(key) || Pressed.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return Pressed.Contains(key); }
        /// <summary>
        /// Only button 0 exists here, and any other button always reads as not held, unlike Unity,
        /// which also reports the right and middle buttons.
        /// </summary>
        public static bool GetMouseButton(int button) { return button == 0 && MouseHeld; }
        public static bool GetMouseButtonDown(int button) { return button == 0 && MouseHeld && !MouseWasHeld; }
        public static bool GetMouseButtonUp(int button) { return button == 0 && !MouseHeld && MouseWasHeld; }
    }

    /// <summary>
    /// Only these keys exist here, numbered in order from 0; Unity's KeyCode has many more keys,
    /// and its numbers don't match these.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    /// <summary>
    /// Always the active body's terrain: the one thing the scene has to hit.
    /// </summary>
    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            CelestialBody body = FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.mainBody : null;
            if (body == null) return false;
            Vector3d origin = ray.origin;
            Vector3d direction = ((Vector3d)ray.direction).normalized;
            Vector3d fromCenter = origin - body.position;
            double radius = body.Radius + body.TerrainAltitude(0d, 0d, true);
            double b = Vector3d.Dot(fromCenter, direction);
            double disc = b * b - (Vector3d.Dot(fromCenter, fromCenter) - radius * radius);
            if (disc < 0d) return false;
            double t = -b - Math.Sqrt(disc);
            if (t < 0d) t = -b + Math.Sqrt(disc);
            if (t < 0d) return false;
            Vector3d point = origin + direction * t;
            hitInfo.point = new Vector3((float)point.x, (float)point.y, (float)point.z);
            return true;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Logs, warnings and errors all print the same way to the console here; Unity's log keeps
        /// each message's level.
        /// </summary>
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.WriteLine(message); }
    }

    /// <summary>
    /// Every shader asked for exists and has a _Color property.
    /// </summary>
    public sealed class Shader : Object
    {
        /// <summary>
        /// Unity returns null for a shader it can't find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            _colors["_Color"] = Color.white;
        }

        public Material(Material source)
        {
            foreach (KeyValuePair<string, Color> pair in source._colors) _colors[pair.Key] = pair.Value;
            name = source.name;
            renderQueue = source.renderQueue;
        }

        public int renderQueue { get; set; }

        public Color color
        {
            get { return _colors["_Color"]; }
            set { _colors["_Color"] = value; }
        }

        public bool HasProperty(string name) { return _colors.ContainsKey(name); }
        public void SetColor(string name, Color value) { _colors[name] = value; }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) { _colors[name] = value; }
        public bool TryGetColor(string name, out Color value) { return _colors.TryGetValue(name, out value); }
    }

    public sealed class Mesh : Object
    {
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<int> _triangles = new List<int>();

        public void SetVertices(List<Vector3> inVertices)
        {
            _vertices.Clear();
            _vertices.AddRange(inVertices);
        }

        /// <summary>
        /// The submesh is ignored, and each call replaces all triangles; Unity keeps one triangle
        /// list per submesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            _triangles.Clear();
            _triangles.AddRange(triangles);
        }

        /// <summary>
        /// Does nothing here, as no bounds are kept; Unity recomputes the mesh's bounds from its
        /// vertices.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Component
    {
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public Material sharedMaterial { get; set; }
        public MaterialPropertyBlock PropertyBlock { get; private set; }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { PropertyBlock = properties; }
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _pixels = new Color32[width * height];
        }

        public FilterMode filterMode { get; set; }

        public void SetPixels32(Color32[] colors) { _pixels = colors; }
        public void Apply() { }
    }

    public enum TextureFormat { RGBA32 }

    public enum FilterMode { Point }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
    public enum LightProbeUsage { Off }
    public enum ReflectionProbeUsage { Off }
}
