// Stand-in of the Unity engine's immediate-mode GUI (GUI, GUILayout, GUILayoutUtility, GUIStyle,
// GUIStyleState, GUIContent, GUISkin, GUILayoutOption, Event, EventType, ScaleMode, TextClipping).
// Nothing is drawn: one layout pass a frame; buttons and text fields answer only the user that
// GUIUser stands for; scroll views keep their position. Styles, colour and matrix hold their values.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    public sealed class Event
    {
        /// <summary>Stand-in: the event being processed is always a layout pass (the user's clicks and typing come through GUIUser).</summary>
        public static Event current { get; set; } = new Event { type = EventType.Layout };

        public EventType type { get; set; }

        public Vector2 mousePosition { get; set; }

        public Vector2 delta { get; set; }

        public int button { get; set; }

        /// <summary>Marks the event as used, as in the engine (its type becomes Used).</summary>
        public void Use()
        {
            type = EventType.Used;
        }
    }

    public sealed class GUIContent
    {
        public static GUIContent none => new GUIContent();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(string kind, object value)
        {
            Kind = kind;
            Value = value;
        }

        internal string Kind { get; }

        internal object Value { get; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }

        public Color textColor { get; set; } = Color.black;

        internal void CopyFrom(GUIStyleState other)
        {
            if (other != null)
            {
                background = other.background;
                textColor = other.textColor;
            }
        }
    }

    /// <summary>
    /// A style. As in the engine, assigning a state copies its values into the style's own state,
    /// and the copy constructor copies every setting.
    /// </summary>
    public sealed class GUIStyle
    {
        private readonly GUIStyleState m_Normal = new GUIStyleState();
        private readonly GUIStyleState m_Hover = new GUIStyleState();
        private readonly GUIStyleState m_Active = new GUIStyleState();
        private readonly GUIStyleState m_Focused = new GUIStyleState();
        private readonly GUIStyleState m_OnNormal = new GUIStyleState();
        private readonly GUIStyleState m_OnHover = new GUIStyleState();
        private readonly GUIStyleState m_OnActive = new GUIStyleState();
        private readonly GUIStyleState m_OnFocused = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            m_Normal.CopyFrom(other.m_Normal);
            m_Hover.CopyFrom(other.m_Hover);
            m_Active.CopyFrom(other.m_Active);
            m_Focused.CopyFrom(other.m_Focused);
            m_OnNormal.CopyFrom(other.m_OnNormal);
            m_OnHover.CopyFrom(other.m_OnHover);
            m_OnActive.CopyFrom(other.m_OnActive);
            m_OnFocused.CopyFrom(other.m_OnFocused);
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        }

        public GUIStyleState normal
        {
            get { return m_Normal; }
            set { m_Normal.CopyFrom(value); }
        }

        public GUIStyleState hover
        {
            get { return m_Hover; }
            set { m_Hover.CopyFrom(value); }
        }

        public GUIStyleState active
        {
            get { return m_Active; }
            set { m_Active.CopyFrom(value); }
        }

        public GUIStyleState focused
        {
            get { return m_Focused; }
            set { m_Focused.CopyFrom(value); }
        }

        public GUIStyleState onNormal
        {
            get { return m_OnNormal; }
            set { m_OnNormal.CopyFrom(value); }
        }

        public GUIStyleState onHover
        {
            get { return m_OnHover; }
            set { m_OnHover.CopyFrom(value); }
        }

        public GUIStyleState onActive
        {
            get { return m_OnActive; }
            set { m_OnActive.CopyFrom(value); }
        }

        public GUIStyleState onFocused
        {
            get { return m_OnFocused; }
            set { m_OnFocused.CopyFrom(value); }
        }

        public Font font { get; set; }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public bool wordWrap { get; set; }

        public bool richText { get; set; } = true;

        public TextClipping clipping { get; set; }

        public float fixedWidth { get; set; }

        public float fixedHeight { get; set; }

        public RectOffset padding { get; set; } = new RectOffset();

        public RectOffset margin { get; set; } = new RectOffset();
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle();

        public GUIStyle label { get; set; } = new GUIStyle();

        public GUIStyle button { get; set; } = new GUIStyle();

        public GUIStyle window { get; set; } = new GUIStyle();

        public GUIStyle horizontalSlider { get; set; } = new GUIStyle();

        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle();

        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();

        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        private static GUISkin s_Skin = new GUISkin();

        public static GUISkin skin
        {
            get { return s_Skin; }
            set { s_Skin = value ?? new GUISkin(); }
        }

        public static Color color { get; set; } = Color.white;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        private static bool s_Changed;
        private static int s_ChangedFrame = -1;

        /// <summary>
        /// Set when a control's value changes (a click, typed text). The engine clears it before each OnGUI call;
        /// the stand-in runs one pass a frame, so a value set in an earlier frame reads false.
        /// </summary>
        public static bool changed
        {
            get { return s_Changed && s_ChangedFrame == Time.frameCount; }
            set
            {
                s_Changed = value;
                s_ChangedFrame = Time.frameCount;
            }
        }

        public delegate void WindowFunction(int id);

        /// <summary>Stand-in: the window's function runs once with its id; the window stays where it is.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            func?.Invoke(id);
            return clientRect;
        }

        public static void DragWindow()
        {
        }

        public static void DragWindow(Rect position)
        {
        }

        /// <summary>Stand-in: nothing is dragged; the value comes back unchanged.</summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) => value;

        public static void Label(Rect position, string text, GUIStyle style)
        {
            GUIUser.Drawn(text, position);
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
        }

        /// <summary>True once when GUIUser clicks the button that shows this text.</summary>
        public static bool Button(Rect position, string text, GUIStyle style) => GUIUser.Clicked(text);

        /// <summary>True once when GUIUser clicks a text drawn inside this button's rect (the content shows no text).</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => GUIUser.ClickedAt(position);

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
        }

        /// <summary>Stand-in: the view does not scroll; the position comes back unchanged.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;

        public static void EndScrollView()
        {
        }
    }

    public static class GUILayout
    {
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUIUser.Drawn(text);
        }

        /// <summary>True once when GUIUser clicks the button that shows this text.</summary>
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUIUser.Clicked(text);

        /// <summary>The text GUIUser types into this field, else the text unchanged.</summary>
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUIUser.Typed(text);

        public static void Space(float pixels)
        {
        }

        public static void BeginArea(Rect screenRect)
        {
            GUILayoutUtility.Areas.Push(screenRect);
        }

        public static void EndArea()
        {
            GUILayoutUtility.Areas.Pop();
        }

        public static void FlexibleSpace()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);

        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);

        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption("MinHeight", minHeight);

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);

        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand);
    }

    public static class GUILayoutUtility
    {
        private static Rect s_LastRect;

        internal static readonly Stack<Rect> Areas = new Stack<Rect>();

        /// <summary>Stand-in: the rectangle GetRect last handed out.</summary>
        public static Rect GetLastRect() => s_LastRect;

        /// <summary>
        /// Stand-in: no layout pass runs, so the rectangle is placed at the origin with the asked
        /// size (or the fixed Width/Height the options give; ExpandWidth(true) takes the width of the
        /// innermost GUILayout area, else the screen's).
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            if (options != null)
            {
                foreach (GUILayoutOption option in options)
                {
                    if (option == null)
                    {
                        continue;
                    }
                    if (option.Kind == "Width")
                    {
                        width = (float)option.Value;
                    }
                    else if (option.Kind == "ExpandWidth" && (bool)option.Value)
                    {
                        width = Areas.Count > 0 ? Areas.Peek().width : Screen.width;
                    }
                    else if (option.Kind == "Height")
                    {
                        height = (float)option.Value;
                    }
                }
            }
            s_LastRect = new Rect(0f, 0f, width, height);
            return s_LastRect;
        }
    }

    /// <summary>
    /// Stand-in: the user of the immediate-mode GUI. Click(text) clicks the button that shows the text,
    /// else the point at the centre of a label (drawn in a rect) that shows it, where a textless button
    /// whose rect holds the point takes the click;
    /// Type(label, text) clicks the text field drawn after the label that shows the label's text (a click
    /// selects a one-line field's text, as in the engine) and types the text over it. The actions are taken
    /// in order, one a frame, each in the first frame after the call that draws its control: the button
    /// returns true once, the field returns the typed text, and GUI.changed is set.
    /// </summary>
    public static class GUIUser
    {
        private sealed class Action
        {
            public string Label;
            public string Text;
            public int Frame;
            public Vector2? Point;
        }

        private static readonly Queue<Action> s_Pending = new Queue<Action>();
        private static int s_TakenFrame = -1;
        private static string s_LastLabel;

        public static void Click(string buttonText) => s_Pending.Enqueue(new Action { Text = buttonText, Frame = Time.frameCount });

        public static void Type(string label, string text) => s_Pending.Enqueue(new Action { Label = label, Text = text, Frame = Time.frameCount });

        internal static void Drawn(string label, Rect? position = null)
        {
            s_LastLabel = label;
            if (position != null && s_Pending.Count > 0 && s_Pending.Peek().Label == null && s_Pending.Peek().Text == label)
            {
                s_Pending.Peek().Point = position.Value.center;
            }
        }

        internal static bool Clicked(string text) => Take(a => a.Label == null && a.Text == text) != null;

        internal static bool ClickedAt(Rect position) => Take(a => a.Point != null && position.Contains(a.Point.Value)) != null;

        internal static string Typed(string text)
        {
            Action a = Take(p => p.Label != null && p.Label == s_LastLabel);
            return a == null ? text : a.Text;
        }

        private static Action Take(System.Func<Action, bool> matches)
        {
            if (s_Pending.Count == 0 || s_TakenFrame == Time.frameCount || s_Pending.Peek().Frame == Time.frameCount || !matches(s_Pending.Peek()))
            {
                return null;
            }
            s_TakenFrame = Time.frameCount;
            GUI.changed = true;
            return s_Pending.Dequeue();
        }
    }
}
