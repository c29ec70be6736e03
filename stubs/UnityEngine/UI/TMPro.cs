// Stand-in for TextMeshPro's text component: keeps the text and lays it out simply (fixed-advance glyph quads, a few rich-text tags), draws nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public enum TextAlignmentOptions
{
    TopLeft = 257,
    Top = 258,
    TopRight = 260,
    Left = 513,
    Center = 514,
    Right = 516,
    BottomLeft = 1025,
    Bottom = 1026,
    BottomRight = 1028,
}

public struct TMP_Vertex
{
    public Vector3 position;
    public Vector4 uv;
    public Color32 color;
}

public struct TMP_CharacterInfo
{
    public char character;
    public int index;
    public int lineNumber;
    public bool isVisible;
    public float pointSize;
    public float scale;
    public Color32 color;
    public TMP_Vertex vertex_BL;
    public TMP_Vertex vertex_TL;
    public TMP_Vertex vertex_TR;
    public TMP_Vertex vertex_BR;
}

public class TMP_TextInfo
{
    public TMP_Text textComponent;
    public int characterCount;
    public int lineCount;
    public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();

    public TMP_TextInfo()
    {
    }

    public TMP_TextInfo(TMP_Text textComponent)
    {
        this.textComponent = textComponent;
    }
}

public abstract class TMP_Text : MaskableGraphic
{
    // Glyph box as parts of the point size: every glyph advances the same, ascends and descends the same.
    const float Advance = 0.6f, Ascent = 0.75f, Descent = 0.25f, LineGap = 1.2f;

    string m_text = "";
    float m_padding;
    TMP_TextInfo m_textInfo;
    Bounds m_bounds;
    string laidOutKey;

    public virtual string text
    {
        get => m_text;
        set => m_text = value ?? "";
    }

    public float fontSize { get; set; } = 36f;
    public bool richText { get; set; } = true;
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

    public TMP_TextInfo textInfo
    {
        get
        {
            Layout(false);
            return m_textInfo;
        }
    }

    // The box around the visible glyphs, in the text's local space.
    public Bounds bounds
    {
        get
        {
            Layout(false);
            return m_bounds;
        }
    }

    // A copy made by Instantiate lays itself out anew rather than sharing the original's text info.
    internal override void Remap(Func<object, object> map)
    {
        m_textInfo = null;
        laidOutKey = null;
    }

