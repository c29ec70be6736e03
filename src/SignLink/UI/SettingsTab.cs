/*
 * Draws the settings page as immediate-mode GUI, with Body re-run on every GUI event and reading
 * PluginConfig on each pass. Most edits are handed to Window.Later rather than written into config
 * during the pass. Opacity, window size and play distance are held as pending values: they are
 * written once nothing has focus and Widgets.StillFor(0.5f) reports true, or when the tab closes
 * through OnClose, KeepSize or Reset. Hotkey capture is a static CapturingKey flag, and while it
 * is set Body calls Capture to read the next key press. The preview and capture state is static,
 * so it is shared by every instance and readable from outside the tab.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using CynoVex.Kit;
using UnityEngine;

namespace SignLink.UI
{
    internal sealed class SettingsTab : Tab
    {
        /// <summary>
        /// Set when the play-distance field has been edited but the new value is not yet in
        /// PluginConfig.PlayDistance.
        /// </summary>
        private bool distanceDirty;
        /// <summary>
        /// NaN means no pending distance is loaded; Body then fills it from config, and OnClose and
        /// Reset put NaN back.
        /// </summary>
        private float distance = float.NaN;
        public SettingsTab(SignLinkWindow w)
            : base(w)
        {
        }

        public override string Title
        {
            get
            {
                return Lang.T("Settings");
            }
        }

        /// <summary>
        /// Null means no pending opacity; otherwise this value is shown in place of
        /// PluginConfig.MenuOpacity until it is committed.
        /// </summary>
        public static float? PreviewOpacity
        {
            get;
            private set;
        }

        public static float? PreviewWidth
        {
            get;
            private set;
        }

        public static float? PreviewHeight
        {
            get;
            private set;
        }
        /// <summary>
        /// A width of zero or less is stored as 0, the same value the Default size button writes to
        /// MenuWidth; for example, -5 gives 0. Height is always clamped to the
        /// HeightLeast..HeightMost range.
        /// </summary>
        public static void Resize(float width, float height)
        {
            PreviewWidth = width <= 0f ? 0f : WindowSizing.Clamp(width, WindowSizing.WidthLeast, WindowSizing.WidthMost);
            PreviewHeight = WindowSizing.Clamp(height, WindowSizing.HeightLeast, WindowSizing.HeightMost);
        }
        /// <summary>
        /// Writes any pending size to config, clamping it again, then clears both previews. A
        /// positive width is clamped, and anything else is written as 0.
        /// </summary>
        public static void KeepSize()
        {
            if (PreviewWidth.HasValue)
            {
                PluginConfig.MenuWidth.Value = PreviewWidth.Value > 0f
                    ? WindowSizing.Clamp(PreviewWidth.Value, WindowSizing.WidthLeast, WindowSizing.WidthMost) : 0f;
            }
            if (PreviewHeight.HasValue)
            {
                PluginConfig.MenuHeight.Value = WindowSizing.Clamp(PreviewHeight.Value, WindowSizing.HeightLeast, WindowSizing.HeightMost);
            }
            PreviewWidth = PreviewHeight = null;
        }

        /// <summary>
        /// Index-aligned with GifMemoryMB: entry i is the label for GifMemoryMB[i].
        /// </summary>
        private static readonly string[] GifMemoryNames = { "256 MB", "512 MB", "1024 MB" };
        private static readonly int[] GifMemoryMB = { 256, 512, 1024 };
        private static readonly ChoiceNames GifQualityNames = new ChoiceNames("Full", "Saver");
        /// <summary>
        /// Built on the first call only; later calls return this cached array whatever scales array
        /// they are given.
        /// </summary>
        private static string[] scaleNames;

        private static string[] ScaleNames(float[] scales)
        {
            // Each scale is formatted with up to two decimals, so 1 gives "1x", 1.5 gives "1.5x"
            // and 1.25 gives "1.25x".
            return scaleNames ?? (scaleNames = Array.ConvertAll(scales, x => string.Format("{0:0.##}x", x)));
        }

        /// <summary>
        /// While true, Body calls Capture so that the next key press becomes the menu hotkey.
        /// </summary>
        public static bool CapturingKey
        {
            get;
            private set;
        }

        public static void StopCapture()
        {
            CapturingKey = false;
        }
        /// <summary>
        /// Pressing one of these alone is ignored, so holding a modifier does not end capture
        /// before the main key arrives.
        /// </summary>
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.LeftAlt, KeyCode.RightAlt,
            KeyCode.LeftCommand, KeyCode.RightCommand,
            KeyCode.LeftWindows, KeyCode.RightWindows
        };

        /// <summary>
        /// Reads the current GUI event and, when it is a usable key press, sets
        /// PluginConfig.MenuKey through a deferred action that also ends capture.
        /// </summary>
        private void Capture()
        {
            Event e = Event.current;
            // Non-key events, KeyDown events with no key code, and bare modifiers leave capture
            // running.
            if (e.type != EventType.KeyDown || e.keyCode == KeyCode.None || Array.IndexOf(ModifierKeys, e.keyCode) >= 0)
            {
                return;
            }
            // Escape ends capture and leaves the old hotkey in place, and the event is consumed so
            // nothing else reacts to it.
            if (e.keyCode == KeyCode.Escape)
            {
                Window.Later(() => StopCapture());
                e.Use();
                return;
            }
            // Modifiers are recorded from the event flags as the left-side key codes, whichever
            // side was pressed; Command and Windows are not recorded.
            var mods = new List<KeyCode>();
            if (e.control)
            {
                mods.Add(KeyCode.LeftControl);
            }
            if (e.shift)
            {
                mods.Add(KeyCode.LeftShift);
            }
            if (e.alt)
            {
                mods.Add(KeyCode.LeftAlt);
            }
            // The key and modifier list are read now, so the deferred write uses the values from
            // this event.
            KeyCode main = e.keyCode;
            Window.Later(() =>
            {
                PluginConfig.MenuKey.Value = new KeyboardShortcut(main, mods.ToArray());
                CapturingKey = false;
            });
            e.Use();
        }
        private static string[] langNames;
        private static string[] langChoices;
        private static string langNamesIn;
        /// <summary>
        /// Returns the display names of Lang.Choices, rebuilding them only when the choices array
        /// instance or the current language changes.
        /// </summary>
        private static string[] LanguageNames()
        {
            string[] all = Lang.Choices;
            string now = Lang.Current;
            if (langNames == null || all != langChoices || now != langNamesIn)
            {
                langChoices = all;
                langNamesIn = now;
                langNames = Array.ConvertAll(all, n => Lang.Name(n));
            }
            return langNames;
        }

        private static readonly ChoiceNames ThemeNames = new ChoiceNames("Classic", "Nordic");

        /// <summary>
        /// Returns the index of the entry closest to v, and 0 for an empty array. Because the
        /// comparison is strict, ties keep the earlier index: for {1, 1.5, 2} and v = 1.25, both 1
        /// and 1.5 are 0.25 away, so 0 is returned.
        /// </summary>
        private static int Nearest(float[] values, float v)
        {
            int best = 0;
            for (int i = 1; i < values.Length; i++)
            {
                if (Math.Abs(values[i] - v) < Math.Abs(values[best] - v))
                {
                    best = i;
                }
            }
            return best;
        }
        /// <summary>
        /// Flushes all pending values when the tab closes: opacity clamped to 0.5..1, the window
        /// size through KeepSize, and the distance only when it is dirty and differs from config by
        /// more than 0.001. It then clears the pending state and stops capture.
        /// </summary>
        public override void OnClose()
        {
            if (PreviewOpacity.HasValue)
            {
                PluginConfig.MenuOpacity.Value = Mathf.Clamp(PreviewOpacity.Value, 0.5f, 1f);
            }
            PreviewOpacity = null;
            KeepSize();
            if (distanceDirty && !float.IsNaN(distance)
                && Math.Abs(distance - PluginConfig.PlayDistance.Value) > 0.001f)
            {
                PluginConfig.PlayDistance.Value = distance;
            }
            distanceDirty = false;
            distance = float.NaN;
            StopCapture();
        }

        public override void Body()
        {
            Widgets.Header(Lang.T("Window"), "Shift+wheel");
            using (Widgets.Vertical(Theme.Section))
            {
                bool on = GUI.enabled;
                // A stored language not found in Lang.Choices is shown as the first entry.
                int li = Math.Max(0, Array.IndexOf(Lang.Choices, PluginConfig.MenuLanguage.Value));
                int lp = Widgets.DropChoice(Lang.T("Language"), "set.language", li, LanguageNames(), 240f);
                if (lp != li && lp >= 0)
                {
                    Window.Later(() => PluginConfig.MenuLanguage.Value = Lang.Choices[lp]);
                }
                // An unknown theme name is likewise shown as the first entry.
                int ti = Array.IndexOf(Theme.Names, PluginConfig.MenuTheme.Value);
                if (ti < 0)
                {
                    ti = 0;
                }
                int tp = Widgets.DropChoice(Lang.T("Theme"), "set.theme", ti, ThemeNames.Shown, 240f);
                if (tp != ti)
                {
                    Window.Later(() => PluginConfig.MenuTheme.Value = Theme.Names[tp]);
                }
                float[] scales = SignLinkWindow.Scales;
                // The stored scale is mapped to the nearest listed scale, so a value that is not
                // in the list still selects an entry.
                int i = Nearest(scales, PluginConfig.MenuScale.Value);
                int pick = Widgets.DropChoice(Lang.T("Text size"), "set.scale", i, ScaleNames(scales), 240f);
                if (pick != i)
                {
                    Window.Later(() => PluginConfig.MenuScale.Value = scales[pick]);
                }
                float opacity = PreviewOpacity.HasValue ? PreviewOpacity.Value : PluginConfig.MenuOpacity.Value;
                // The field works in whole percent from 50 to 100 in steps of 5. For example, 0.85
                // is shown as 85, and a pick of 90 returns 0.9.
                float newOpacity = Widgets.Number("set.opacity", Lang.T("Opacity"),
                    Mathf.Round(opacity * 100f), 50f, 100f, 5f, "%", "0") / 100f;
                // The small tolerance keeps rounding from creating a pending value when nothing
                // was changed.
                if (Mathf.Abs(newOpacity - opacity) > 0.0005f)
                {
                    PreviewOpacity = newOpacity;
                }
                // The pending opacity is committed only on Repaint, with no hot or keyboard
                // control, once Widgets.StillFor(0.5f) holds, so the config is not written on
                // every step of a drag.
                if (Event.current.type == EventType.Repaint
                    && PreviewOpacity.HasValue
                    && GUIUtility.hotControl == 0 && GUIUtility.keyboardControl == 0
                    && Widgets.StillFor(0.5f))
                {
                    PluginConfig.MenuOpacity.Value = Mathf.Clamp(PreviewOpacity.Value, 0.5f, 1f);
                    PreviewOpacity = null;
                }

                float width = PreviewWidth ?? PluginConfig.MenuWidth.Value;
                float height = PreviewHeight ?? PluginConfig.MenuHeight.Value;
                // Default size is enabled only when width is set (0 means unset) or height differs
                // from its config default.
                bool changed = width > 0f || Mathf.Abs(height - (float)PluginConfig.MenuHeight.DefaultValue) > 0.001f;
                Vector2 size = Window.Size;
                using (Widgets.Horizontal())
                {
                    GUILayout.Label(Lang.T("Window size"), Theme.Label, Widgets.W(Widgets.LabelW));
                    GUILayout.Label(string.Format("{0:0} x {1:0} px", size.x, size.y), Theme.Label, GUILayout.ExpandWidth(false));
                    GUILayout.FlexibleSpace();
                    // GUI.enabled is narrowed just for this button and restored right after, so
                    // controls drawn later keep the section's original state.
                    GUI.enabled = on && changed;
                    if (Widgets.Button(Lang.T("Default size"), Theme.Button, Widgets.W(150f)))
                    {
                        Window.Later(() =>
                        {
                            PreviewHeight = PreviewWidth = null;
                            PluginConfig.MenuWidth.Value = 0f;
                            PluginConfig.MenuHeight.Value = (float)PluginConfig.MenuHeight.DefaultValue;
                        });
                    }
                    GUI.enabled = on;
                }

                // A main key of None means no hotkey is bound.
                bool unbound = PluginConfig.MenuKey.Value.MainKey == KeyCode.None;

                using (Widgets.Horizontal())
                {
                    GUILayout.Label(Lang.T("Hotkey"), Theme.Label, Widgets.W(Widgets.LabelW));
                    // While capturing, or when nothing is bound, a single text button is drawn;
                    // otherwise the bound key parts are drawn as buttons. A click on either
                    // toggles capture.
                    if (CapturingKey || unbound
                        ? Widgets.Button(Lang.T(CapturingKey ? "press a key ..." : "no key"), Theme.KeyButton, GUILayout.ExpandWidth(false))
                        : Widgets.KeyCapButtons(PluginConfig.MenuKeyParts()))
                    {
                        Window.Later(() =>
                        {
                            CapturingKey = !CapturingKey;
                            Widgets.DropFocus();
                        });
                    }
                    GUILayout.FlexibleSpace();
                    // Unbind is disabled while capturing, so an unbind cannot happen in the middle
                    // of a capture.
                    GUI.enabled = on && !unbound && !CapturingKey;
                    if (Widgets.Button(Lang.T("Unbind"), Theme.Button, Widgets.W(150f)))
                    {
                        Window.Later(() => PluginConfig.MenuKey.Value = KeyboardShortcut.Empty);
                    }
                    GUI.enabled = on;
                }
                // Capture runs after the buttons in the same pass; its result is also deferred, so
                // the hint below still shows during this pass.
                if (CapturingKey)
                {
                    Capture();
                }
                if (CapturingKey)
                {
                    Widgets.Hint(Lang.T("Press a key · Esc keeps the old"));
                }
            }

            Widgets.Header(Lang.T("Sign options"));
            using (Widgets.Vertical(Theme.Section))
            {
                bool lit = Widgets.OnOff(Lang.T("Highlight signs"), PluginConfig.Highlight.Value, Theme.Tab);
                if (lit != PluginConfig.Highlight.Value)
                {
                    Window.Later(() => PluginConfig.Highlight.Value = lit);
                }

                bool framed = Widgets.OnOff(Lang.T("Highlight sign contents"), PluginConfig.HighlightContent.Value, Theme.Tab);
                if (framed != PluginConfig.HighlightContent.Value)
                {
                    Window.Later(() => PluginConfig.HighlightContent.Value = framed);
                }
            }

            Widgets.Header(Lang.T("Pictures"));
            using (Widgets.Vertical(Theme.Section))
            {
                // These two checkboxes write straight into config on every pass, not through
                // Window.Later.
                PluginConfig.PngTransparency.Value = Widgets.Check(PluginConfig.PngTransparency.Value, Lang.T("PNG transparency"));
                PluginConfig.PictureFineWidth.Value = Widgets.Check(PluginConfig.PictureFineWidth.Value, Lang.T("Fine Width steps: exact sizes, your Resolution kept"));
            }

            Widgets.Header(Lang.T("Playback"), "Shift+wheel");
            using (Widgets.Vertical(Theme.Section))
            {
                // True while any control is being dragged or has keyboard focus.
                bool held = GUIUtility.hotControl != 0 || GUIUtility.keyboardControl != 0;
                // When idle on Repaint, a pending distance is written if it changed, and the local
                // copy is then reloaded from config, which picks up any change made elsewhere.
                if (Event.current.type == EventType.Repaint
                    && !held && Widgets.StillFor(0.5f))
                {
                    if (distanceDirty && !float.IsNaN(distance)
                        && Math.Abs(distance - PluginConfig.PlayDistance.Value) > 0.001f)
                    {
                        PluginConfig.PlayDistance.Value = distance;
                    }
                    distanceDirty = false;
                    distance = PluginConfig.PlayDistance.Value;
                }
                if (float.IsNaN(distance))
                {
                    distance = PluginConfig.PlayDistance.Value;
                }
                // Distance in metres, from 8 to 200 in steps of 1; any edit marks it dirty for a
                // later commit.
                float fresh = Widgets.Number("distance", Lang.T("Pause beyond"),
                    distance, 8f, 200f, 1f, "m", "0");
                if (Math.Abs(fresh - distance) > 0.001f)
                {
                    distance = fresh;
                    distanceDirty = true;
                }
                // Index 0 is Full quality (GifFullQuality true) and index 1 is Saver.
                int qi = PluginConfig.GifFullQuality.Value ? 0 : 1;
                int pickQuality = Widgets.Choice(Lang.T("GIF quality"), qi, GifQualityNames.Shown, 330f);
                if (pickQuality != qi)
                {
                    Window.Later(() => PluginConfig.GifFullQuality.Value = pickQuality == 0);
                }
                Widgets.Hint(Lang.T("Saver: less RAM, coarser"));
                // A stored size not in the list is shown as the first entry. Comparing against
                // Math.Max(0, memIndex) means that value is only replaced when another entry is picked.
                int memIndex = Array.IndexOf(GifMemoryMB, PluginConfig.GifMemory.Value);
                int pickMem = Widgets.Choice(Lang.T("GIF memory"), memIndex < 0 ? 0 : memIndex, GifMemoryNames, 330f);
                if (pickMem != Math.Max(0, memIndex))
                {
                    Window.Later(() => PluginConfig.GifMemory.Value = GifMemoryMB[pickMem]);
                }
                Widgets.Hint(Lang.T("RAM for moving GIFs; 1024 wants 16 GB"));
            }

            Widgets.Header(Lang.T("Reset"));
            using (Widgets.Horizontal())
            {
                // Takes two labels, one for the first click and one asking for confirmation; the
                // reset runs only when it returns true.
                if (Armed.Button(Window, "settings.reset", Lang.T("Reset to defaults"), Lang.T("Sure? Click again"), Theme.Button, Widgets.W(220f)))
                {
                    // Besides resetting config, this clears every pending value, so OnClose or an
                    // idle commit cannot write an old preview over the new defaults. The returned
                    // string is the message handed to Window.Act.
                    Window.Act(() =>
                    {
                        int n = PluginConfig.ResetToDefaults();
                        PreviewOpacity = null;
                        PreviewHeight = PreviewWidth = null;
                        CapturingKey = false;
                        distance = float.NaN;
                        distanceDirty = false;
                        // n is the count returned by ResetToDefaults, and it picks the wording:
                        // none, one, or several settings.
                        switch (n)
                        {
                            case 0:
                                return Lang.T("every setting is at its default already.");
                            case 1:
                                return Lang.T("1 setting back to the default.");
                            default:
                                return Lang.F("{0} settings back to the default.", n);
                        }
                    });
                }
                GUILayout.FlexibleSpace();
            }

            Widgets.Header(Lang.T("About"));
            using (Widgets.Vertical(Theme.Section))
            {
                GUILayout.Label("SignLink 1.2.0", Theme.Label);
                Widgets.Space(4f);
                Widgets.Field(Lang.T("Steps"), Lang.T("1 Sign") + "  ›  " + Lang.T("2 Content") + "  ›  " + Lang.T("3 Place"), null, 0f, 110f);
                Widgets.Space(4f);
                bool noKey = PluginConfig.MenuKey.Value.MainKey == KeyCode.None;
                // With no hotkey bound, this line says so instead of showing key text.
                Widgets.Field(Lang.T("Open it"),
                    noKey ? Lang.T("no hotkey") : PluginConfig.MenuKeyText(), null, 0f, 110f);
                Widgets.Field("", Lang.T("/signlink in the chat"), null, 0f, 110f);
                Widgets.Field("", Lang.T("E on a picture sign"), null, 0f, 110f);
                Widgets.Field("", Lang.T("Open in SignLink (sign editor)"), null, 0f, 110f);
                Widgets.Space(4f);
                Widgets.Field(Lang.T("Fine-tune"), Lang.T("Shift+wheel on a slider"), null, 0f, 110f);
                Widgets.Field("", Lang.T("arrow keys (3 Place)"), null, 0f, 110f);
                // The look-around hint appears only when both patches report as applied.
                if (Plugin.Patched(typeof(Patches.LookCursorPatch)) && Plugin.Patched(typeof(Patches.LookPatch)))
                {
                    Widgets.Field(Lang.T("Look around"), Lang.T("hold the right mouse button"), null, 0f, 110f);
                }
                Widgets.Space(4f);
                Widgets.Field(Lang.T("Graphics tip"), Lang.T("Bloom off: sharper pictures"), null, 0f, 110f);
                Widgets.Space(4f);

                using (Widgets.Horizontal())
                {
                    GUILayout.Label(Lang.T("Pictures"), Theme.Small, Widgets.W(110f));
                    if (Widgets.Button(Lang.T("Open folder"), Theme.Button, Widgets.W(110f)))
                    {
                        // Called with an empty string as its argument.
                        SignLink.Pictures.PictureImporter.OpenFolder("");
                    }
                }
            }
        }
    }
}
