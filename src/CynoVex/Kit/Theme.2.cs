/*
 * Builds and caches the IMGUI styles and textures for a dark, amber-accented window. Ensure copies
 * each public style from the current GUI.skin and scales padding and font sizes by the given
 * scale. It rebuilds only when the skin's instance id, the scale (rounded to hundredths) or the
 * opacity (clamped to 0.5–1) differs from the last build. Fitted hands out smaller or wrapping
 * copies of a style for text that outruns a width, caching them in two dictionaries that each
 * rebuild clears. Release destroys the textures and resets the build keys, so the next Ensure
 * builds everything again; the public styles stay null until the first Ensure.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CynoVex.Kit
{
    // The kit's look, amber on a dark window. Ensure rebuilds the styles when the scale,
    // the opacity or the GUI skin changed since the last call.
    internal static class Theme
    {
        /// <summary>
        /// Base text color for labels, buttons, fields and toggle captions.
        /// </summary>
        private static readonly Color Text = new Color(0.9f, 0.87f, 0.8f);
        /// <summary>
        /// Used opaque for the window title, headers, the focused field frame and the checkbox
        /// mark.
        /// </summary>
        private static readonly Color Amber = new Color(0.98f, 0.76f, 0.36f);
        /// <summary>
        /// Ensure replaces every style here with a new instance on each rebuild, so a reference
        /// kept across a rebuild keeps the old look.
        /// </summary>
        public static GUIStyle Window, Section, Header, Label, Small, Warn, Good, Notice,
            Button, Next, Tab, Field, Area, Item, ItemRich, BoxText, TitleName, TitleVersion;
        // Small's font size, for callers that size their own text.
        public static int SmallSize { get; private set; } = 14;
        public static GUIStyle TitleArea, TitleAreaOver, Chip, SmallLabel, Fold, FoldOn,
            ViewEmpty, ViewText, SideNote, SubHeader, ListEmpty, CheckText,
            ButtonDown, ButtonGap, KeyCap, KeyHint, SmallButton, ButtonLess, NextLess,
            ButtonGo, SmallGo, Toggle, Slider, Thumb;

        /// <summary>
        /// The class owns these textures; they are made with HideAndDontSave and are destroyed here
        /// only in Release or when Ensure replaces them.
        /// </summary>
        static Texture2D bg, panel, button, hover, active, accent, field, fieldOn,
            thumb, thumbHover, thumbActive, toggleOff, toggleOn, next, nextHover, nextActive;

        // Frees the textures on plugin teardown; the next Ensure builds everything again.
        public static void Release()
        {
            // Covers the toggle textures too, which Ensure's opacity branch leaves to the toggle
            // section.
            foreach (Texture2D tex in new[] { bg, panel, button, hover, active, accent, field,
                fieldOn, thumb, thumbHover, thumbActive, toggleOff, toggleOn, next, nextHover, nextActive })
            {
                // Unity's bool conversion is false for null and for objects already destroyed, so
                // double-destroys are skipped.
                if (tex) Object.Destroy(tex);
            }
            nextActive = nextHover = next = toggleOn = toggleOff = null;
            thumbActive = thumbHover = thumb = fieldOn = field = accent = active = hover = null;
            button = panel = bg = null;
            // bg is now null, so Ensure's early return fails whatever the keys hold; opacity keys
            // lie in 50–100, so -1 also forces the texture branch.
            builtOpacity = builtScale = builtSkin = -1;
        }

        // The width-aware faces: the base style while the text fits the width, a smaller and
        // finally wrapping face once the text outruns it; cached per style, text and width.
        public static GUIStyle Fitted(GUIStyle style, GUIContent c, float width)
        {
            // During Layout the base style is returned, so layout measures with the unfitted style
            // and later events such as Repaint draw with the fitted one.
            if (style == null || width <= 1f || Event.current == null || Event.current.type == EventType.Layout) return style;
            // A null text shares the cache entry of the empty string.
            string key = c.text ?? "";
            // Width is kept in half pixels: 120.3 gives 241 and 120.2 gives 240, so sub-pixel
            // jitter below that does not refit.
            int w = Mathf.RoundToInt(width * 2f);
            if (!fits.TryGetValue(style, out var memo)) fits[style] = memo = new Dictionary<string, FitMemo>();
            // Each text keeps only its last width; a new width recomputes and overwrites the same
            // entry.
            if (memo.TryGetValue(key, out var hit) && hit.Width == w) return hit.Style;
            GUIStyle fitted = FitNow(style, c, width);
            // A miss on the text adds an entry; at 512 entries the whole memo for that style is
            // dropped first, so it never holds more than 512.
            if (hit == null)
            {
                if (memo.Count >= 512) memo.Clear();
                memo[key] = hit = new FitMemo();
            }
            hit.Width = w;
            hit.Style = fitted;
            return fitted;
        }

        /// <summary>
        /// Mutable so a refit updates the entry in place without reinserting it.
        /// </summary>
        sealed class FitMemo
        {
            public int Width;
            public GUIStyle Style;
        }

        /// <summary>
        /// Keyed by style instance, then text; cleared on each rebuild because the styles are
        /// replaced.
        /// </summary>
        static readonly Dictionary<GUIStyle, Dictionary<string, FitMemo>> fits =
            new Dictionary<GUIStyle, Dictionary<string, FitMemo>>();

        /// <summary>
        /// Tries the style as is, then one-point-smaller copies down to a floor, then a wrapping
        /// copy at the floor. For a 23 pt style the floor is max(11, round(16.1)) = 16, so sizes 23
        /// through 16 are tried; a 0 size counts as 16, floor 11. The first try at the base size
        /// can already fit because the copy has slimmer side padding.
        /// </summary>
        static GUIStyle FitNow(GUIStyle style, GUIContent c, float width)
        {
            // The half-pixel slack absorbs rounding in the measured width.
            if (style.CalcSize(c).x <= width + 0.5f) return style;
            // A font size of 0 means the font's default; 16 is assumed for it here.
            int baseSize = style.fontSize > 0 ? style.fontSize : 16;
            int floor = Mathf.Max(11, Mathf.RoundToInt(baseSize * 0.7f));
            for (int size = baseSize; size >= floor; size--)
            {
                GUIStyle v = Variant(style, size, false);
                if (v.CalcSize(c).x <= width + 0.5f) return v;
            }
            // The wrapping face is returned without measuring; its text then breaks across lines
            // instead of clipping.
            return Variant(style, floor, true);
        }

        /// <summary>
        /// Caches copies per source style so repeated fits reuse one instance instead of allocating
        /// each frame.
        /// </summary>
        static readonly Dictionary<GUIStyle, Dictionary<int, GUIStyle>> variants =
            new Dictionary<GUIStyle, Dictionary<int, GUIStyle>>();

        static GUIStyle Variant(GUIStyle style, int fontSize, bool wrap)
        {
            if (!variants.TryGetValue(style, out var bySize)) variants[style] = bySize = new Dictionary<int, GUIStyle>();
            // Packs size and wrap flag: size 14 gives 28 unwrapped and 29 wrapped, so the two
            // never collide.
            int key = fontSize * 2 + (wrap ? 1 : 0);
            if (bySize.TryGetValue(key, out var v)) return v;
            // Clipping is set to Clip so text that still does not fit is cut at the rect rather
            // than drawn past it.
            v = new GUIStyle(style)
            {
                fontSize = fontSize, wordWrap = wrap, clipping = TextClipping.Clip,
                // Slimmer side padding at the smaller size.
                padding = new RectOffset(Mathf.Max(1, style.padding.left / 3), Mathf.Max(1, style.padding.right / 3),
                                         style.padding.top, style.padding.bottom)
            };
            return bySize[key] = v;
        }

        /// <summary>
        /// A 1×1 texture that IMGUI stretches over the whole rect.
        /// </summary>
        static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            // SetPixel only changes the CPU copy; Apply uploads it so the color is drawn.
            t.Apply();
            return t;
        }

        /// <summary>
        /// The three keys record the inputs of the last build; -1 means nothing built.
        /// </summary>
        static int builtSkin = -1;
        static int builtScale = -1;
        static int builtOpacity = -1;
        /// <summary>
        /// Rebuilds all styles when the skin, scale or opacity changed; textures are rebuilt only
        /// on an opacity change or when bg is gone.
        /// </summary>
        public static void Ensure(float scale, float opacity = 1f)
        {
            // F keeps fonts at 12 or more: at scale 0.5, F(14) gives 12 and F(23) gives 12, so
            // small and title text can meet; at 1.25, F(23) gives 29.
            int R(float x) => Mathf.RoundToInt(x * scale);
            int F(float basePx) => Mathf.Max(12, Mathf.RoundToInt(basePx * scale));
            // Styles are copied from the skin, so a different skin instance forces a rebuild.
            int guiId = GUI.skin.GetInstanceID();
            // Scale 1.004 and 1.0 both give 100 and share a build.
            int scaleKey = Mathf.RoundToInt(scale * 100f);
            // Opacity 0.3 is treated as 0.5 (key 50) and 1.2 as 1 (key 100).
            int opacityKey = Mathf.RoundToInt(Mathf.Clamp(opacity, 0.5f, 1f) * 100f);
            // The fast path also checks Window and bg, so a destroyed bg or styles never built
            // still trigger a rebuild.
            if (builtSkin == guiId && builtScale == scaleKey && builtOpacity == opacityKey && Window != null && bg) return;
            builtSkin = guiId;
            // Cached fits and variants derive from the old style instances and must not outlive
            // them.
            variants.Clear();
            fits.Clear();
            builtScale = scaleKey;
            // The solid and framed textures do not depend on scale, so a scale-only change reuses
            // them.
            if (!bg || builtOpacity != opacityKey)
            {
                builtOpacity = opacityKey;
                float a = opacityKey / 100f;
                // The toggle textures are left out; they depend on scale and are remade on every
                // pass further down.
                foreach (Texture2D tex in new[] { bg, panel, button, hover, active, accent, field, fieldOn,
                    thumb, thumbHover, thumbActive, next, nextHover, nextActive })
                {
                    if (tex) Object.Destroy(tex);
                }
                bg = Solid(new Color(0.11f, 0.10f, 0.09f, a));
                panel = Solid(new Color(0.16f, 0.15f, 0.13f, a));
                button = Solid(new Color(0.27f, 0.23f, 0.18f, a));
                hover = Solid(new Color(0.36f, 0.30f, 0.22f, a));
                active = Solid(new Color(0.55f, 0.40f, 0.18f, a));
                accent = Solid(new Color(0.62f, 0.45f, 0.18f, a));
                // Frames are opaque while the inside follows opacity, so field edges stay visible
                // on a translucent window.
                field = Framed(new Color(0.07f, 0.065f, 0.06f, a), new Color(0.45f, 0.37f, 0.26f, 1f));
                fieldOn = Framed(new Color(0.07f, 0.065f, 0.06f, a), Amber);
                thumb = Framed(new Color(0.36f, 0.30f, 0.22f, a), new Color(0.62f, 0.45f, 0.18f, 1f));
                thumbHover = Framed(new Color(0.45f, 0.37f, 0.26f, a), Amber);
                thumbActive = Framed(new Color(0.55f, 0.40f, 0.18f, a), Amber);
                // The go button stays nearly opaque.
                float solidA = Mathf.Max(a, 0.9f);
                // With opacity 0.5 the go textures still use alpha 0.9.
                next = Solid(new Color(0.86f, 0.60f, 0.16f, solidA));
                nextHover = Solid(new Color(0.97f, 0.73f, 0.27f, solidA));
                nextActive = Solid(new Color(0.70f, 0.48f, 0.12f, solidA));
            }
            // Same value as a, but also set on passes that skip the texture branch, for the toggle
            // boxes.
            float alpha = opacityKey / 100f;

            // At scale 1 the title offset below is 7 − 44 = −37, lifting the title from the
            // content top to 7 px below the window's top edge.
            Window = new GUIStyle(GUI.skin.window)
            {
                padding = new RectOffset(R(12), R(12), R(44), R(16)),
                fontSize = F(23),
                fontStyle = FontStyle.Bold
            };
            // Draws the title near the top of the window's padding.
            Window.contentOffset = new Vector2(0f, R(7) - Window.padding.top);
            // Every state gets bg so the window keeps its look when focused or hovered instead of
            // switching to the skin's image.
            foreach (var s in new[] { Window.normal, Window.onNormal, Window.focused, Window.onFocused,
                Window.hover, Window.onHover })
            {
                s.background = bg;
                s.textColor = Amber;
            }

            Section = new GUIStyle(GUI.skin.box)
            {
                padding = new RectOffset(R(12), R(12), R(10), R(10)),
                margin = new RectOffset(0, 0, R(2), R(8))
            };
            Section.normal.background = panel;

            Header = new GUIStyle(GUI.skin.label)
            {
                fontSize = F(17),
                fontStyle = FontStyle.Bold,
                margin = new RectOffset(0, 0, R(10), R(4))
            };
            // Fold is copied before Header's text turns amber, so Fold keeps the skin label's
            // normal color and goes amber only on hover.
            Fold = new GUIStyle(Header) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
            Fold.hover.textColor = Amber;
            Header.normal.textColor = Amber;

            Label = new GUIStyle(GUI.skin.label) { fontSize = F(16), wordWrap = true };
            Label.normal.textColor = Text;

            // Set before Small so the public size and Small's font match.
            SmallSize = F(14);
            // Inherits Label's word wrap; the text color is replaced below.
            Small = new GUIStyle(Label)
            {
                fontSize = SmallSize,
                margin = new RectOffset(R(4), R(4), R(2), R(8))
            };
            Small.normal.textColor = new Color(0.7f, 0.67f, 0.6f);
            // A single-line, centered copy of Small.
            BoxText = new GUIStyle(Small) { alignment = TextAnchor.MiddleCenter, wordWrap = false };

            ViewEmpty = new GUIStyle(Small)
            {
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true,
                padding = new RectOffset(R(10), R(10), R(6), R(6)),
                margin = new RectOffset(0, 0, R(2), R(6))
            };
            ViewEmpty.normal.background = panel;
            // Same box and spacing as ViewEmpty, but at Label's size and color.
            ViewText = new GUIStyle(Label) { alignment = TextAnchor.MiddleCenter, wordWrap = true, padding = ViewEmpty.padding, margin = ViewEmpty.margin };
            ViewText.normal.background = panel;
            SideNote = new GUIStyle(Small)
            {
                alignment = TextAnchor.MiddleLeft, wordWrap = true,
                margin = new RectOffset(R(12), R(4), R(2), R(2))
            };
            ListEmpty = new GUIStyle(Label)
            {
                alignment = TextAnchor.MiddleCenter, wordWrap = true,
                padding = new RectOffset(R(8), R(8), R(8), R(8))
            };
            ListEmpty.normal.textColor = new Color(0.86f, 0.82f, 0.74f);
            CheckText = new GUIStyle(Label)
            {
                alignment = TextAnchor.MiddleLeft, wordWrap = true,
                padding = new RectOffset(R(2), R(4), R(3), R(3)),
                margin = new RectOffset(R(2), R(2), R(3), R(3))
            };
            CheckText.hover.textColor = Amber;
            CheckText.active.textColor = Amber;
            // Keeps the skin's box background; only the text turns amber.
            KeyCap = new GUIStyle(GUI.skin.box)
            {
                fontSize = F(15), fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter, wordWrap = false,
                padding = new RectOffset(R(9), R(9), R(3), R(4)),
                margin = new RectOffset(R(2), R(2), R(4), R(4))
            };
            KeyCap.normal.textColor = Amber;
            // Copied from KeyCap, so it keeps the box background and is recolored below.
            KeyHint = new GUIStyle(KeyCap)
            {
                fontSize = F(12), fontStyle = FontStyle.Normal,
                padding = new RectOffset(R(5), R(5), R(1), R(2)),
                margin = new RectOffset(R(1), R(1), R(3), R(3))
            };
            KeyHint.normal.textColor = new Color(0.7f, 0.67f, 0.6f);

            // Warn, Good and Notice differ from Label only in color.
            Warn = new GUIStyle(Label);
            Warn.normal.textColor = new Color(1f, 0.45f, 0.35f);
            Good = new GUIStyle(Label);
            Good.normal.textColor = new Color(0.55f, 0.85f, 0.45f);
            Notice = new GUIStyle(Label);
            Notice.normal.textColor = Amber;

            TitleName = new GUIStyle(GUI.skin.label)
            {
                fontSize = F(23),
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false,
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0)
            };
            TitleName.normal.textColor = Amber;
            TitleVersion = new GUIStyle(TitleName)
            {
                fontSize = F(14),
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.LowerLeft
            };
            TitleVersion.normal.textColor = new Color(Amber.r, Amber.g, Amber.b, 0.65f);
            // Right-aligned and clipped, so long text is cut instead of pushing into the name.
            TitleArea = new GUIStyle(TitleName)
            {
                fontSize = F(17),
                alignment = TextAnchor.MiddleRight,
                clipping = TextClipping.Clip
            };
            TitleAreaOver = new GUIStyle(TitleArea);
            // Relies on Warn being built above.
            TitleAreaOver.normal.textColor = Warn.normal.textColor;

            Button = new GUIStyle(GUI.skin.button)
            {
                fontSize = F(16),
                padding = new RectOffset(R(10), R(10), R(5), R(5))
            };
            // Set fills only normal, hover, active and focused; the on states keep the skin's
            // backgrounds.
            Set(Button, button, hover, active, Text);
            SmallButton = new GUIStyle(Button) { fontSize = F(13), padding = new RectOffset(R(8), R(8), R(2), R(3)) };
            // Looks pressed in every state.
            ButtonDown = new GUIStyle(Button);
            // The pressed texture in every state.
            Set(ButtonDown, active, active, active, Text);
            // A button's text and spacing without any background.
            ButtonGap = new GUIStyle(Button);
            // Null backgrounds draw nothing, leaving text and spacing.
            Set(ButtonGap, null, null, null, Text);
            Next = new GUIStyle(Button) { fontStyle = FontStyle.Bold, fontSize = F(17) };
            // Dark text on the bright go color.
            Set(Next, next, nextHover, nextActive, new Color(0.13f, 0.09f, 0.04f));
            ButtonLess = new GUIStyle(Button) { fontSize = F(15), padding = new RectOffset(R(9), R(9), R(4), R(4)) };
            // Copied from Next, so it keeps the bold weight and go colors at a smaller size.
            NextLess = new GUIStyle(Next) { fontSize = F(15), padding = new RectOffset(R(9), R(9), R(4), R(4)) };
            // A regular button in the go button's colors.
            ButtonGo = new GUIStyle(Button);
            // Reads Next's text color, so Next must be built first.
            Set(ButtonGo, next, nextHover, nextActive, Next.normal.textColor);
            SmallGo = new GUIStyle(SmallButton) { fontStyle = FontStyle.Bold };
            Set(SmallGo, next, nextHover, nextActive, Next.normal.textColor);
            // The on states, which IMGUI uses for a selected toggle or toolbar button, get the
            // accent and white text.
            Tab = new GUIStyle(Button) { fontStyle = FontStyle.Bold };
            Set(Tab, button, hover, active, Text);
            Tab.onNormal.background = accent;
            Tab.onHover.background = accent;
            Tab.onNormal.textColor = Tab.onHover.textColor = Color.white;
            // A smaller, plain-weight tab.
            Chip = new GUIStyle(Tab) { fontSize = F(13), fontStyle = FontStyle.Normal, padding = new RectOffset(R(8), R(8), R(2), R(3)), margin = new RectOffset(R(2), R(2), R(3), R(3)) };
            SubHeader = new GUIStyle(Label) { fontStyle = FontStyle.Bold, margin = new RectOffset(R(4), R(4), R(4), R(2)) };
            SubHeader.normal.textColor = Amber;
            SmallLabel = new GUIStyle(Label) { fontSize = F(13), wordWrap = false, alignment = TextAnchor.MiddleLeft };

            // Selected items use the on states set below.
            Item = new GUIStyle(Button)
            {
                alignment = TextAnchor.MiddleLeft,
                wordWrap = true,
                padding = new RectOffset(R(10), R(10), R(6), R(6)),
                margin = new RectOffset(0, 0, R(1), R(1))
            };
            Set(Item, panel, hover, active, Text);
            Item.onNormal.background = Item.onHover.background = Item.onActive.background = accent;
            Item.onNormal.textColor = Item.onHover.textColor = Item.onActive.textColor = Color.white;
            ItemRich = new GUIStyle(Item) { richText = true };
            // Copied from Fold, then given a filled accent background and white text in every
            // state, overriding Fold's amber hover.
            FoldOn = new GUIStyle(Fold) { padding = new RectOffset(R(6), R(6), R(2), R(2)) };
            FoldOn.normal.background = FoldOn.hover.background = FoldOn.active.background = accent;
            FoldOn.normal.textColor = FoldOn.hover.textColor = FoldOn.active.textColor = Color.white;

            // A border of 2 on the 5 px framed texture keeps the 1 px frame plus one inner pixel
            // unstretched and stretches only the center pixel.
            Field = new GUIStyle(GUI.skin.textField)
            {
                fontSize = F(16),
                border = new RectOffset(2, 2, 2, 2),
                padding = new RectOffset(R(6), R(6), R(4), R(4))
            };
            // Focus swaps to the amber-framed texture.
            Field.normal.background = Field.hover.background = field;
            Field.focused.background = fieldOn;
            Field.normal.textColor = Field.hover.textColor = Field.focused.textColor = Text;
            Area = new GUIStyle(Field) { wordWrap = true };

            // Toggles, checkbox style: a box on the row's left, the caption after it.
            int box = R(18);
            // Textures are destroyed before being replaced so each rebuild does not leak them.
            int pad = R(4);
            if (toggleOff) Object.Destroy(toggleOff);
            if (toggleOn) Object.Destroy(toggleOn);
            // Rebuilt every pass because their pixel size follows the scale.
            toggleOff = ToggleBox(box, pad, false, alpha);
            toggleOn = ToggleBox(box, pad, true, alpha);
            // Left padding puts the caption 8 px past the glyph. At scale 1 the texture is 20×26
            // and the vertical borders are 4 + 9 − 1 = 12, so only two middle rows stretch on a
            // taller row; the left border of 18 and right of 1 leave the empty column 18 as the
            // only one stretched sideways, so a wide row adds blank space instead of widening the
            // box.
            Toggle = new GUIStyle(GUI.skin.toggle)
            {
                fontSize = F(16),
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false,
                imagePosition = ImagePosition.TextOnly,
                padding = new RectOffset(box + R(8), R(4), R(3), R(3)),
                margin = new RectOffset(R(2), R(2), R(3), R(3)),
                border = new RectOffset(box, 1, pad + box / 2 - 1, pad + box / 2 - 1),
                fixedHeight = 0f,
                fixedWidth = 0f
            };
            // Off states all use the empty box.
            foreach (var st in new[] { Toggle.normal, Toggle.hover, Toggle.active, Toggle.focused })
            {
                st.background = toggleOff;
                st.textColor = Text;
            }
            // On states, drawn when the toggle is true, use the marked box.
            foreach (var st in new[] { Toggle.onNormal, Toggle.onHover, Toggle.onActive, Toggle.onFocused })
            {
                st.background = toggleOn;
                st.textColor = Text;
            }

            // Sliders: a framed track with a framed thumb.
            Slider = new GUIStyle(GUI.skin.horizontalSlider)
            {
                fixedHeight = R(22),
                border = new RectOffset(2, 2, 2, 2),
                margin = new RectOffset(R(4), R(4), R(2), R(2))
            };
            // The track reuses the field's framed texture.
            Slider.normal.background = Slider.hover.background = Slider.active.background = Slider.focused.background = field;
            Thumb = new GUIStyle(GUI.skin.horizontalSliderThumb)
            {
                fixedWidth = R(16),
                fixedHeight = R(22),
                border = new RectOffset(2, 2, 2, 2)
            };
            // Focus looks like normal; hover and drag brighten the thumb.
            Thumb.normal.background = Thumb.focused.background = thumb;
            Thumb.hover.background = thumbHover;
            Thumb.active.background = thumbActive;
        }

        // Checkbox glyph: a framed square with an amber mark when on.
        static Texture2D ToggleBox(int box, int pad, bool on, float alpha)
        {
            // The box takes columns 0 to box−1; the two spare columns stay transparent.
            int w = box + 2; // two pixels of room after the box
            // Pad rows above and below the box center it on the row.
            int h = box + 2 * pad;
            // For box 18 the inset is 3, so the mark is a 12×12 square inside the frame.
            int inset = Mathf.Max(2, box / 5);
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            // Point filtering keeps the 1 px frame and mark edges crisp when drawn.
            t.filterMode = FilterMode.Point;
            Color none = new Color(0, 0, 0, 0);
            Color frame = new Color(0.45f, 0.37f, 0.26f, 1f);
            // Only the fill follows opacity; frame and mark stay opaque.
            Color fill = new Color(0.07f, 0.065f, 0.06f, alpha);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Row index relative to the box; rows outside 0 to box−1 are padding and stay
                    // transparent.
                    int by = y - pad;
                    Color c = none;
                    if (x < box && by >= 0 && by < box)
                    {
                        bool edge = x == 0 || x == box - 1 || by == 0 || by == box - 1;
                        bool mark = on && x >= inset && x < box - inset && by >= inset && by < box - inset;
                        // The frame wins over the mark on edge pixels.
                        c = edge ? frame : (mark ? Amber : fill);
                    }
                    t.SetPixel(x, y, c);
                }
            }
            // Uploads all the pixels at once after the loops.
            t.Apply();
            return t;
        }

        // 5px texture with a 1px frame, stretched so the borders keep their pixel thickness.
        static Texture2D Framed(Color inner, Color frame)
        {
            // Unfiltered so the stretched center does not blur into the frame.
            var t = new Texture2D(5, 5, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.filterMode = FilterMode.Point;
            for (int y = 0; y < 5; y++)
            {
                for (int x = 0; x < 5; x++)
                {
                    // Pixels 0 and 4 on either axis form the frame; the 3×3 center is the inner
                    // color.
                    bool edge = x == 0 || y == 0 || x == 4 || y == 4;
                    t.SetPixel(x, y, edge ? frame : inner);
                }
            }
            t.Apply();
            return t;
        }

        /// <summary>
        /// Focused reuses the normal background; the on states are left to the caller.
        /// </summary>
        static void Set(GUIStyle s, Texture2D normal, Texture2D hov, Texture2D act, Color text)
        {
            s.normal.background = normal;
            s.hover.background = hov;
            s.active.background = act;
            s.focused.background = normal;
            // One text color for all four states, so hover and press change only the background.
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = text;
        }
    }
}
