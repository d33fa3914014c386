// Stand-in for Unity's IMGUI (not the real renderer): GUILayout, GUI and their styles lay controls
// out in simple rects and record each label, button, text field and image in draw order as text.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityStandIn;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        Repaint = 7,
        Layout = 8,
        Used = 12,
    }

    public class Event
    {
        public static Event current { get; internal set; } = new Event();
        public EventType type { get; set; } = EventType.Layout;

        /// <summary>In window coordinates.</summary>
        internal Vector2 WindowMouse;

        /// <summary>Relative to the current area, as rects are.</summary>
        public Vector2 mousePosition
        {
            get => new Vector2(WindowMouse.x - Layout.Origin.x, WindowMouse.y - Layout.Origin.y);
            set => WindowMouse = new Vector2(value.x + Layout.Origin.x, value.y + Layout.Origin.y);
        }
    }

    public enum FontStyle
    {
        Normal,
        Bold,
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public string name;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset margin = new RectOffset();
        public RectOffset padding = new RectOffset();
        public float fixedWidth;
        public float fixedHeight;
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public bool stretchWidth = true;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            normal = new GUIStyleState {textColor = other.normal.textColor, background = other.normal.background};
            margin = new RectOffset {left = other.margin.left, right = other.margin.right, top = other.margin.top, bottom = other.margin.bottom};
            padding = new RectOffset {left = other.padding.left, right = other.padding.right, top = other.padding.top, bottom = other.padding.bottom};
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            stretchWidth = other.stretchWidth;
        }

        public static GUIStyle none { get; } = new GUIStyle {name = "none"};

        /// <summary>A built-in style by name: here only the name is kept.</summary>
        public static implicit operator GUIStyle(string styleName) => new GUIStyle {name = styleName};

        /// <summary>Fixed text metrics: 7 pixels a character, one line of text.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var hasText = !string.IsNullOrEmpty(content.text);
            var w = hasText ? content.text.Length * 7 + 8 : 16;
            var h = hasText ? Math.Max(18, fontSize + 6) : 16;
            // Style padding is not added to the size here, unlike Unity's CalcSize, which includes
            // it. Margins are never applied between laid-out controls either.
            return new Vector2(fixedWidth > 0 ? fixedWidth : w, fixedHeight > 0 ? fixedHeight : h);
        }
    }

    public class GUIContent
    {
        public string text;
        public Texture image;
        public GUIContent() { }
        public GUIContent(string text) => this.text = text;
        public GUIContent(Texture image) => this.image = image;
        public static GUIContent none => new GUIContent();
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly float Value;
        internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; }
    }

    public class ExitGUIException : Exception
    {
    }

    public static class GUIUtility
    {
        public static void ExitGUI() => throw new ExitGUIException();
    }

    /// <summary>
    /// The layout: vertical groups stack, horizontal groups run left to right, a group's rect is
    /// the union of its children. It works in window coordinates; the rects that callers get and
    /// give are relative to the current area, as in Unity.
    /// </summary>
    internal static class Layout
    {
        private class Group
        {
            public bool Horizontal, Area;
            public float X, Y, CurX, CurY, MaxX, MaxY;
            public GUILayoutOption[] Options;
            public Vector2 OuterOrigin;
            public Rect? OuterClip;
        }

        private static readonly Stack<Group> Groups = new Stack<Group>();
        internal static readonly List<Control> Controls = new List<Control>();
        internal static Rect Last;
        internal static Vector2 Origin;

        /// <summary>The innermost area: nothing outside it takes a click.</summary>
        internal static Rect? Clip;

        internal static void BeginPass()
        {
            Groups.Clear();
            Controls.Clear();
            Origin = Vector2.zero;
            Clip = null;
            Groups.Push(new Group());
        }

        private static Rect Apply(Rect r, GUILayoutOption[] options)
        {
            foreach (var o in options ?? Array.Empty<GUILayoutOption>())
            {
                switch (o.Kind)
                {
                    case "Width": r.width = o.Value; break;
                    case "Height": r.height = o.Value; break;
                    case "MinWidth": r.width = Math.Max(r.width, o.Value); break;
                    case "MinHeight": r.height = Math.Max(r.height, o.Value); break;
                    case "MaxWidth": r.width = Math.Min(r.width, o.Value); break;
                }
            }

            return r;
        }

        private static void Advance(Group g, Rect r)
        {
            if (g.Horizontal) g.CurX = r.xMax;
            else g.CurY = r.yMax;
            g.MaxX = Math.Max(g.MaxX, r.xMax);
            g.MaxY = Math.Max(g.MaxY, r.yMax);
            Last = r;
        }

        internal static Rect Next(Vector2 size, GUILayoutOption[] options)
        {
            var g = Groups.Peek();
            var r = Apply(new Rect(g.CurX, g.CurY, size.x, size.y), options);
            Advance(g, r);
            return r;
        }

        internal static void Space(float pixels)
        {
            var g = Groups.Peek();
            Advance(g, g.Horizontal ? new Rect(g.CurX, g.CurY, pixels, 0) : new Rect(g.CurX, g.CurY, 0, pixels));
        }

        internal static void Begin(bool horizontal, GUILayoutOption[] options)
        {
            var p = Groups.Peek();
            Groups.Push(new Group {Horizontal = horizontal, X = p.CurX, Y = p.CurY, CurX = p.CurX, CurY = p.CurY, MaxX = p.CurX, MaxY = p.CurY, Options = options});
        }

        /// <summary>Shows all of its content: nothing is clipped, so it keeps no height of its own.</summary>
        internal static void BeginScrollView(GUILayoutOption[] options) =>
            Begin(false, options.Where(o => o.Kind == "Width").ToArray());

        internal static void BeginArea(Rect rect)
        {
            var x = Origin.x + rect.x;
            var y = Origin.y + rect.y;
            Groups.Push(new Group {Area = true, X = x, Y = y, CurX = x, CurY = y, MaxX = x, MaxY = y, OuterOrigin = Origin, OuterClip = Clip});
            Origin = new Vector2(x, y);
            Clip = new Rect(x, y, rect.width, rect.height);
        }

        internal static void End()
        {
            var g = Groups.Pop();
            var r = Apply(new Rect(g.X, g.Y, g.MaxX - g.X, g.MaxY - g.Y), g.Options);
            if (g.Area)
            {
                Origin = g.OuterOrigin;
                Clip = g.OuterClip;
            }
            else Advance(Groups.Peek(), r);
            Last = r;
        }

        internal static Rect Absolute(Rect r) => new Rect(r.x + Origin.x, r.y + Origin.y, r.width, r.height);
        internal static Rect Relative(Rect r) => new Rect(r.x - Origin.x, r.y - Origin.y, r.width, r.height);

        internal static string TextOf(GUIContent content, GUIStyle style) =>
            !string.IsNullOrEmpty(content.text) ? content.text
            : content.image != null ? content.image.name ?? "image"
            : style?.normal.background?.name ?? style?.name ?? "";

        internal static void Record(string kind, GUIContent content, GUIStyle style, Rect rect) =>
            Controls.Add(new Control {Kind = kind, Text = TextOf(content, style), Rect = rect, Enabled = GUI.enabled});

        /// <summary>A mouse-down inside the rect while enabled; the event is then used up.</summary>
        internal static bool Hit(Rect rect)
        {
            var e = Event.current;
            // A button here fires on the mouse-down itself, unlike Unity, where a button returns
            // true only on the mouse-up that follows a press inside it.
            if (e.type != EventType.MouseDown || !GUI.enabled || !rect.Contains(e.WindowMouse)) return false;
            if (Clip.HasValue && !Clip.Value.Contains(e.WindowMouse)) return false;
            e.type = EventType.Used;
            return true;
        }
    }

    public static class GUI
    {
        public static bool enabled { get; set; } = true;

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            var r = Layout.Absolute(position);
            Layout.Record("button", content, style, r);
            return Layout.Hit(r);
        }

        public static void Label(Rect position, string text, GUIStyle style) =>
            Layout.Record("label", new GUIContent(text), style, Layout.Absolute(position));

        public abstract class Scope : IDisposable
        {
            protected abstract void CloseScope();
            public void Dispose() => CloseScope();
        }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Gives the real last rect on every pass, including Layout, unlike Unity, which returns a
        /// dummy rect during the Layout event.
        /// </summary>
        public static Rect GetLastRect() => Layout.Relative(Layout.Last);

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            Layout.Relative(Layout.Next(style.CalcSize(content), options));
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("MinWidth", minWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption("MinHeight", minHeight);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption("MaxWidth", maxWidth);
        /// <summary>
        /// Apply has no case for this kind, so in this stub the option changes no rect, unlike
        /// Unity, where it lets the control grow to fill the free height.
        /// </summary>
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand ? 1 : 0);

        internal static Rect Draw(string kind, GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            var r = Layout.Next((style ?? GUIStyle.none).CalcSize(content), options);
            Layout.Record(kind, content, style, r);
            return r;
        }

        public static void Label(string text, params GUILayoutOption[] options) => Draw("label", new GUIContent(text), null, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Draw("label", new GUIContent(text), style, options);
        public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options) => Draw("image", new GUIContent(image), style, options);

        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            Draw(string.IsNullOrEmpty(content.text) ? "image" : "label", content, style, options);

        public static bool Button(string text, params GUILayoutOption[] options) => Layout.Hit(Draw("button", new GUIContent(text), null, options));
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Layout.Hit(Draw("button", new GUIContent(text), style, options));
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Layout.Hit(Draw("button", content, style, options));

        /// <summary>Takes the text typed for the next field drawn, if any.</summary>
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            var typed = UnityStandIn.Editor.TakeTypedText();
            if (typed != null) text = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            Draw("field", new GUIContent(text ?? ""), null, options);
            return text;
        }

        public static void Space(float pixels) => Layout.Space(pixels);

        /// <summary>Takes no room: sizes here are fixed, not stretched.</summary>
        public static void FlexibleSpace() => Layout.Space(0);

        public static void EndScrollView() => Layout.End();

        public class HorizontalScope : GUI.Scope
        {
            public HorizontalScope(params GUILayoutOption[] options) => Layout.Begin(true, options);
            /// <summary>
            /// The style is ignored here, unlike Unity, which draws its background and adds its
            /// padding around the group.
            /// </summary>
            public HorizontalScope(GUIStyle style, params GUILayoutOption[] options) => Layout.Begin(true, options);
            protected override void CloseScope() => Layout.End();
        }

        public class VerticalScope : GUI.Scope
        {
            public VerticalScope(params GUILayoutOption[] options) => Layout.Begin(false, options);
            public VerticalScope(GUIStyle style, params GUILayoutOption[] options) => Layout.Begin(false, options);
            protected override void CloseScope() => Layout.End();
        }

        public class AreaScope : GUI.Scope
        {
            public AreaScope(Rect screenRect) => Layout.BeginArea(screenRect);
            protected override void CloseScope() => Layout.End();
        }

        public class ScrollViewScope : GUI.Scope
        {
            public Vector2 scrollPosition { get; }

            public ScrollViewScope(Vector2 scrollPosition, params GUILayoutOption[] options)
            {
                // Keeps the position it is given, so scrollPosition never changes, unlike Unity,
                // where it reports the position after the user scrolls.
                this.scrollPosition = scrollPosition;
                Layout.BeginScrollView(options);
            }

            protected override void CloseScope() => Layout.End();
        }
    }
}

namespace UnityStandIn
{
    /// <summary>One control as drawn: what the text editor shows of a window.</summary>
    public class Control
    {
        public string Kind;
        public string Text;
        public UnityEngine.Rect Rect;
        public bool Enabled;
        public override string ToString() => $"[{Kind}] {Text} {Rect}{(Enabled ? "" : " (disabled)")}";
    }
}
