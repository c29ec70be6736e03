// Part of the IMGUI stand-in (not a Unity type): the flow layout behind GUILayout, measured in the Layout pass.
using System.Collections.Generic;

namespace UnityEngine;

internal static class GuiLayout
{
    internal class Entry
    {
        public float MinW, MaxW, MinH, MaxH;
        public bool StretchW, StretchH;
        // FlexibleSpace outweighs every other stretching entry, as in Unity.
        public float Weight = 1f;
        public readonly GUIStyle Style;
        public readonly GUILayoutOption[] Options;
        // A wrapped text: its height follows the width it is given.
        public readonly GUIContent Wrapped;
        public Rect Rect;

        public Entry(GUIStyle style, GUILayoutOption[] options)
        {
            Style = style ?? GUIStyle.none;
            Options = options;
            StretchW = Style.stretchWidth;
            StretchH = Style.stretchHeight;
        }

        public Entry(GUIStyle style, float width, float height, GUILayoutOption[] options) : this(style, options)
        {
            MinW = MaxW = width;
            MinH = MaxH = height;
            FixSize(true);
            FixSize(false);
        }

        public Entry(GUIStyle style, GUIContent content, GUILayoutOption[] options) : this(style, options)
        {
            Vector2 size = Style.CalcSize(content);
            MinW = MaxW = size.x;
            MinH = MaxH = size.y;
            if (Style.wordWrap && Style.fixedWidth <= 0f)
            {
                MinW = Mathf.Min(MinW, Style.MinWrapWidth(content));
                Wrapped = content;
            }
            FixSize(true);
            FixSize(false);
        }

        // The style's fixed size, then the options, override the natural size along one axis (x when horizontal).
        protected void FixSize(bool horizontal)
        {
            ref float min = ref horizontal ? ref MinW : ref MinH;
            ref float max = ref horizontal ? ref MaxW : ref MaxH;
            ref bool stretch = ref horizontal ? ref StretchW : ref StretchH;
            float fixedSize = horizontal ? Style.fixedWidth : Style.fixedHeight;
            if (fixedSize > 0f)
            {
                min = max = fixedSize;
                stretch = false;
            }
            GUILayoutOption.Kind size = horizontal ? GUILayoutOption.Kind.Width : GUILayoutOption.Kind.Height;
            GUILayoutOption.Kind least = horizontal ? GUILayoutOption.Kind.MinWidth : GUILayoutOption.Kind.MinHeight;
            GUILayoutOption.Kind expand = horizontal ? GUILayoutOption.Kind.ExpandWidth : GUILayoutOption.Kind.ExpandHeight;
            foreach (GUILayoutOption o in Options ?? System.Array.Empty<GUILayoutOption>())
            {
                if (o.kind == size)
                {
                    min = max = o.value;
                    stretch = false;
                }
                else if (o.kind == least)
                {
                    // A group is never smaller than its content needs (a leaf may be).
                    min = this is Group ? Mathf.Max(min, o.value) : o.value;
                    max = Mathf.Max(max, o.value);
                }
                else if (o.kind == expand)
                {
                    stretch = o.value != 0f;
                }
            }
        }

        public virtual void CalcWidth()
        {
        }

        public virtual void SetX(float x, float width)
        {
            Rect.x = x;
            Rect.width = width;
        }

        public virtual void CalcHeight()
        {
            if (Wrapped != null)
            {
                MinH = MaxH = Style.CalcHeight(Wrapped, Rect.width);
                FixSize(false);
            }
        }

        public virtual void SetY(float y, float height)
        {
            Rect.y = y;
            Rect.height = height;
        }
    }

    // A row or a column (or a scroll view's column, laid out in its own content space from 0,0).
    internal sealed class Group : Entry
    {
        public readonly bool Horizontal;
        public readonly bool Scroll;
        public readonly List<Entry> Kids = new();
        public int Next;
        // A scroll view's control id and the position it was drawn at in this pass.
        public int Id;
        public Vector2 Position;
        float contentHeight;

