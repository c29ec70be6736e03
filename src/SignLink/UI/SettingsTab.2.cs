/*
 * Draws the settings page and keeps some edits as pending values until the user is idle or the tab
 * closes. Opacity and window size live in static preview properties outside the config; Resize
 * sets the size previews, and KeepSize and OnClose clamp and store them. The refresh and distance
 * fields edit local copies with dirty flags, which are flushed during a Layout event once no
 * control is hot or focused and the input has been still for half a second. Clicking Change key
 * sets CapturingKey, and while it is set every Body pass calls Capture, which takes the next key
 * that is not a modifier.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using CynoVex.Kit;
using UnityEngine;
using SignLink.Pictures;

namespace SignLink.UI
{
    // The options page. Every setting here reads and writes PluginConfig.
    internal sealed class SettingsTab : Tab
    {
        public SettingsTab(SignLinkWindow w) : base(w)
        {
        }

        public override string Title => "Settings";
        /// <summary>
        /// True from the Change key click until a key is captured, Escape or Cancel is pressed, the
        /// settings are reset or the tab closes.
        /// </summary>
        public static bool CapturingKey { get; private set; }
        // Live previews of opacity and window size, written to the config later.
        public static float? PreviewOpacity { get; private set; }
        /// <summary>
        /// Zero width means auto size; null means the stored config value applies.
        /// </summary>
        public static float? PreviewWidth { get; private set; }
        public static float? PreviewHeight { get; private set; }

        // Written once when the drag ends rather than once per frame.
        public static void KeepSize()
        {
            // A width of zero or less is stored as 0 (auto) instead of being clamped up to
            // WidthLeast, so -5 becomes 0, while the height is always clamped. Both previews are
            // then cleared so Body reads the config again.
            if (PreviewWidth.HasValue)
                PluginConfig.MenuWidth.Value = PreviewWidth.Value <= 0f
                    ? 0f : WindowSizing.Clamp(PreviewWidth.Value, WindowSizing.WidthLeast, WindowSizing.WidthMost);
            if (PreviewHeight.HasValue)
                PluginConfig.MenuHeight.Value = WindowSizing.Clamp(PreviewHeight.Value,
                    WindowSizing.HeightLeast, WindowSizing.HeightMost);
            PreviewWidth = PreviewHeight = null;
        }

        public static void StopCapture() => CapturingKey = false;

        private void Capture()
        {
            var e = Event.current;
            // Events that are not key presses, events with no key code, and bare modifiers are
            // skipped, so holding Ctrl alone keeps capture waiting for the real key.
            if (e.type != EventType.KeyDown || e.keyCode == KeyCode.None
                || Array.IndexOf(ModifierKeys, e.keyCode) >= 0) return;
            if (e.keyCode == KeyCode.Escape)
            {
                // Consuming Escape keeps the press from reaching other handlers after it cancels
                // capture.
                Window.Later(StopCapture);
                e.Use();
                return;
            }
            // The first key pressed while capturing replaces the old hotkey and
            // the captured modifiers travel with it. Escape cancels, and the
            // No key button is the only way back to none.
            var mods = new List<KeyCode>();
            // Either side of a modifier is stored as its left-hand key, so Right Shift + F5 is
            // saved as F5 with LeftShift.
            if (e.control) mods.Add(KeyCode.LeftControl);
            if (e.shift) mods.Add(KeyCode.LeftShift);
            if (e.alt) mods.Add(KeyCode.LeftAlt);
            // The key code is copied now, so the deferred closure stores the key from this event.
            var main = e.keyCode;
            Window.Later(() =>
            {
                PluginConfig.MenuKey.Value = new KeyboardShortcut(main, mods.ToArray());
                CapturingKey = false;
            });
            e.Use();
        }

        // Modifier keys pressed by themselves are not taken as the hotkey.
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftControl, KeyCode.RightControl, KeyCode.RightShift, KeyCode.LeftShift,
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftCommand, KeyCode.RightCommand,
            KeyCode.LeftWindows, KeyCode.RightWindows,
        };

        /// <summary>
        /// NaN means not loaded yet; Body fills these from the config on its first pass. A dirty
        /// flag means the user changed the value since it was last written.
        /// </summary>
        private bool refreshDirty, distanceDirty;
        private float refresh = float.NaN, distance = float.NaN;
        /// <summary>
        /// Built once from the first array passed in; later calls return the cached names whatever
        /// array they get.
        /// </summary>
        private static string[] scaleNames;

        private static readonly string[] GifMemoryNames = { "256 MB", "512 MB", "1024 MB" };
        private static readonly int[] GifMemoryMB = { 256, 512, 1024 };

        private static string[] ScaleNames(float[] scales)
        {
            if (scaleNames == null)
                scaleNames = Array.ConvertAll(scales, x => string.Format("{0:0.##}x", x));
            return scaleNames;
        }

        /// <summary>
        /// Returns the index of the closest value. Ties keep the earlier index because the
        /// comparison is strict, and an empty array yields 0. For {1, 1.25, 1.5} and v = 1.3 the
        /// result is index 1.
        /// </summary>
        private static int Nearest(float[] values, float v)
        {
            int best = 0;
            for (int i = 1; i < values.Length; i++)
                if (Math.Abs(values[i] - v) < Math.Abs(values[best] - v)) best = i;
            return best;
        }

        /// <summary>
        /// Only the previews change here; nothing reaches the config until KeepSize runs.
        /// </summary>
        public static void Resize(float width, float height)
        {
            PreviewWidth = width <= 0f ? 0f : WindowSizing.Clamp(width, WindowSizing.WidthLeast, WindowSizing.WidthMost);
            PreviewHeight = WindowSizing.Clamp(height, WindowSizing.HeightLeast, WindowSizing.HeightMost);
        }

        // The Default size button: zero width is the auto size.
        private void Reset(bool wasOn, bool custom)
        {
            // The button is disabled when the size is already the default or the GUI was disabled
            // on entry, and the entry state is restored afterwards.
            GUI.enabled = wasOn && custom;
            if (Widgets.Button("Default size", Theme.Button, Widgets.W(180f)))
                Window.Later(() =>
                {
                    PreviewWidth = PreviewHeight = null;
                    PluginConfig.MenuWidth.Value = 0f;
                    PluginConfig.MenuHeight.Value = (float)PluginConfig.MenuHeight.DefaultValue;
                });
            GUI.enabled = wasOn;
        }

        private void HotkeyButtons(bool noKey)
        {
            // One button both starts and cancels capture. Focus is dropped so no field keeps the
            // keyboard while a key is being captured.
            if (Widgets.Button(CapturingKey ? "Cancel" : "Change key", Theme.Button, Widgets.W(140f)))
                Window.Later(() =>
                {
                    CapturingKey = !CapturingKey;
                    Widgets.DropFocus();
                });
            // No key is disabled when there is no hotkey already or while a key is being captured.
            GUI.enabled = !noKey && !CapturingKey;
            if (Widgets.Button("No key", Theme.Button, Widgets.W(100f)))
                Window.Later(() => PluginConfig.MenuKey.Value = KeyboardShortcut.Empty);
            GUI.enabled = true;
        }

        public override void OnClose()
        {
            // Stores whatever is still pending, since the idle checks in Body may not have fired
            // yet. Resetting the locals to NaN makes the next opening reload them from the config.
            if (PreviewOpacity.HasValue)
                PluginConfig.MenuOpacity.Value = Mathf.Clamp(PreviewOpacity.Value, 0.5f, 1f);
            PreviewOpacity = null;
            KeepSize();
            if (refreshDirty && !float.IsNaN(refresh) && Math.Abs(refresh - PluginConfig.RefreshSeconds.Value) > 0.001f)
                PluginConfig.RefreshSeconds.Value = refresh;
            if (distanceDirty && !float.IsNaN(distance) && Math.Abs(distance - PluginConfig.PlayDistance.Value) > 0.001f)
                PluginConfig.PlayDistance.Value = distance;
            refreshDirty = distanceDirty = false;
            refresh = distance = float.NaN;
            StopCapture();
        }

        public override void Body()
        {
            Widgets.Header("Window", "Shift+wheel");
            using (Widgets.Vertical(Theme.Section))
            {
                // Zero width is the auto size.
                float w = PreviewWidth ?? PluginConfig.MenuWidth.Value;
                float height = PreviewHeight ?? PluginConfig.MenuHeight.Value;
                Vector2 size = Window.Size;
                bool wasOn = GUI.enabled;
                bool narrow = Widgets.Narrow;
                // Enables Default size whenever the width is not auto or the height is more than
                // 0.001 from its default.
                bool custom = w > 0f || Mathf.Abs(height - (float)PluginConfig.MenuHeight.DefaultValue) > 0.001f;
                using (Widgets.Horizontal())
                {
                    GUILayout.Label("Window size", Theme.Label, Widgets.W(Widgets.LabelW));
                    GUILayout.Label(string.Format("{0:0} x {1:0} px", size.x, size.y), Theme.Label);
                    if (!narrow)
                        Reset(wasOn, custom);
                }
                // In the narrow layout the Default size button moves to its own row below the size
                // label.
                if (narrow)
                    Reset(wasOn, custom);

                var scales = SignLinkWindow.Scales;
                // A stored scale that is not in the list is shown as the nearest option.
                int pick = Nearest(scales, PluginConfig.MenuScale.Value);
                if (narrow)
                {
                    GUILayout.Label("Text size", Theme.Label);
                    pick = Widgets.Toolbar(pick, ScaleNames(scales), Theme.Tab, Widgets.W(Widgets.ContentWidth - 30f));
                }
                else
                    pick = Widgets.Choice("Text size", pick, ScaleNames(scales),
                        0f, Theme.Tab);

                // Comparing with the nearest index again means an off-list stored scale is only
                // rewritten when the user actually picks another option.
                if (pick != Nearest(scales, PluginConfig.MenuScale.Value))
                    Window.Later(() => PluginConfig.MenuScale.Value = scales[pick]);

                // Opacity previews live and is written once mouse and keyboard are idle.
                float target = PreviewOpacity ?? PluginConfig.MenuOpacity.Value;
                // Shown in percent from 50 to 100 in steps of 5, so a stored 0.83 shows as 83 and
                // comes back as 0.83.
                float value = Widgets.Number("set.opacity", "Opacity", Mathf.Round(target * 100f), 50f, 100f, 5f, "%") / 100f;
                // The tolerance keeps round-off from creating a preview when nothing changed.
                if (Mathf.Abs(value - target) > 0.0005f)
                    PreviewOpacity = value;
                // The write waits for a Layout event with no hot or focused control and half a
                // second of stillness, so dragging or typing does not write on every frame.
                if (Event.current.type == EventType.Layout && PreviewOpacity.HasValue
                    && GUIUtility.hotControl == 0 && GUIUtility.keyboardControl == 0 && Widgets.StillFor(0.5f))
                {
                    PluginConfig.MenuOpacity.Value = Mathf.Clamp(PreviewOpacity.Value, 0.5f, 1f);
                    PreviewOpacity = null;
                }
                bool noKey = PluginConfig.MenuKey.Value.MainKey == KeyCode.None;
                using (Widgets.Horizontal())
                {
                    GUILayout.Label("Hotkey", Theme.Label, Widgets.W(Widgets.LabelW));
                    if (CapturingKey || noKey)
                        GUILayout.Label(CapturingKey ? "press a key ..." : "no key", Theme.Label);
                    else
                        Widgets.KeyCaps(PluginConfig.MenuKeyParts());
                    if (!narrow) HotkeyButtons(noKey);
                }
                if (narrow)
                    using (Widgets.Horizontal()) HotkeyButtons(noKey);
                // Runs after the buttons are drawn, so the click that started capture is not
                // itself taken as the key.
                if (CapturingKey) Capture();
                if (CapturingKey) Widgets.Hint("Press a key · Esc keeps the old");
            }

            Widgets.Header("Sign options", "Shift+wheel");
            using (Widgets.Vertical(Theme.Section))
            {
                bool lit = Widgets.OnOff("Highlight signs", PluginConfig.Highlight.Value, Theme.Tab);
                if (lit != PluginConfig.Highlight.Value)
                    Window.Later(() => PluginConfig.Highlight.Value = lit);
                // Only enabled while sign highlighting is on.
                bool was = GUI.enabled;
                // The content toggle still shows its stored value while disabled.
                GUI.enabled = was && PluginConfig.Highlight.Value;
                bool framed = Widgets.OnOff("Highlight sign contents", PluginConfig.HighlightContent.Value, Theme.Tab);
                GUI.enabled = was;
                if (framed != PluginConfig.HighlightContent.Value)
                    Window.Later(() => PluginConfig.HighlightContent.Value = framed);

                bool field = GUIUtility.hotControl != 0 || GUIUtility.keyboardControl != 0;
                if (Event.current.type == EventType.Layout && !field && Widgets.StillFor(0.5f))
                {
                    if (refreshDirty && !float.IsNaN(refresh)
                        && Math.Abs(refresh - PluginConfig.RefreshSeconds.Value) > 0.001f)
                        PluginConfig.RefreshSeconds.Value = refresh;
                    refreshDirty = false;
                    // After a flush the local copy is synced from the config, so a change made
                    // elsewhere shows up.
                    refresh = PluginConfig.RefreshSeconds.Value;
                }
                if (float.IsNaN(refresh)) refresh = PluginConfig.RefreshSeconds.Value;
                float newRefresh = Widgets.Number("refresh", "Re-read changed signs every",
                    refresh, 0.1f, 2f, 0.1f, "s", "0.0");
                // Moving from 2.0 to 1.9 updates the copy and marks it dirty; the config is
                // written later.
                if (Math.Abs(newRefresh - refresh) > 0.001f) { refresh = newRefresh; refreshDirty = true; }
                // Comparing with 1.95 rather than 2 lets a float near 2.0 still count as the
                // default.
                Widgets.Hint(refresh >= 1.95f ? "2 s is the default" : "Faster, costs more");
            }

            Widgets.Header("Pictures");
            using (Widgets.Vertical(Theme.Section))
            {
                // These checkboxes write the config directly in the draw pass rather than through
                // Window.Later.
                PluginConfig.PngTransparency.Value = Widgets.Check(PluginConfig.PngTransparency.Value,
                    "PNG transparency");
                PluginConfig.PictureFineWidth.Value = Widgets.Check(PluginConfig.PictureFineWidth.Value,
                    "Fine Width steps: exact sizes, your Resolution kept");
            }

            Widgets.Header("Playback", "Shift+wheel");
            using (Widgets.Vertical(Theme.Section))
            {
                bool field = GUIUtility.hotControl != 0 || GUIUtility.keyboardControl != 0;
                if (Event.current.type == EventType.Layout && !field && Widgets.StillFor(0.5f))
                {
                    if (distanceDirty && !float.IsNaN(distance)
                        && Math.Abs(distance - PluginConfig.PlayDistance.Value) > 0.001f)
                        PluginConfig.PlayDistance.Value = distance;
                    distanceDirty = false;
                    distance = PluginConfig.PlayDistance.Value;
                }
                // Same idle flush and lazy load as the refresh field above, for the play distance.
                if (float.IsNaN(distance)) distance = PluginConfig.PlayDistance.Value;

                float newDistance = Widgets.Number("distance", "Pause beyond", distance,
                    8f, 200f, 1f, "m");
                if (Math.Abs(newDistance - distance) > 0.001f)
                { distance = newDistance; distanceDirty = true; }

                // Needs an exact match; a stored value that is not listed shows the first option,
                // 256 MB.
                int memIndex = Array.IndexOf(GifMemoryMB, PluginConfig.GifMemory.Value);
                int pickMem = Widgets.Choice("GIF memory", memIndex < 0 ? 0 : memIndex,
                    GifMemoryNames, 330f);
                // Compared against Math.Max(0, memIndex), so an unlisted stored value is only
                // replaced when the user picks a different option.
                if (pickMem != Math.Max(0, memIndex))
                    Window.Later(() => PluginConfig.GifMemory.Value = GifMemoryMB[pickMem]);
                Widgets.Hint("RAM for moving GIFs; 1024 wants 16 GB");
            }

            Widgets.Header("Reset");
            using (Widgets.Horizontal())
            {
                // The reset runs only on the second click of the armed button; Window.Act receives
                // the message the closure returns.
                if (Armed.Button(Window, "settings.reset", "Reset to defaults", "Sure? Click again",
                        Theme.Button, Widgets.W(220f)))
                    Window.Act(() =>
                    {
                        // The returned count drives the message, so a count of 3 gives "3 settings
                        // back to the default." Clearing the previews and local copies makes the
                        // next pass read the reset config.
                        int reset = PluginConfig.ResetToDefaults();
                        PreviewOpacity = null; PreviewWidth = PreviewHeight = null;
                        CapturingKey = false;
                        refresh = distance = float.NaN; refreshDirty = distanceDirty = false;
                        return reset == 0 ? "every setting is at its default already."
                            : string.Format("{0} setting{1} back to the default.",
                                reset, reset == 1 ? "" : "s");
                    });
                GUILayout.FlexibleSpace();
            }

            Widgets.Header("About");
            using (Widgets.Vertical(Theme.Section))
            {
                GUILayout.Label("SignLink 1.0.3", Theme.Label);
                Widgets.Space(4f);
                Widgets.Field("Steps", "1 Sign  ›  2 Content  ›  3 Place");
                Widgets.Space(4f);
                bool noHotkey = PluginConfig.MenuKey.Value.MainKey == KeyCode.None;
                // Shows the hotkey text unless the main key is None.
                Widgets.Field("Open it", noHotkey ? "no hotkey" : PluginConfig.MenuKeyText());
                Widgets.Field("", "/signlink in the chat");
                Widgets.Field("", "E on a picture sign");
                Widgets.Field("", "Open in SignLink (sign editor)");
                Widgets.Space(4f);
                Widgets.Field("Fine-tune", "Shift+wheel on a slider");
                Widgets.Field("", "arrow keys (3 Place)");
                Widgets.Space(4f);
                using (Widgets.Horizontal())
                {
                    GUILayout.Label("Pictures", Theme.Small, Widgets.W(110f));
                    // The same fixed width as the label keeps the button lined up.
                    if (Widgets.Button("Open folder", Theme.Button, Widgets.W(110f)))
                        PictureImporter.OpenFolder("");
                }
            }
        }
    }
}
