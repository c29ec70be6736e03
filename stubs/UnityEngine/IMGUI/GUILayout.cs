// Stand-in for UnityEngine's GUILayout, GUILayoutOption and GUILayoutUtility, placed by LayoutFlow; draws nothing.
namespace UnityEngine;

public sealed class GUILayoutOption
{
    internal enum Kind
    {
        Width, Height, MinWidth, MinHeight, ExpandWidth, ExpandHeight,
    }

    internal readonly Kind kind;
    internal readonly float value;

    internal GUILayoutOption(Kind kind, float value)
    {
        this.kind = kind;
        this.value = value;
    }
}

public static class GUILayout
{
    public static GUILayoutOption Width(float width) => new(GUILayoutOption.Kind.Width, width);
    public static GUILayoutOption Height(float height) => new(GUILayoutOption.Kind.Height, height);
    public static GUILayoutOption MinWidth(float minWidth) => new(GUILayoutOption.Kind.MinWidth, minWidth);
    public static GUILayoutOption MinHeight(float minHeight) => new(GUILayoutOption.Kind.MinHeight, minHeight);
    public static GUILayoutOption ExpandWidth(bool expand) => new(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);
    public static GUILayoutOption ExpandHeight(bool expand) => new(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);

    public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
    {
        var c = new GUIContent(text);
        GUI.Label(GUILayoutUtility.GetRect(c, style, options), c, style);
    }

    public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
    {
        var c = new GUIContent(text);
        return GUI.Button(GUILayoutUtility.GetRect(c, style, options), c, style);
    }

    public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) =>
        Toggle(value, new GUIContent(text), style, options);

    public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
        GUI.Toggle(GUILayoutUtility.GetRect(content, style, options), value, content, style);

    public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);

    public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
        GUI.TextField(GUILayoutUtility.GetRect(new GUIContent(text), style, options), text, maxLength, style, false);

    public static string TextArea(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
        GUI.TextField(GUILayoutUtility.GetRect(new GUIContent(text), style, options), text, maxLength, style, true);

    public static void Space(float pixels) => GuiLayout.Space(pixels);
    public static void FlexibleSpace() => GuiLayout.Space(-1f);

    public static void BeginHorizontal(params GUILayoutOption[] options) => GuiLayout.Begin(true, GUIStyle.none, options);
    public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GuiLayout.Begin(true, style, options);
    public static void EndHorizontal() => GuiLayout.End();
    public static void BeginVertical(params GUILayoutOption[] options) => GuiLayout.Begin(false, GUIStyle.none, options);
    public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GuiLayout.Begin(false, style, options);
    public static void EndVertical() => GuiLayout.End();

    /// <summary>
    /// The always-show flags and both scrollbar styles are ignored, so no scrollbar takes room,
    /// while Unity reserves space for the scrollbars it shows. This overload also uses no
    /// background, where Unity uses the skin's scrollView style.
    /// </summary>
    public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
        GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) =>
        GuiLayout.BeginScroll(scrollPosition, GUIStyle.none, options);

    public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
        GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options) =>
        GuiLayout.BeginScroll(scrollPosition, background, options);

    public static void EndScrollView() => GuiLayout.End();

    public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) =>
        GuiLayout.Window(id, screenRect, func, text, style ?? GUI.skin.window, options);
}

public static class GUILayoutUtility
{
    public static Rect GetLastRect() => GuiLayout.Last;

    public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
        GuiLayout.Leaf(new GuiLayout.Entry(GUIStyle.none, width, height, options));

    public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) =>
        GuiLayout.Leaf(new GuiLayout.Entry(style, width, height, options));

    public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
        GuiLayout.Leaf(new GuiLayout.Entry(style, content, options));
}
