// The IMGUI stand-in's driver (not a Unity type): runs a frame's OnGUI passes, prints them, scripts the input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine;

public static class GuiDriver
{
    public enum Kind
    {
        Window, Label, Box, Button, Toggle, Toolbar, Field, Area, Slider, Image,
    }

    // One control as drawn: its rect is in screen space (GUI space of the whole screen, y down).
    public sealed class Control
    {
        public Kind Kind { get; internal set; }
        public string Text { get; internal set; } = "";
        public float Value { get; internal set; }
        public float Min { get; internal set; }
        public float Max { get; internal set; }
        public bool Enabled { get; internal set; }
        public Rect Rect { get; internal set; }
        public string Name { get; internal set; } = "";
        public int Id { get; internal set; }
        // The part of Rect inside every window and scroll view around it: what a player can see and click.
        internal Rect Seen;
        public bool InView => Seen.width > 0f && Seen.height > 0f;
        public bool Focused => Id != 0 && Id == GUIUtility.keyboardControl;

        public override string ToString()
        {
            string text = Text.Replace("\r", "").Replace("\n", "\\n");
            string kind = Kind.ToString().ToLowerInvariant();
            string line = Kind switch
            {
                Kind.Toggle or Kind.Toolbar => kind + " [" + (Value != 0f ? "x" : " ") + "] " + text,
                Kind.Field or Kind.Area => kind + "  \"" + text + "\"",
                Kind.Slider => kind + " " + Num(Value) + " [" + Num(Min) + ".." + Num(Max) + "]",
                Kind.Window => kind + " at " + Num(Rect.x) + "," + Num(Rect.y) + " size " + Num(Rect.width) + "x" + Num(Rect.height) + "  " + text,
                _ => kind + "  " + text,
            };
            return line.TrimEnd() + (Enabled ? "" : "  (disabled)") + (Focused ? "  (focused)" : "") + (InView ? "" : "  (out of view)");
        }

        static string Num(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);
    }

    static readonly List<Event> queued = new();
    static readonly List<Exception> errors = new();
    static readonly Dictionary<int, string> names = new();
    static readonly List<(Vector2 Offset, Rect Area)> clips = new();
    static List<Control> pass = new();
    static List<Control> shown = new();
    static GUISkin defaultSkin;
    static int lastId;

    // The controls of the last Repaint pass, numbered from 1 in Print.
    public static IReadOnlyList<Control> Controls => shown;
    // What the OnGUI handlers threw during the last Run (ExitGUIException aside).
    public static IReadOnlyList<Exception> Errors => errors;
    // The pointer in screen space (GUI space, y down); every event made afterwards carries it.
    public static Vector2 Mouse { get; set; }
    // Modifier keys held for every event made afterwards.
    public static bool ShiftHeld, ControlHeld, AltHeld, CommandHeld;

    internal static GUISkin DefaultSkin => defaultSkin ??= GUISkin.MakeDefault();
    internal static Dictionary<int, object> States { get; } = new();
    internal static int Handler { get; private set; }
    internal static string NextName;
    internal static Vector2 WindowMove;
    internal static Vector2 Offset => clips.Count == 0 ? Vector2.zero : clips[clips.Count - 1].Offset;

    // One frame: for each scripted event a Layout pass then the event, then Layout and Repaint, each running
    // every handler in turn (one per OnGUI, as Unity calls each component's OnGUI).
    public static void Run(params Action[] onGui)
    {
        errors.Clear();
        Event[] events = queued.ToArray();
        queued.Clear();
        foreach (Event e in events)
        {
            Pass(Make(EventType.Layout, e.screenMouse), onGui);
            Aim(e);
            Pass(e, onGui);
        }
        Pass(Make(EventType.Layout, Mouse), onGui);
        Pass(Make(EventType.Repaint, Mouse), onGui);
        shown = pass;
        Event.current = null;
    }

    static void Pass(Event e, Action[] onGui)
    {
        pass = new List<Control>();
        Event.current = e;
        for (int i = 0; i < onGui.Length; i++)
        {
            Handler = i;
            lastId = 0;
            NextName = null;
            clips.Clear();
            GUI.ResetState();
            GuiLayout.Start(i);
            try
            {
                onGui[i]();
            }
            catch (ExitGUIException)
            {
            }
            catch (Exception ex)
            {
                errors.Add(ex);
            }
            GuiLayout.Finish(i);
        }
    }

    // One numbered control a line, as the player would read the screen.
    public static string Print()
    {
        var sb = new StringBuilder();
        for (int i = 0; i < shown.Count; i++)
        {
            sb.Append(i + 1).Append(' ').Append(shown[i]).Append('\n');
        }
        return sb.ToString();
    }

