/*
 * Draws an editor section where the user picks one of five ready-made shapes, edits their size,
 * colours and opacity, and turns the choice into pixel lines. Draw shows a chooser row, the rows
 * for the picked shape, and a status line taken from Problem, or from Describe when there is no
 * problem. Chip, choice and swatch clicks go through w.Later instead of changing state during the
 * draw, while number and text fields assign directly. The QR code and the length check are each
 * cached under a string key, so pixels are composed again only when their inputs change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CynoVex.Kit;
using SignLink.Pictures;
using UnityEngine;
using W = CynoVex.Kit.Widgets;
using Snip = SignLink.Pictures.Snippets;

namespace SignLink.UI
{
/** Editor part: the ready made shapes */
internal sealed class TemplateRows
{
    /// <summary>
    /// Upper limit for the pattern's column and row fields.
    /// </summary>
    private const int MaxCells = 16;
    private static readonly ChoiceNames Names = new ChoiceNames("Block", "Label", "Symbol", "Pattern", "QR");
    private static readonly ChoiceNames Groups = ChoiceNames.In("palette", GlyphData.GroupNames);
    /// <summary>
    /// Index into Names, or -1 when nothing is picked; clicking the picked chip again sets it back
    /// to -1.
    /// </summary>
    private int picked = -1;
    /// <summary>
    /// Index into GlyphData.Groups, clamped wherever it is read.
    /// </summary>
    private int group;
    private float wM = 1f;
    private float hM = 0.5f;
    private string label = "Skål";
    private float letterM = 0.3f;
    private string symbol = "★";
    private float symbolM = 0.5f;
    private float rotate;
    private bool mirror;
    /// <summary>
    /// Pattern grid size, kept between 1 and MaxCells by the number fields.
    /// </summary>
    private int cols = 4, rows = 4;
    private float cellCm = 25f;
    private bool alternate = true;
    private int patternGlyph;
    private string qrText = "";
    private float qrM = 1f;
    private int qrLevel = 1;
    /// <summary>
    /// a colours the block, text and symbol and is colour A of the pattern; b is used only as the
    /// pattern's colour B.
    /// </summary>
    private readonly Colour a = new Colour { Rgb = 0xD92B2B }, b = new Colour { Rgb = 0xF2D43D };
    /// <summary>
    /// The QR colours are drawn without an opacity row, so their Alpha stays at 100.
    /// </summary>
    private readonly Colour qrDark = new Colour { Rgb = 0x000000 }, qrLight = new Colour { Rgb = 0xffffff };
    /// <summary>
    /// Description of the last code made, shown when there is no problem.
    /// </summary>
    private string qrWhat = "";
    /// <summary>
    /// Key of the inputs MakeQr last worked on.
    /// </summary>
    private string qrFor;
    /// <summary>
    /// Null until a code is made, and again after empty text or a failed encoding.
    /// </summary>
    private List<Snip.Line> qrLines;
    private int qrChars;
    private string qrWhy;
    /// <summary>
    /// Key and composed length used by TooLong.
    /// </summary>
    private string longFor;
    private int longChars;

    /// <summary>
    /// Twelve 0xRRGGBB swatches offered by ColourRows.
    /// </summary>
    private static readonly int[] Swatches =
      { 0xFFFFFF, 0x1E1A12, 0xD92B2B, 0xF08A24, 0xF2D43D, 0x4CAF50, 0x2BB5C9, 0x2F6FD9, 0x8E44AD, 0xE86FA6, 0x8B5A2B, 0x8A8A8A };
    /// <summary>
    /// Rgb is 0xRRGGBB; Hex holds the hex field's typed text while it is edited (null shows Rgb);
    /// Alpha is a percentage.
    /// </summary>
    private sealed class Colour
    {
        public int Rgb;
        public string Hex;
        public float Alpha = 100f;
    }
    /** Symbols on one row */
    private static int PerRow { get { return Math.Max(4, (int)((W.ContentWidth - W.LabelW - 10f) / 44f)); } }
    /// <summary>
    /// The chosen index is cast straight to QrCode.Ecc in MakeQr, so this order has to match that
    /// enum's.
    /// </summary>
    private static readonly string[] Levels = { "L  7 %", "M  15 %", "Q  25 %", "H  30 %" };

