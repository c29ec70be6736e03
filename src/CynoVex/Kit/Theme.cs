/*
 * Builds and caches the Unity IMGUI styles that the mod's windows share, at a given scale, opacity
 * and theme. Ensure is the entry point and must run before any style field is read. It compares
 * the current skin, scale, opacity and theme against what it last built, and returns at once if
 * nothing changed. Otherwise it makes flat solid-colour textures and flat styles. UseLook then
 * paints the richer textures from a Palette through Painter and Paint, falling back to the flat
 * styles if painting throws, and LookParts finally derives the styles that copy the finished ones.
 * Fitted, Variant and Armed keep per-style caches, and each rebuild clears them because it
 * replaces the style objects they are keyed by.
 */
using System.Collections.Generic;

using UnityEngine;



// the styles every window of the mod shares, built in code

namespace CynoVex.Kit

{

    /// <summary>
    /// Every public style is a static field that stays null until the first Ensure. Each rebuild
    /// assigns new GUIStyle objects, so a reference kept across a rebuild still points at the old
    /// style.
    /// </summary>
    internal static class Theme

    {

        /// <summary>
        /// The window frame and title style; its content offset lifts the title into the band above
        /// the padded content.
        /// </summary>
        public static GUIStyle Window;

        public static GUIStyle Section;

        public static GUIStyle Header;

        public static GUIStyle Label;

        public static GUIStyle Small;

        public static GUIStyle Warn;

        public static GUIStyle Good;

        public static GUIStyle Notice;

        public static GUIStyle Button;

        /// <summary>
        /// The prominent action button, drawn in the amber washes with dark text.
        /// </summary>
        public static GUIStyle Next;

        /// <summary>
        /// Drawn as a toggle: its on states mark the chosen tab, and Chip copies them.
        /// </summary>
        public static GUIStyle Tab;

        public static GUIStyle Field;

        public static GUIStyle Area;

        public static GUIStyle Item;

        public static GUIStyle ItemRich;

        public static GUIStyle BoxText;

        public static GUIStyle TitleName;

        public static GUIStyle TitleVersion;

        public static GUIStyle TitleArea;

        public static GUIStyle TitleAreaOver;

        public static GUIStyle Chip;

        public static GUIStyle SmallLabel;

        public static GUIStyle Fold;

        public static GUIStyle FoldOn;

        public static GUIStyle ViewEmpty;

        public static GUIStyle ViewText;

        public static GUIStyle SideNote;

        public static GUIStyle SubHeader;

        public static GUIStyle ListEmpty;

        public static GUIStyle CheckText;

        public static GUIStyle ButtonDown;

        public static GUIStyle ButtonGap;

        public static GUIStyle KeyCap;

        public static GUIStyle KeyHint;

        public static GUIStyle SmallButton;

        public static GUIStyle ButtonLess;

        public static GUIStyle NextLess;

        public static GUIStyle ButtonGo;

        public static GUIStyle SmallGo;

        public static GUIStyle Toggle;

        public static GUIStyle Slider;

        public static GUIStyle Thumb;

        public static GUIStyle AreaBox;

        public static GUIStyle AreaBoxOn;

        public static GUIStyle AreaText;

        public static GUIStyle Drop;

        public static GUIStyle DropList;

        /// <summary>
        /// Built in LookParts from the finished KeyCap, so it carries whatever the look gave
        /// KeyCap.
        /// </summary>
        public static GUIStyle KeyButton;



        /// <summary>
        /// The flat textures made by Solid, Framed and ToggleBox. All use HideAndDontSave, so they
        /// outlive scene loads and are freed only by Release or a rebuild that replaces them.
        /// </summary>
        static Texture2D bg;

        static Texture2D panel;

        static Texture2D button;

        static Texture2D hover;

        static Texture2D active;

        static Texture2D accent;

        static Texture2D field;

        static Texture2D fieldOn;

        static Texture2D thumb;

        static Texture2D thumbHover;

        static Texture2D thumbActive;

        static Texture2D toggleOff;

        static Texture2D toggleOn;

        static Texture2D next;

        static Texture2D nextHover;

        static Texture2D nextActive;

        /// <summary>
        /// Together with built, builtScale and builtOpacity, this records what the current styles
        /// were made for, so Ensure can tell whether to rebuild.
        /// </summary>
        static string builtTheme;



        static readonly Color Text = new Color(0.90f, 0.87f, 0.80f);

        static readonly Color Amber = new Color(0.98f, 0.76f, 0.36f);

        /// <summary>
        /// The amber of the flat look at 0.45 alpha, used for rules while no painted look is
        /// active.
        /// </summary>
        static readonly Color FlatRule = new Color(0.98f, 0.76f, 0.36f, 0.45f);



        /// <summary>
        /// An empty style in the flat look. The painted look replaces it with a recessed well that
        /// tabs and chips sit in, and InTrack tests for that background.
        /// </summary>
        public static GUIStyle Track;

        public static GUIStyle ButtonWarn;

        public static GUIStyle Lead;

        // the smallest font a window's text is scaled down to

        const int MinFontSize = 12;

        /// <summary>
        /// In the flat look this is the SmallLabel object itself. The painted look gives it its own
        /// copy with white text.
        /// </summary>
        public static GUIStyle MeterWords;

        /// <summary>
        /// Font-size variants made by Variant, keyed first by the base style and then by fontSize *
        /// 2 plus one when wrapped.
        /// </summary>
        static readonly Dictionary<GUIStyle, Dictionary<int, GUIStyle>> variants = new Dictionary<GUIStyle, Dictionary<int, GUIStyle>>();



        // the game's own typeface, found once and worn by every style

        static Font face;

        static Font faceBold;

        /// <summary>
        /// Set after the first search, so the scan over all loaded fonts runs only once. A font
        /// loaded after that scan is never picked up, even if none matched.
        /// </summary>
        static bool facesLooked;



        // frees every texture and forgets what was built

        public static void Release()

        {

            // Skips textures already destroyed, since Unity's bool test on a destroyed object is
            // false. After the fields below are nulled, a second Release does nothing but reset
            // the keys.
            foreach (Texture2D texture in new[] { bg, panel, button, hover, active,

                    accent, field, fieldOn, thumb, thumbHover, thumbActive,

                    toggleOff, toggleOn, next, nextHover, nextActive })

            {

                if (texture) Object.Destroy(texture);

            }

            nextActive = null;

            nextHover = null;

            next = null;

            toggleOn = null;

            toggleOff = null;

            thumbActive = null;

            thumbHover = null;

            thumb = null;

            fieldOn = null;

            field = null;

            accent = null;

            active = null;

            hover = null;

            button = null;

            panel = null;

            bg = null;

            // An opacity key always lies between 50 and 100, so -1 can never match it. The next
            // Ensure therefore rebuilds, and since bg is now null it also remakes the flat
            // textures.
            built = builtOpacity = builtScale = -1;

            builtTheme = null;

            ReleaseLook();

        }



        /// <summary>
        /// Returns the style unchanged for a missing style, a width of one pixel or less, no
        /// current event, or a Layout event. Otherwise it looks up the memo for this style and
        /// text; a hit needs the same width in half-pixel steps. On a miss, FitNow picks the style
        /// and the result is remembered.
        /// </summary>
        public static GUIStyle Fitted(GUIStyle style, GUIContent content, float width)

        {

            if (style == null || width <= 1f || Event.current == null

                || Event.current.type == EventType.Layout) return style;

            // A null text shares one memo with the empty string.
            string text = content.text ?? "";

            // The width is kept in half pixels: 120.3 gives 240.6, rounded to 241, while 120.2
            // gives 240. Small width jitter therefore still hits the memo.
            int key = Mathf.RoundToInt(width * 2f);

            if (!fits.TryGetValue(style, out Dictionary<string, FitMemo> memos))

                fits[style] = memos = new Dictionary<string, FitMemo>();

            if (memos.TryGetValue(text, out FitMemo remembered) && remembered.Width == key)

                return remembered.Style;

            GUIStyle fitted = FitNow(style, content, width);

            // Only a text not seen before adds an entry. A new width for a known text reuses its
            // memo object, so width changes never count toward the cap.
            if (remembered == null)

            {

                // When a style already has FitMemoCap (512) texts, the whole memo for that style
                // is dropped before the new one is added, rather than evicting one entry.
                if (memos.Count >= FitMemoCap) memos.Clear();

                memos[text] = remembered = new FitMemo();

            }

            remembered.Width = key;

            remembered.Style = fitted;

            return fitted;

        }



        // the style as it is if its words fit; otherwise the largest size

        // down to seven-tenths that fits, else the smallest size wrapped;

        // the variants keep a third of the side padding

        static GUIStyle FitNow(GUIStyle style, GUIContent content, float width)

        {

            // Half a pixel over the width still counts as fitting. A style whose text already fits
            // is returned as it is, with no variant made.
            if (style.CalcSize(content).x <= width + 0.5f) return style;

            // A fontSize of 0 means the font's default size, which this code takes as 16. The
            // floor is seven-tenths, but never below 11: 16 gives round(11.2) = 11, and 23 gives
            // round(16.1) = 16.
            int large = style.fontSize > 0 ? style.fontSize : 16;

            int small = Mathf.Max(11, Mathf.RoundToInt(large * 0.70f));

            // The first pass uses the full size, but the variant has only a third of the side
            // padding, so a text that fails by a few pixels may fit without shrinking. Each
            // smaller size is then tried, and the first that fits wins.
            for (int size = large; size >= small; size--)

            {

                GUIStyle adjusted = Variant(style, size, false);

                if (adjusted.CalcSize(content).x <= width + 0.5f)

                    return adjusted;

            }

            // No size fitted, so the smallest size is returned with word wrap on. Its height can
            // then grow to extra lines.
            return Variant(style, small, true);

        }



        /// <summary>
        /// Variants are cached for each base style until the next rebuild, so repeated fitting
        /// reuses the same GUIStyle objects instead of allocating new ones each frame.
        /// </summary>
        static GUIStyle Variant(GUIStyle style, int fontSize, bool wrap)