        public Group(bool horizontal, bool scroll, GUIStyle style, GUILayoutOption[] options) : base(style, options)
        {
            Horizontal = horizontal;
            Scroll = scroll;
        }

        public override void CalcWidth()
        {
            float min = 0f, max = 0f;
            foreach (Entry k in Kids)
            {
                k.CalcWidth();
                if (Horizontal)
                {
                    min += k.MinW;
                    max += k.MaxW;
                }
                else
                {
                    min = Mathf.Max(min, k.MinW + k.Style.margin.horizontal);
                    max = Mathf.Max(max, k.MaxW + k.Style.margin.horizontal);
                }
            }
            float gaps = Horizontal ? Gaps(true) : 0f;
            MinW = min + gaps + Style.padding.horizontal;
            MaxW = max + gaps + Style.padding.horizontal;
            StretchW = Style.stretchWidth;
            FixSize(true);
        }

        public override void SetX(float x, float width)
        {
            base.SetX(x, width);
            float left = (Scroll ? 0f : x) + Style.padding.left, inner = width - Style.padding.horizontal;
            if (!Horizontal)
            {
                foreach (Entry k in Kids)
                {
                    float room = inner - k.Style.margin.horizontal;
                    k.SetX(left + k.Style.margin.left, k.StretchW ? Mathf.Max(room, k.MinW) : Mathf.Clamp(room, k.MinW, k.MaxW));
                }
                return;
            }
            float[] sizes = Share(inner - Gaps(true), true);
            for (int i = 0; i < Kids.Count; i++)
            {
                left += Lead(i, true);
                Kids[i].SetX(left, sizes[i]);
                left += sizes[i];
            }
        }

        public override void CalcHeight()
        {
            float min = 0f, max = 0f;
            foreach (Entry k in Kids)
            {
                k.CalcHeight();
                if (Horizontal)
                {
                    min = Mathf.Max(min, k.MinH + k.Style.margin.vertical);
                    max = Mathf.Max(max, k.MaxH + k.Style.margin.vertical);
                }
                else
                {
                    min += k.MinH;
                    max += k.MaxH;
                }
            }
            float gaps = Horizontal ? 0f : Gaps(false);
            MinH = min + gaps + Style.padding.vertical;
            MaxH = max + gaps + Style.padding.vertical;
            StretchH = Style.stretchHeight;
            if (Scroll)
            {
                // A scroll view shows as much of its content as it is given room for.
                contentHeight = MinH;
                MinH = 0f;
            }
            FixSize(false);
        }

        // Where a wheel turn moves a scroll view: Unity's 20 px a step, within the content's extent.
        public Vector2 Wheeled(Vector2 delta) =>
            new Vector2(Position.x, Mathf.Clamp(Position.y + delta.y * 20f, 0f, Mathf.Max(0f, contentHeight - Rect.height)));

        public override void SetY(float y, float height)
        {
            base.SetY(y, height);
            float top = (Scroll ? 0f : y) + Style.padding.top;
            float inner = (Scroll ? Mathf.Max(height, contentHeight) : height) - Style.padding.vertical;
            if (Horizontal)
            {
                foreach (Entry k in Kids)
                {
                    float room = inner - k.Style.margin.vertical;
                    k.SetY(top + k.Style.margin.top, k.StretchH ? Mathf.Max(room, k.MinH) : Mathf.Clamp(room, k.MinH, k.MaxH));
                }
                return;
            }
            float[] sizes = Share(inner - Gaps(false), false);
            for (int i = 0; i < Kids.Count; i++)
            {
                top += Lead(i, false);
                Kids[i].SetY(top, sizes[i]);
                top += sizes[i];
            }
        }

        // The margin before kid i: its own for the first, else the larger of the two that meet.
        float Lead(int i, bool horizontal)
        {
            RectOffset m = Kids[i].Style.margin;
            if (i == 0)
            {
                return horizontal ? m.left : m.top;
            }
            RectOffset p = Kids[i - 1].Style.margin;
            return horizontal ? Mathf.Max(p.right, m.left) : Mathf.Max(p.bottom, m.top);
        }