    public void ForceMeshUpdate() => Layout(true);
    /// <summary>
    /// Both arguments are ignored and the text is always laid out again. TextMeshPro skips an
    /// inactive object unless ignoreActiveState is true.
    /// </summary>
    public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing = false) => Layout(true);

    void Layout(bool force)
    {
        Rect area = rectTransform ? rectTransform.rect : Rect.zero;
        string key = string.Join("|", m_text, fontSize, color, alignment, richText, area);
        if (!force && key == laidOutKey)
        {
            return;
        }
        laidOutKey = key;
        var chars = new List<TMP_CharacterInfo>();
        var lines = new List<(int first, float width, float height)>();
        var colors = new Stack<Color32>();
        Color32 col = color;
        float size = fontSize, x = 0f, indent = 0f, voffset = 0f, lineTallest = 0f, lineWidth = 0f;
        float? lineHeight = null;
        int lineStart = 0;

        void EndLine()
        {
            lines.Add((lineStart, lineWidth, lineHeight ?? LineGap * Math.Max(lineTallest, size)));
            lineStart = chars.Count;
            x = indent;
            lineWidth = 0f;
            lineTallest = 0f;
        }

        for (int i = 0; i < m_text.Length; i++)
        {
            char ch = m_text[i];
            if (ch == '<' && richText && Tag(m_text, i, out int end, out string name, out string value))
            {
                i = end;
                // Only the tags handled below change the layout. The rest in TagNames, such as b,
                // i, align, mspace, sprite or noparse, are consumed with no effect, while
                // TextMeshPro styles, aligns, inserts a sprite or stops parsing tags for them.
                switch (name)
                {
                    case "color":
                        colors.Push(col);
                        col = ParseColor(value, col);
                        break;
                    case "/color":
                        col = colors.Count > 0 ? colors.Pop() : (Color32)color;
                        break;
                    case "alpha":
                        col.a = ParseColor(value + "000000", col).r;
                        break;
                    case "size":
                        size = Measure(value, fontSize, fontSize, fontSize);
                        break;
                    case "/size":
                        size = fontSize;
                        break;
                    case "voffset":
                        voffset = Measure(value, size, size, 0f);
                        break;
                    case "/voffset":
                        voffset = 0f;
                        break;
                    case "pos":
                        x = Measure(value, size, area.width, 0f);
                        break;
                    case "indent":
                        indent = x = Measure(value, size, area.width, 0f);
                        break;
                    case "/indent":
                        indent = 0f;
                        break;
                    case "line-height":
                        lineHeight = Measure(value, size, LineGap * fontSize, LineGap * fontSize);
                        break;
                    case "/line-height":
                        lineHeight = null;
                        break;
                    case "space":
                        x += Measure(value, size, size, 0f);
                        break;
                    case "br":
                        chars.Add(Glyph('\n', chars.Count, lines.Count, false, col, x, voffset, size));
                        EndLine();
                        break;
                }
                continue;
            }
            bool visible = !char.IsWhiteSpace(ch) && ch != '\u200B';
            chars.Add(Glyph(ch, i, lines.Count, visible, col, x, voffset, size));
            // Lines break only at a newline or a br tag. Unlike TextMeshPro with word wrapping on,
            // text never wraps at the rect's width, so a long line runs past the rect's edge.
            if (ch == '\n')
            {
                EndLine();
                continue;
            }
            x += Advance * size;
            // The line's width is where its pen ends, below zero after a negative pos or indent, so centring halves it.
            lineWidth = x;
            lineTallest = Math.Max(lineTallest, size);
        }
        EndLine();
        Place(chars, lines, area);
        m_textInfo ??= new TMP_TextInfo(this);
        m_textInfo.characterInfo = chars.ToArray();
        m_textInfo.characterCount = chars.Count;
        m_textInfo.lineCount = lines.Count;
    }

    TMP_CharacterInfo Glyph(char ch, int index, int line, bool visible, Color32 col, float x, float voffset, float size)
    {
        var c = new TMP_CharacterInfo
        {
            character = ch, index = index, lineNumber = line, isVisible = visible, pointSize = size,
            scale = fontSize > 0f ? size / fontSize : 1f, color = col,
        };
        float w = Advance * size, bottom = voffset - Descent * size, top = voffset + Ascent * size;
        c.vertex_BL.position = new Vector3(x, bottom, 0f);
        c.vertex_TL.position = new Vector3(x, top, 0f);
        c.vertex_TR.position = new Vector3(x + w, top, 0f);
        c.vertex_BR.position = new Vector3(x + w, bottom, 0f);
        c.vertex_BL.color = c.vertex_TL.color = c.vertex_TR.color = c.vertex_BR.color = col;
        return c;
    }

    // Moves each line's glyphs from line space (x from the line start, y from the baseline) to the rect, by the alignment.
    void Place(List<TMP_CharacterInfo> chars, List<(int first, float width, float height)> lines, Rect area)
    {
        int a = (int)alignment;
        float total = 0f;
        foreach (var l in lines) total += l.height;
        float firstAscent = lines.Count > 0 ? lines[0].height / LineGap * Ascent : 0f;
        float top = (a & 0x100) != 0 ? area.yMax : (a & 0x400) != 0 ? area.yMin + total : area.center.y + total / 2f;
        float baseline = top - firstAscent;
        var min = new Vector3(float.MaxValue, float.MaxValue, 0f);
        var max = new Vector3(float.MinValue, float.MinValue, 0f);
        for (int li = 0; li < lines.Count; li++)
        {
            int end = li + 1 < lines.Count ? lines[li + 1].first : chars.Count;
            float w = lines[li].width;
            float left = (a & 1) != 0 ? area.xMin : (a & 4) != 0 ? area.xMax - w : area.center.x - w / 2f;
            var shift = new Vector3(left, baseline, 0f);
            for (int i = lines[li].first; i < end; i++)
            {
                TMP_CharacterInfo c = chars[i];
                c.vertex_BL.position += shift;
                c.vertex_TL.position += shift;
                c.vertex_TR.position += shift;
                c.vertex_BR.position += shift;
                chars[i] = c;
                if (c.isVisible)
                {
                    min = Vector3.Min(min, c.vertex_BL.position);
                    max = Vector3.Max(max, c.vertex_TR.position);
                }
            }
            if (li + 1 < lines.Count)
            {
                baseline -= lines[li + 1].height;
            }
        }
        m_bounds = min.x <= max.x ? new Bounds((min + max) / 2f, max - min) : new Bounds(Vector3.zero, Vector3.zero);
    }

    static readonly HashSet<string> TagNames = new()
    {
        "color", "alpha", "size", "voffset", "pos", "indent", "line-height", "space", "br", "b", "i", "u", "s", "font", "rotate",
        "scale", "mspace", "cspace", "align", "width", "margin", "mark", "nobr", "sup", "sub", "link", "style", "lowercase",
        "uppercase", "smallcaps", "font-weight", "material", "gradient", "noparse", "sprite", "line-indent", "page",
    };

    // A rich-text tag at text[start]: its name ("/x" for a closing tag, "color" for "<#hex>") and its value.
    static bool Tag(string text, int start, out int end, out string name, out string value)
    {
        end = text.IndexOf('>', start);
        name = value = "";
        if (end < 0)
        {
            return false;
        }
        string body = text.Substring(start + 1, end - start - 1);
        if (body.StartsWith("#"))
        {
            name = "color";
            value = body;
            return true;
        }
        int eq = body.IndexOf('=');
        name = (eq < 0 ? body : body.Substring(0, eq)).Trim().ToLowerInvariant();
        value = eq < 0 ? "" : body.Substring(eq + 1).Trim().Trim('"');
        return TagNames.Contains(name.TrimStart('/'));
    }

    // A tag length: plain units, "em" of the current size, "%" of the given whole, or +/- relative to the base.
    static float Measure(string v, float size, float whole, float baseValue)
    {
        float unit = 1f, add = 0f;
        if (v.EndsWith("em"))
        {
            unit = size;
            v = v.Substring(0, v.Length - 2);
        }
        else if (v.EndsWith("%"))
        {
            unit = whole / 100f;
            v = v.Substring(0, v.Length - 1);
        }
        else if (v.EndsWith("px"))
        {
            v = v.Substring(0, v.Length - 2);
        }
        if (v.StartsWith("+") || (v.StartsWith("-") && baseValue != 0f && unit == 1f))
        {
            add = baseValue;
        }
        return float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? add + f * unit : baseValue;
    }

    static Color32 ParseColor(string v, Color32 fallback)
    {
        switch (v.ToLowerInvariant())
        {
            case "white": return new Color32(255, 255, 255, 255);
            case "black": return new Color32(0, 0, 0, 255);
            case "red": return new Color32(255, 0, 0, 255);
            case "green": return new Color32(0, 255, 0, 255);
            case "blue": return new Color32(0, 0, 255, 255);
            case "yellow": return new Color32(255, 255, 0, 255);
            case "orange": return new Color32(255, 128, 0, 255);
            case "purple": return new Color32(160, 32, 240, 255);
        }
        string h = v.TrimStart('#');
        if (h.Length is 3 or 4)
        {
            h = string.Concat(Array.ConvertAll(h.ToCharArray(), c => new string(c, 2)));
        }
        if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint n))
        {
            return fallback;
        }
        if (h.Length == 6)
        {
            n = n << 8 | 0xFF;
        }
        return new Color32((byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n);
    }
}

public class TextMeshProUGUI : TMP_Text
{
}
