// Stand-in for the Unity engine (UnityEngine.dll): a plain replacement with only the members that
// the plug-in, the other stand-ins, the example and the tests call. It renders nothing; Frames.Run
// plays game time (Update, coroutines, OnGUI) and records what OnGUI drew.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] private string m_name;

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        /// <summary>
        /// Destruction happens at once here, children and components included, whereas the engine
        /// defers it to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.m_children.ToArray())
                    Destroy(child.gameObject);
                foreach (var component in go.m_components.ToArray())
                    Destroy(component);
            }
            else if (obj is Component component && component.gameObject.m_components.Remove(component) && component is MonoBehaviour behaviour)
            {
                MonoBehaviour.s_live.Remove(behaviour);
                Frames.s_routines.RemoveAll(r => r.m_owner == behaviour);
                behaviour.Send("OnDestroy");
            }
        }

        /// <summary>
        /// Copies the tree, its components and their serializable fields deeply; references into
        /// the tree point at the copy, as the engine's serialization does.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            var map = new Dictionary<object, object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject clone = CloneTree(original, map, pairs);
            clone.name = original.name + "(Clone)";
            foreach (var pair in pairs)
                CopyFields(pair.Key, pair.Value, map);
            clone.Wake();
            return clone;
        }

        private static GameObject CloneTree(GameObject original, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var clone = new GameObject(original.name) { m_active = original.m_active };
            map[original] = clone;
            foreach (var component in original.m_components)
            {
                Component copy = component is Transform ? clone.transform : clone.Add(component.GetType(), false);
                map[component] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(component, copy));
            }
            foreach (var child in original.transform.m_children)
                CloneTree(child.gameObject, map, pairs).transform.SetParent(clone.transform, false);
            return clone;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type type = from.GetType(); type != null; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsNotSerialized)
                        field.SetValue(to, Copy(field.GetValue(from), map));
        }

        private static object Copy(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType || value is Delegate)
                return value;
            if (map.TryGetValue(value, out object done))
                return done;
            if (value is Object)
                return value;
            if (value is Array array)
            {
                var items = (Array)array.Clone();
                map[value] = items;
                for (int i = 0; i < items.Length; i++)
                    items.SetValue(Copy(array.GetValue(i), map), i);
                return items;
            }
            if (value is IList list)
            {
                var items = (IList)Activator.CreateInstance(value.GetType());
                map[value] = items;
                foreach (var item in list)
                    items.Add(Copy(item, map));
                return items;
            }
            if (!value.GetType().IsSerializable)
                return value;
            object copy = FormatterServices.GetUninitializedObject(value.GetType());
            map[value] = copy;
            CopyFields(value, copy, map);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Add(typeof(Transform), false);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            return (T)Add(typeof(T), m_active);
        }

        internal Component Add(Type type, bool awake)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            if (awake)
                (component as MonoBehaviour)?.Awaken();
            return component;
        }

        /// <summary>
        /// Behaviours added while inactive wake when the object is activated.
        /// </summary>
        public void SetActive(bool value)
        {
            m_active = value;
            if (value)
                Wake();
        }

        internal void Wake()
        {
            foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>(false))
                behaviour.Awaken();
        }

        public T GetComponent<T>()
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !m_active)
                return new T[0];
            return m_components.OfType<T>()
                .Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }
    }

    public class Component : Object
    {
        [field: NonSerialized]
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform : Component
    {
        [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();
        [NonSerialized] private Transform m_parent;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// worldPositionStays is ignored, and position, rotation and localPosition are separate
        /// fields, so reparenting never moves or turns anything. In the engine, world values follow
        /// the parent.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        [NonSerialized] private bool m_awake;

        internal void Awaken()
        {
            if (m_awake)
                return;
            m_awake = true;
            s_live.Add(this);
            // Only Awake, Update, OnGUI and OnDestroy are ever sent here; the engine also sends
            // OnEnable, Start and others.
            Send("Awake");
        }

        internal void Send(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }

        /// <summary>
        /// Runs the routine to its first yield at once; Frames.Run resumes it.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            var running = new Frames.Routine { m_owner = this, m_routine = routine };
            if (running.Step())
                Frames.s_routines.Add(running);
        }
    }

    public class WaitForSeconds
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    /// <summary>
    /// Stand-in only: the host's frame loop and input, and what the last frame drew.
    /// </summary>
    public static class Frames
    {
        public const float Step = 0.1f;
        internal static readonly List<Routine> s_routines = new List<Routine>();
        private static double s_now;

        /// <summary>The label of the button to click in the next frame.</summary>
        public static string Click;

        /// <summary>Whether the next frame's event is a KeyDown Escape.</summary>
        public static bool Escape;

        /// <summary>What the last frame's OnGUI drew: window titles, labels and [buttons].</summary>
        public static readonly List<string> Drawn = new List<string>();

        public static void Run(float seconds)
        {
            for (int frame = 0; frame < Math.Round(seconds / Step); frame++)
            {
                s_now += Step;
                Time.time = (float)s_now;
                foreach (var behaviour in MonoBehaviour.s_live.ToArray())
                    if (behaviour.enabled)
                        behaviour.Send("Update");
                // A routine started in this frame's Update is already in the list. With a zero
                // wait, its resume time equals Time.time, so it steps again in the same frame,
                // whereas the engine resumes it on the next frame.
                foreach (var routine in s_routines.ToArray())
                    if (Time.time >= routine.m_resumeAt && s_routines.Contains(routine) && !routine.Step())
                        s_routines.Remove(routine);
                // OnGUI runs once per frame with a single event here; the engine calls it several
                // times a frame, with a Layout event before Repaint.
                Event.current = Escape ? new Event { type = EventType.KeyDown, keyCode = KeyCode.Escape } : new Event { type = EventType.Repaint };
                Drawn.Clear();
                foreach (var behaviour in MonoBehaviour.s_live.ToArray())
                    if (behaviour.enabled)
                        behaviour.Send("OnGUI");
                Click = null;
                Escape = false;
            }
        }

        internal class Routine
        {
            internal MonoBehaviour m_owner;
            internal IEnumerator m_routine;
            internal float m_resumeAt;

            internal bool Step()
            {
                if (!m_routine.MoveNext())
                    return false;
                // Any yield other than WaitForSeconds, a yielded IEnumerator included, only waits
                // for the next frame. The engine would run such an IEnumerator as a nested
                // coroutine.
                m_resumeAt = Time.time + ((m_routine.Current as WaitForSeconds)?.m_seconds ?? 0f);
                return true;
            }
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b)
        {
            return Math.Max(a, b);
        }

        public static int CeilToInt(float f)
        {
            return (int)Math.Ceiling(f);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>
        /// Degrees, applied around z, then x, then y, as the engine does.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            Func<float, double> half = degrees => degrees * Math.PI / 360.0;
            var qx = new Quaternion((float)Math.Sin(half(x)), 0f, 0f, (float)Math.Cos(half(x)));
            var qy = new Quaternion(0f, (float)Math.Sin(half(y)), 0f, (float)Math.Cos(half(y)));
            var qz = new Quaternion(0f, 0f, (float)Math.Sin(half(z)), (float)Math.Cos(half(z)));
            return qy * qx * qz;
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + w t + q x t, with t = 2 (q x v)
            var t = new Vector3(2f * (q.y * v.z - q.z * v.y), 2f * (q.z * v.x - q.x * v.z), 2f * (q.x * v.y - q.y * v.x));
            return v + t * q.w + new Vector3(q.y * t.z - q.z * t.y, q.z * t.x - q.x * t.z, q.x * t.y - q.y * t.x);
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture2D : Object
    {
        private Color32[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Reinitialize(width, height);
        }

        public int width { get; private set; }
        public int height { get; private set; }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
            return true;
        }

        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();

        public void SetPixels32(Color32[] colors) => m_pixels = (Color32[])colors.Clone();

        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// rect and pivot are ignored; the sprite keeps only the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture };
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader, whereas the engine returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        /// <summary>
        /// The shader is dropped.
        /// </summary>
        public Material(Shader shader)
        {
        }

        public Texture2D mainTexture { get; set; }
        public Color color { get; set; }
    }

    public class Mesh : Object
    {
        private int[][] m_triangles = new int[1][];

        public Vector3[] vertices { get; set; }
        public Vector2[] uv { get; set; }

        public int subMeshCount
        {
            get { return m_triangles.Length; }
            set { Array.Resize(ref m_triangles, value); }
        }

        public void SetTriangles(int[] triangles, int submesh) => m_triangles[submesh] = triangles;

        public int[] GetTriangles(int submesh) => m_triangles[submesh];

        public void RecalculateNormals()
        {
        }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Light : Behaviour
    {
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed here; the engine reports the actual screen or window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum EventType
    {
        KeyDown = 4,
        Repaint = 7,
        Used = 12
    }

    public enum KeyCode
    {
        Escape = 27
    }

    public class Event
    {
        public static Event current;
        public EventType type;
        public KeyCode keyCode;

        public void Use() => type = EventType.Used;
    }

    public class GUI
    {
        public delegate void WindowFunction(int id);

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Frames.Drawn.Add("== " + text + " ==");
            func(id);
            return clientRect;
        }
    }

    public sealed class GUILayoutOption
    {
    }

    public class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => Frames.Drawn.Add(text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Frames.Drawn.Add("[" + text + "]");
            // A click is reported when the label equals Frames.Click, so every button drawn with
            // that label in the frame returns true. The engine needs a mouse release over the
            // button.
            return text == Frames.Click;
        }

        /// <summary>
        /// The position comes back unchanged, as nothing scrolls here.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static GUILayoutOption Height(float height) => new GUILayoutOption();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }
}