    /** Works out one code (or its message) when what to encode changed */
    private void MakeQr()
    {
        // The language is part of the key because qrWhy and qrWhat are translated text.
        string key = qrText + "|" + qrLevel + "|" + qrM + "|" + qrDark.Rgb + "|" + qrLight.Rgb + "|" + Lang.Current;
        if (key == qrFor)
        {
            return;
        }
        qrFor = key;
        // Cleared first so a failed or empty input leaves no earlier code behind.
        qrLines = null;
        qrWhy = null;
        if (qrText.Length == 0)
        {
            qrWhy = Lang.T("Type a link");
            return;
        }
        try
        {
            // An ArgumentException from encoding or composing becomes qrWhy and leaves qrLines
            // null.
            Pictures.QrCode code = Pictures.QrCode.Encode(qrText, (Pictures.QrCode.Ecc)qrLevel);
            qrLines = Snip.Qr(code.Modules, qrM, qrDark.Rgb, qrLight.Rgb);
            qrChars = Snip.Compose(qrLines).Length;
            // E.g. a 25-module code of version 2 composing to 3400 characters reads "25 x 25,
            // version 2, 3.4 k characters".
            qrWhat = Lang.F("{0} x {0}, version {1}, {2:0.#} k characters", code.Size, code.Version, qrChars / 1000.0);
        }
        catch (ArgumentException e)
        {
            qrWhy = e.Message;
        }
    }

    /** The template chooser and the picked template's rows */
    public void Draw(SignLinkWindow w, int room = int.MaxValue)
    {
        using (W.Horizontal())
        {
            GUILayout.Label(Lang.T("Templates"), Theme.Label, W.W(W.LabelW));
            string[] shown = Names.Shown;
            // Each template chip gets an equal share of the row's remaining width.
            float share = W.RestW / shown.Length;
            for (int i = 0; i < shown.Length; i++)
            {
                bool on = W.Toggle(picked == i, shown[i], Theme.Chip, W.W(share));
                // The loop variable is copied because the deferred lambda would otherwise see its
                // final value.
                int pick = i;
                if (on != (picked == i))
                {
                    // Deferred so the controls drawn stay the same across this frame's events;
                    // picking the picked chip again clears it.
                    w.Later(() => { picked = picked == pick ? -1 : pick; });
                }
            }
        }
        // With no template picked, only the chooser row is drawn.
        if (picked < 0)
        {
            return;
        }
        using (W.Vertical(Theme.Section))
        {
            using (W.Horizontal())
            {
                W.Keys("Shift+wheel");
            }
            switch (picked)
            {
                case 0:
                    wM = W.Number("tpl.w", Lang.T("Width"), wM, 0.05f, 30f, 0.05f, "m");
                    hM = W.Number("tpl.h", Lang.T("Height"), hM, 0.05f, 30f, 0.05f, "m");
                    ColourRows(w, Lang.T("Colour"), a, "tpl.a");
                    break;
                case 1:
                    using (W.Horizontal()) { GUILayout.Label(Lang.T("Text"), Theme.Label, W.W(W.LabelW)); label = GUILayout.TextField(label, 200, Theme.Field, W.W(W.RestW)); }
                    letterM = W.Number("tpl.letter", Lang.T("Letter height"), letterM, 0.05f, 10f, 0.05f, "m");
                    ColourRows(w, Lang.T("Colour"), a, "tpl.a");
                    break;
                case 2:
                    SymbolRows(w);
                    break;
                case 3:
                    { int g = W.Choice(Lang.T("Glyph"), patternGlyph, GlyphData.PatternGlyphs); if (g != patternGlyph) { w.Later(() => patternGlyph = g); } }
                    // The number field returns a float, cast back to a whole count.
                    cols = (int)W.Number("tpl.cols", Lang.T("Columns"), cols, 1, MaxCells, 1f, "", "0");
                    rows = (int)W.Number("tpl.rows", Lang.T("Rows"), rows, 1, MaxCells, 1f, "", "0");
                    cellCm = W.Number("tpl.cell", Lang.T("Cell"), cellCm, 2f, 200f, 1f, "cm", "0");
                    ColourRows(w, Lang.T("Colour A"), a, "tpl.a");
                    ColourRows(w, Lang.T("Colour B"), b, "tpl.b");
                    alternate = W.Check(alternate, Lang.T("Chessboard"));
                    break;
                case 4:
                    QrRows(w);
                    break;
            }
            // Worked out on every event, so the status line follows each edit.
            string why = Problem(room);
            using (W.Horizontal())
            {
                GUILayout.Label("", Theme.Label, W.W(W.LabelW));
                GUILayout.Label(why ?? Describe(), why != null ? Theme.Warn : Theme.Small);
            }
        }
    }

