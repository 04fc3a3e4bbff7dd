// Stand-in for the game engine's immediate-mode GUI (IMGUI): events, styles, GUI, GUIUtility and
// the dispatcher that runs each behaviour's OnGUI per event. Nothing is rasterised: each Repaint
// leaves a list of what was drawn, in screen space, for tests and the player to read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Only a subset of Unity's event types, under the same numbers; types such as MouseMove and
    /// DragUpdated do not exist in this stub.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        private Vector2 _screenMouse;

        public Event() { }
        public Event(Event other)
        {
            type = other.type; button = other.button; keyCode = other.keyCode; character = other.character;
            _screenMouse = other._screenMouse;
        }

        // Screen space (y down from the top) outside OnGUI. While the event is being handled, it is
        // in the caller's GUI space: through the inverse of GUI.matrix, relative to the open area.
        public Vector2 mousePosition
        {
            get => GuiSystem.IsHandling(this) ? GuiSystem.ScreenToGui(_screenMouse) : _screenMouse;
            set => _screenMouse = GuiSystem.IsHandling(this) ? GuiSystem.GuiToScreen(value) : value;
        }

        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag;

        // Repaint and Layout are sent to every behaviour and cannot be used up.
        public void Use()
        {
            // Unity logs a message when a Repaint or Layout event is used; this stub ignores the
            // call silently.
            if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used;
        }

        /// <summary>
        /// Returns the event's type unchanged for every control; Unity can instead give Ignore to
        /// controls other than the hot or keyboard control.
        /// </summary>
        public EventType GetTypeForControl(int controlID) => type;

        public override string ToString() => $"Event:{type} {keyCode} '{character}' {_screenMouse}";
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText;
        public float fixedHeight;
        public RectOffset padding = new RectOffset();
        public GUIStyleState normal = new GUIStyleState { textColor = Color.black };

        public GUIStyle() { }
        /// <summary>
        /// Copies only the fields this stub has; Unity's copy constructor takes every setting of
        /// the style, including font, margins and all state backgrounds.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; fixedHeight = other.fixedHeight;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        // A font size of 0 means the font's default size.
        internal int EffectiveFontSize => fontSize > 0 ? fontSize : 14;
    }

    public class GUISkin
    {
        public GUIStyle label, button, textField;

        internal static GUISkin CreateDefault()
        {
            Color text = new Color(0.9f, 0.9f, 0.9f, 1f);
            var skin = new GUISkin
            {
                label = new GUIStyle { wordWrap = true, richText = true, padding = new RectOffset(2, 2, 1, 2) },
                button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) },
                textField = new GUIStyle { padding = new RectOffset(3, 3, 3, 3) },
            };
            skin.label.normal.textColor = skin.button.normal.textColor = skin.textField.normal.textColor = text;
            return skin;
        }
    }

    public static class GUI
    {
        private static Matrix4x4 s_Matrix = Matrix4x4.identity;
        private static GUISkin s_Skin;
        internal static Matrix4x4 InverseMatrix = Matrix4x4.identity;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix
        {
            get => s_Matrix;
            set { s_Matrix = value; InverseMatrix = value.inverse; }
        }
        public static GUISkin skin
        {
            get => s_Skin ??= GUISkin.CreateDefault();
            set => s_Skin = value;
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (IsRepaint)
                GuiSystem.Record(DrawKind.Label, position, text, color * contentColor * style.normal.textColor, null, 0, false)?.FontSize = style.EffectiveFontSize;
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            if (IsRepaint && image != null)
                GuiSystem.Record(DrawKind.Texture, position, null, color, image.name, 0, false)?.Texture = image;
        }

        /// <summary>
        /// The texCoords are ignored and the whole texture is recorded, whereas Unity draws only
        /// that part of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);

        public static void SetNextControlName(string name) => GuiSystem.PendingName = name;

        public static string GetNameOfFocusedControl() =>
            GUIUtility.keyboardControl != 0 && GuiSystem.Names.TryGetValue(GUIUtility.keyboardControl, out string n) ? n : "";

        private static bool IsRepaint => Event.current != null && Event.current.type == EventType.Repaint;

        internal static bool DoButton(Rect rect, string text, GUIStyle style)
        {
            // The style is neither used nor recorded here, while Unity draws the button with it.
            int id = GuiSystem.NextControlId();
            Event e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (rect.Contains(e.mousePosition)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return rect.Contains(e.mousePosition);
                    }
                    break;
                case EventType.Repaint:
                    GuiSystem.Record(DrawKind.Button, rect, text, backgroundColor * color, null, id, false);
                    break;
            }
            return false;
        }

        // Single line: printable characters are appended, Backspace removes the last one. Return
        // and Enter are left for the caller.
        internal static string DoTextField(Rect rect, string text, GUIStyle style)
        {
            // Unlike Unity's text field there is no caret, selection or clipboard: edits always
            // happen at the end of the text.
            int id = GuiSystem.NextControlId();
            text ??= "";
            Event e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (rect.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        GUIUtility.keyboardControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (GUIUtility.keyboardControl != id) break;
                    if (e.keyCode == KeyCode.Backspace)
                    {
                        if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                        e.Use();
                    }
                    else if (e.character != '\0' && !char.IsControl(e.character))
                    {
                        text += e.character;
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    GuiSystem.Record(DrawKind.TextField, rect, text, color * contentColor * style.normal.textColor, null, id,
                        GUIUtility.keyboardControl == id);
                    break;
            }
            return text;
        }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }

        /// <summary>
        /// The focus type and position are ignored and IDs simply count up per handler, whereas
        /// Unity uses the focus type to decide which controls can take keyboard focus.
        /// </summary>
        public static int GetControlID(FocusType focus, Rect position) => GuiSystem.NextControlId();

        // Rotates later drawing by angle degrees (clockwise on screen) about the pivot, which is
        // taken out of the open areas first and applied after the current matrix.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 p = pivotPoint + GuiSystem.ClipOffset;
            GUI.matrix = Matrix4x4.Translate(new Vector3(p.x, p.y, 0f)) * Matrix4x4.RotateZ(angle) *
                         Matrix4x4.Translate(new Vector3(-p.x, -p.y, 0f)) * GUI.matrix;
        }
    }

    public enum DrawKind { Label, Button, TextField, Texture }

    // One thing drawn during a Repaint. Rect is in screen pixels (y down), the bounding box of the
    // drawn rect after GUI.matrix. Color: labels and text fields GUI.color x GUI.contentColor x the
    // style's text colour; buttons GUI.backgroundColor x GUI.color; textures GUI.color.
    public sealed class DrawRecord
    {
        public DrawKind Kind;
        public string Owner;
        public Rect Rect;
        public string Text;
        public Color Color;
        public string TextureName;
        public string ControlName;
        public bool Focused;
        // Labels: the style's font size. Textures: the texture drawn.
        public int FontSize;
        public Texture Texture;

        public override string ToString()
        {
            string what = Kind == DrawKind.Texture
                ? "texture " + (string.IsNullOrEmpty(TextureName) ? "(unnamed)" : TextureName)
                : "\"" + Text + "\"";
            string line = string.Format(CultureInfo.InvariantCulture, "{0,-9} {1,-22} x={2} y={3} w={4} h={5}  {6}  alpha={7:0.00}",
                Kind, Owner, Mathf.RoundToInt(Rect.x), Mathf.RoundToInt(Rect.y), Mathf.RoundToInt(Rect.width),
                Mathf.RoundToInt(Rect.height), what, Color.a);
            if (ControlName != null) line += "  name=" + ControlName;
            if (Kind == DrawKind.Label) line += "  size=" + FontSize;
            if (Texture is Texture2D t) line += DescribePixels(t.GetPixels32());
            return Focused ? line + "  [focused]" : line;
        }

        // How much of a texture is covered, and its colour at the centre (what a player sees of it).
        private static string DescribePixels(Color32[] _px)
        {
            int covered = _px.Count(p => p.a > 0);
            Color32 c = _px[_px.Length / 2 + (int)Math.Sqrt(_px.Length) / 2];
            return string.Format(CultureInfo.InvariantCulture, "  covered={0:0}% centre=#{1:X2}{2:X2}{3:X2}{4:X2}",
                100.0 * covered / _px.Length, c.r, c.g, c.b, c.a);
        }
    }

    // One behaviour's OnGUI, as the frame loop hands it to the dispatcher. Keep the same object for
    // a behaviour across frames: it carries the depth and the recorded layout.
    public sealed class GuiHandler
    {
        public object Owner;
        public string Name;
        public Action OnGUI;
        // Written back from GUI.depth after each OnGUI call; lower is in front.
        public int Depth;
        // First control ID minus one; 0 picks a base per Owner (65536 IDs apart).
        public int IdBase;
        internal LayoutState Layout;
    }

    public static class GuiSystem
    {
        // What the last Repaint drew, back to front.
        public static List<DrawRecord> LastFrame { get; private set; } = new List<DrawRecord>();

        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        internal static string PendingName;
        internal static LayoutState Layout = new LayoutState();
        private static readonly ConditionalWeakTable<object, StrongBox<int>> IdBases = new ConditionalWeakTable<object, StrongBox<int>>();
        private static readonly Stack<Vector2> Offsets = new Stack<Vector2>();
        private static int s_Bases;
        private static int s_NextId;
        private static GuiHandler s_Handler;
        private static Event s_Event;
        private static List<DrawRecord> s_Frame;

        // Runs one event through the handlers: a Layout pass over all of them, then the event
        // itself. Input goes front-most first (lowest depth), Repaint back to front. A used input
        // event reaches later handlers as Used.
        public static void RunEvent(Event e, IReadOnlyList<GuiHandler> handlers)
        {
            if (e == null || handlers == null) return;
            var live = handlers.Where(h => h != null && h.OnGUI != null).ToList();
            bool repaint = e.type == EventType.Repaint;
            // Stable sorts: among equal depths, later handlers draw later and so are in front.
            List<GuiHandler> order = repaint
                ? live.OrderByDescending(h => h.Depth).ToList()
                : Enumerable.Reverse(live).OrderBy(h => h.Depth).ToList();

            Event previous = Event.current;
            Names.Clear();
            var layoutEvent = new Event(e) { type = EventType.Layout };
            foreach (GuiHandler h in order)
            {
                layoutEvent.type = EventType.Layout;
                Call(h, layoutEvent, true, null);
            }
            if (e.type != EventType.Layout)
            {
                List<DrawRecord> frame = repaint ? new List<DrawRecord>() : null;
                EventType original = e.type;
                foreach (GuiHandler h in order)
                {
                    if (e.type != EventType.Used) e.type = original;
                    Call(h, e, false, frame);
                }
                if (repaint) LastFrame = frame;
            }
            Event.current = previous;
        }

        public static string DescribeLastFrame()
        {
            var sb = new StringBuilder();
            foreach (DrawRecord r in LastFrame) sb.AppendLine(r.ToString());
            return sb.ToString();
        }

        // The front-most record of the last frame showing exactly this text, or null.
        public static DrawRecord Find(string text) => LastFrame.LastOrDefault(r => r.Text == text);

        private static void Call(GuiHandler h, Event e, bool layoutPass, List<DrawRecord> frame)
        {
            s_Handler = h;
            s_Event = e;
            s_Frame = frame;
            s_NextId = h.IdBase != 0 ? h.IdBase : IdBases.GetValue(h.Owner ?? h, _ => new StrongBox<int>(++s_Bases * 65536)).Value;
            PendingName = null;
            Offsets.Clear();
            GUI.color = GUI.backgroundColor = GUI.contentColor = Color.white;
            GUI.matrix = Matrix4x4.identity;
            GUI.depth = 0;
            if (layoutPass || h.Layout == null) h.Layout = new LayoutState();
            Layout = h.Layout;
            Layout.Begin(layoutPass);
            Event.current = e;
            try
            {
                h.OnGUI();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Exception in OnGUI of " + h.Name + ": " + ex);
            }
            finally
            {
                if (layoutPass) Layout.Finish();
                h.Depth = GUI.depth;
                s_Handler = null;
                s_Event = null;
                s_Frame = null;
            }
        }

        internal static int NextControlId()
        {
            int id = ++s_NextId;
            if (PendingName != null) { Names[id] = PendingName; PendingName = null; }
            return id;
        }

        internal static bool IsHandling(Event e) => s_Handler != null && ReferenceEquals(e, s_Event);

        internal static Vector2 ClipOffset => Offsets.Count > 0 ? Offsets.Peek() : Vector2.zero;
        internal static void PushOffset(Vector2 areaPosition) => Offsets.Push(ClipOffset + areaPosition);
        internal static void PopOffset() { if (Offsets.Count > 0) Offsets.Pop(); }

        internal static Vector2 ScreenToGui(Vector2 p)
        {
            Vector3 v = GUI.InverseMatrix.MultiplyPoint(new Vector3(p.x, p.y, 0f));
            return new Vector2(v.x, v.y) - ClipOffset;
        }

        internal static Vector2 GuiToScreen(Vector2 p)
        {
            p = p + ClipOffset;
            Vector3 v = GUI.matrix.MultiplyPoint(new Vector3(p.x, p.y, 0f));
            return new Vector2(v.x, v.y);
        }

        internal static DrawRecord Record(DrawKind kind, Rect r, string text, Color color, string texture, int id, bool focused)
        {
            if (s_Frame == null || s_Handler == null) return null;
            Vector2 a = GuiToScreen(new Vector2(r.xMin, r.yMin)), b = GuiToScreen(new Vector2(r.xMax, r.yMin));
            Vector2 c = GuiToScreen(new Vector2(r.xMin, r.yMax)), d = GuiToScreen(new Vector2(r.xMax, r.yMax));
            Rect screen = Rect.MinMaxRect(Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)),
                                          Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x)), Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y)));
            var record = new DrawRecord
            {
                Kind = kind,
                Owner = s_Handler.Name ?? s_Handler.Owner?.ToString(),
                Rect = screen,
                Text = text,
                Color = color,
                TextureName = texture,
                ControlName = id != 0 && Names.TryGetValue(id, out string n) ? n : null,
                Focused = focused,
            };
            s_Frame.Add(record);
            return record;
        }
    }
}