        float Gaps(bool horizontal)
        {
            if (Kids.Count == 0)
            {
                return 0f;
            }
            float sum = 0f;
            for (int i = 0; i < Kids.Count; i++)
            {
                sum += Lead(i, horizontal);
            }
            RectOffset last = Kids[Kids.Count - 1].Style.margin;
            return sum + (horizontal ? last.right : last.bottom);
        }

        // Unity's share-out: below the least, each its least; up to the most, each alike between the two;
        // above it, each its most and the rest to the stretching ones by weight.
        float[] Share(float room, bool horizontal)
        {
            var sizes = new float[Kids.Count];
            float least = 0f, most = 0f, weights = 0f;
            foreach (Entry k in Kids)
            {
                least += horizontal ? k.MinW : k.MinH;
                most += horizontal ? k.MaxW : k.MaxH;
                weights += (horizontal ? k.StretchW : k.StretchH) ? k.Weight : 0f;
            }
            for (int i = 0; i < Kids.Count; i++)
            {
                Entry k = Kids[i];
                float min = horizontal ? k.MinW : k.MinH, max = horizontal ? k.MaxW : k.MaxH;
                if (room <= least)
                {
                    sizes[i] = min;
                }
                else if (room <= most)
                {
                    sizes[i] = Mathf.Lerp(min, max, (room - least) / (most - least));
                }
                else
                {
                    bool stretch = horizontal ? k.StretchW : k.StretchH;
                    sizes[i] = max + (stretch && weights > 0f ? (room - most) * k.Weight / weights : 0f);
                }
            }
            return sizes;
        }
    }

    const int RootId = int.MinValue;
    static readonly Rect Dummy = new Rect(0f, 0f, 1f, 1f);
    // The trees of the last Layout pass, by OnGUI handler and window id.
    static readonly Dictionary<(int, int), Group> trees = new();
    static readonly Stack<Group> stack = new();
    static Group current;
    static bool building;

    internal static Rect Last { get; private set; }

    internal static void Clear() => trees.Clear();

    internal static void Start(int handler)
    {
        stack.Clear();
        building = Event.current != null && Event.current.type == EventType.Layout;
        current = Tree(handler, RootId, () => new Group(false, false, GUIStyle.none, null));
        current.Next = 0;
        Last = Dummy;
    }

    internal static void Finish(int handler)
    {
        if (building && trees.TryGetValue((handler, RootId), out Group root))
        {
            root.CalcWidth();
            root.SetX(0f, Screen.width);
            root.CalcHeight();
            root.SetY(0f, Screen.height);
        }
    }

    // A new tree in the Layout pass; afterwards the one it built (or a new one if that pass made none).
    static Group Tree(int handler, int id, System.Func<Group> make)
    {
        if (building || !trees.TryGetValue((handler, id), out Group g))
        {
            trees[(handler, id)] = g = make();
        }
        return g;
    }

    static Entry Take()
    {
        if (current.Next < current.Kids.Count)
        {
            return current.Kids[current.Next++];
        }
        return null;
    }

    static void Push(Group g)
    {
        g.Next = 0;
        stack.Push(current);
        current = g;
    }

    static Group Open(bool horizontal, bool scroll, GUIStyle style, GUILayoutOption[] options)
    {
        var g = new Group(horizontal, scroll, style, options);
        if (building)
        {
            current.Kids.Add(g);
        }
        else if (Take() is Group got && got.Scroll == scroll)
        {
            g = got;
        }
        else
        {
            // If a later pass opens a group where the Layout pass recorded no group, or one of the
            // other scroll kind, drawing goes on with a fresh group at the 1x1 placeholder rect.
            // Unity's GUILayout throws an ArgumentException for such a mismatched group.
            g.Rect = Dummy;
        }
        Push(g);
        return g;
    }

    internal static void Begin(bool horizontal, GUIStyle style, GUILayoutOption[] options) => Open(horizontal, false, style, options);

