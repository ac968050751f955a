// Stand-in for the Unity engine: immediate-mode GUI (GUI, GUIStyle, GUIContent, Event), recording each Repaint's draws as text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseMove = 2, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, LowerLeft, LowerRight }
    public enum FontStyle { Normal, Bold, Italic }
    public enum TextClipping { Overflow }
    public enum ScaleMode { StretchToFill, ScaleToFit }

    /// <summary>The GUI event being handled; null outside OnGUI.</summary>
    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        /// <summary>Mouse position in GUI coordinates (y down from the top).</summary>
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public void Use() => type = EventType.Used;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    /// <summary>A style is plain data. CalcHeight is an estimate, no font is measured: a character is
    /// 0.55 x fontSize wide, a line 1.2 x fontSize high, wrapping greedily at spaces; fontSize 0 means 14.</summary>
    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            border = Copy(other.border);
            padding = Copy(other.padding);
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
        }

        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        internal string Plain(string text) => richText && text != null ? Regex.Replace(text, "<[^<>]+>", "") : text ?? "";

        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 14;
            float charW = 0.55f * size;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / charW));
            int lines = 0;
            foreach (string line in Plain(content?.text).Split('\n'))
            {
                if (!wordWrap) { lines++; continue; }
                int used = 0;
                lines++;
                foreach (string word in line.Split(' '))
                {
                    int need = used == 0 ? word.Length : used + 1 + word.Length;
                    if (need <= perLine || used == 0) { used = Math.Min(need, perLine); if (word.Length > perLine) lines += (word.Length - 1) / perLine; }
                    else { lines++; used = Math.Min(word.Length, perLine); }
                }
            }
            return lines * 1.2f * size + padding.vertical;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) }, wordWrap = true };
    }

    public static class GUIUtility
    {
        /// <summary>Turns GUI.matrix by angle degrees (clockwise on screen) about a GUI-space point.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) =>
            AroundPivot(Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 0f, angle), Vector3.one), pivotPoint);

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) =>
            AroundPivot(Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale.x, scale.y, 1f)), pivotPoint);

        static void AroundPivot(Matrix4x4 m, Vector2 p)
        {
            Matrix4x4 to = Matrix4x4.TRS(new Vector3(p.x, p.y, 0f), Quaternion.identity, Vector3.one);
            Matrix4x4 back = Matrix4x4.TRS(new Vector3(-p.x, -p.y, 0f), Quaternion.identity, Vector3.one);
            GUI.matrix = to * m * back * GUI.matrix;
        }
    }

    public static class GUI
    {
        /// <summary>One thing drawn in a Repaint: kind (label/texture), its screen rect after GUI.matrix
        /// (the bounding box when turned; Angle holds the turn), text, texture name and colour (GUI.color,
        /// times the style's text colour for labels).</summary>
        public sealed class Drawn
        {
            public string Kind, Text, Texture;
            public Rect Rect;
            public float Angle;
            public Color Color;
            public int Depth;

            public override string ToString()
            {
                string s = $"{Kind,-7} [{Rect.x:0},{Rect.y:0} {Rect.width:0}x{Rect.height:0}]";
                if (Angle != 0f) s += $" rot {Angle:0}";
                if (Texture != null) s += " " + Texture;
                if (Text != null) s += " \"" + Text.Replace("\n", "\\n") + "\"";
                return s + $" rgba({Color.r:0.##},{Color.g:0.##},{Color.b:0.##},{Color.a:0.##})";
            }
        }

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>What the last frame's Repaint drew, back to front (higher GUI.depth first).</summary>
        public static IReadOnlyList<Drawn> LastFrame { get; private set; } = Array.Empty<Drawn>();
        /// <summary>The number of the frame LastFrame comes from (counts RunFrame calls from 1).</summary>
        public static int LastFrameNumber { get; private set; }

        static readonly List<Drawn> s_draws = new List<Drawn>();
        static int s_frame;
        static readonly KeyCode[] s_buttons = { KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2 };

        /// <summary>Called once a frame by the player loop: a Layout plus a MouseDown event per mouse button
        /// pressed this frame, then Layout and Repaint, whose draws become LastFrame.</summary>
        internal static void RunFrame(Action callAllOnGUI)
        {
            s_frame++;
            Vector3 m = Input.mousePosition;
            float mx = m.x, my = Screen.height - m.y;
            // Besides Layout and Repaint, only MouseDown events are sent, one per button pressed
            // this frame. Unity also delivers MouseUp, MouseDrag, key and other events, which
            // OnGUI code here never sees.
            for (int b = 0; b < s_buttons.Length; b++)
                if (Input.GetKeyDown(s_buttons[b])) Pass(callAllOnGUI, EventType.MouseDown, b, mx, my);
            s_draws.Clear();
            Pass(callAllOnGUI, EventType.Repaint, 0, mx, my);
            LastFrame = s_draws.OrderByDescending(d => d.Depth).ToArray();
            LastFrameNumber = s_frame;
            s_draws.Clear();
            Event.current = null;
        }

        static void Pass(Action call, EventType type, int button, float mx, float my)
        {
            Event.current = new Event { type = EventType.Layout, mousePosition = new Vector2(mx, my) };
            BeginCall();
            call();
            Event.current = new Event { type = type, button = button, mousePosition = new Vector2(mx, my) };
            BeginCall();
            call();
        }

        /// <summary>Resets the per-script GUI state (colours, matrix, depth, enabled) as Unity does before an
        /// OnGUI call; the player loop may call it before each behaviour's OnGUI.</summary>
        internal static void BeginCall()
        {
            color = backgroundColor = contentColor = Color.white;
            matrix = Matrix4x4.identity;
            depth = 0;
            enabled = true;
        }

        static void Record(string kind, Rect r, string text, Texture tex, Color c)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Matrix4x4 m = matrix;
            float angle = 0f;
            if (!m.Equals(Matrix4x4.identity))
            {
                float rx = r.x + r.width, ry = r.y + r.height;
                Vector3 a = m.MultiplyPoint3x4(new Vector3(r.x, r.y, 0f)), b = m.MultiplyPoint3x4(new Vector3(rx, r.y, 0f));
                Vector3 c2 = m.MultiplyPoint3x4(new Vector3(r.x, ry, 0f)), d = m.MultiplyPoint3x4(new Vector3(rx, ry, 0f));
                float x0 = Math.Min(Math.Min(a.x, b.x), Math.Min(c2.x, d.x)), x1 = Math.Max(Math.Max(a.x, b.x), Math.Max(c2.x, d.x));
                float y0 = Math.Min(Math.Min(a.y, b.y), Math.Min(c2.y, d.y)), y1 = Math.Max(Math.Max(a.y, b.y), Math.Max(c2.y, d.y));
                r = new Rect(x0, y0, x1 - x0, y1 - y0);
                angle = (float)(Math.Atan2(b.y - a.y, b.x - a.x) * 180.0 / Math.PI);
                if (Math.Abs(angle) < 0.01f) angle = 0f;
            }
            string name = null;
            if (tex != null) name = string.IsNullOrEmpty(tex.name) ? $"<texture {tex.width}x{tex.height}>" : tex.name;
            s_draws.Add(new Drawn { Kind = kind, Rect = r, Angle = angle, Text = text, Texture = name, Color = c, Depth = depth });
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Color t = style.normal.textColor, g = color, k = contentColor;
            Record("label", position, style.Plain(text), style.normal.background, new Color(t.r * g.r * k.r, t.g * g.g * k.g, t.b * g.b * k.b, t.a * g.a * k.a));
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);

        /// <summary>ScaleToFit shrinks the drawn rect to the texture's aspect, centred; the others fill the rect.</summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            // alphaBlend is ignored here; in Unity it chooses whether the texture is alpha
            // blended.
            if (image == null) return;
            if (scaleMode == ScaleMode.ScaleToFit && image.width > 0 && image.height > 0)
            {
                float aspect = (float)image.width / image.height;
                float w = position.width, h = position.height;
                if (w / h > aspect) w = h * aspect; else h = w / aspect;
                position = new Rect(position.x + (position.width - w) * 0.5f, position.y + (position.height - h) * 0.5f, w, h);
            }
            Record("texture", position, null, image, color);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend = true)
        {
            if (image == null) return;
            // texCoords and alphaBlend are ignored, so the record shows the whole texture filling
            // position. Unity draws only the texCoords part of the texture.
            Record("texture", position, null, image, color);
        }
    }
}