    // Click control n (numbered as printed): a press and a release on the part of it in view, in the next frame.
    // A control scrolled out of view cannot be clicked.
    public static bool Press(int n)
    {
        Control c = At(n);
        if (c == null || !c.InView)
        {
            return false;
        }
        Aimed(EventType.MouseDown, n, c.Seen.center);
        Aimed(EventType.MouseUp, n, c.Seen.center);
        return true;
    }

    // Click the first button, toggle or toolbar item showing this text (else the first control showing it).
    public static bool Press(string text)
    {
        int firstMatch = 0;
        for (int i = 0; i < shown.Count; i++)
        {
            if (shown[i].Text != text)
            {
                continue;
            }
            if (shown[i].Kind is Kind.Button or Kind.Toggle or Kind.Toolbar)
            {
                return Press(i + 1);
            }
            firstMatch = firstMatch == 0 ? i + 1 : firstMatch;
        }
        return firstMatch > 0 && Press(firstMatch);
    }

    // Type into text field n: it is clicked (taking the keyboard focus) and then holds this text.
    public static bool Type(int n, string text)
    {
        Control c = At(n);
        if (c == null || c.Kind is not (Kind.Field or Kind.Area) || !Press(n))
        {
            return false;
        }
        Aimed(EventType.KeyDown, n, c.Seen.center).typed = text ?? "";
        return true;
    }

    // Set slider n: a press on its track where the value lies, answered with exactly that value.
    public static bool Slide(int n, float value)
    {
        Control c = At(n);
        if (c == null || c.Kind != Kind.Slider)
        {
            return false;
        }
        float t = c.Max == c.Min ? 0f : Mathf.Clamp01((value - c.Min) / (c.Max - c.Min));
        var at = new Vector2(c.Rect.x + Mathf.Min(t * c.Rect.width, Mathf.Max(0f, c.Rect.width - 0.01f)), c.Seen.center.y);
        if (!c.Seen.Contains(at))
        {
            return false;
        }
        Aimed(EventType.MouseDown, n, at).slideTo = value;
        Aimed(EventType.MouseUp, n, at);
        return true;
    }

    // A key press in the next frame; a focused text field takes its character.
    public static void Key(KeyCode key, bool shift = false, bool control = false, bool alt = false, bool command = false)
    {
        Event e = Make(EventType.KeyDown, Mouse);
        e.keyCode = key;
        e.shift |= shift;
        e.control |= control;
        e.alt |= alt;
        e.command |= command;
        e.character = CharOf(key, e.shift, e.control);
        queued.Add(e);
    }

    // Raw pointer events for code that hit-tests rects itself; controls under the pointer answer them.
    public static void MouseMove(Vector2 at) => Pointer(EventType.MouseMove, at, 0, at - Mouse);
    public static void MouseDown(Vector2 at, int button = 0) => Pointer(EventType.MouseDown, at, button, Vector2.zero);
    public static void MouseUp(Vector2 at, int button = 0) => Pointer(EventType.MouseUp, at, button, Vector2.zero);
    public static void MouseDrag(Vector2 at, int button = 0) => Pointer(EventType.MouseDrag, at, button, at - Mouse);
    public static void Scroll(Vector2 at, Vector2 delta) => Pointer(EventType.ScrollWheel, at, 0, delta);

    // Forget everything: focus, held controls, queued input, layouts, names and the clipboard.
    public static void Reset()
    {
        queued.Clear();
        errors.Clear();
        names.Clear();
        States.Clear();
        clips.Clear();
        GuiLayout.Clear();
        pass = new List<Control>();
        shown = new List<Control>();
        GUIUtility.hotControl = GUIUtility.keyboardControl = 0;
        GUIUtility.systemCopyBuffer = "";
        Mouse = Vector2.zero;
        ShiftHeld = ControlHeld = AltHeld = CommandHeld = false;
        Event.current = null;
    }

    static Control At(int n) => n >= 1 && n <= shown.Count ? shown[n - 1] : null;

    static Event Make(EventType type, Vector2 at) => new Event(type)
    {
        screenMouse = at, shift = ShiftHeld, control = ControlHeld, alt = AltHeld, command = CommandHeld,
    };

    static Event Aimed(EventType type, int n, Vector2 at)
    {
        Event e = Make(type, at);
        e.target = n;
        e.aim = shown[n - 1];
        Mouse = at;
        queued.Add(e);
        return e;
    }

