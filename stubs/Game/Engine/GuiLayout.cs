// Stand-in for the game engine's automatic IMGUI layout (GUILayout). Two passes: during the Layout
// event each call records an entry and the rects are computed when an area (or the OnGUI call)
// ends; during any other event the same calls get the recorded rects back in order.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);

        // An area is a group: the rects inside it, and the mouse position, are relative to its corner.
        public static void BeginArea(Rect screenRect)
        {
            GuiSystem.Layout.BeginArea(screenRect);
            GuiSystem.PushOffset(screenRect.position);
        }

        public static void EndArea()
        {
            GuiSystem.Layout.EndArea();
            GuiSystem.PopOffset();
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => GuiSystem.Layout.BeginGroup(true, options);
        public static void EndHorizontal() => GuiSystem.Layout.EndGroup();

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Label(GuiSystem.Layout.Control(LayoutEntry.ForText(text, style, options)), text, style);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.DoButton(GuiSystem.Layout.Control(LayoutEntry.ForText(text, style, options)), text, style);

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.DoTextField(GuiSystem.Layout.Control(LayoutEntry.ForText(text, style, options)), text, style);

        // Along the direction of the enclosing group.
        public static void Space(float pixels)
        {
            LayoutState s = GuiSystem.Layout;
            var e = s.InHorizontal ? new LayoutEntry { FixedW = pixels, FixedH = 0f } : new LayoutEntry { FixedH = pixels, FixedW = 0f };
            s.Control(e);
        }

        public static void FlexibleSpace() => GuiSystem.Layout.Control(new LayoutEntry { Flexible = true });
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            var e = new LayoutEntry { NaturalW = width, NaturalH = height, FixedW = width, FixedH = height };
            e.Apply(options);
            return GuiSystem.Layout.Control(e);
        }
    }

    internal sealed class LayoutEntry
    {
        public List<LayoutEntry> Children;   // non-null for groups
        public bool Horizontal, Flexible, Wrap;
        public float FixedW = -1f, FixedH = -1f, MinW, NaturalW, NaturalH;
        public int FontSize, PadH;
        public Rect Rect;
        public int Cursor;                   // replay position among Children

        // Text size estimate: 0.55 x font size per character plus padding; one line is font size + 8.
        public static LayoutEntry ForText(string text, GUIStyle style, GUILayoutOption[] options)
        {
            style ??= GUI.skin.label;
            int fs = style.EffectiveFontSize;
            var e = new LayoutEntry
            {
                FontSize = fs,
                PadH = style.padding.horizontal,
                NaturalW = 0.55f * fs * (text ?? "").Length + style.padding.horizontal,
                NaturalH = fs + 8f,
                Wrap = style.wordWrap,
            };
            if (style.fixedHeight > 0f) e.FixedH = style.fixedHeight;
            e.Apply(options);
            return e;
        }

        public void Apply(GUILayoutOption[] options)
        {
            if (options == null) return;
            foreach (GUILayoutOption o in options)
            {
                if (o.kind == GUILayoutOption.Kind.Width) FixedW = o.value;
                else if (o.kind == GUILayoutOption.Kind.Height) FixedH = o.value;
                else MinW = o.value;
            }
        }
    }

    // One OnGUI call's layout: the areas it opened, plus an implicit screen-sized group for calls
    // made outside any area.
    internal sealed class LayoutState
    {
        private static readonly Rect Dummy = new Rect(0f, 0f, 1f, 1f);
        private readonly List<LayoutEntry> _areas = new List<LayoutEntry>();
        private readonly Stack<LayoutEntry> _stack = new Stack<LayoutEntry>();
        private readonly LayoutEntry _root = new LayoutEntry { Children = new List<LayoutEntry>() };
        private bool _recording = true;
        private int _nextArea;

        public LayoutState() => Begin(true);

        public bool InHorizontal => _stack.Count > 0 && _stack.Peek().Horizontal;

        public void Begin(bool recording)
        {
            _recording = recording;
            _stack.Clear();
            _stack.Push(_root);
            _nextArea = 0;
            Rewind(_root);
        }

        // Called after the Layout pass's OnGUI returns.
        public void Finish() => Place(_root, new Rect(0f, 0f, Screen.width, Screen.height));

        public void BeginArea(Rect r)
        {
            LayoutEntry area;
            if (_recording)
            {
                area = new LayoutEntry { Children = new List<LayoutEntry>(), Rect = new Rect(0f, 0f, r.width, r.height) };
                _areas.Add(area);
            }
            else
            {
                if (_nextArea >= _areas.Count) throw new ArgumentException("GUILayout: mismatched BeginArea between Layout and " + Event.current?.type);
                area = _areas[_nextArea++];
                Rewind(area);
            }
            _stack.Push(area);
        }

        public void EndArea()
        {
            if (_stack.Count <= 1) throw new InvalidOperationException("GUILayout.EndArea without BeginArea");
            LayoutEntry area = _stack.Pop();
            if (_recording) Place(area, area.Rect);
        }

        public void BeginGroup(bool horizontal, GUILayoutOption[] options)
        {
            if (_recording)
            {
                var g = new LayoutEntry { Children = new List<LayoutEntry>(), Horizontal = horizontal };
                g.Apply(options);
                _stack.Peek().Children.Add(g);
                _stack.Push(g);
                return;
            }
            LayoutEntry next = Next();
            if (next.Children == null || next.Horizontal != horizontal) throw Mismatch();
            Rewind(next);
            _stack.Push(next);
        }

        public void EndGroup()
        {
            if (_stack.Count <= 1) throw new InvalidOperationException("GUILayout: too many End calls");
            _stack.Pop();
        }

        // Records the entry (Layout) or returns the rect recorded for this position (other events).
        public Rect Control(LayoutEntry e)
        {
            if (_recording)
            {
                _stack.Peek().Children.Add(e);
                return Dummy;
            }
            LayoutEntry next = Next();
            if (next.Children != null) throw Mismatch();
            return next.Rect;
        }

        private LayoutEntry Next()
        {
            LayoutEntry g = _stack.Peek();
            if (g.Cursor >= g.Children.Count) throw Mismatch();
            return g.Children[g.Cursor++];
        }

        private static Exception Mismatch() =>
            new ArgumentException("GUILayout: the calls made during " + Event.current?.type + " differ from those made during Layout");

        private static void Rewind(LayoutEntry g) => g.Cursor = 0;

        // ---- rect computation ----

        private static float NaturalWidth(LayoutEntry e)
        {
            if (e.FixedW >= 0f) return e.FixedW;
            if (e.Flexible) return 0f;
            float w = 0f;
            if (e.Children != null)
                foreach (LayoutEntry c in e.Children)
                    w = e.Horizontal ? w + NaturalWidth(c) : Math.Max(w, NaturalWidth(c));
            else
                w = e.NaturalW;
            return Math.Max(w, e.MinW);
        }

        // Vertical: every child spans the group unless it has a fixed width. Horizontal: fixed widths
        // first; the rest is shared by the other entries, or, when the group has flexible spaces,
        // the others keep their natural width and the flexible spaces share what is left.
        private static float[] ChildWidths(LayoutEntry g, float width)
        {
            var ws = new float[g.Children.Count];
            if (!g.Horizontal)
            {
                for (int i = 0; i < ws.Length; i++)
                {
                    LayoutEntry c = g.Children[i];
                    ws[i] = c.FixedW >= 0f ? c.FixedW : Math.Max(width, c.MinW);
                }
                return ws;
            }
            float rest = width;
            int flex = 0, stretch = 0;
            foreach (LayoutEntry c in g.Children)
            {
                if (c.FixedW >= 0f) rest -= c.FixedW;
                else if (c.Flexible) flex++;
                else stretch++;
            }
            for (int i = 0; i < ws.Length; i++)
            {
                LayoutEntry c = g.Children[i];
                if (c.FixedW >= 0f) ws[i] = c.FixedW;
                else if (!c.Flexible && flex > 0) ws[i] = NaturalWidth(c);
            }
            if (flex > 0)
            {
                for (int i = 0; i < ws.Length; i++)
                    if (g.Children[i].FixedW < 0f && !g.Children[i].Flexible) rest -= ws[i];
                for (int i = 0; i < ws.Length; i++)
                    if (g.Children[i].FixedW < 0f && g.Children[i].Flexible) ws[i] = Math.Max(0f, rest / flex);
            }
            else if (stretch > 0)
            {
                float share = rest / stretch;
                for (int i = 0; i < ws.Length; i++)
                    if (g.Children[i].FixedW < 0f) ws[i] = Math.Max(share, g.Children[i].MinW);
            }
            return ws;
        }

        private static float Measure(LayoutEntry e, float width)
        {
            if (e.Flexible) return 0f;
            if (e.FixedH >= 0f) return e.FixedH;
            if (e.Children != null)
            {
                float[] ws = ChildWidths(e, width);
                float h = 0f;
                for (int i = 0; i < ws.Length; i++)
                {
                    float ch = Measure(e.Children[i], ws[i]);
                    h = e.Horizontal ? Math.Max(h, ch) : h + ch;
                }
                return h;
            }
            if (e.Wrap)
            {
                // Extra wrapped lines are 1.2 x the font size.
                float avail = Math.Max(1f, width - e.PadH);
                int lines = Math.Max(1, (int)Math.Ceiling((e.NaturalW - e.PadH) / avail));
                return e.NaturalH + (lines - 1) * e.FontSize * 1.2f;
            }
            return e.NaturalH;
        }

        // A vertical group's flexible spaces share whatever height r leaves over.
        private static void Place(LayoutEntry g, Rect r)
        {
            g.Rect = r;
            float[] ws = ChildWidths(g, r.width);
            int n = ws.Length;
            if (g.Horizontal)
            {
                float x = r.x;
                for (int i = 0; i < n; i++)
                {
                    Set(g.Children[i], new Rect(x, r.y, ws[i], Measure(g.Children[i], ws[i])));
                    x += ws[i];
                }
                return;
            }
            var hs = new float[n];
            float used = 0f;
            int flex = 0;
            for (int i = 0; i < n; i++)
            {
                hs[i] = Measure(g.Children[i], ws[i]);
                used += hs[i];
                if (g.Children[i].Flexible) flex++;
            }
            float extra = flex > 0 ? Math.Max(0f, (r.height - used) / flex) : 0f;
            float y = r.y;
            for (int i = 0; i < n; i++)
            {
                float h = g.Children[i].Flexible ? extra : hs[i];
                Set(g.Children[i], new Rect(r.x, y, ws[i], h));
                y += h;
            }
        }

        private static void Set(LayoutEntry e, Rect r)
        {
            if (e.Children != null) Place(e, r);
            else e.Rect = r;
        }
    }
}
