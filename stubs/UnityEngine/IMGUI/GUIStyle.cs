// Stand-in for UnityEngine's GUIStyle, GUIStyleState, GUIContent, RectOffset and GUISkin; text measured by length.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine;

public class GUIContent
{
    public static GUIContent none { get; } = new GUIContent("");

    public GUIContent()
    {
    }

    public GUIContent(string text)
    {
        this.text = text;
    }

    public string text { get; set; } = "";

    public override string ToString() => text;
}

public class RectOffset
{
    public RectOffset()
    {
    }

    public RectOffset(int left, int right, int top, int bottom)
    {
        this.left = left;
        this.right = right;
        this.top = top;
        this.bottom = bottom;
    }

    public int left { get; set; }
    public int right { get; set; }
    public int top { get; set; }
    public int bottom { get; set; }
    public int horizontal => left + right;
    public int vertical => top + bottom;

    public Rect Remove(Rect r) => new Rect(r.x + left, r.y + top, r.width - horizontal, r.height - vertical);

    internal RectOffset Copy() => new RectOffset(left, right, top, bottom);

    public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
}

public class GUIStyleState
{
    public Texture2D background { get; set; }
    public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);

    internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
}

public class GUIStyle
{
    public static GUIStyle none { get; } = new GUIStyle();

    public GUIStyle()
    {
    }

    // A copy owns its own states and offsets, so changing them leaves the original alone.
    public GUIStyle(GUIStyle other)
    {
        if (other == null)
        {
            return;
        }
        name = other.name;
        normal = other.normal.Copy();
        hover = other.hover.Copy();
        active = other.active.Copy();
        focused = other.focused.Copy();
        onNormal = other.onNormal.Copy();
        onHover = other.onHover.Copy();
        onActive = other.onActive.Copy();
        onFocused = other.onFocused.Copy();
        border = other.border.Copy();
        margin = other.margin.Copy();
        padding = other.padding.Copy();
        font = other.font;
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        alignment = other.alignment;
        wordWrap = other.wordWrap;
        richText = other.richText;
        clipping = other.clipping;
        imagePosition = other.imagePosition;
        contentOffset = other.contentOffset;
        fixedWidth = other.fixedWidth;
        fixedHeight = other.fixedHeight;
        stretchWidth = other.stretchWidth;
        stretchHeight = other.stretchHeight;
    }

    public string name { get; set; } = "";
    public GUIStyleState normal { get; set; } = new GUIStyleState();
    public GUIStyleState hover { get; set; } = new GUIStyleState();
    public GUIStyleState active { get; set; } = new GUIStyleState();
    public GUIStyleState focused { get; set; } = new GUIStyleState();
    public GUIStyleState onNormal { get; set; } = new GUIStyleState();
    public GUIStyleState onHover { get; set; } = new GUIStyleState();
    public GUIStyleState onActive { get; set; } = new GUIStyleState();
    public GUIStyleState onFocused { get; set; } = new GUIStyleState();
    public RectOffset border { get; set; } = new RectOffset();
    public RectOffset margin { get; set; } = new RectOffset();
    public RectOffset padding { get; set; } = new RectOffset();
    public Font font { get; set; }
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public bool wordWrap { get; set; }
    public bool richText { get; set; }
    public TextClipping clipping { get; set; }
    public ImagePosition imagePosition { get; set; }
    public Vector2 contentOffset { get; set; }
    public float fixedWidth { get; set; }
    public float fixedHeight { get; set; }
    public bool stretchWidth { get; set; } = true;
    public bool stretchHeight { get; set; }