        {

            if (!variants.TryGetValue(style, out Dictionary<int, GUIStyle> styles))

                variants[style] = styles = new Dictionary<int, GUIStyle>();

            // Size 14 unwrapped gives key 28 and wrapped gives 29, so the two forms never collide.
            int key = fontSize * 2 + (wrap ? 1 : 0);

            if (styles.TryGetValue(key, out GUIStyle adjusted)) return adjusted;

            adjusted = new GUIStyle(style)

            {

                fontSize = fontSize,

                wordWrap = wrap,

                clipping = TextClipping.Clip

            };

            // The side padding is cut to a third but kept at least one pixel: 10 becomes 3, and 2
            // becomes 0 and is raised to 1. Top and bottom padding stay the same, so line height
            // does not change.
            adjusted.padding = new RectOffset(Mathf.Max(1, style.padding.left / 3),

                Mathf.Max(1, style.padding.right / 3),

                style.padding.top, style.padding.bottom);

            return styles[key] = adjusted;

        }



        /// <summary>
        /// A one-pixel texture that GUI stretches over the whole rect. HideAndDontSave keeps it out
        /// of saving and scene unloading, so it must be destroyed by hand.
        /// </summary>
        static Texture2D Solid(Color c)

        {

            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false)

            { hideFlags = HideFlags.HideAndDontSave };

            t.SetPixel(0, 0, c);

            t.Apply();

            return t;

        }



        // fitted to a scale, remade when the scale, the opacity, the theme

        // or the skin itself changes

        public static void Ensure(float scale, float opacity = 1f,

            string theme = Theme.ClassicName)