    static void Pointer(EventType type, Vector2 at, int button, Vector2 delta)
    {
        Event e = Make(type, at);
        e.button = button;
        e.delta = delta;
        Mouse = at;
        queued.Add(e);
    }

    // The control an aimed event meant, found again in the Layout pass just run: the same number when it still
    // shows the same thing, else the nearest control that does (0, nothing, when none does).
    static void Aim(Event e)
    {
        Control want = e.aim;
        if (want == null)
        {
            return;
        }
        bool Same(Control c) => c.Kind == want.Kind
            && (c.Kind is Kind.Field or Kind.Area or Kind.Slider ? c.Name == want.Name : c.Text == want.Text);
        if (e.target >= 1 && e.target <= pass.Count && Same(pass[e.target - 1]))
        {
            return;
        }
        int best = 0;
        for (int i = 0; i < pass.Count; i++)
        {
            if (Same(pass[i]) && (best == 0 || Math.Abs(i + 1 - e.target) < Math.Abs(best - e.target)))
            {
                best = i + 1;
            }
        }
        e.target = best;
    }

    static char CharOf(KeyCode key, bool shift, bool control)
    {
        int k = (int)key;
        if (key == KeyCode.Return || key == KeyCode.KeypadEnter)
        {
            return '\n';
        }
        if (k >= (int)KeyCode.Keypad0 && k <= (int)KeyCode.Keypad9)
        {
            return (char)('0' + k - (int)KeyCode.Keypad0);
        }
        if (k < 32 || k > 126)
        {
            return '\0';
        }
        char c = (char)k;
        // Ctrl with a letter gives its control character (Ctrl+Z is \u001a), as on the desktop.
        if (control && c >= 'a' && c <= 'z')
        {
            return (char)(c - 'a' + 1);
        }
        return shift && c >= 'a' && c <= 'z' ? char.ToUpperInvariant(c) : c;
    }

    internal static int NextId()
    {
        int id = (Handler + 1) * 1000000 + ++lastId;
        if (NextName != null)
        {
            names[id] = NextName;
            NextName = null;
        }
        else
        {
            names.Remove(id);
        }
        return id;
    }

    internal static string NameOf(int id) => names.TryGetValue(id, out string name) ? name : "";

    // Adds a control to this pass and gives its number (0 for a blank label, which nobody sees).
    internal static int Record(Kind kind, int id, Rect local, string text, float value = 0f, float min = 0f, float max = 0f)
    {
        if (kind == Kind.Label && string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }
        var at = new Rect(local.position + Offset, local.size);
        pass.Add(new Control
        {
            Kind = kind, Id = id, Text = text ?? "", Value = value, Min = min, Max = max, Enabled = GUI.enabled,
            Rect = at, Seen = clips.Count == 0 ? at : Cut(at, ClipArea), Name = id == 0 ? "" : NameOf(id),
        });
        return pass.Count;
    }

    // Whether the current event lands on control n at this rect: an aimed event on its number only, a raw one
    // where the pointer is, inside every window and scroll view around it.
    internal static bool Hit(int n, Rect local)
    {
        Event e = Event.current;
        if (e.target >= 0)
        {
            return n > 0 && n == e.target;
        }
        return local.Contains(e.mousePosition) && (clips.Count == 0 || clips[clips.Count - 1].Area.Contains(e.screenMouse));
    }

    // Enters a window or scroll view at this rect (in the current space); gives the depth to restore.
    internal static int PushClip(Rect local, Vector2 scroll)
    {
        int depth = clips.Count;
        Vector2 at = local.position + Offset;
        Rect area = new Rect(at, local.size);
        // Only the part inside every enclosing window and scroll view can be hit.
        clips.Add((at - scroll, depth > 0 ? Cut(area, ClipArea) : area));
        return depth;
    }

    // The screen area the current window or scroll view shows (the whole screen outside them).
    internal static Rect ClipArea => clips.Count == 0 ? new Rect(0f, 0f, Screen.width, Screen.height) : clips[clips.Count - 1].Area;

    static Rect Cut(Rect a, Rect b)
    {
        float x0 = Mathf.Max(a.xMin, b.xMin), y0 = Mathf.Max(a.yMin, b.yMin);
        return new Rect(x0, y0, Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - x0), Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - y0));
    }

    internal static void PopClip() => RestoreClip(clips.Count - 1);

    internal static void RestoreClip(int depth)
    {
        if (depth >= 0 && depth < clips.Count)
        {
            clips.RemoveRange(depth, clips.Count - depth);
        }
    }

    internal static void MoveWindow(Vector2 delta) => WindowMove += delta;
}
