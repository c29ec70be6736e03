// Stand-in for UnityEngine's GUI, GUIUtility and TextEditor: draws nothing, records each control for GuiDriver.
using System;

namespace UnityEngine;

public static class GUI
{
    public delegate void WindowFunction(int id);

    static GUISkin skinNow;

    public static GUISkin skin
    {
        get => skinNow ?? GuiDriver.DefaultSkin;
        set => skinNow = value;
    }

    public static Color color { get; set; } = Color.white;
    public static Color backgroundColor { get; set; } = Color.white;
    public static Color contentColor { get; set; } = Color.white;
    public static bool enabled { get; set; } = true;
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

    // What Unity sets back at the start of every OnGUI call.
    internal static void ResetState()
    {
        skinNow = null;
        color = backgroundColor = contentColor = Color.white;
        enabled = true;
        matrix = Matrix4x4.identity;
    }

    public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);

    public static void Label(Rect position, GUIContent content, GUIStyle style)
    {
        GuiDriver.Record(GuiDriver.Kind.Label, 0, position, (style ?? skin.label).Visible(content?.text));
    }

    public static void Box(Rect position, GUIContent content, GUIStyle style)
    {
        GuiDriver.Record(GuiDriver.Kind.Box, 0, position, (style ?? skin.box).Visible(content?.text));
    }

    public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

    public static bool Button(Rect position, GUIContent content, GUIStyle style)
    {
        int id = GUIUtility.GetControlID(FocusType.Passive);
        int n = GuiDriver.Record(GuiDriver.Kind.Button, id, position, (style ?? skin.button).Visible(content?.text));
        return Click(id, n, position);
    }

    public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
    {
        int id = GUIUtility.GetControlID(FocusType.Passive);
        int n = GuiDriver.Record(GuiDriver.Kind.Toggle, id, position, (style ?? skin.toggle).Visible(content?.text), value ? 1f : 0f);
        return Click(id, n, position) ? !value : value;
    }

    // One button per item, the row's width shared out evenly between them.
    public static int Toolbar(Rect position, int selected, GUIContent[] contents, GUIStyle style)
    {
        style ??= skin.button;
        int count = contents?.Length ?? 0;
        float gap = Mathf.Max(style.margin.left, style.margin.right);
        float each = count == 0 ? 0f : (position.width - gap * (count - 1)) / count;
        int chosen = selected;
        for (int i = 0; i < count; i++)
        {
            var r = new Rect(position.x + i * (each + gap), position.y, each, position.height);
            int id = GUIUtility.GetControlID(FocusType.Passive);
            int n = GuiDriver.Record(GuiDriver.Kind.Toolbar, id, r, style.Visible(contents[i]?.text), i == selected ? 1f : 0f);
            if (Click(id, n, r))
            {
                chosen = i;
            }
        }
        return chosen;
    }

    /// <summary>
    /// The slider and thumb styles are ignored, and the value maps across the whole width of the
    /// rect. In Unity the thumb's size, taken from its style, narrows the span the value covers,
    /// and the styles also draw the control.
    /// </summary>
    public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
    {
        int id = GUIUtility.GetControlID(FocusType.Passive);
        int n = GuiDriver.Record(GuiDriver.Kind.Slider, id, position, "", value, leftValue, rightValue);
        Event e = Event.current;
        if (e == null || !enabled)
        {
            return value;
        }
        float At() => Mathf.Lerp(leftValue, rightValue, position.width <= 0f ? 0f : (e.mousePosition.x - position.x) / position.width);
        switch (e.type)
        {
            case EventType.MouseDown when GuiDriver.Hit(n, position):
                GUIUtility.hotControl = id;
                e.Use();
                return e.slideTo ?? At();
            case EventType.MouseDrag when GUIUtility.hotControl == id:
                e.Use();
                return At();
            case EventType.MouseUp when GUIUtility.hotControl == id:
                GUIUtility.hotControl = 0;
                e.Use();
                break;
        }
        return value;
    }

    public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);

    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
    {
        // Solid fills (a 1x1 or the white texture) are paint, not content; a picture is recorded.
        if (image && image != Texture2D.whiteTexture && image.width * image.height > 1)
        {
            GuiDriver.Record(GuiDriver.Kind.Image, 0, position, image.width + "x" + image.height);
        }
    }

    // A press in the rect takes the window; while held, a drag moves it.
    public static void DragWindow(Rect position)
    {
        int id = GUIUtility.GetControlID(FocusType.Passive);
        Event e = Event.current;
        if (e == null || !enabled)
        {
            return;
        }
        switch (e.type)
        {
            case EventType.MouseDown when e.target < 0 && GuiDriver.Hit(-1, position):
                GUIUtility.hotControl = id;
                e.Use();
                break;
            case EventType.MouseDrag when GUIUtility.hotControl == id:
                GuiDriver.MoveWindow(e.delta);
                e.Use();
                break;
            case EventType.MouseUp when GUIUtility.hotControl == id:
                GUIUtility.hotControl = 0;
                e.Use();
                break;
        }
    }

    public static void SetNextControlName(string name) => GuiDriver.NextName = name;

    public static string GetNameOfFocusedControl() => GuiDriver.NameOf(GUIUtility.keyboardControl);

    // Unity's button: the press takes the control, the release on it is the click.
    static bool Click(int id, int n, Rect position)
    {
        Event e = Event.current;
        if (e == null || !enabled)
        {
            return false;
        }
        switch (e.type)
        {
            case EventType.MouseDown when GuiDriver.Hit(n, position):
                GUIUtility.hotControl = id;
                e.Use();
                break;
            case EventType.MouseDrag when GUIUtility.hotControl == id:
                e.Use();
                break;
            case EventType.MouseUp when GUIUtility.hotControl == id:
                GUIUtility.hotControl = 0;
                e.Use();
                return GuiDriver.Hit(n, position);
        }
        return false;
    }

    // A text field or area: a press focuses it; while focused it takes the typed text and keys.
    internal static string TextField(Rect position, string text, int maxLength, GUIStyle style, bool multiline)
    {
        int id = GUIUtility.GetControlID(FocusType.Keyboard);
        text ??= "";
        int n = GuiDriver.Record(multiline ? GuiDriver.Kind.Area : GuiDriver.Kind.Field, id, position, text);
        Event e = Event.current;
        if (e == null || !enabled)
        {
            return text;
        }
        if (e.type == EventType.MouseDown && GuiDriver.Hit(n, position))
        {
            GUIUtility.hotControl = GUIUtility.keyboardControl = id;
            var started = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
            started.text = text;
            // A press puts the cursor at the end of the text with nothing selected. Unity places
            // the cursor where the click lands.
            started.cursorIndex = started.selectIndex = text.Length;
            e.Use();
            return text;
        }
        if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
        {
            GUIUtility.hotControl = 0;
            e.Use();
            return text;
        }
        if (e.type != EventType.KeyDown || GUIUtility.keyboardControl != id)
        {
            return text;
        }
        // Only Backspace, Delete, the arrows, Home, End and printable characters act here, and the
        // selection always collapses to the cursor. Unity's field also handles selecting text,
        // shift-extended moves and the copy, cut, paste and select-all shortcuts.
        var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
        if (editor.text != text)
        {
            editor.text = text;
        }
        int at = Mathf.Clamp(editor.cursorIndex, 0, text.Length);
        if (e.typed != null)
        {
            if (e.target != n)
            {
                return text;
            }
            text = e.typed;
            at = text.Length;
        }
        else if (e.keyCode == KeyCode.Backspace && at > 0)
        {
            text = text.Remove(--at, 1);
        }
        else if (e.keyCode == KeyCode.Delete && at < text.Length)
        {
            text = text.Remove(at, 1);
        }
        else if (e.keyCode == KeyCode.LeftArrow || e.keyCode == KeyCode.RightArrow || e.keyCode == KeyCode.Home || e.keyCode == KeyCode.End)
        {
            at = e.keyCode == KeyCode.Home ? 0 : e.keyCode == KeyCode.End ? text.Length
                : Mathf.Clamp(at + (e.keyCode == KeyCode.LeftArrow ? -1 : 1), 0, text.Length);
        }
        else if (e.character >= ' ' || (e.character == '\n' && multiline))
        {
            text = text.Insert(at++, e.character.ToString());
        }
        else
        {
            return text;
        }
        if (maxLength > 0 && text.Length > maxLength)
        {
            text = text.Substring(0, maxLength);
        }
        editor.text = text;
        editor.cursorIndex = editor.selectIndex = Mathf.Min(at, text.Length);
        e.Use();
        return text;
    }
}