        {

            // R scales a layout length and rounds it: at scale 1.25, R(12) is 15. F does the same
            // but never drops below MinFontSize, so F(16) at scale 0.6 gives round(9.6) = 10,
            // raised to 12.
            int R(float x) => Mathf.RoundToInt(x * scale);

            // font sizes never go below the smallest size

            int F(float basePx) => Mathf.Max(MinFontSize,

                Mathf.RoundToInt(basePx * scale));

            // The styles copy GUI.skin, so a different skin object also forces a rebuild. Ensure
            // must run where GUI.skin is available, such as inside OnGUI.
            int skin = GUI.skin.GetInstanceID();

            // Scale is compared in hundredths: 1.004 and 1.0 both give 100, so a scale change that
            // small does not rebuild.
            int key = Mathf.RoundToInt(scale * 100f);

            // Opacity is clamped to 0.5..1 before keying, so 0.3 builds the same as 0.5, with key
            // 50.
            int opacityKey = Mathf.RoundToInt(Mathf.Clamp(opacity, 0.5f, 1f) * 100f);

            // An unknown theme name falls back to the first entry, Classic, before the comparison,
            // so a bad name never forces a rebuild of its own.
            if (System.Array.IndexOf(Names, theme) < 0) theme = Names[0];

            // Also rebuilds when the styles were never made or the flat textures were destroyed
            // from outside.
            if (built == skin && builtScale == key && builtOpacity == opacityKey

                && builtTheme == theme && Window != null && bg) return;

            built = skin;

            builtTheme = theme;

            // Both caches are keyed by the style objects about to be replaced, so they are emptied
            // here.
            variants.Clear();

            fits.Clear();

            builtScale = key;

            // The flat textures depend only on opacity, so a change of scale, theme or skin keeps
            // them. The toggle textures are not in the list below because they depend on scale and
            // are remade further down on every rebuild.
            if (!bg || builtOpacity != opacityKey)

            {

                builtOpacity = opacityKey;

                float a = opacityKey / 100f;

                foreach (Texture2D stale in new[] { bg, panel, button, hover,

                             active, accent, field, fieldOn, thumb,

                             thumbHover, thumbActive, next, nextHover,

                             nextActive })

                    if (stale) Object.Destroy(stale);

                bg = Solid(new Color(0.11f, 0.10f, 0.09f, a));

                panel = Solid(new Color(0.16f, 0.15f, 0.13f, a));

                button = Solid(new Color(0.27f, 0.23f, 0.18f, a));

                hover = Solid(new Color(0.36f, 0.30f, 0.22f, a));

                active = Solid(new Color(0.55f, 0.40f, 0.18f, a));

                accent = Solid(new Color(0.62f, 0.45f, 0.18f, a));

                // framed textures keep their frame opaque; only the middle

                // takes the opacity

                field = Framed(new Color(0.07f, 0.065f, 0.06f, a),

                    new Color(0.45f, 0.37f, 0.26f, 1));

                fieldOn = Framed(new Color(0.07f, 0.065f, 0.06f, a),

                    Amber);

                thumb = Framed(new Color(0.36f, 0.30f, 0.22f, a),

                    new Color(0.62f, 0.45f, 0.18f, 1));

                thumbHover = Framed(new Color(0.45f, 0.37f, 0.26f, a), Amber);

                thumbActive = Framed(new Color(0.55f, 0.40f, 0.18f, a), Amber);

                // the Next buttons stay nearly opaque at any opacity

                float nextAlpha = Mathf.Max(a, 0.9f);

                next = Solid(new Color(0.86f, 0.60f, 0.16f, nextAlpha));

                nextHover = Solid(new Color(0.97f, 0.73f, 0.27f, nextAlpha));

                nextActive = Solid(new Color(0.70f, 0.48f, 0.12f, nextAlpha));

            }

            // The clamped opacity as a fraction, such as 80 giving 0.8. It is used for the toggle
            // boxes and the painted look even when the flat textures were kept.
            float fade = opacityKey / 100f;

            Window = new GUIStyle(GUI.skin.window)

            {

                padding = new RectOffset(R(12f), R(12f), R(44f), R(16f)),

                fontSize = F(23f),

                fontStyle = FontStyle.Bold

            };

            // The title would start below the top padding. The offset is R(7) minus that padding,
            // -37 at scale 1, moving the title up into the top band.
            Window.contentOffset = new Vector2(0, R(7f) - Window.padding.top);

            // All six window states share one background and colour, so focus and hover never
            // change how a window looks.
            foreach (GUIStyleState s in new[] { Window.normal, Window.onNormal,

                         Window.focused, Window.onFocused, Window.hover,

                         Window.onHover })

            {

                s.background = bg;

                s.textColor = Amber;

            }



            Section = new GUIStyle(GUI.skin.box)

            {

                padding = new RectOffset(R(12f), R(12f), R(10f), R(10f)),

                margin = new RectOffset(0, 0, R(2f), R(8f))

            };

            Section.normal.background = panel;



            Header = new GUIStyle(GUI.skin.label)

            {

                fontSize = F(17f),

                fontStyle = FontStyle.Bold,

                margin = new RectOffset(0, 0, R(10f), R(4f))

            };

            // Fold is copied before Header gets its amber colour on the next lines, so Fold keeps
            // the skin label's resting colour and turns amber only on hover.
            Fold = new GUIStyle(Header) { alignment = TextAnchor.MiddleLeft,

                wordWrap = false };

            Fold.hover.textColor = Amber;

            Header.normal.textColor = Amber;



            Label = new GUIStyle(GUI.skin.label)

            {

                fontSize = F(16f),

                wordWrap = true

            };

            Label.normal.textColor = Text;



            // Published so other code can match the small text size. Before the first Ensure it
            // keeps its initial 14.
            SmallSize = F(14f);

            Small = new GUIStyle(Label)

            {

                fontSize = SmallSize,

                margin = new RectOffset(R(4f), R(4f), R(2f), R(8f))

            };

            Small.normal.textColor = new Color(0.70f, 0.67f, 0.60f);

            BoxText = new GUIStyle(Small) { alignment = TextAnchor.MiddleCenter,

                wordWrap = false };

            ViewEmpty = new GUIStyle(Small)

            {

                alignment = TextAnchor.MiddleCenter,

                wordWrap = true,

                padding = new RectOffset(R(10f), R(10f), R(6f), R(6f)),

                margin = new RectOffset(0, 0, R(2f), R(6f))

            };

            ViewEmpty.normal.background = panel;

            // Uses ViewEmpty's padding and margin, so both note styles take the same space and
            // differ only in text size and colour.
            ViewText = new GUIStyle(Label)

            {

                alignment = TextAnchor.MiddleCenter,

                wordWrap = true,

                padding = ViewEmpty.padding,

                margin = ViewEmpty.margin

            };

            ViewText.normal.background = panel;

            SideNote = new GUIStyle(Small)

            {

                alignment = TextAnchor.MiddleLeft,

                wordWrap = true,

                margin = new RectOffset(R(12f), R(4f), R(2f), R(2f))

            };

            ListEmpty = new GUIStyle(Label)

            {

                alignment = TextAnchor.MiddleCenter,

                wordWrap = true,

                padding = new RectOffset(R(8f), R(8f), R(8f), R(8f))

            };

            ListEmpty.normal.textColor = new Color(0.86f, 0.82f, 0.74f);



            CheckText = new GUIStyle(Label)

            {

                alignment = TextAnchor.MiddleLeft,

                wordWrap = true,

                padding = new RectOffset(R(2f), R(4f), R(3f), R(3f)),

                margin = new RectOffset(R(2f), R(2f), R(3f), R(3f))

            };

            CheckText.hover.textColor = Amber;

            CheckText.active.textColor = Amber;



            // a named key's cap

            KeyCap = new GUIStyle(GUI.skin.box)

            {

                fontSize = F(15f),

                fontStyle = FontStyle.Bold,

                alignment = TextAnchor.MiddleCenter,

                wordWrap = false,

                padding = new RectOffset(R(9f), R(9f), R(3f), R(4f)),

                margin = new RectOffset(R(2f), R(2f), R(4f), R(4f))

            };

            KeyCap.normal.textColor = Amber;

            // Copied from KeyCap and then made smaller and lighter, so it keeps KeyCap's centring
            // and no-wrap.
            KeyHint = new GUIStyle(KeyCap)

            {

                fontSize = F(12f),

                fontStyle = FontStyle.Normal,

                padding = new RectOffset(R(5f), R(5f), R(1f), R(2f)),

                margin = new RectOffset(R(1f), R(1f), R(3f), R(3f))

            };

            KeyHint.normal.textColor = new Color(0.70f, 0.67f, 0.60f);



            Warn = new GUIStyle(Label);

            Warn.normal.textColor = new Color(1f, 0.45f, 0.35f);

            Good = new GUIStyle(Label);

            Good.normal.textColor = new Color(0.55f, 0.85f, 0.45f);

            Notice = new GUIStyle(Label);

            Notice.normal.textColor = Amber;



            // a title carries no frame, padding or margin of its own

            TitleName = new GUIStyle(GUI.skin.label)

            {

                fontSize = F(23f),

                fontStyle = FontStyle.Bold,

                alignment = TextAnchor.MiddleLeft,

                wordWrap = false,

                padding = new RectOffset(0, 0, 0, 0),

                margin = new RectOffset(0, 0, 0, 0)

            };

            TitleName.normal.textColor = Amber;

            TitleVersion = new GUIStyle(TitleName)

            {

                fontSize = F(14f),

                fontStyle = FontStyle.Normal,

                alignment = TextAnchor.LowerLeft

            };

            TitleVersion.normal.textColor = new Color(Amber.r, Amber.g, Amber.b, 0.65f);

            TitleArea = new GUIStyle(TitleName) { fontSize = F(17f),

                alignment = TextAnchor.MiddleRight, clipping = TextClipping.Clip };

            // The area title in the warning colour, so the same text can switch to it without a
            // change of layout. The painted look gives it its palette's red.
            TitleAreaOver = new GUIStyle(TitleArea);

            TitleAreaOver.normal.textColor = Warn.normal.textColor;



            Button = new GUIStyle(GUI.skin.button)

            {

                fontSize = F(16f),

                padding = new RectOffset(R(10f), R(10f), R(5f), R(5f))

            };

            Set(Button, button, hover, active, Text);

            SmallButton = new GUIStyle(Button)

            {

                fontSize = F(13f),

                padding = new RectOffset(R(8f), R(8f), R(2f), R(3f))

            };

            // a button shown as held down

            ButtonDown = new GUIStyle(Button);

            // All three states share the held texture, so the button looks pressed whatever the
            // pointer does.
            Set(ButtonDown, active, active, active, Text);

            // a button without any background

            ButtonGap = new GUIStyle(Button);

            // Null backgrounds draw no box, but the style keeps Button's font and padding, so it
            // lines up with real buttons.
            Set(ButtonGap, null, null, null, Text);

            Next = new GUIStyle(Button)

            {

                fontStyle = FontStyle.Bold,

                fontSize = F(17f)

            };

            // Dark text on the amber washes. ButtonGo and SmallGo copy this colour below.
            Set(Next, next, nextHover, nextActive,

                new Color(0.13f, 0.09f, 0.04f));

            ButtonLess = new GUIStyle(Button) { fontSize = F(15f),

                padding = new RectOffset(R(9f), R(9f), R(4f), R(4f)) };

            NextLess = new GUIStyle(Next) { fontSize = F(15f),

                padding = new RectOffset(R(9f), R(9f), R(4f), R(4f)) };

            // a plain-sized button in Next's washes

            ButtonGo = new GUIStyle(Button);

            // Keeps Button's plain size and padding but takes Next's washes and text colour.
            Set(ButtonGo, next, nextHover, nextActive, Next.normal.textColor);

            SmallGo = new GUIStyle(SmallButton) { fontStyle = FontStyle.Bold };

            Set(SmallGo, next, nextHover, nextActive, Next.normal.textColor);



            Tab = new GUIStyle(Button)

            {

                fontStyle = FontStyle.Bold

            };

            Set(Tab, button, hover, active, Text);

            // The on states mark the chosen tab, with white text on the accent. Chip below copies
            // them from Tab.
            Tab.onNormal.background = accent;

            Tab.onHover.background = accent;

            Tab.onNormal.textColor = Tab.onHover.textColor = Color.white;



            Chip = new GUIStyle(Tab)

            {

                fontSize = F(13f),

                fontStyle = FontStyle.Normal,

                padding = new RectOffset(R(8f), R(8f), R(2f), R(3f)),

                margin = new RectOffset(R(2f), R(2f), R(3f), R(3f))

            };



            SubHeader = new GUIStyle(Label)

            {

                fontStyle = FontStyle.Bold,

                margin = new RectOffset(R(4f), R(4f), R(4f), R(2f))

            };

            SubHeader.normal.textColor = Amber;



            SmallLabel = new GUIStyle(Label)

            {

                fontSize = F(13f),

                wordWrap = false,

                alignment = TextAnchor.MiddleLeft

            };



            Item = new GUIStyle(Button)

            {

                alignment = TextAnchor.MiddleLeft,

                wordWrap = true,

                padding = new RectOffset(R(10f), R(10f), R(6f), R(6f)),

                margin = new RectOffset(0, 0, R(1f), R(1f))

            };

            Set(Item, panel, hover, active, Text);

            // A selected row shows the accent wash in its resting, hovered and held on states, so
            // the mark stays while it is clicked.
            Item.onHover.background = Item.onActive.background = accent;

            Item.onNormal.background = accent;

            Item.onNormal.textColor = Item.onHover.textColor = Item.onActive.textColor = Color.white;



            ItemRich = new GUIStyle(Item) { richText = true };



            // Copied from Fold, so it keeps the fold header's size and alignment, with an accent
            // wash behind it in every state.
            FoldOn = new GUIStyle(Fold)

            {

                padding = new RectOffset(R(6f), R(6f), R(2f), R(2f))

            };

            FoldOn.hover.background = FoldOn.active.background = accent;

            FoldOn.normal.background = accent;

            FoldOn.normal.textColor = FoldOn.hover.textColor = FoldOn.active.textColor = Color.white;



            // A border of 2 on the 5×5 Framed texture keeps its one-pixel frame and one more pixel
            // at each edge, stretching only the middle.
            Field = new GUIStyle(GUI.skin.textField)

            {

                fontSize = F(16f),

                border = new RectOffset(2, 2, 2, 2),

                padding = new RectOffset(R(6f), R(6f), R(4f), R(4f))

            };

            Field.hover.background = field;

            Field.normal.background = field;

            Field.focused.background = fieldOn;

            Field.normal.textColor = Field.hover.textColor = Field.focused.textColor = Text;



            Area = new GUIStyle(Field) { wordWrap = true };



            // At scale 1 the box is 18 pixels with 4 pixels of room above and below, giving a
            // 20×26 texture.
            int box = R(18f);

            int pad = R(4f);

            // These are destroyed on every rebuild, unlike the flat textures above, because their
            // size follows the scale.
            if (toggleOff) Object.Destroy(toggleOff);

            if (toggleOn) Object.Destroy(toggleOn);

            toggleOff = ToggleBox(box, pad, false, fade);

            toggleOn = ToggleBox(box, pad, true, fade);

            // The box is drawn as the style's background, so the left padding of box + R(8) puts
            // the text beside it. The left border of box pixels keeps the square unstretched
            // sideways. With box 18 and pad 4, top and bottom borders are 4 + 9 - 1 = 12 each,
            // leaving 2 of the 26 rows to stretch.
            Toggle = new GUIStyle(GUI.skin.toggle)

            {

                fontSize = F(16f),

                alignment = TextAnchor.MiddleLeft,

                wordWrap = false,

                imagePosition = ImagePosition.TextOnly,

                padding = new RectOffset(box + R(8f), R(4f), R(3f), R(3f)),

                margin = new RectOffset(R(2f), R(2f), R(3f), R(3f)),

                border = new RectOffset(box, 1, pad + box / 2 - 1, pad + box / 2 - 1),

                fixedHeight = 0f,

                fixedWidth = 0f

            };

            // The off states all show the empty box, so hover and press change only the text, not
            // the box.
            foreach (GUIStyleState state in new[] { Toggle.normal, Toggle.hover,

                         Toggle.active, Toggle.focused })

            {

                state.background = toggleOff;

                state.textColor = Text;

            }

            // Every on state shows the lit box, with the same text colour as the off states.
            foreach (GUIStyleState on in new[] { Toggle.onNormal, Toggle.onHover,

                         Toggle.onActive, Toggle.onFocused })

            {

                on.background = toggleOn;

                on.textColor = Text;

            }



            Slider = new GUIStyle(GUI.skin.horizontalSlider)

            {

                fixedHeight = R(22f),

                border = new RectOffset(2, 2, 2, 2),

                margin = new RectOffset(R(4f), R(4f), R(2f), R(2f))

            };

            Slider.hover.background = Slider.active.background = Slider.focused.background = field;

            Slider.normal.background = field;

            Thumb = new GUIStyle(GUI.skin.horizontalSliderThumb)

            {

                fixedWidth = R(16f),

                fixedHeight = R(22f),

                border = new RectOffset(2, 2, 2, 2)

            };

            Thumb.focused.background = thumb;

            Thumb.normal.background = thumb;

            Thumb.hover.background = thumbHover;

            Thumb.active.background = thumbActive;



            // draws nothing unless a painted look gives it a background

            Track = new GUIStyle();



            // Copies the flat Button with the warning's text colour. Armed reads its states, and
            // PaintLook replaces it with a painted version.
            ButtonWarn = new GUIStyle(Button);

            ButtonWarn.normal.textColor = ButtonWarn.hover.textColor =

                ButtonWarn.active.textColor = ButtonWarn.focused.textColor = Warn.normal.textColor;



            Lead = new GUIStyle(Header);

            // In the flat look MeterWords is SmallLabel itself. UseLook gives it its own
            // white-text copy when painting succeeds.
            MeterWords = SmallLabel;

            // the armed forms are rebuilt with the rest

            armedOf.Clear();

            // The look runs before LookParts, because LookParts copies Button, Section, KeyCap and
            // Area and reads FoldArrow, all of which the look may have changed.
            UseLook(theme, scale, fade);

            LookParts(scale);

        }



        // the styles built from the finished ones, such as a combo's box

        static void LookParts(float scale)