    // As Unity's: a wheel turn that the view's controls left unused moves it at EndScrollView, and the next
    // BeginScrollView of the frame gives the new position.
    internal static Vector2 BeginScroll(Vector2 position, GUIStyle style, GUILayoutOption[] options)
    {
        int id = GUIUtility.GetControlID(FocusType.Passive);
        if (GuiDriver.States.Remove(id, out object moved) && moved is Vector2 to)
        {
            position = to;
        }
        Group g = Open(false, true, style, options);
        g.Id = id;
        g.Position = position;
        GuiDriver.PushClip(building ? Dummy : g.Rect, position);
        return position;
    }

    internal static void End()
    {
        if (stack.Count == 0)
        {
            return;
        }
        Group g = current;
        if (g.Scroll)
        {
            Event e = Event.current;
            if (!building && e.type == EventType.ScrollWheel && GuiDriver.ClipArea.Contains(e.screenMouse))
            {
                // Only the vertical position moves and no scrollbars are drawn, whereas Unity's
                // scroll view also scrolls sideways. With Position.y 10 and delta.y 3 the new
                // position is 70, clamped between 0 and contentHeight minus the view's height.
                GuiDriver.States[g.Id] = g.Wheeled(e.delta);
                e.Use();
            }
            GuiDriver.PopClip();
        }
        current = stack.Pop();
        Last = building ? Dummy : g.Rect;
    }

    internal static Rect Leaf(Entry e)
    {
        if (building)
        {
            current.Kids.Add(e);
            return Last = Dummy;
        }
        Entry got = Take();
        // If the Layout pass recorded fewer controls, or a group in this slot, the control is
        // placed at 0,0 with its least size. Unity instead throws an ArgumentException when a
        // later pass asks for more controls than the Layout pass made.
        if (got == null || got is Group)
        {
            return Last = new Rect(0f, 0f, e.MinW, e.MinH);
        }
        return Last = got.Rect;
    }

    // A gap of fixed size along the group's direction; a negative size is FlexibleSpace.
    internal static void Space(float pixels)
    {
        var e = new Entry(GUIStyle.none, 0f, 0f, null) { StretchW = false, StretchH = false };
        if (pixels < 0f)
        {
            e.Weight = 10000f;
            e.StretchW = current.Horizontal;
            e.StretchH = !current.Horizontal;
        }
        else if (current.Horizontal)
        {
            e.MinW = e.MaxW = pixels;
        }
        else
        {
            e.MinH = e.MaxH = pixels;
        }
        Leaf(e);
    }

    // The window function runs at once, in the window's own space; the window is as large as asked,
    // or larger when its content needs it.
    internal static Rect Window(int id, Rect rect, GUI.WindowFunction func, string text, GUIStyle style, GUILayoutOption[] options)
    {
        Group win = Tree(GuiDriver.Handler, id, () => new Group(false, false, style, null));
        Vector2 size = building ? rect.size : win.Rect.size;
        GuiDriver.Record(GuiDriver.Kind.Window, 0, new Rect(rect.position, size), style.Visible(text));
        int depth = stack.Count, clipDepth = GuiDriver.PushClip(new Rect(rect.position, size), Vector2.zero);
        GuiDriver.WindowMove = Vector2.zero;
        Push(win);
        try
        {
            func?.Invoke(id);
        }
        finally
        {
            while (stack.Count > depth)
            {
                current = stack.Pop();
            }
            GuiDriver.RestoreClip(clipDepth);
            if (building)
            {
                float w = rect.width, h = rect.height;
                foreach (GUILayoutOption o in options ?? System.Array.Empty<GUILayoutOption>())
                {
                    w = o.kind == GUILayoutOption.Kind.Width ? o.value : o.kind == GUILayoutOption.Kind.MinWidth ? Mathf.Max(w, o.value) : w;
                    h = o.kind == GUILayoutOption.Kind.Height ? o.value : o.kind == GUILayoutOption.Kind.MinHeight ? Mathf.Max(h, o.value) : h;
                }
                win.CalcWidth();
                win.SetX(0f, Mathf.Max(w, win.MinW));
                win.CalcHeight();
                win.SetY(0f, Mathf.Max(h, win.MinH));
                size = win.Rect.size;
            }
        }
        Last = Dummy;
        return new Rect(rect.position + GuiDriver.WindowMove, size);
    }
}
