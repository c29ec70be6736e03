/*
 * Draws the editing rows for five sign templates (a block, a text label, a symbol, a patterned
 * grid and a QR code) and turns the chosen settings into Snippets lines. Draw shows a row of
 * template chips and, once one is picked, that template's controls, then one line holding either
 * Problem's reason or Describe's summary. Choices between options are handed to the window's Later
 * as closures, while number and text fields write straight back to their fields. Composed lengths
 * are cached against string keys: TooLong keys on Describe, and MakeQr, run only in Layout events,
 * keys on the QR settings, so Lines and Problem reuse the last result. One Colour object, a, is
 * the main colour of the first four templates, so a colour set on one carries over to the others.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CynoVex.Kit;
using SignLink.Pictures;
using UnityEngine;

namespace SignLink.UI
{
    /// <summary>
    /// The template editing rows: pick, size, colour and QR content.
    /// </summary>
    internal sealed class TemplateRows
    {
        public TemplateRows()
        {
        }

        /// <summary>
        /// Index into Names of the template being edited, or -1 when none is picked; while it is
        /// -1, Draw shows only the chip row and Problem asks for a pick.
        /// </summary>
        private int picked = -1;
        private float wM = 1f;
        private float hM = 0.5f;
        private string label = "Skål";
        private float letterM = 0.3f;
        private string symbol = "★";
        private float symbolM = 0.5f;
        private int group;
        private float rotate;
        private bool mirror;
        private int cols = 4;
        private int rows = 4;
        private float cellCm = 25f;
        private bool alternate = true;
        private int patternGlyph;
        /// <summary>
        /// Block, label, symbol and pattern colour A all read and edit this one object, so a colour
        /// or opacity set for one template is still set after switching to another.
        /// </summary>
        private readonly Colour a = new Colour {Rgb = 0x00D92B2B};
        private readonly Colour b = new Colour {Rgb = 0x00F2D43D};
        private string qrText = "";
        private float qrM = 1f;
        private int qrLevel = 1;
        private readonly Colour qrDark = new Colour {Rgb = 0x000000};
        private readonly Colour qrLight = new Colour {Rgb = 0xFFFFFF};
        /// <summary>
        /// The key that qrLines, qrChars, qrWhy and qrWhat were built from; MakeQr does no work
        /// while the key it builds equals this one.
        /// </summary>
        private string qrFor;
        private List<Snippets.Line> qrLines;
        private int qrChars;
        private string qrWhy;
        private string qrWhat = "";
        /// <summary>
        /// The key longChars was measured against, so TooLong composes the lines again only after a
        /// setting changes.
        /// </summary>
        private string longFor;
        private int longChars;
        private static readonly string[] Names = {"Block", "Label", "Symbol", "Pattern", "QR"};
        private static readonly string[] Levels = {"L  7 %", "M  15 %", "Q  25 %", "H  30 %"};
        /// <summary>
        /// Upper bound of the Columns and Rows inputs, so a pattern has at most 16 x 16 cells.
        /// </summary>
        private const int MaxCells = 16;

        /// <summary>How many symbols fit on a row inside the window.</summary>
        private static int PerRow =>
            Math.Max(4, (int)((Widgets.ContentWidth - Widgets.LabelW - 10f) / 44f));

        /// <summary>The palette swatches offered on each colour row.</summary>
        private static readonly int[] Swatches =
        {
            0x00FFFFFF, 0x001E1A12, 0x00D92B2B, 0x00F08A24,
            0x00F2D43D, 0x004CAF50, 0x002BB5C9, 0x002F6FD9,
            0x008E44AD, 0x00E86FA6, 0x008B5A2B, 0x008A8A8A
        };

        /// <summary>
        /// Keeps the code matching the settings, rebuilding it only when they change.
        /// </summary>
        private void MakeQr()
        {
            // Every setting the code depends on goes into the key. The two QR colour rows have no
            // opacity slider, so no alpha is included. Typing one more character changes qrText,
            // and with it the key, so the next Layout pass rebuilds.
            string key = qrText + "|" + qrLevel + "|" + qrM + "|" + qrDark.Rgb + "|" + qrLight.Rgb;
            if (key == qrFor)
            {
                return;
            }

            // The key is stored before encoding is tried, so a failing text is not encoded again
            // on every frame. Clearing the lines and the reason first means a failure leaves only
            // qrWhy set.
            qrFor = key;
            qrLines = null;
            qrWhy = null;
            // An empty text is never handed to the encoder; its reason shows in place of the size
            // line.
            if (qrText.Length == 0)
            {
                qrWhy = "Type a link";
                return;
            }

            try
            {
                // qrLevel is the index chosen from Levels, cast straight to QrCode.Ecc.
                QrCode code = QrCode.Encode(qrText, (QrCode.Ecc)qrLevel, -1, 1);
                qrLines = Snippets.Qr(code.Modules, qrM, qrDark.Rgb, qrLight.Rgb);
                // The composed length is what QrProblem compares with the room, so it is measured
                // once here rather than on every frame.
                qrChars = Snippets.Compose(qrLines).Length;
                // A 12345-character result reads "12.3 k characters", since 12345 / 1000.0 in
                // format 0.# keeps one decimal.
                qrWhat = $"{code.Size} x {code.Size}, version {code.Version}, {qrChars / 1000.0:0.#} k characters";
            }
            catch (ArgumentException e)
            {
                // An ArgumentException from encoding or building the lines becomes the reason
                // QrProblem reports, and qrLines stays null.
                qrWhy = e.Message;
            }
        }

        /// <summary>
        /// The pick, its settings and the size it comes to with what is typed.
        /// </summary>
        public void Draw(SignLinkWindow w, int room = int.MaxValue)
        {
            using (Widgets.Horizontal())
            {
                GUILayout.Label("Templates", Theme.Label, Widgets.W(Widgets.LabelW));
                // The space after the label is split evenly over the five chips.
                float width = Widgets.RestW / Names.Length;
                for (int i = 0; i < Names.Length; i++)
                {
                    // The index is copied because Later keeps the closure. Capturing i itself
                    // would give every closure the one shared loop variable, which ends at
                    // Names.Length.
                    int pick = i;
                    bool chosen = Widgets.Toggle(picked == i, Names[i], Theme.Chip, Widgets.W(width));
                    // Only a click that flips a chip's state goes on. Clicking the picked chip
                    // unpicks it, and clicking another picks that one.
                    if (chosen == (picked == i))
                    {
                        continue;
                    }

                    w.Later(() => { picked = picked == pick ? -1 : pick; });
                }
            }

            // With no template picked there are no settings and no problem line.
            if (picked < 0)
            {
                return;
            }

            using (Widgets.Vertical(Theme.Section))
            {
                using (Widgets.Horizontal())
                {
                    Widgets.Keys("Shift+wheel");
                }

                switch (picked)
                {
                    case 0:
                        wM = Widgets.Number("tpl.w", "Width", wM, 0.05f, 30f, 0.05f, "m", "0.##");
                        hM = Widgets.Number("tpl.h", "Height", hM, 0.05f, 30f, 0.05f, "m", "0.##");
                        ColourRows(w, "Colour", a, "tpl.a", true);
                        break;
                    case 1:
                        using (Widgets.Horizontal())
                        {
                            GUILayout.Label("Text", Theme.Label, Widgets.W(Widgets.LabelW));
                            label = GUILayout.TextField(label, 200, Theme.Field, Widgets.W(Widgets.RestW));
                        }

                        letterM = Widgets.Number("tpl.letter", "Letter height", letterM, 0.05f, 10f, 0.05f, "m", "0.##");
                        ColourRows(w, "Colour", a, "tpl.a", true);
                        break;
                    case 2:
                        SymbolRows(w);
                        break;
                    case 3:
                        int glyph = Widgets.Choice("Glyph", patternGlyph, GlyphData.PatternGlyphs);
                        if (glyph != patternGlyph)
                        {
                            w.Later(() => patternGlyph = glyph);
                        }

                        // Number works in floats, so the count is truncated back to int. The range
                        // 1 to MaxCells keeps every pattern at least one cell wide and tall.
                        cols = (int)Widgets.Number("tpl.cols", "Columns", cols, 1f, MaxCells, 1f, "", "0");
                        rows = (int)Widgets.Number("tpl.rows", "Rows", rows, 1f, MaxCells, 1f, "", "0");
                        cellCm = Widgets.Number("tpl.cell", "Cell", cellCm, 2f, 200f, 1f, "cm", "0");
                        ColourRows(w, "Colour A", a, "tpl.a", true);
                        ColourRows(w, "Colour B", b, "tpl.b", true);
                        // When off, every cell uses colour A, and Describe leaves out colour B.
                        alternate = Widgets.Check(alternate, "Chessboard");
                        break;
                    case 4:
                        QrRows(w);
                        break;
                }

                // With the default room of int.MaxValue nothing can be too long, so the line shows
                // Describe's summary unless a symbol or QR reason applies.
                string problem = Problem(room);
                using (Widgets.Horizontal())
                {
                    GUILayout.Label("", Theme.Label, Widgets.W(Widgets.LabelW));
                    GUILayout.Label(problem ?? Describe(), problem != null ? Theme.Warn : Theme.Small);
                }
            }
        }

        /// <summary>Why the chosen template will not go into the given room, or null.</summary>
        public string Problem(int room)
        {
            if (picked < 0)
            {
                return "Pick a template";
            }

            // A symbol that GlyphData cannot find blocks the template before its length is
            // measured.
            if (picked == 2 && GlyphData.Find(symbol) == null)
            {
                return "Pick a symbol";
            }

            // A QR's length comes from MakeQr's cache, while the other four templates are measured
            // by TooLong.
            return picked == 4 ? QrProblem(room) : TooLong(room);
        }

        /// <summary>
        /// Why the chosen block, label, symbol or pattern will not go into the given
        /// room, or null. The length is worked out again only when the key below changes.
        /// </summary>
        private string TooLong(int room)
        {
            // Describe covers every setting of these four templates but the pattern glyph and
            // Colour B's opacity, so with those added an unchanged key means the cached length
            // still holds, and the lines are not composed again on each frame.
            string what = Describe() + "|" + patternGlyph + "|" + b.Alpha;
            if (what != longFor)
            {
                longFor = what;
                List<Snippets.Line> lines = Lines();
                // Lines gives null when there is no template, and that counts as zero characters.
                longChars = lines == null ? 0 : Snippets.Compose(lines).Length;
            }

            if (longChars <= room)
            {
                return null;
            }

            // 5200 characters against a room of 4000 reads "Too long: 5.2 k characters, 4 k left";
            // a negative room shows as 0 k left.
            return string.Format("Too long: {0:0.#} k characters, {1:0.#} k left", longChars / 1000.0, Math.Max(0, room) / 1000.0);
        }

        /// <summary>The QR editor: content, error correction, size and one colour row per role.</summary>
        private void QrRows(SignLinkWindow w)
        {
            using (Widgets.Horizontal())
            {
                GUILayout.Label("Link or text", Theme.Label, Widgets.W(Widgets.LabelW));
                // Up to 1000 characters can be typed.
                qrText = GUILayout.TextField(qrText, 1000, Theme.Field, Widgets.W(Widgets.RestW));
            }

            int level = Widgets.Choice("Error correction", qrLevel, Levels);
            if (level != qrLevel)
            {
                w.Later(() => qrLevel = level);
            }

            qrM = Widgets.Number("tpl.qr", "Size", qrM, 0.2f, 10f, 0.05f, "m", "0.##");
            ColourRows(w, "Dark", qrDark, "tpl.qrdark", false);
            ColourRows(w, "Light", qrLight, "tpl.qrlight", false);
            // The code is rebuilt only in the Layout event, so qrLines and qrWhy stay the same
            // through that frame's Repaint. Problem, called after this in Draw, reads the fresh
            // result.
            if (Event.current.type == EventType.Layout)
            {
                MakeQr();
            }
        }

        /// <summary>Why the chosen QR will not go into the given room, or null.</summary>
        private string QrProblem(int room)
        {
            if (qrWhy != null)
            {
                return qrWhy;
            }

            // Until MakeQr has run for the current pick, there are neither lines nor a reason.
            if (qrLines == null)
            {
                return "Making the code ...";
            }

            return qrChars > room ? string.Format("Too long: {0:0.#} k characters, {1:0.#} k left", qrChars / 1000.0, Math.Max(0, room) / 1000.0) : null;
        }

        /// <summary>A palette, a tickable grid of symbols, and how big it comes out.</summary>
        private void SymbolRows(SignLinkWindow w)
        {
            int g = Widgets.Choice("Palette", group, GlyphData.GroupNames);
            if (g != group)
            {
                w.Later(() => group = g);
            }

            // The group index is clamped so that it cannot fall outside GlyphData.Groups.
            string[] names = GlyphData.Groups[Mathf.Clamp(group, 0, GlyphData.Groups.Length - 1)];
            // Symbols are laid out PerRow to a line. With 10 names and PerRow 8, that is one row
            // of 8 and one row of 2.
            for (int i = 0; i < names.Length; i += PerRow)
            {
                using (Widgets.Horizontal())
                {
                    GUILayout.Label("", Theme.Label, Widgets.W(Widgets.LabelW));
                    for (int j = i; j < Math.Min(names.Length, i + PerRow); j++)
                    {
                        string chosen = names[j];
                        // Clicking the symbol already chosen does nothing, so a symbol, once
                        // picked, can only be swapped, not cleared. chosen is a per-iteration copy
                        // for the closure.
                        if (Widgets.Toggle(symbol == chosen, chosen, Theme.Chip, Widgets.W(40f), Widgets.H(30f)) && symbol != chosen)
                        {
                            w.Later(() => symbol = chosen);
                        }
                    }
                }
            }

            GlyphData.Glyph glyph = GlyphData.Find(symbol);
            Widgets.Hint(glyph != null ? symbol + "  " + glyph.Name : "Pick one");
            symbolM = Widgets.Number("tpl.symbol", "Size", symbolM, 0.05f, 30f, 0.05f, "m", "0.##");
            // Rotation runs from -180 to 180 degrees in 15 degree steps.
            rotate = Widgets.Number("tpl.rotate", "Rotate", rotate, -180f, 180f, 15f, "°", "0");
            mirror = Widgets.Check(mirror, "Mirror (flip left to right)");
            ColourRows(w, "Colour", a, "tpl.a", true);
        }

        /// <summary>A palette swatch row with a hex box beside it and an optional opacity slider.</summary>
        private static void ColourRows(SignLinkWindow w, string label, Colour c, string key, bool opacity = true)
        {
            using (Widgets.Horizontal())
            {
                GUILayout.Label(label, Theme.Label, Widgets.W(Widgets.LabelW));
                // 100 units are held back for the hex box, and each swatch is at most 26 wide.
                // With RestW 400, (400 - 100) / 12 = 25, so each swatch is 25 wide.
                float cell = Mathf.Min(26f, (Widgets.RestW - 100f) / Swatches.Length);
                foreach (int rgb in Swatches)
                {
                    Rect spot = GUILayoutUtility.GetRect(Widgets.U(cell), Widgets.U(26f), Widgets.W(cell), Widgets.H(26f));
                    // Drawing happens only on Repaint, while the other passes still reserve the
                    // rect and test the button over it.
                    if (Event.current.type == EventType.Repaint)
                    {
                        Color was = GUI.color;
                        if (c.Rgb == rgb)
                        {
                            GUI.color = Color.white;
                            // The picked swatch first gets a white square 2 units larger on each
                            // side, which shows as a white border once the swatch is drawn over
                            // it.
                            GUI.DrawTexture(new Rect(spot.x - 2f, spot.y - 2f, spot.width + 4f, spot.height + 4f), Texture2D.whiteTexture);
                        }

                        GUI.color = Of(rgb);
                        GUI.DrawTexture(new Rect(spot.x + 1f, spot.y + 1f, spot.width - 2f, spot.height - 2f), Texture2D.whiteTexture);
                        // GUI.color is put back so that later controls are not tinted.
                        GUI.color = was;
                    }

                    if (GUI.Button(spot, GUIContent.none, GUIStyle.none))
                    {
                        // Clearing Hex makes the box show the picked colour through Hex instead of
                        // any earlier typed text.
                        w.Later(() => { c.Rgb = rgb; c.Hex = null; });
                    }
                }

                // Hex keeps the text as typed, so a half-typed value such as "#d9" stays in the
                // box across frames while Rgb keeps the last colour that parsed.
                string shown = c.Hex ?? Hex(c.Rgb);
                // Seven characters fit "#rrggbb".
                string typed = GUILayout.TextField(shown, 7, Theme.Field, Widgets.W(90f));
                if (typed != shown)
                {
                    c.Hex = typed;
                    if (TryHex(typed, out int parsed))
                    {
                        c.Rgb = parsed;
                    }
                }
            }

            if (opacity)
            {
                // Opacity is a percentage from 10 to 100, which A turns into a drawing strength.
                c.Alpha = Widgets.Number(key + ".alpha", "Opacity", c.Alpha, 10f, 100f, 5f, "%", "0");
            }
        }

        /// <summary>The colour as it is drawn.</summary>
        private static Color Of(int rgb) => new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);

        /// <summary>The colour as #rrggbb.</summary>
        private static string Hex(int rgb) => "#" + rgb.ToString("x6", CultureInfo.InvariantCulture);

        /// <summary>Reads #rgb or #rrggbb.</summary>
        private static bool TryHex(string s, out int rgb)
        {
            // rgb is zero whenever the read fails.
            rgb = 0;
            // Null reads as empty, and surrounding spaces and any leading '#' signs are dropped.
            s = (s ?? "").Trim().TrimStart('#');
            if (s.Length == 3)
            {
                // The short form doubles each digit, so "f80" becomes "ff8800".
                s = "" + s[0] + s[0] + s[1] + s[1] + s[2] + s[2];
            }

            // Requiring exactly six digits keeps the result between 0 and 0xFFFFFF.
            return s.Length == 6 && int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb);
        }

        /// <summary>A colour's drawing strength from its opacity percentage.</summary>
        private static int A(Colour c) => Mathf.Clamp(Mathf.RoundToInt(c.Alpha * 2.55f), 1, 255);

        /// <summary>The lines for the chosen template, or null when there are none.</summary>
        public List<Snippets.Line> Lines()
        {
            switch (picked)
            {
                case 0:
                    // A(a) turns opacity 40 into 102. Its clamp keeps the strength between 1 and
                    // 255, so even the lowest setting draws.
                    return Snippets.Block(wM, hM, a.Rgb, A(a));
                case 1:
                    return Snippets.Label(label, letterM, a.Rgb, A(a));
                case 2:
                    return Snippets.Symbol(symbol, symbolM, a.Rgb, A(a), mirror, rotate);
                case 3:
                    // The cell size goes from centimetres to metres, and the glyph index is
                    // clamped into PatternGlyphs. Colour B's strength comes from its own opacity.
                    return Snippets.Pattern(GlyphData.PatternGlyphs[Mathf.Clamp(patternGlyph, 0, GlyphData.PatternGlyphs.Length - 1)], cols, rows, cellCm / 100f, a.Rgb, A(a), b.Rgb, A(b), alternate);
                case 4:
                    // A copy is returned, so a caller that changes the list leaves MakeQr's cache
                    // intact.
                    return qrLines == null ? null : new List<Snippets.Line>(qrLines);
                default:
                    return null;
            }
        }

        /// <summary>What the chosen template covers, for the preview's hint.</summary>
        private string Describe()
        {
            // Opacity of 99.5 % or more counts as full and is not mentioned, while 60 adds ", 60
            // %".
            string opacity = a.Alpha < 99.5f ? string.Format(CultureInfo.InvariantCulture, ", {0:0} %", a.Alpha) : "";
            switch (picked)
            {
                case 0:
                    return string.Format("a {0:0.##} x {1:0.##} m block, {2}{3}, in the sign's middle", wM, hM, Hex(a.Rgb), opacity);
                case 1:
                    return string.Format("'{0}' with {1:0} cm capitals, {2}{3}, in the middle", label, letterM * 100f, Hex(a.Rgb), opacity);
                case 2:
                    return string.Format("{0} {1:0} cm tall, {2}{3}{4}{5}", symbol, symbolM * 100f, Hex(a.Rgb), opacity, rotate != 0f ? string.Format(", rotated {0:0}°", rotate) : "", mirror ? ", mirrored" : "");
                case 3:
                    // The defaults give "4 x 4 cells of 25 cm (1 x 1 m), #d92b2b and #f2d43d".
                    // Colour B is left out when Chessboard is off, and only colour A's opacity is
                    // added.
                    return string.Format("{0} x {1} cells of {2:0} cm ({3:0.##} x {4:0.##} m), {5}", cols, rows, cellCm, cols * cellCm / 100f, rows * cellCm / 100f, Hex(a.Rgb)) + (alternate ? " and " + Hex(b.Rgb) : "") + opacity;
                case 4:
                    // The QR summary is the one MakeQr last built.
                    return qrWhat;
                default:
                    return "";
            }
        }
        /// <summary>
        /// Colour is a class, so ColourRows changes the template's colour in place through its
        /// parameter, and the readonly fields keep pointing at objects whose values change.
        /// </summary>
        private sealed class Colour
        {
            /// <summary>
            /// The colour as 0xRRGGBB, with no alpha byte.
            /// </summary>
            public int Rgb;
            /// <summary>
            /// Text typed into the hex box, or null to show Rgb through Hex.
            /// </summary>
            public string Hex;
            /// <summary>
            /// Opacity in percent, used only by rows drawn with the opacity slider.
            /// </summary>
            public float Alpha = 100f;
        }
    }
}