        {

            // Runs after UseFaces, so the styles copied here inherit the game's typeface from the
            // styles they copy.
            int R(float x) => Mathf.RoundToInt(x * scale);

            Drop = new GUIStyle(Button)

            {

                alignment = TextAnchor.MiddleLeft,

                wordWrap = false,

                clipping = TextClipping.Clip

            };

            // The right padding leaves room for the fold arrow: R(12) plus the arrow's width when
            // painted, or plus another R(12) when flat. At scale 1 in the flat look that is 24.
            Drop.padding = new RectOffset(R(12f),

                R(12f) + (FoldArrow ? FoldArrow.width : R(12f)),

                Button.padding.top, Button.padding.bottom);

            // the list a combo opens

            DropList = new GUIStyle(Section)

            {

                padding = new RectOffset(R(4f), R(4f), R(4f), R(4f)),

                margin = new RectOffset()

            };

            // a key button, lit like a fold header when hovered

            KeyButton = new GUIStyle(KeyCap);

            KeyButton.hover.textColor = KeyButton.active.textColor

                = Fold.hover.textColor;

            // a text area's frame drawn separately from its text

            int frame = Mathf.Max(1, Mathf.RoundToInt(2f * scale));

            // Draws only the text area's background, with a padding of the frame's width, so
            // AreaText can sit inside it without drawing a second frame.
            AreaBox = new GUIStyle(GUIStyle.none)

            {

                border = Area.border,

                margin = Area.margin,

                padding = new RectOffset(frame, frame, frame, frame)

            };

            AreaBox.normal.background = Area.normal.background;

            AreaBoxOn = new GUIStyle(AreaBox);

            // The focused form falls back to the resting background when the area has no focused
            // texture.
            AreaBoxOn.normal.background =

                Area.focused.background ? Area.focused.background : Area.normal.background;

            AreaText = new GUIStyle(Area) { margin = new RectOffset() };

            // and none of its styles draws a background of its own

            foreach (GUIStyleState s in new[] { AreaText.normal, AreaText.hover,

                         AreaText.active, AreaText.focused,

                         AreaText.onNormal, AreaText.onHover,

                         AreaText.onActive, AreaText.onFocused })

                s.background = null;

        }



        // hollow box with a tinted middle; alpha melts the middle only

        static Texture2D ToggleBox(int box, int pad, bool on, float alpha)

        {

            // With box 18 and pad 4, the texture is 20×26. The square spans columns 0 to 17 and
            // rows 4 to 21. The two extra columns on the right and the pad rows above and below
            // stay clear.
            int w = box + 2, h = box + 2 * pad;

            // inset pads the lit square: box 18 gives 18 / 5 = 3, so the square spans pixels 3 to
            // 14. Small boxes still get an inset of at least 2.
            int inset = Mathf.Max(2, box / 5);

            // Point filtering keeps the one-pixel frame sharp when GUI stretches the middle.
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false)

            { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point };

            Color clear = new Color(0f, 0f, 0f, 0f);

            Color frame = new Color(0.45f, 0.37f, 0.26f, 1f);

            Color body = new Color(0.07f, 0.065f, 0.06f, alpha);

            for (int py = 0; py < h; py++)

            {

                for (int px = 0; px < w; px++)

                {

                    // The row inside the square, counted from its first row after the pad.
                    int ry = py - pad;

                    Color c = clear;

                    if (px < box && ry >= 0 && ry < box)

                    {

                        bool edge = px == 0 || px == box - 1 || ry == 0 || ry == box - 1;

                        bool inner = on && px >= inset && px < box - inset

                            && ry >= inset && ry < box - inset;

                        // The frame wins over the lit square, and only the body outside the lit
                        // square takes the faded alpha. The frame and the amber square stay
                        // opaque.
                        c = edge ? frame : (inner ? Amber : body);

                    }

                    t.SetPixel(px, py, c);

                }

            }

            t.Apply();