    public string Problem(int room)
    {
        if (picked < 0)
        {
            return Lang.T("Pick a template");
        }
        // A symbol missing from GlyphData cannot be drawn.
        if (picked == 2 && GlyphData.Find(symbol) == null)
        {
            return Lang.T("Pick a symbol");
        }
        // The QR template uses its own cached result; every other shape is checked by TooLong.
        return picked == 4 ? QrProblem(room) : TooLong(room);
    }

    /** A picked shape has to fit in what is left on the sign */
    private string TooLong(int room)
    {
        // The description text, plus the pattern glyph and Colour B opacity it leaves out, is the
        // cache key, so pixels are only composed again when it changes.
        string key = Describe() + "|" + patternGlyph + "|" + b.Alpha;
        if (key != longFor)
        {
            longFor = key;
            List<Snip.Line> lines = Lines();
            // Null lines count as 0 characters and so always fit.
            longChars = lines == null ? 0 : Snip.Compose(lines).Length;
        }
        // E.g. 12340 characters with room 10000 gives "Too long: 12.3 k characters, 10 k left"; a
        // negative room is shown as 0.
        return longChars <= room ? null
          : Lang.F("Too long: {0:0.#} k characters, {1:0.#} k left", longChars / 1000.0, Math.Max(0, room) / 1000.0);
    }

    private void QrRows(SignLinkWindow w)
    {
        using (W.Horizontal())
        {
            GUILayout.Label(Lang.T("Link or text"), Theme.Label, W.W(W.LabelW));
            // The text field accepts at most 1000 characters.
            qrText = GUILayout.TextField(qrText, 1000, Theme.Field, W.W(W.RestW));
        }
        int level = W.Choice(Lang.T("Error correction"), qrLevel, Levels);
        if (level != qrLevel)
        {
            w.Later(() => qrLevel = level);
        }
        qrM = W.Number("tpl.qr", Lang.T("Size"), qrM, 0.2f, 10f, 0.05f, "m");
        ColourRows(w, Lang.C("qr colour", "Dark"), qrDark, "tpl.qrdark", false);   // a scanner needs strong contrast: no opacity
        ColourRows(w, Lang.C("qr colour", "Light"), qrLight, "tpl.qrlight", false);
        // Encoding runs only on the Layout event, at most once per frame, so the later events of
        // the frame see its result.
        if (Event.current.type == EventType.Layout)
        {
            MakeQr();
        }
    }

    /** What the sign cannot do about the code */
    private string QrProblem(int room)
    {
        if (qrWhy != null)
        {
            return qrWhy;
        }
        if (qrLines == null)
        {
            return Lang.T("Making the code ...");   // first frame only: the layout event sets it up
        }
        // The same limit as TooLong, applied to the cached QR length.
        return qrChars > room
          ? Lang.F("Too long: {0:0.#} k characters, {1:0.#} k left", qrChars / 1000.0, Math.Max(0, room) / 1000.0)
          : null;
    }

