// Stand-in for the engine (UnityEngine): the immediate-mode GUI (GUI, Event, GUIUtility, GUIStyle, GUISkin).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum FocusType { Passive, Keyboard }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Event
    {
        public EventType type { get; set; }
        public int button { get; set; }
        // Where it happened on screen (top-left origin). Events the engine makes itself, such as Repaint,
        // happen where the mouse is.
        internal Vector2 screenPosition = Input.guiMousePosition;

        public static Event current { get; set; }

        /// <summary>The screen point as seen in the current GUI space: through GUI.matrix, windows and scroll views.</summary>
        public Vector2 mousePosition => GUI.ToLocal(screenPosition);

        // Repaint and Layout cannot be used up: every control must still draw.
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }

        public EventType GetTypeForControl(int controlID)
        {
            int hot = GUIUtility.hotControl;
            switch (type)
            {
                case EventType.MouseDown: case EventType.MouseUp: case EventType.MouseDrag:
                    // While a control holds the mouse, only it hears the mouse.
                    if (hot != 0 && hot != controlID) return EventType.Ignore;
                    // A disabled control hears no mouse, except the release by the control holding it,
                    // or the capture would never end.
                    if (!GUI.enabled && !(type == EventType.MouseUp && hot == controlID)) return EventType.Ignore;
                    return type;
                case EventType.MouseMove: case EventType.KeyDown: case EventType.KeyUp: case EventType.ScrollWheel:
                    return GUI.enabled ? type : EventType.Ignore;
                default: return type;
            }
        }

        public Event Copy() => (Event)MemberwiseClone();

        /// <summary>Stand-in only: a mouse event at a screen point (top-left origin), for Engine.QueueEvent.</summary>
        public static Event Mouse(EventType type, float x, float y, int button = 0) =>
            new Event { type = type, button = button, screenPosition = new Vector2(x, y) };
    }

    public static class GUIUtility
    {
        internal static int lastControlId;
        public static int hotControl { get; set; }
        // Ids count from the start of each OnGUI call, so the same calls get the same ids in every event.
        public static int GetControlID(int hint, FocusType focus, Rect rect) => ++lastControlId;
        public static int GetControlID(FocusType focus) => ++lastControlId;
    }

    public class GUIStyleState { public Color textColor { get; set; } = Color.black; }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            clipping = other.clipping; wordWrap = other.wordWrap;
            // The states are copied too, so the copy's colours change without touching the original.
            normal = new GUIStyleState { textColor = other.normal.textColor };
            hover = new GUIStyleState { textColor = other.hover.textColor };
            active = new GUIStyleState { textColor = other.active.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>Stand-in only: a piece of text the GUI drew, with where it landed on screen.</summary>
        public class DrawnText
        {
            public string kind; // "label", "button", "box", "window" or "texture"
            public string text;
            public Rect screenRect;
            public bool enabled;
            public override string ToString() => $"{kind} \"{text}\" at {screenRect}{(enabled ? "" : " (disabled)")}";
        }

        /// <summary>Stand-in only: the text drawn by the last Repaint.</summary>
        public static readonly List<DrawnText> drawn = new List<DrawnText>();

        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        // Each window or scroll view opens a space: its origin and the visible area, both in unscaled
        // GUI units from the top-left of the screen (GUI.matrix then maps those to screen pixels).
        struct Space { public Vector2 origin; public Rect clip; public bool scrollView; }
        static readonly List<Space> spaces = new List<Space>();
        static readonly Rect Unclipped = new Rect(-1e7f, -1e7f, 2e7f, 2e7f);
        static Vector2 Origin => spaces.Count == 0 ? Vector2.zero : spaces[spaces.Count - 1].origin;
        static Rect Clip => spaces.Count == 0 ? Unclipped : spaces[spaces.Count - 1].clip;

        internal static void BeginRepaint() => drawn.Clear();

        internal static void BeginOnGUI()
        {
            GUIUtility.lastControlId = 0;
            spaces.Clear();
            matrix = Matrix4x4.identity;
            enabled = true;
            color = backgroundColor = Color.white;
        }

        // A window or scroll view left open by an exception or a missing End call ends with the OnGUI call.
        internal static void EndOnGUI() => spaces.Clear();

        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)matrix.inverse.MultiplyPoint(screen) - Origin;

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text, position);
        public static void Box(Rect position, string text) => Box(position, text, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Record("box", text, position);

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Current;
            Record("button", text, position);
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && GUIUtility.hotControl == 0 && Hit(position, e.mousePosition)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (e.button != 0 || GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0;
                    e.Use();
                    // Released elsewhere, or disabled meanwhile, it is no click.
                    if (enabled && Hit(position, e.mousePosition)) return true;
                    break;
            }
            return false;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Current;
            float result = value;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && GUIUtility.hotControl == 0 && Hit(position, e.mousePosition))
                    { GUIUtility.hotControl = id; result = SliderValue(position, e.mousePosition.x, leftValue, rightValue); e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) { result = SliderValue(position, e.mousePosition.x, leftValue, rightValue); e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
            }
            return Mathf.Clamp(result, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
        }

        static float SliderValue(Rect position, float x, float left, float right) =>
            position.width > 0f ? Mathf.Lerp(left, right, (x - position.x) / position.width) : left;

        // Nothing is rasterised; a texture is recorded by its name, so that the host can print what is shown.
        public static void DrawTexture(Rect position, Texture image) => Record("texture", image ? image.name : null, position);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => DrawTexture(position, image);

        /// <summary>Draws the window at once: func runs with the origin at the window's corner, clipped to it.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Record("window", text, clientRect);
            int outer = spaces.Count;
            Push(clientRect.position, clientRect, false);
            try { func?.Invoke(id); }
            finally { spaces.RemoveRange(outer, spaces.Count - outer); }
            return clientRect;
        }

        // The window is drawn where its caller says each call; nothing here moves it.
        public static void DragWindow(Rect position) { }

        /// <summary>Content origin at position minus the scroll; mouse hits outside position do not reach it.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Push(position.position - scrollPosition, position, true);
            // There are no scroll bars or wheel events here, so the position comes back as given.
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (spaces.Count == 0 || !spaces[spaces.Count - 1].scrollView)
                throw new InvalidOperationException("EndScrollView without a matching BeginScrollView.");
            spaces.RemoveAt(spaces.Count - 1);
        }

        static Event Current => Event.current ?? throw new InvalidOperationException("GUI controls can only be used inside OnGUI.");

        // origin and clip are in the enclosing space; the new visible area never exceeds the enclosing one.
        static void Push(Vector2 origin, Rect clip, bool scrollView)
        {
            Vector2 o = Origin;
            spaces.Add(new Space { origin = o + origin, clip = Intersect(Clip, Offset(clip, o)), scrollView = scrollView });
        }

        static bool Hit(Rect position, Vector2 local) => position.Contains(local) && Clip.Contains(local + Origin);

        static void Record(string kind, string text, Rect position)
        {
            if (string.IsNullOrEmpty(text) || Current.type != EventType.Repaint) return;
            Rect abs = Offset(position, Origin), clip = Clip;
            // Text scrolled or clipped wholly out of view is not on screen.
            if (abs.xMax <= clip.xMin || abs.xMin >= clip.xMax || abs.yMax <= clip.yMin || abs.yMin >= clip.yMax) return;
            drawn.Add(new DrawnText { kind = kind, text = text, screenRect = ToScreen(abs), enabled = enabled });
        }

        static Rect ToScreen(Rect abs)
        {
            Vector3 a = matrix.MultiplyPoint(new Vector3(abs.xMin, abs.yMin, 0f)), b = matrix.MultiplyPoint(new Vector3(abs.xMax, abs.yMin, 0f));
            Vector3 c = matrix.MultiplyPoint(new Vector3(abs.xMin, abs.yMax, 0f)), d = matrix.MultiplyPoint(new Vector3(abs.xMax, abs.yMax, 0f));
            Vector3 min = Vector3.Min(Vector3.Min(a, b), Vector3.Min(c, d)), max = Vector3.Max(Vector3.Max(a, b), Vector3.Max(c, d));
            return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
        }

        static Rect Offset(Rect r, Vector2 by) => new Rect(r.x + by.x, r.y + by.y, r.width, r.height);

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Mathf.Max(a.xMin, b.xMin), y0 = Mathf.Max(a.yMin, b.yMin);
            return new Rect(x0, y0, Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - x0), Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - y0));
        }
    }
}