            return t;

        }



        // one-pixel frame around a solid middle

        static Texture2D Framed(Color inner, Color frame)

        {

            // A 5×5 texture whose outer ring of pixels is the frame and whose 3×3 middle is the
            // fill, meant to be nine-sliced with a border of 2.
            Texture2D t = new Texture2D(5, 5, TextureFormat.RGBA32, false)

            { hideFlags = HideFlags.HideAndDontSave,

              filterMode = FilterMode.Point };

            for (int py = 0; py < 5; py++)

                for (int px = 0; px < 5; px++)

                    t.SetPixel(px, py,

                        px == 0 || py == 0 || px == 4 || py == 4 ? frame : inner);

            t.Apply();

            return t;

        }



        /// <summary>
        /// The focused state reuses the resting texture, and all four states share one text colour.
        /// The on states are left untouched.
        /// </summary>
        static void Set(GUIStyle s, Texture2D normal, Texture2D hov, Texture2D act, Color text)

        {

            s.normal.background = normal;

            s.hover.background = hov;

            s.active.background = act;

            s.focused.background = normal;

            s.normal.textColor = s.hover.textColor =

                s.active.textColor = s.focused.textColor = text;

        }



        // ---------------------------------------------------------- look ---



        public static bool Painted { get; private set; }

        /// <summary>
        /// Holds the theme, the exception type and its message when painting fails, and is cleared
        /// after a successful paint.
        /// </summary>
        public static string LookError { get; private set; }



        /// <summary>
        /// The tones of the default Classic look. UseLook uses it for every theme other than
        /// Nordic.
        /// </summary>
        static readonly Palette ClassicColours = new Palette

        {

            Bg = Hex("#0F0B08"), Panel = Hex("#221A12"), Track = Hex("#070504"),

            Control = Hex("#1A140E"), ControlHover = Hex("#2A2116"),

            ControlHeld = Hex("#0B0806"), SegOn = Hex("#3A2E1A"),

            SegOnHover = Hex("#46371E"), SegHeld = Hex("#120E09"),

            Line = Hex("#4E3F25"), WindowFrame = Hex("#8A7038"),

            TrackFrame = Hex("#5C4B2A"), ControlFrame = Hex("#8A7038"),

            FrameHover = Hex("#D9B25C"), KeyFrame = Hex("#5C4B2A"),

            TitleRule = Hex("#8A7038"), Accent = Hex("#E2B958"),

            AccentHover = Hex("#EBC66E"), AccentHeld = Hex("#C99A3E"),

            Lip = Hex("#8E6A28"), LipHover = Hex("#9C7630"),

            LipHeld = Hex("#7A5A20"), WindowTop = Hex("#D9B25C"),

            Title = Hex("#F1CF7C"), Heading = Hex("#E8C46A"),

            Text = Hex("#EFE4CC"), TextOn = Hex("#F8DC92"),

            TextSeg = Hex("#CDBF9F"), Dim = Hex("#B2A487"),

            OnAccent = Hex("#1A1206"), Red = Hex("#FF8466"),

            RedHover = Hex("#FF9A80"), Green = Hex("#97DB80"),

            WarnBg = Hex("#46120A"), WarnBgHover = Hex("#561A10"),

            WarnText = Hex("#FFB8A4"), HeldKey = Hex("#4A3A1C"),

            ScrollThumb = Hex("#6B5630"), ScrollThumbHover = Hex("#8A7038"),

            DimHex = "#b2a487", DimOnHex = "#cdbf9f"

        };



        /// <summary>
        /// The tones of the Nordic look, used only when the theme is exactly NordicName.
        /// </summary>
        static readonly Palette NordicColours = new Palette

        {

            Bg = Hex("#17191B"), Panel = Hex("#24282C"), Track = Hex("#0E0F11"),

            Control = Hex("#2F3439"), ControlHover = Hex("#394047"),

            ControlHeld = Hex("#23272B"), SegOn = Hex("#41484F"),

            SegOnHover = Hex("#4A525A"), SegHeld = Hex("#262A2E"),

            Line = Hex("#3C434A"), WindowFrame = Hex("#4D545A"),

            TrackFrame = Hex("#4D545A"), ControlFrame = Hex("#535B63"),

            FrameHover = Hex("#6C757D"), KeyFrame = Hex("#4D545A"),

            TitleRule = Hex("#454C52"), Accent = Hex("#F2AE45"),

            AccentHover = Hex("#F8C066"), AccentHeld = Hex("#D9932E"),

            Lip = Hex("#B97A1C"), LipHover = Hex("#C98A26"),

            LipHeld = Hex("#A86C16"), WindowTop = Hex("#F0A83A"),

            Title = Hex("#F2AE45"), Heading = Hex("#F2AE45"),

            Text = Hex("#ECE7DD"), TextOn = Color.white,

            TextSeg = Hex("#C9C8C2"), Dim = Hex("#A8ADB1"),

            OnAccent = Hex("#1B1408"), Red = Hex("#FF7E69"),

            RedHover = Hex("#FF9A88"), Green = Hex("#8FD68A"),

            WarnBg = Hex("#5A2621"), WarnBgHover = Hex("#6A2C26"),

            WarnText = Hex("#FFE3DD"), HeldKey = Hex("#6A4A1A"),

            ScrollThumb = Hex("#5A6269"), ScrollThumbHover = Hex("#7A838B"),

            DimHex = "#a8adb1", DimOnHex = "#c9c8c2"

        };



        // ------------------------------------------------------- palette ---



        static int built = -1;

        /// <summary>
        /// The scale key from the last rebuild, in hundredths.
        /// </summary>
        static int builtScale = -1;

        static int builtOpacity = -1;

        /// <summary>
        /// The scaled small font size. Until Ensure runs it keeps the unscaled 14.
        /// </summary>
        public static int SmallSize { get; private set; } = 14;

        /// <summary>
        /// Upper-cased header texts keyed by their source text, so ToUpperInvariant runs once per
        /// distinct header.
        /// </summary>
        static readonly Dictionary<string, string> capitals = new Dictionary<string, string>();

        /// <summary>
        /// Warning forms of styles made by Armed. Ensure clears it so they are rebuilt from the
        /// current styles.
        /// </summary>
        static readonly Dictionary<GUIStyle, GUIStyle> armedOf = new Dictionary<GUIStyle, GUIStyle>();

        /// <summary>
        /// The flat look shows headers as written. The painted look shows them upper-cased with
        /// invariant culture rules, and null or empty text comes back as it is. The cache is
        /// emptied when it already holds more than 256 entries, so it can reach 257 before
        /// clearing.
        /// </summary>
        public static string HeaderText(string text)

        {

            if (!Painted || string.IsNullOrEmpty(text)) return text;

            if (!capitals.TryGetValue(text, out string upper))

            {

                if (capitals.Count > 256) capitals.Clear();

                capitals[text] = upper = text.ToUpperInvariant();

            }

            return upper;

        }

        // a style as it is, with the warning's words; a painted look also

        // gives it the warning's backgrounds

        public static GUIStyle Armed(GUIStyle style)

        {

            // Before the first Ensure, ButtonWarn is null, so the style comes back unchanged and
            // nothing is cached.
            if (style == null || ButtonWarn == null) return style;

            if (armedOf.TryGetValue(style, out GUIStyle armed)) return armed;

            // The copy keeps the style's size, padding and on states, and changes only the four
            // resting states.
            armed = new GUIStyle(style);

            GUIStyleState[] states =

            {

                armed.normal, armed.hover, armed.active, armed.focused

            };

            GUIStyleState[] warn =

            {

                ButtonWarn.normal, ButtonWarn.hover, ButtonWarn.active,

                ButtonWarn.focused

            };

            for (int i = 0; i < states.Length; i++)

            {

                // The warning's backgrounds are copied only in the painted look. In the flat look
                // only the text turns to the warning colour.
                if (Painted) states[i].background = warn[i].background;

                states[i].textColor = warn[i].textColor;

            }

            return armedOf[style] = armed;

        }



        // whether a style is drawn inside the painted track

        public static bool InTrack(GUIStyle style)

            => Painted && Track?.normal.background != null

            && (style == Tab || style == Chip);



        /// <summary>
        /// Parses the text through Paint's own colour type and copies the four channels into a
        /// Unity Color.
        /// </summary>
        static Color Hex(string hex)

        {

            Paint.Rgba c = Paint.Rgba.Hex(hex);

            return new Color(c.R, c.G, c.B, c.A);

        }



        /// <summary>
        /// Keeps the colour's RGB and sets its alpha outright, rather than multiplying it as Rgba
        /// does.
        /// </summary>
        static Color Alpha(Color c, float a) => new Color(c.r, c.g, c.b, a);



        // a look that failed is not tried again at the same theme, scale

        // and opacity

        static string failedLook;



        // the look's own paint, or the flat styles if painting fails

        static void UseLook(string theme, float scale, float alpha)

        {

            // The key for this attempt: the theme, the scale to three decimals and the alpha to
            // two, such as "Nordic|1.25|0.8".
            string look = $"{theme}|{scale:0.###}|{alpha:0.##}";

            // A look that threw once with this key is not painted again; the flat styles are used
            // at once.
            if (look == failedLook) { UseFlat(); return; }

            try

            {

                // Frees the previous look's textures and skin before painting, so old and new look
                // textures never pile up.
                ReleaseLook();

                PaintLook(theme == NordicName ? NordicColours : ClassicColours,

                    new Painter(scale, alpha));

                // the words are read against the bar they are printed on

                MeterWords = new GUIStyle(SmallLabel) { normal =

                    { textColor = Color.white } };

                // Runs after PaintLook has made TitleShadow, ButtonWarn and MeterWords, so those
                // get the typeface too.
                UseFaces();

                Painted = true;

                LookError = null;

            }

            catch (System.Exception exception)

            {

                // Only the exception's type name and message are kept, not its stack.
                LookError = theme + ": " + exception.GetType().Name + ": "

                    + exception.Message;

                failedLook = look;

                UseFlat();

                // PaintLook may have changed some styles before it threw. Resetting built makes
                // the next Ensure rebuild them flat, and that rebuild then finds failedLook and
                // goes straight to UseFlat.
                built = -1;

            }

        }



        /// <summary>
        /// A copy of the skin that was current during painting, with the look's scrollbars. It is
        /// null in the flat look.
        /// </summary>
        public static UnityEngine.GUISkin Skin { get; private set; }

        public static UnityEngine.Texture2D HeaderMark { get; private set; }

        /// <summary>
        /// Its width also sets the combo box's right padding in LookParts. It is null in the flat
        /// look.
        /// </summary>
        public static UnityEngine.Texture2D FoldArrow { get; private set; }

        public static UnityEngine.GUIStyle TitleShadow { get; private set; }

        public static UnityEngine.GUIStyle MeterTrack { get; private set; }

        public static UnityEngine.GUIStyle MeterFill { get; private set; }

        public static UnityEngine.Texture2D CheckOff { get; private set; }

        public static UnityEngine.Texture2D CheckOffHover { get; private set; }

        public static UnityEngine.Texture2D CheckOn { get; private set; }

        public static UnityEngine.Texture2D CheckOnHover { get; private set; }

        public static UnityEngine.Texture2D Tick { get; private set; }



        /// <summary>
        /// Every texture made by Made goes in here, so ReleaseLook can free the whole look in one
        /// pass.
        /// </summary>
        static readonly List<Texture2D> lookTextures = new List<Texture2D>();



        static void ReleaseLook()

        {

            // Frees the painted textures that the styles still point at. Until a rebuild replaces
            // them, those styles show destroyed textures.
            foreach (Texture2D texture in lookTextures)

                if (texture) Object.Destroy(texture);

            lookTextures.Clear();

            Tick = null;

            CheckOnHover = null;

            CheckOn = null;

            CheckOffHover = null;

            CheckOff = null;

            FoldArrow = null;

            HeaderMark = null;

            // Skin is a copy made with Object.Instantiate, so it is destroyed here like the
            // textures.
            if (Skin) Object.Destroy(Skin);

            Skin = null;

        }



        // the flat styles' colours, used when no look is painted

        static void UseFlat()

        {

            // ReleaseLook destroyed the meter textures, so the meter and shadow styles are cleared
            // below rather than left pointing at them.
            ReleaseLook();

            Painted = false;

            MeterFill = null;

            MeterTrack = null;

            TitleShadow = null;

            MeterWords = SmallLabel;

            // These restore the same values the properties start with, so a failed or flat build
            // looks the same as before any look was painted.
            RuleColor = FlatRule;

            TitleRuleColor = FlatRule;

            TitleRuleThickness = 1.5f;

            EdgeColor = Amber;

            EdgeThickness = 3f;

            Color grip = new Color(1f, 1f, 1f);

            GripHeld = grip;

            GripColor = grip;

            DimHex = "#b3ab99";

            DimOnHex = "#4a3c22";

            MeterGood = new Color(0.55f, 0.85f, 0.45f);

            MeterNear = Amber;

            MeterOver = new Color(1f, 0.45f, 0.35f);

            MeterInfo = new Color(0.70f, 0.67f, 0.60f);

            MeterBack = new Color(0.07f, 0.065f, 0.06f);

            PopupBack = new Color(0.16f, 0.15f, 0.13f);

        }



        // -------------------------------------------------- the names ---



        public const string ClassicName = "Classic";

        public const string NordicName = "Nordic";

        /// <summary>
        /// Ensure checks the theme against this list, and its first entry is the fallback.
        /// </summary>
        public static readonly string[] Names = { ClassicName, NordicName };



        /// <summary>
        /// Paints every texture of the look from one palette, then puts them on the styles Ensure
        /// just built flat. It replaces Track, ButtonWarn and TitleShadow, makes the meter styles
        /// and the scrollbar skin, and sets the line, meter and popup colours from the palette.
        /// </summary>
        private static void PaintLook(Palette c, Painter p)

        {

            float s = p.Scale;

            // One line width, at least one pixel at any scale.
            int lw = p.Line;

            // Nine-slice border widths, never below one pixel: 3 and 4 at scale 1, and still 1 at
            // scale 0.2.
            int b3 = p.P(3f), b4 = p.P(4f);

            int windowSide = p.P(5f), windowTop = p.P(6f);



            // Scales a font size like Ensure's F, never below MinFontSize.
            int Body(float basePx) => Mathf.Max(MinFontSize,

                Mathf.RoundToInt(basePx * s));

            // a control's face inside a frame

            Texture2D Soft(Color fill, Color frame)

                => p.Box(b4, p.Outer(3f), fill, true, frame);

            // a face without a frame

            Texture2D Wash(Color fill) => p.Box(b4, 3f * s, fill, true, null);

            // a face with an accent band along its bottom

            Texture2D Band(Color fill, int band) => p.Box(b4, 3f * s, fill, true, null,

                (q, w, h) => q.Box(0, 0, w, h, 3f * s, Rgba(c.Accent), 15, false,

                    new double[] { 0, h - band, w, h }));

            // a face over a darker lip along its bottom

            Texture2D Slab(Color top, Color lip)

            {

                // At scale 1 the slab is 10×10. The lip fills it, and the face stops P(2) above
                // the bottom, leaving a two-pixel lip showing below it.
                int size = 2 * b4 + 2;

                return Made(Drawn(size, size, q =>

                {

                    q.Box(0, 0, size, size, 3f * s, Rgba(lip), 15, false, null);

                    q.Box(0, 0, size, size - p.P(2f), 3f * s, Rgba(top), 3, false, null);

                }));

            }

            // a key's cap: a frame over a thicker bottom edge

            Texture2D KeyFace(Color frame)

            {

                // At scale 1 a key face is 8 wide and 3 + 4 + 2 = 9 tall. The extra height gives
                // room for the thicker bottom edge.
                int kw = 2 * b3 + 2;

                int kh = b3 + p.P(4f) + 2;

                return Made(Drawn(kw, kh, q =>

                {

                    q.Box(0, 0, kw, kh, 3f * s, Rgba(frame), 15, false, null);

                    // The inner face stops 2·lw above the bottom, so the frame is twice as thick
                    // there. Its fill follows the opacity through Faded.
                    q.Box(lw, lw, kw - lw, kh - 2 * lw, 2f * s, p.Faded(c.Bg), 15, true, null);

                }));

            }

            // the window's lit top edge

            void Cap(Paint q, int w, int h) => q.Box(0, 0, w, h, p.Outer(4f),

                Rgba(c.WindowTop), 15, false, new double[] { 0, 0, w, p.P(3f) });

            // pressed: a shadow along the inside top

            void Pressed(Paint q, int w, int h) => q.Box(lw, lw, w - lw, lw + p.P(2f), 0,

                new Paint.Rgba(0, 0, 0, 0.35f), 15, false, null);

            // a chosen row: an accent band at the left

            void RowMark(Paint q, int w, int h) => q.Box(0, 0, w, h, 3f * s,

                Rgba(c.Accent), 15, false, new double[] { 0, 0, p.P(3f), h });



            // Left and right of windowSide, top of windowTop, bottom of windowSide: at scale 1 a 12×13 texture.
            // Window.border below uses the same four widths so the lit top edge stays in the top
            // slice.
            Texture2D window = p.Box(windowSide, windowTop, windowSide, windowSide, p.Outer(4f),

                c.Bg, true, c.WindowFrame, Cap);

            // The panel face keeps windowSide as its border, matching the wide insets Section gets
            // below.
            Texture2D section = p.Box(windowSide, p.Outer(4f), c.Panel, true, c.Line);

            // The recessed well behind tabs and chips. Its fill fades with opacity, but its frame
            // does not.
            Texture2D well = p.Box(b4, p.Outer(4f), c.Track, true, c.TrackFrame);

            Texture2D control = Soft(c.Control, c.ControlFrame);

            Texture2D controlOn = Soft(c.ControlHover, c.FrameHover);

            Texture2D controlDown = Soft(c.ControlHeld, c.Accent);



            // The held key face, with the inner top shadow drawn over the fill and frame.
            Texture2D down = p.Box(b4, p.Outer(3f), c.HeldKey, true, c.Accent, Pressed);



            Texture2D warn = Soft(c.WarnBg, c.Red);

            Texture2D warnHover = Soft(c.WarnBgHover, c.RedHover);



            Texture2D lip = Slab(c.Accent, c.Lip);

            Texture2D lipHover = Slab(c.AccentHover, c.LipHover);

            Texture2D lipDown = Slab(c.AccentHeld, c.LipHeld);



            Texture2D segment = Wash(c.Control);

            Texture2D segmentHeld = Wash(c.SegHeld);

            // Tabs carry a three-pixel accent band along the bottom when chosen, and chips a
            // two-pixel one.
            Texture2D tabOn = Band(c.SegOn, p.P(3f));

            Texture2D tabOnHover = Band(c.SegOnHover, p.P(3f));

            Texture2D chipOn = Band(c.SegOn, p.P(2f));

            Texture2D chipOnHover = Band(c.SegOnHover, p.P(2f));

            // A chosen row gets an accent band at its left, three pixels wide at scale 1.
            Texture2D itemOn = p.Box(b4, 3f * s, c.SegOn, true, null, RowMark);



            // The text box face is the track colour in three frames: resting, hovered and focused.
            Texture2D fieldBox = Soft(c.Track, c.ControlFrame);

            Texture2D fieldBoxHover = Soft(c.Track, c.FrameHover);

            Texture2D fieldBoxOn = Soft(c.Track, c.Accent);



            Texture2D key = KeyFace(c.KeyFrame);

            Texture2D keyOn = KeyFace(c.FrameHover);



            // The bar is centred in the slider's height. At scale 1 the height is 22 and the bar
            // 6, so it starts at row (22 - 6) / 2 = 8.
            int height = p.R(22f);

            int barH = p.P(6f), barY = (height - barH) / 2;

            // The texture is 2 * b4 + 2 wide, 10 at scale 1, matching the slider's side borders of
            // b4.
            Texture2D slider = Made(Drawn((2 * b4) + 2, height, q =>

            {

                q.Box(0, barY, q.Width, barY + barH,

                    barH / 2f, p.Faded(c.Track), 15, true, null);

                q.Frame(0, barY, q.Width, barY + barH, barH / 2f, lw,

                    Rgba(c.Line));

            }));



            // Thumb faces: resting in the text colour, hovered white in an accent frame, and held
            // in the accent. None of them fade.
            Texture2D grip = p.Box(b3, 3f * s, c.Text, false, null);

            Texture2D gripHover = p.Box(b3, p.Outer(3f), Color.white, false, c.Accent);

            Texture2D gripHeld = p.Box(b3, 3f * s, c.Accent, false, null);



            // The scroll well is P(10) wide and 2 * windowSide + 2 tall, 12 at scale 1, matching
            // the windowSide top and bottom borders given to the scrollbar style below.
            Texture2D scrollWell = p.Pill(p.P(10f), 2 * windowSide + 2, c.Track, true);

            Texture2D scrollGrip = p.Pill(p.P(6f), 2 * b3 + 2, c.ScrollThumb, false);

            Texture2D scrollGripHover = p.Pill(p.P(6f), 2 * b3 + 2, c.ScrollThumbHover, false);

            Texture2D scrollGripHeld = p.Pill(p.P(6f), 2 * b3 + 2, c.Accent, false);

            // Meter textures are 8 wide and 6 tall at scale 1, sliced with b3 at each end so they
            // stretch only in the middle. The fill is white.
            Texture2D meterTrack = p.Pill(2 * b3 + 2, p.P(6f), c.Track, true);

            Texture2D meterFill = p.Pill(2 * b3 + 2, p.P(6f), Color.white, false);



            // A diamond P(8) wide, filled to 0.84 of half its width, in the heading colour.
            HeaderMark = p.Diamond(p.P(8f), 0.84f, c.Heading);

            FoldArrow = p.Arrow(p.P(12f));



            // the check: a box at a fixed size, the tick scaled with it

            int box = p.R(18f);

            // The off box is drawn one pixel (at scale 1) inside the texture, so its frame is not
            // clipped at the edges.
            int m = p.P(1f);

            // Four check faces share one box size, made once for each combination of on and
            // hovered.
            Texture2D Check(bool on, bool hovered)

                => Made(Drawn(box, box, q =>

                {

                    // An on box is a solid accent square; the tick is a separate texture meant to
                    // be drawn over it.
                    if (on)

                    {

                        q.Box(0, 0, box, box, 3f * s,

                            Rgba(hovered ? c.AccentHover : c.Accent), 15, false, null);

                        return;

                    }

                    q.Box(m, m, box - m, box - m, p.Outer(3f), p.Faded(c.Track), 15, true, null);

                    q.Frame(m, m, box - m, box - m, p.Outer(3f), lw,

                        Rgba(hovered ? c.Accent : c.FrameHover));

                }));



            CheckOff = Check(false, false);

            CheckOffHover = Check(false, true);

            CheckOn = Check(true, false);

            CheckOnHover = Check(true, true);

            // the mark scales with the box's own 18

            double k = box / 18.0;

            // At scale 1.5 the box is 27 and k is 1.5, so the first point of the tick goes from
            // (4.5, 9.5) to (6.75, 14.25).
            Tick = Made(Drawn(box, box, q =>

                q.Line(new double[] { 4.5 * k, 9.5 * k, 7.5 * k, 12.5 * k, 13.5 * k, 5.5 * k },

                    2.2 * k, Rgba(c.OnAccent))));



            // ---------------------------------------------------------- skin ---



            RectOffset edge = Insets(b4, b4, b4, b4);

            RectOffset wide = Insets(windowSide, windowSide, windowSide, windowSide);



            Window.normal.background = window;

            Window.onNormal.background = window;

            Window.focused.background = window;

            Window.onFocused.background = window;

            Window.hover.background = window;

            Window.onHover.background = window;

            // Insets takes its widths as left, top, right, bottom, so here only the top slice uses
            // windowTop.
            Window.border = Insets(windowSide, windowTop, windowSide, windowSide);

            TextAll(Window, c.Title);

            TitleName.normal.textColor = c.Title;

            TitleVersion.normal.textColor = Alpha(c.Title, 0.65f);

            // the title's words are drawn twice, over this shadow

            TitleShadow = new GUIStyle(TitleName);

            TitleShadow.normal.textColor = Color.black;

            TitleArea.normal.textColor = c.Text;

            TitleAreaOver.normal.textColor = c.Red;



            // the recessed track tabs and chips sit in

            Track = new GUIStyle()

            { padding = p.Off(2, 2, 2, 2), margin = p.Off(0, 0, 0, 0), border = edge };

            Track.normal.background = well;



            foreach (GUIStyle seg in new[] { Tab, Chip })

            {

                // A null resting background lets the well show through behind a tab at rest; only
                // hover and press draw a face. The focused state follows the resting one and is
                // empty too.
                Look(seg, null, hov: segment, act: segmentHeld, c.TextSeg, edge);

                seg.hover.textColor = seg.active.textColor = c.Text;

                seg.margin = p.Off(2, 2, 0, 0);

            }

            // Tabs take the palette's font size and an extra bottom padding for the accent band, 4
            // on top and 6 below at scale 1.
            On(Tab, on: tabOn, onHover: tabOnHover, c.TextOn);

            Tab.fontSize = Body(16f);

            Tab.padding = p.Off(10, 10, 4, 6);

            On(Chip, on: chipOn, onHover: chipOnHover, c.TextOn);

            Chip.padding = p.Off(8, 8, 2, 4);



            Section.normal.background = section;

            Section.border = wide;

            Section.margin = p.Off(0, 0, 4, 8);



            Header.fontSize = Body(15f);

            Header.padding = p.Off(14, 0, 0, 0);

            Header.margin = p.Off(0, 0, 16, 4);

            Header.normal.textColor = c.Heading;

            SubHeader.margin = p.Off(0, 0, 4, 2);

            SubHeader.normal.textColor = c.Heading;

            Lead.normal.textColor = c.Heading;

            Fold.margin = FoldOn.margin = p.Off(0, 0, 12, 4);

            Fold.normal.textColor = c.Text;

            Fold.hover.textColor = c.Accent;

            // The open fold header uses the chosen-tab face in every state, and turns only its
            // text accent on hover.
            Look(FoldOn, tabOn, tabOn, tabOn, c.TextOn, edge);

            FoldOn.hover.textColor = c.Accent;

            Fold.padding = FoldOn.padding = p.Off(26, 6, 4, 9);

            Fold.fontSize = FoldOn.fontSize = Body(18f);

            Label.normal.textColor = CheckText.normal.textColor =

                ListEmpty.normal.textColor = ViewText.normal.textColor = c.Text;

            CheckText.hover.textColor = CheckText.active.textColor = c.Accent;

            foreach (GUIStyle dim in new[] { Small, SideNote, SmallLabel,

                BoxText, ViewEmpty })

                dim.normal.textColor = c.Dim;

            Warn.normal.textColor = c.Red;

            Good.normal.textColor = c.Green;

            Notice.normal.textColor = c.Heading;

            // The note styles share the section's face and wide border, so a note reads as a small
            // panel.
            foreach (GUIStyle note in new[] { ViewEmpty, ViewText })

            {

                note.normal.background = section;

                note.border = wide;

            }



            // The plain buttons share the framed control faces: resting, hovered with a brighter
            // frame, and held with an accent frame.
            foreach (GUIStyle b in new[] { Button, ButtonLess,

                SmallButton })

                Look(b, control, hov: controlOn, act: controlDown,

                    c.Text, border: edge);

            Look(ButtonDown, down, down, down, c.TextOn, border: edge);

            // Made anew from the painted Button, so it keeps Button's size, border and padding,
            // then takes the warning faces. Armed reads it after this, since Ensure cleared the
            // armed cache before the look ran.
            ButtonWarn = new GUIStyle(Button);

            Look(ButtonWarn, warn, warnHover, warn, c.WarnText, border: edge);



            // Every accent button uses the same lip slabs and dark text, whatever its size.
            foreach (GUIStyle go in new[] { Next, NextLess,

                ButtonGo, SmallGo })

                Look(go, lip, hov: lipHover, act: lipDown,

                    c.OnAccent, border: edge);

            // The bottom padding is two pixels larger than the top at scale 1, the height of the
            // lip the slab draws under its face.
            Next.padding = p.Off(10, 10, 5, 7);

            NextLess.padding = p.Off(9, 9, 4, 6);

            ButtonGo.fontStyle = FontStyle.Bold;

            SmallGo.padding = p.Off(8, 8, 2, 4);



            // list rows lie flat on the panel, marked when chosen

            foreach (GUIStyle item in new[] { Item, ItemRich })

            {

                // Rows have no resting background, so they lie on the panel. Both their on and
                // on-hover states show the row mark.
                Look(item, null, hov: segment, act: segmentHeld, c.Text, edge);

                On(item, on: itemOn, onHover: itemOn, c.TextOn);

                item.padding = p.Off(12, 10, 6, 6);

            }



            // text box: recessed into the panel

            foreach (GUIStyle input in new[] { Field, Area })

            {

                // Pressing a text box keeps the resting face; only focus switches to the accent
                // frame.
                Look(input, fieldBox, hov: fieldBoxHover, fieldBox, c.Text, edge);

                input.focused.background = fieldBoxOn;

                input.padding = p.Off(7, 7, 4, 4);

            }



            // The painted look clears every toggle background, so the toggle draws only its text.
            // Its left padding still leaves room for a box, and the Check textures and Tick are
            // the pictures made for one.
            foreach (GUIStyleState state in new[] { Toggle.normal, Toggle.hover,

                         Toggle.active, Toggle.focused,

                         Toggle.onNormal, Toggle.onHover, Toggle.onActive,

                         Toggle.onFocused })

                state.background = null;

            // Every toggle state, on or off, shares one text colour.
            TextAll(Toggle, c.Text);



            Slider.normal.background = Slider.hover.background = Slider.active.background

                = Slider.focused.background = slider;

            // Insets reorders its arguments for RectOffset, so this is b4 at the left and right
            // and none above or below. Only the bar's ends keep their shape when it stretches.
            Slider.border = Insets(b4, 0, b4, 0);

            // The side padding is kept as the flat build left it, while top and bottom shrink to
            // one pixel at scale 1.
            Slider.padding = new RectOffset(Slider.padding.left, Slider.padding.right,

                p.R(1f), p.R(1f));

            Thumb.focused.background = grip;

            Thumb.normal.background = grip;

            Thumb.hover.background = gripHover;

            Thumb.active.background = gripHeld;

            // The thumb grows narrower and shorter than the flat one, 12 by 20 at scale 1.
            Thumb.border = Insets(b3, b3, b3, b3);

            Thumb.fixedWidth = p.R(12f);

            Thumb.fixedHeight = p.R(20f);



            // Keys have a thicker bottom slice, P(4), matching the doubled bottom edge KeyFace
            // draws.
            Look(KeyCap, keyOn, keyOn, keyOn, c.Heading,

                Insets(b3, b3, b3, p.P(4f)));

            Look(KeyHint, key, key, key, c.Dim,

                Insets(b3, b3, b3, p.P(4f)));



            // Both meter styles slice b3 at each end only, so a bar of any length keeps round
            // ends.
            MeterTrack = new GUIStyle

            { border = Insets(b3, 0, b3, 0) };

            MeterTrack.normal.background = meterTrack;

            MeterFill = new GUIStyle

            { border = Insets(b3, 0, b3, 0) };

            MeterFill.normal.background = meterFill;



            // The scrollbar keeps its corners in the top and bottom windowSide slices, so a long
            // bar stretches only its middle.
            GUIStyle scroll = new GUIStyle(GUI.skin.verticalScrollbar)

            {

                fixedWidth = p.P(10f),

                padding = p.Off(2, 2, 2, 2),

                border = Insets(0, windowSide, 0, windowSide),

                margin = p.Off(4, 0, 0, 0)

            };

            scroll.normal.background = scroll.hover.background = scroll.active.background

                = scroll.focused.background = scrollWell;

            // A fixed width of zero lets the thumb take the scrollbar's width inside its padding.
            GUIStyle scrollThumb = new GUIStyle(GUI.skin.verticalScrollbarThumb)

            {

                fixedWidth = 0,

                border = Insets(0, b3, 0, b3),

                padding = new RectOffset(0, 0, b3, b3)

            };

            scrollThumb.focused.background = scrollGrip;

            scrollThumb.normal.background = scrollGrip;

            scrollThumb.hover.background = scrollGripHover;

            scrollThumb.active.background = scrollGripHeld;



            // a copy of the current skin with the look's scrollbar

            Skin = Object.Instantiate(GUI.skin);

            Skin.hideFlags = HideFlags.HideAndDontSave;

            Skin.verticalScrollbar = scroll;

            Skin.verticalScrollbarThumb = scrollThumb;

            // Switch the line, edge, grip, dim and meter colours from the flat values UseFlat sets
            // to the palette's.
            RuleColor = c.Line;

            TitleRuleColor = c.TitleRule;

            TitleRuleThickness = 1f;

            EdgeColor = c.Accent;

            EdgeThickness = 2f;

            GripColor = c.FrameHover;

            GripHeld = c.Accent;

            DimHex = c.DimHex;

            DimOnHex = c.DimOnHex;

            MeterGood = c.Green;

            MeterNear = c.Accent;

            MeterOver = c.Red;

            MeterInfo = c.Dim;

            MeterBack = c.Track;

            // The popup background is the panel colour at full alpha, whatever the opacity.
            PopupBack = Alpha(c.Panel, 1f);

        }



        // ------------------------------------------------- look helpers ---



        static RectOffset Insets(int l, int t, int r, int b)

            => new RectOffset(l, r, t, b);



        // one finish on the resting, hovered, held and focused states

        static void Look(GUIStyle s, Texture2D normal, Texture2D hov,

                         Texture2D act, Color text, RectOffset border)

        {

            // Unlike Set, this also sets the nine-slice border, unless that border is null. The on
            // states are left untouched.
            s.normal.background = normal;

            s.hover.background = hov;

            s.active.background = act;

            s.focused.background = normal;

            s.normal.textColor = s.hover.textColor

                = s.active.textColor = s.focused.textColor = text;

            if (border != null) s.border = border;

        }



        // all the "on" states

        static void On(GUIStyle s, Texture2D on, Texture2D onHover,

                       Color text)

        {

            // The resting, held and focused on states share one texture, while hover has its own.
            // All four on states share one text colour.
            s.onNormal.background = s.onActive.background = s.onFocused.background = on;

            s.onHover.background = onHover;

            s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = s.onFocused.textColor

                = text;

        }



        // every state's text in one colour

        static void TextAll(GUIStyle s, Color c)

        {

            // Sets the text colour on all eight states, on and off.
            foreach (GUIStyleState state in new[] { s.normal, s.hover, s.active,

                         s.focused, s.onNormal, s.onHover, s.onActive, s.onFocused })

                state.textColor = c;

        }



        // the game's typeface, looked up once, put on every style

        static void UseFaces()

        {

            // A font counts only if it is dynamic. Its name is compared with spaces removed and in
            // lower case. The regular-named font always wins, while the bare family name is taken
            // only if no regular face is set yet.
            if (!facesLooked)

            {

                facesLooked = true;

                foreach (Font font in Resources.FindObjectsOfTypeAll<Font>())

                {

                    if (!font || !font.dynamic) continue;

                    string name = font.name.Replace(" ", "").ToLowerInvariant();

                    if (name == "averiaseriflibre-regular"

                        || name == "averiaseriflibre" && face == null)

                        face = font;

                    else if (name == "averiaseriflibre-bold")

                        faceBold = font;

                }

            }

            // If neither face was found, every style keeps the skin's font.
            if (!face && !faceBold) return;

            foreach (GUIStyle style in AllStyles())

            {

                if (style == null) continue;

                // A bold style gets the bold face and loses its bold flag, since the face itself
                // is bold; BoldAndItalic becomes Italic. If no bold face was found, a bold style
                // takes the regular face and keeps its bold flag.
                if ((style.fontStyle == FontStyle.Bold

                        || style.fontStyle == FontStyle.BoldAndItalic) && faceBold)

                {

                    style.font = faceBold;

                    style.fontStyle = style.fontStyle == FontStyle.BoldAndItalic

                        ? FontStyle.Italic : FontStyle.Normal;

                }

                else if (face)

                {

                    style.font = face;

                }

            }

        }



        // what the picker shows as the faces in use

        public static string Faces

            => !Painted ? "the skin's"

                : (face ? face.name : "none") + " / " + (faceBold ? faceBold.name : "none");



        /// <summary>
        /// Lists the styles that draw text and exist when UseFaces runs. The styles LookParts makes
        /// later copy theirs, and those without text are left out. A null entry is skipped by
        /// UseFaces.
        /// </summary>
        static IEnumerable<GUIStyle> AllStyles()

            => new[] { Window, Section, Header, Label, Small, Warn, Good, Notice,

                Button, Next, Tab, Field, Area, Item, ItemRich, BoxText, TitleName,

                TitleVersion, TitleArea, TitleAreaOver, Chip, SmallLabel, Fold,

                FoldOn, ViewEmpty, ViewText, SideNote, SubHeader, ListEmpty,

                CheckText, ButtonDown, ButtonGap, KeyCap, KeyHint, SmallButton,

                ButtonLess, NextLess, ButtonGo, SmallGo, Toggle, ButtonWarn, Lead,

                TitleShadow, MeterWords };



        /// <summary>
        /// Runs the drawing on a new canvas and returns it, for Made to turn into a texture.
        /// </summary>
        static Paint Drawn(int w, int h, System.Action<Paint> draw)

        {

            Paint paint = new Paint(w, h);

            draw(paint);

            return paint;

        }



        /// <summary>
        /// Multiplies the colour's own alpha by a rather than replacing it, so a half-clear colour
        /// at a = 0.5 ends at a quarter.
        /// </summary>
        static Paint.Rgba Rgba(Color c, float a = 1f)

            => new Paint.Rgba(c.r, c.g, c.b, c.a * a);



        // a painted picture as a texture, freed with the look

        static Texture2D Made(Paint p)

        {

            // Clamped wrapping stops the edge pixels of a sliced texture from bleeding in from the
            // opposite side.
            Texture2D t = new Texture2D(p.Width, p.Height, TextureFormat.RGBA32, false)

            {

                hideFlags = HideFlags.HideAndDontSave,

                filterMode = FilterMode.Point,

                wrapMode = TextureWrapMode.Clamp

            };

            Color[] pixels = new Color[p.Width * p.Height];

            for (int y = 0; y < p.Height; y++)

            {

                for (int x = 0; x < p.Width; x++)

                {

                    Paint.Rgba e = p.Get(x, y);

                    // Paint counts rows from the top and Unity from the bottom, so rows are
                    // flipped: with a height of 10, Paint's row 0 becomes texture row 9.
                    pixels[(p.Height - 1 - y) * p.Width + x] = new Color(e.R, e.G, e.B, e.A);

                }

            }

            t.SetPixels(pixels);

            t.Apply();

            // Registered so ReleaseLook frees it with the rest of the look.
            lookTextures.Add(t);

            return t;

        }



        static readonly System.Collections.Generic.Dictionary<

            GUIStyle, System.Collections.Generic.Dictionary<string, FitMemo>>

            fits = new System.Collections.Generic.Dictionary<

                GUIStyle, System.Collections.Generic.Dictionary<string, FitMemo>>();

        /// <summary>
        /// The most texts one style's memo holds before it is emptied.
        /// </summary>
        const int FitMemoCap = 512;



        // the style picked for the same words at the same width

        sealed class FitMemo

        {

            /// <summary>
            /// The width in half pixels, rounded, as Fitted computes it.
            /// </summary>
            public int Width;

            public GUIStyle Style;

        }



        // the tones a look derives every texture and colour from

        sealed class Palette

        {

            /// <summary>
            /// Every tone a look uses. Both palettes set all of them.
            /// </summary>
            public Color Bg, Panel, Track, Control, ControlHover, ControlHeld,

                SegOn, SegOnHover, SegHeld, Line, WindowFrame, TrackFrame,

                ControlFrame, FrameHover, KeyFrame, TitleRule, Accent,

                AccentHover, AccentHeld, Lip, LipHover, LipHeld, WindowTop,

                Title, Heading, Text, TextOn, TextSeg, Dim, OnAccent, Red,

                RedHover, Green, WarnBg, WarnBgHover, WarnText, HeldKey,

                ScrollThumb, ScrollThumbHover;

            /// <summary>
            /// The dim colours as hex text, copied straight into the DimHex and DimOnHex
            /// properties.
            /// </summary>
            public string DimHex, DimOnHex;

        }



        // draws the look's textures at a scale and opacity

        sealed class Painter

        {

            /// <summary>
            /// Holds the scale and opacity of one paint, and turns base sizes into pixels.
            /// </summary>
            public readonly float Scale;

            public readonly float Opacity;

            public readonly int Line;



            /// <summary>
            /// The line width is set last, because P reads Scale.
            /// </summary>
            public Painter(float scale, float opacity)

            {

                Scale = scale;

                Opacity = opacity;

                Line = P(1f);

            }



            // scaled, never below one pixel

            public int P(float x) => Mathf.Max(1, Mathf.RoundToInt(x * Scale));



            /// <summary>
            /// Like P, but with no floor: at scale 0.4, R(1) is 0 while P(1) is 1.
            /// </summary>
            public int R(float x) => Mathf.RoundToInt(x * Scale);



            /// <summary>
            /// Takes left, right, top, bottom in RectOffset's order and scales each with R, so a
            /// side can reach zero.
            /// </summary>
            public RectOffset Off(float l, float r, float t, float b)

                => new RectOffset(R(l), R(r), R(t), R(b));



            /// <summary>
            /// Adds half a line width to the scaled radius: at scale 1 with one-pixel lines,
            /// Outer(3) is 3.5.
            /// </summary>
            public float Outer(float radius) => radius * Scale + Line / 2f;



            /// <summary>
            /// Multiplies the colour's own alpha by the opacity; only fills drawn with faded set
            /// fade.
            /// </summary>
            public Paint.Rgba Faded(Color c) => Theme.Rgba(c, Opacity);



            /// <summary>
            /// The texture is the four borders plus a two-pixel middle: borders of 5, 6, 5 and 5
            /// make 12×13.
            /// </summary>
            public Texture2D Box(int bl, int bt, int br, int bb, float r, Color fill,

                bool faded, Color? frame, System.Action<Paint, int, int> more = null)

            {

                int w = bl + br + 2;

                int h = bt + bb + 2;

                Paint q = new Paint(w, h);

                // Only a faded fill follows the opacity; the frame keeps its own alpha.
                q.Box(0, 0, w, h, r, faded ? Faded(fill) : Theme.Rgba(fill), 15, true, null);

                if (frame.HasValue)

                    q.Frame(0, 0, w, h, r, Line, Theme.Rgba(frame.Value));

                // Any extra drawing goes on last, over the fill and frame.
                more?.Invoke(q, w, h);

                return Theme.Made(q);

            }



            /// <summary>
            /// The same border on all four sides.
            /// </summary>
            public Texture2D Box(int b, float r, Color fill, bool faded, Color? frame,

                System.Action<Paint, int, int> more = null)

                => Box(b, b, b, b, r, fill, faded, frame, more);



            /// <summary>
            /// The corner radius is half the shorter side, so the ends are fully round.
            /// </summary>
            public Texture2D Pill(int w, int h, Color c, bool faded)

                => Theme.Made(Theme.Drawn(w, h, q =>

                    q.Box(0, 0, w, h, System.Math.Min(w, h) / 2f,

                        faded ? Faded(c) : Theme.Rgba(c), 15, true, null)));



            /// <summary>
            /// Centred in an n × n square, reaching share of the half-width from the centre.
            /// </summary>
            public Texture2D Diamond(int n, float share, Color c)

                => Theme.Made(Theme.Drawn(n, n, q =>

                    q.Diamond(n / 2f, n / 2f, n / 2f * share, Theme.Rgba(c))));



            /// <summary>
            /// A white triangle pointing right, inside an n × n square.
            /// </summary>
            public Texture2D Arrow(int n)

            {

                Texture2D arrow = Theme.Made(Theme.Drawn(n, n, q =>

                    q.Triangle(0.3 * n, 0.16 * n, 0.3 * n, 0.84 * n, 0.82 * n, 0.5 * n,

                        Theme.Rgba(Color.white))));

                // Unlike the other painted textures, the arrow is smoothed when scaled.
                arrow.filterMode = FilterMode.Bilinear;

                return arrow;

            }

        }



        /// <summary>
        /// These start at the flat look's values, so the colours are usable before the first
        /// Ensure. UseFlat and PaintLook overwrite them.
        /// </summary>
        public static Color RuleColor { get; private set; }

            = FlatRule;

        public static Color TitleRuleColor { get; private set; }

            = FlatRule;

        public static float TitleRuleThickness { get; private set; } = 1.5f;

        public static Color EdgeColor { get; private set; }

            = Amber;

        public static float EdgeThickness { get; private set; } = 3f;

        public static Color GripColor { get; private set; } = new Color(1f, 1f, 1f);

        public static Color GripHeld { get; private set; } = new Color(1f, 1f, 1f);

        /// <summary>
        /// The dim colours as hex text rather than Color values. The painted look takes them from
        /// its palette.
        /// </summary>
        public static string DimHex { get; private set; } = "#b3ab99";

        public static string DimOnHex { get; private set; } = "#4a3c22";

        // a meter's reading colours

        public static Color MeterGood { get; private set; }

            = new Color(0.55f, 0.85f, 0.45f);

        /// <summary>
        /// The meter colours start as the flat Good, amber, Warn and Small text colours. The
        /// painted look replaces them with the palette's green, accent, red and dim.
        /// </summary>
        public static Color MeterNear { get; private set; }

            = Amber;

        public static Color MeterOver { get; private set; }

            = new Color(1f, 0.45f, 0.35f);

        public static Color MeterInfo { get; private set; }

            = new Color(0.70f, 0.67f, 0.60f);

        public static Color MeterBack { get; private set; }

            = new Color(0.07f, 0.065f, 0.06f);

        // what a pop-up pane's own surface is

        public static Color PopupBack { get; private set; }

            = new Color(0.16f, 0.15f, 0.13f);

    }

}