    // The pretend font: a size of 0 is the skin's 13; a character is 0.55 of the size wide
    // (0.6 in bold) and a line 1.3 of it high.
    float Size => fontSize > 0 ? fontSize : 13f;
    float CharWidth => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);
    float LineHeight => Mathf.Ceil(Size * 1.3f);

    static readonly Regex Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

    // The text as the player reads it: with rich text on, the markup tags take no room.
    internal string Visible(string text) => text == null ? "" : richText ? Tags.Replace(text, "") : text;

    public Vector2 CalcSize(GUIContent content)
    {
        string[] lines = Visible(content?.text).Split('\n');
        int longest = 0;
        foreach (string line in lines)
        {
            longest = Math.Max(longest, line.Length);
        }
        // Unity sizes text from the font's glyph metrics, but this stub multiplies the longest
        // line's character count by CharWidth. For example, "abc" at fontSize 0 is ceil(3 × 7.15)
        // = 22 wide plus padding.horizontal, and each line is ceil(13 × 1.3) = 17 high plus
        // padding.vertical.
        float w = fixedWidth > 0f ? fixedWidth : Mathf.Ceil(longest * CharWidth) + padding.horizontal;
        float h = fixedHeight > 0f ? fixedHeight : lines.Length * LineHeight + padding.vertical;
        return new Vector2(w, h);
    }

    public float CalcHeight(GUIContent content, float width)
    {
        if (fixedHeight > 0f)
        {
            return fixedHeight;
        }
        string text = Visible(content?.text);
        if (!wordWrap)
        {
            return text.Split('\n').Length * LineHeight + padding.vertical;
        }
        // Greedy wrapping at word boundaries; a word longer than a line takes as many lines as it fills.
        int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
        // Unity wraps using the font's real glyph widths, but here a line holds a fixed number of
        // characters, perLine. At width 100, padding 2 + 2 and fontSize 0, perLine is (int)(96 /
        // 7.15) = 13. So "hello world again" puts "hello world" (11) on one line and "again" on a
        // second, for 2 × 17 plus padding.vertical. A 30-character word adds (30 − 1) / 13 = 2
        // extra lines and leaves 4 used.
        int lines = 0;
        foreach (string para in text.Split('\n'))
        {
            lines++;
            int used = 0;
            foreach (string word in para.Split(' '))
            {
                if (used > 0 && used + 1 + word.Length <= perLine)
                {
                    used += 1 + word.Length;
                    continue;
                }
                if (used > 0)
                {
                    lines++;
                }
                lines += Math.Max(0, word.Length - 1) / perLine;
                used = word.Length - Math.Max(0, word.Length - 1) / perLine * perLine;
            }
        }
        return lines * LineHeight + padding.vertical;
    }

    // The narrowest a wrapped text can be laid out: its longest word.
    internal float MinWrapWidth(GUIContent content)
    {
        int longest = 0;
        foreach (string word in Visible(content?.text).Split(' ', '\n'))
        {
            longest = Math.Max(longest, word.Length);
        }
        return Mathf.Ceil(longest * CharWidth) + padding.horizontal;
    }

    // Drawing is a no-op; a drawn text is still recorded, as the player would read it.
    public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
    {
    }

    public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
    {
        // Unity paints the state chosen by the hover, active, on and focus flags along with the
        // text. This overload ignores those flags and only records the position and the visible
        // text.
        GuiDriver.Record(GuiDriver.Kind.Label, 0, position, Visible(content?.text));
    }

    public override string ToString() => "GUIStyle '" + name + "'";
}

public class GUISkin : ScriptableObject
{
    public GUIStyle box { get; set; }
    public GUIStyle label { get; set; }
    public GUIStyle button { get; set; }
    public GUIStyle toggle { get; set; }
    public GUIStyle textField { get; set; }
    public GUIStyle textArea { get; set; }
    public GUIStyle window { get; set; }
    public GUIStyle horizontalSlider { get; set; }
    public GUIStyle horizontalSliderThumb { get; set; }
    public GUIStyle verticalScrollbar { get; set; }
    public GUIStyle verticalScrollbarThumb { get; set; }

    // Unity's dark built-in skin, roughly: light text, the usual paddings and margins.
    internal static GUISkin MakeDefault()
    {
        GUIStyle Style(string name, RectOffset padding, RectOffset margin)
        {
            var s = new GUIStyle { name = name, padding = padding, margin = margin };
            foreach (GUIStyleState st in new[] { s.normal, s.hover, s.active, s.focused, s.onNormal, s.onHover, s.onActive, s.onFocused })
            {
                st.textColor = new Color(0.82f, 0.82f, 0.82f, 1f);
            }
            return s;
        }
        var skin = new GUISkin { name = "GameSkin" };
        skin.box = Style("box", new RectOffset(4, 4, 4, 4), new RectOffset(4, 4, 4, 4));
        skin.box.alignment = TextAnchor.UpperCenter;
        skin.label = Style("label", new RectOffset(2, 2, 1, 2), new RectOffset(4, 4, 2, 2));
        skin.label.wordWrap = true;
        skin.button = Style("button", new RectOffset(6, 6, 3, 3), new RectOffset(4, 4, 2, 2));
        skin.button.alignment = TextAnchor.MiddleCenter;
        skin.toggle = Style("toggle", new RectOffset(15, 0, 3, 0), new RectOffset(4, 4, 2, 2));
        skin.textField = Style("textfield", new RectOffset(3, 3, 3, 3), new RectOffset(4, 4, 2, 2));
        skin.textField.clipping = TextClipping.Clip;
        skin.textArea = new GUIStyle(skin.textField) { name = "textarea", wordWrap = true };
        skin.window = Style("window", new RectOffset(8, 8, 18, 8), new RectOffset());
        skin.window.alignment = TextAnchor.UpperCenter;
        skin.horizontalSlider = Style("horizontalslider", new RectOffset(-1, -1, 0, 0), new RectOffset(4, 4, 4, 4));
        skin.horizontalSlider.fixedHeight = 12f;
        skin.horizontalSliderThumb = Style("horizontalsliderthumb", new RectOffset(7, 7, 0, 0), new RectOffset());
        skin.horizontalSliderThumb.fixedWidth = 12f;
        skin.horizontalSliderThumb.fixedHeight = 12f;
        skin.verticalScrollbar = Style("verticalscrollbar", new RectOffset(0, 0, 1, 1), new RectOffset(1, 4, 4, 4));
        skin.verticalScrollbar.fixedWidth = 15f;
        skin.verticalScrollbar.stretchHeight = true;
        skin.verticalScrollbarThumb = Style("verticalscrollbarthumb", new RectOffset(6, 6, 6, 6), new RectOffset());
        skin.verticalScrollbarThumb.fixedWidth = 15f;
        return skin;
    }
}