public static class GUIUtility
{
    static string copyBuffer = "";

    public static int hotControl { get; set; }
    public static int keyboardControl { get; set; }

    // The clipboard: a plain string the host reads and sets.
    public static string systemCopyBuffer
    {
        get => copyBuffer;
        set => copyBuffer = value ?? "";
    }

    /// <summary>
    /// The focus argument is ignored, and the id comes from GuiDriver's counter. In Unity a
    /// Keyboard focus type is what lets the control take keyboard focus.
    /// </summary>
    public static int GetControlID(FocusType focus) => GuiDriver.NextId();

    // One object per control id, made on first use (a TextEditor for a text field).
    public static object GetStateObject(Type t, int controlID)
    {
        if (!GuiDriver.States.TryGetValue(controlID, out object o) || o == null || o.GetType() != t)
        {
            GuiDriver.States[controlID] = o = Activator.CreateInstance(t);
        }
        return o;
    }

    // GUI space is the current window or scroll view's, under GUI.matrix; screen space is the whole screen, y down.
    public static Vector2 ScreenToGUIPoint(Vector2 screenPoint)
    {
        Vector2 p = GUI.matrix == Matrix4x4.identity ? screenPoint : (Vector2)GUI.matrix.inverse.MultiplyPoint(screenPoint);
        return p - GuiDriver.Offset;
    }
}

// Unity's editing state of a focused text field.
public class TextEditor
{
    public string text { get; set; } = "";
    public int cursorIndex { get; set; }
    public int selectIndex { get; set; }
}