    private void SymbolRows(SignLinkWindow w)
    {
        int kind = W.Choice(Lang.T("Palette"), group, Groups.Shown);
        if (kind != group)
        {
            w.Later(() => { group = kind; });
        }
        // Clamped so a group index out of range cannot throw.
        string[] row = GlyphData.Groups[Mathf.Clamp(group, 0, GlyphData.Groups.Length - 1)];
        // The palette is split into rows of PerRow symbols.
        for (int from = 0; from < row.Length; from += PerRow)
        {
            using (W.Horizontal())
            {
                GUILayout.Label("", Theme.Label, W.W(W.LabelW));
                for (int i = from; i < Math.Min(row.Length, from + PerRow); i++)
                {
                    string chosen = row[i];
                    // Only turning on a different symbol does anything; clicking the current one
                    // leaves it chosen.
                    if (W.Toggle(symbol == chosen, chosen, Theme.Chip, W.W(40f), W.H(30f)) && symbol != chosen)
                    {
                        w.Later(() => { symbol = chosen; });
                    }
                }
            }
        }
        GlyphData.Glyph glyph = GlyphData.Find(symbol);
        W.Hint(glyph != null ? symbol + "  " + glyph.Name : Lang.T("Pick one"));
        symbolM = W.Number("tpl.symbol", Lang.T("Size"), symbolM, 0.05f, 30f, 0.05f, "m");
        // Rotation runs from -180 to 180 degrees in steps of 15.
        rotate = W.Number("tpl.rotate", Lang.T("Rotate"), rotate, -180f, 180f, 15f, "°", "0");
        mirror = W.Check(mirror, Lang.T("Mirror (flip left to right)"));
        ColourRows(w, Lang.T("Colour"), a, "tpl.a");
    }

