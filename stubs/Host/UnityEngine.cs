// Stand-in for the Unity engine as Il2CppInterop exposes it (UnityEngine.CoreModule, IMGUIModule,
// TextRenderingModule): not the real engine. Objects, components and IMGUI do their plain work in
// managed code; what OnGUI draws during a Repaint is recorded in GUI.Drawn.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        internal bool destroyed;
        public HideFlags hideFlags { get; set; }
        /// <summary>
        /// The object is only marked, and it compares equal to null at once; Unity destroys it only
        /// after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) { if (obj is not null) obj.destroyed = true; }
        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object obj) => obj is Object other ? this == other : obj is null && destroyed;
        public override int GetHashCode() => Pointer.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        public string name;
        public bool active = true;
        internal readonly List<Component> components = new();
        public GameObject(string name = "") { this.name = name; transform = new Transform(this); components.Add(transform); }
        public Transform transform { get; }
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>An injected type is made from a new native object, through its (IntPtr) constructor.</summary>
        public Component AddComponent(Type type)
        {
            var component = type.GetConstructor(new[] { typeof(IntPtr) }) is { } withPointer
                ? (Component)withPointer.Invoke(new object[] { Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NewNative(type) })
                : (Component)Activator.CreateInstance(type);
            Attach(component);
            return component;
        }
        internal void Attach(Component component) { component.owner = this; components.Add(component); if (component is MonoBehaviour) GameLoop.Add(component); }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// A component made with new gets a GameObject of its own when this is first read; in Unity
        /// a component exists only on a GameObject.
        /// </summary>
        public GameObject gameObject { get { if (owner == null) new GameObject(GetType().Name).Attach(this); return owner; } }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.components.OfType<T>().FirstOrDefault();
    }

    public sealed class Transform : Component
    {
        internal Transform(GameObject owner) { this.owner = owner; }
        public Transform parent { get; private set; }
        readonly List<Transform> children = new();
        public void SetParent(Transform parent) { this.parent?.children.Remove(this); this.parent = parent; parent?.children.Add(this); }
        /// <summary>Finds a descendant by a '/'-separated path of names.</summary>
        public Transform Find(string n)
        {
            Transform at = this;
            foreach (var part in n.Split('/')) { at = at.children.FirstOrDefault(child => child.gameObject.name == part); if (at == null) return null; }
            return at;
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>An orthographic camera looking down -z: `size` world units fill half the screen height.</summary>
    public sealed class Camera : Behaviour
    {
        public Vector3 position;
        public float size = 5;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        /// <summary>
        /// Only an unrotated orthographic view is computed, from the position field and size; Unity
        /// uses the camera's transform and projection.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            float scale = pixelHeight / (2 * size);
            return new Vector3((p.x - position.x) * scale + pixelWidth / 2f, (p.y - position.y) * scale + pixelHeight / 2f, p.z - position.z);
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds bounds { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Settable here; in Unity Collider.bounds is read-only and follows the collider's shape.
        /// </summary>
        public Bounds bounds { get; set; }
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public byte[] pixels;
        /// <summary>
        /// The format and mipChain arguments are ignored: every texture here holds 4 bytes a pixel.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; pixels = new byte[width * height * 4]; }
        static Texture2D white;
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4, TextureFormat.RGBA32, false) { pixels = Enumerable.Repeat((byte)255, 64).ToArray() };
        /// <summary>
        /// Data of any size is taken, with no check against the texture's width, height and format,
        /// which Unity does make.
        /// </summary>
        public void LoadRawTextureData(IntPtr data, int size) { pixels = new byte[size]; Marshal.Copy(data, pixels, 0, size); }
        /// <summary>
        /// Does nothing here; Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class Font : Object
    {
        public string[] names = Array.Empty<string>();
        public int size;
        public static void Internal_CreateDynamicFont(Font self, Il2CppStringArray _names, int size) { self.names = _names.ToArray(); self.size = size; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed here; Unity reports the real screen or window size.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public static class Application
    {
        /// <summary>
        /// Always true here, unlike Unity, where it follows the window's focus.
        /// </summary>
        public static bool isFocused { get; } = true;
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => $"({x:0.#}, {y:0.#})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = new Vector3(size.x / 2, size.y / 2, size.z / 2); }
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
        public override string ToString() => $"({x:0.#}, {y:0.#}, {width:0.#} x {height:0.#})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1) { }
        public static Color white => new(1, 1, 1, 1);
    }

    public sealed class RectOffset : Il2CppSystem.Object
    {
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public sealed class GUIStyleState : Il2CppSystem.Object
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle : Il2CppSystem.Object
    {
        public GUIStyleState normal { get; } = new();
        public GUIStyleState hover { get; } = new();
        public GUIStyleState active { get; } = new();
        public GUIStyleState focused { get; } = new();
        public RectOffset border { get; set; } = new(0, 0, 0, 0);
        public RectOffset padding { get; set; } = new(0, 0, 0, 0);
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public TextAnchor alignment { get; set; }
        int Pixels => fontSize > 0 ? fontSize : 13;
        public float lineHeight => Pixels * 1.2f;
        // Text is measured as a monospaced font: CJK characters one em wide, others half an em.
        float Width(string line) => line.Sum(c => c > 0x2e80 ? Pixels : Pixels * 0.55f);
        /// <summary>
        /// The style's font and fontStyle never change a size here, and wrapping counts width only,
        /// not word breaks; Unity measures the text with the font.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (content?.text ?? "").Split('\n');
            return new Vector2(lines.Max(Width) + padding.left + padding.right, lines.Length * lineHeight + padding.top + padding.bottom);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            float inner = Math.Max(1, width - padding.left - padding.right);
            int rows = (content?.text ?? "").Split('\n').Sum(line => wordWrap ? Math.Max(1, (int)Math.Ceiling(Width(line) / inner)) : 1);
            return rows * lineHeight + padding.top + padding.bottom;
        }
        public void Draw(Rect position, string text, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUI.Record(position, text, this);
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUI.Record(position, content?.text, this);
    }

    public sealed class GUIContent : Il2CppSystem.Object
    {
        public static GUIContent none { get; } = new();
        public string text { get; set; } = "";
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; } = new();
    }

    /// <summary>One thing drawn during a Repaint: its screen rect, its text and its texture (if any).</summary>
    public sealed record Drawn(Rect Rect, string Text, Texture2D Texture, Color Color);

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static GUISkin skin { get; } = new();
        public static readonly List<Drawn> Drawn = new();
        internal static readonly Stack<Vector2> groups = new();
        internal static Vector2 Offset => groups.Count == 0 ? default : groups.Peek();
        internal static void Record(Rect position, string text, GUIStyle style)
        {
            if (Event.current?.type != EventType.Repaint) return;
            var at = new Rect(position.x + Offset.x, position.y + Offset.y, position.width, position.height);
            Drawn.Add(new Drawn(at, string.IsNullOrEmpty(text) ? null : text, style?.normal.background, color));
        }
        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text, style);
        /// <summary>
        /// Only the offset is kept; Unity also clips drawing to the group's rect.
        /// </summary>
        public static void BeginGroup(Rect position) => groups.Push(new Vector2(Offset.x + position.x, Offset.y + position.y));
        public static void EndGroup() { if (groups.Count > 0) groups.Pop(); }
    }

    public static class GUIUtility
    {
        internal static int nextControl;
        public static int hotControl { get; set; }
        /// <summary>
        /// Each call gives a new number and the count never resets, so one control gets another ID
        /// in each pass; Unity gives the same ID to the same call order within a frame.
        /// </summary>
        public static int GetControlID(FocusType focus, Rect position) => ++nextControl;
        public static int GetControlID(int hint, FocusType focus, Rect position) => ++nextControl;
    }

    public sealed class Event : Il2CppSystem.Object
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        Vector2 position;
        /// <summary>Inside a GUI group the position is relative to the group, as in Unity.</summary>
        public Vector2 mousePosition { get => new(position.x - GUI.Offset.x, position.y - GUI.Offset.y); set => position = value; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public void Use() => type = EventType.Used;
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum TextAnchor { UpperLeft = 0, MiddleCenter = 4 }
    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
}