    /** The swatches leave the window's state alone: the click schedules it */
    private static void ColourRows(SignLinkWindow w, string label, Colour c, string key, bool opacity = true)
    {
        using (W.Horizontal())
        {
            GUILayout.Label(label, Theme.Label, W.W(W.LabelW));
            // Swatches are at most 26 wide and shrink so all twelve fit beside a 100-wide hex
            // field; e.g. RestW 300 gives about 16.7.
            float box = Mathf.Min(26f, (W.RestW - 100f) / Swatches.Length);
            foreach (int rgb in Swatches)
            {
                Rect r = GUILayoutUtility.GetRect(W.U(box), W.U(26f), W.W(box), W.H(26f));
                // Painted only on Repaint; the chosen swatch gets a 2-pixel white frame around it.
                if (Event.current.type == EventType.Repaint)
                {
                    Color was = GUI.color;
                    if (c.Rgb == rgb)
                    {
                        GUI.color = Color.white;
                        GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), Texture2D.whiteTexture);
                    }
                    GUI.color = Of(rgb);
                    GUI.DrawTexture(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), Texture2D.whiteTexture);
                    GUI.color = was;
                }
                // An invisible button over the swatch takes the click.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none))
                {
                    // Hex is cleared so the field shows the new colour.
                    w.Later(() => { c.Rgb = rgb; c.Hex = null; });
                }
            }
            string shown = c.Hex ?? Hex(c.Rgb);
            string typed = GUILayout.TextField(shown, 7, Theme.Field, W.W(90f));
            if (typed != shown)
            {
                // The typed text is kept even when invalid, and Rgb changes only once it parses.
                c.Hex = typed;
                int rgb;
                if (TryHex(typed, out rgb))
                {
                    c.Rgb = rgb;
                }
            }
        }
        if (opacity)
        {
            // Opacity runs from 10 to 100 per cent in steps of 5.
            c.Alpha = W.Number(key + ".alpha", Lang.T("Opacity"), c.Alpha, 10f, 100f, 5f, "%", "0");
        }
    }
    private static Color Of(int rgb)
    {
        // Splits 0xRRGGBB into an opaque Color.
        return new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f, 1f);
    }
    /// <summary>
    /// Lower-case six digits, e.g. 0xD92B2B gives "#d92b2b".
    /// </summary>
    private static string Hex(int rgb) { return "#" + rgb.ToString("x6", CultureInfo.InvariantCulture); }
    private static bool TryHex(string s, out int rgb)
    {
        rgb = 0;
        // Spaces and leading '#' are removed, and null is read as empty text.
        s = (s ?? "").Trim().TrimStart('#');
        if (s.Length == 3)
        {
            // Short form doubles each digit, e.g. "f80" becomes "ff8800".
            s = s[0].ToString() + s[0] + s[1] + s[1] + s[2] + s[2];
        }
        // Exactly six hex digits parse to a value from 0 to 0xFFFFFF.
        return s.Length == 6 && int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb);
    }
    /// <summary>
    /// Percentage to an alpha byte, e.g. 100 % gives 255; the clamp keeps it at least 1.
    /// </summary>
    private static int A(Colour c) { return Mathf.Clamp(Mathf.RoundToInt(c.Alpha * 2.55f), 1, 255); }

    /** The shape's drawn pixels, or null while there is nothing to draw */
    public List<Snip.Line> Lines()
    {
        switch (picked)
        {
            case 0: return Snip.Block(wM, hM, a.Rgb, A(a));
            case 1: return Snip.Label(label, letterM, a.Rgb, A(a));
            case 2: return Snip.Symbol(symbol, symbolM, a.Rgb, A(a), mirror, rotate);
            // Cell size is turned from centimetres to metres, and the glyph index is clamped.
            case 3: return Snip.Pattern(GlyphData.PatternGlyphs[Mathf.Clamp(patternGlyph, 0, GlyphData.PatternGlyphs.Length - 1)],
              cols, rows, cellCm / 100f, a.Rgb, A(a), b.Rgb, A(b), alternate);
            // A copy, so the caller can change the list without touching the cached code.
            case 4: return qrLines == null ? null : new List<Snip.Line>(qrLines);
            default: return null;
        }
    }

    private string Describe()
    {
        // Opacity is mentioned only below 99.5 %, always from colour a, e.g. 85 gives ", 85 %".
        string opacity = a.Alpha < 99.5f ? string.Format(", {0:0} %", a.Alpha) : "";
        switch (picked)
        {
            case 0: return Lang.F("a {0:0.##} x {1:0.##} m block, {2}{3}, in the sign's middle", wM, hM, Hex(a.Rgb), opacity);
            case 1: return Lang.F("'{0}' with {1:0} cm capitals, {2}{3}, in the middle", label, letterM * 100f, Hex(a.Rgb), opacity);
            case 2: return Lang.F("{0} {1:0} cm tall", symbol, symbolM * 100f) + Lang.Comma + Hex(a.Rgb) + opacity +
                (rotate != 0 ? Lang.Comma + Lang.F("rotated {0:0}°", rotate) : "") + (mirror ? Lang.Comma + Lang.T("mirrored") : "");
            // Without the chessboard only colour A is listed; e.g. 4 x 4 cells of 25 cm read as 1
            // x 1 m.
            case 3: return alternate
                ? Lang.F("{0} x {1} cells of {2:0} cm ({3:0.##} x {4:0.##} m), {5} and {6}{7}", cols, rows, cellCm,
                  cols * cellCm / 100f, rows * cellCm / 100f, Hex(a.Rgb), Hex(b.Rgb), opacity)
                : Lang.F("{0} x {1} cells of {2:0} cm ({3:0.##} x {4:0.##} m), {5}{6}", cols, rows, cellCm,
                  cols * cellCm / 100f, rows * cellCm / 100f, Hex(a.Rgb), opacity);
            // Text from the last successful MakeQr.
            case 4: return qrWhat;
            default: return "";
        }
    }
}
}
