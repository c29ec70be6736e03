/*
 * Binds the plugin's settings to a BepInEx config file and keeps them in the static entries that
 * the rest of the plugin reads. Bind must run first, because it stores the file that
 * ResetToDefaults works on. Before any entry is bound, an older file may be renamed to this one's
 * name and reloaded, so the binds pick up its saved values. After all entries are bound, Migrate
 * copies values from lines that no longer match an entry into entries still at their default, then
 * drops those lines. The toggle key's display parts are cached and are rebuilt after the key
 * setting changes.
 */
using System;
using BepInEx.Configuration;
using CynoVex.Kit;
using UnityEngine;

namespace SignLink
{
    // the plugin's settings in its config file
    internal static class PluginConfig
    {
        /// <summary>
        /// Its SettingChanged handler in Bind clears keyParts and keyText, so MenuKeyParts and
        /// MenuKeyText rebuild them from the new shortcut on their next call.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> MenuKey;

        // the window's size and appearance
        public static ConfigEntry<float> MenuScale;          // text size
        public static ConfigEntry<float> MenuWidth;          // share of the screen's width, 0: auto
        public static ConfigEntry<float> MenuHeight;         // share of the screen's height
        public static ConfigEntry<float> MenuOpacity;        // window opacity
        public static ConfigEntry<string> MenuTheme;         // window theme
        public static ConfigEntry<string> MenuLanguage;      // window language, "Game default" follows the game's

        // sign highlight and the window position
        public static ConfigEntry<bool> Highlight;           // boards: selected, Show all's, and the one under the cursor
        public static ConfigEntry<bool> HighlightContent;    // the content's footprint
        public static ConfigEntry<float> WindowX;            // where it was moved to, -1: the default place
        public static ConfigEntry<float> WindowY;

        // pictures and their playback
        public static ConfigEntry<bool> PngTransparency;
        public static ConfigEntry<bool> MovingGifs;          // a GIF picks Moving on
        public static ConfigEntry<bool> PlayAnimations;      // moving texts
        public static ConfigEntry<bool> PlayGifs;
        public static ConfigEntry<float> PlayDistance;
        public static ConfigEntry<int> GifMemory;            // MB for moving GIF frames
        public static ConfigEntry<bool> GifFullQuality;      // GIFs at their own size vs. the screen's
        public static ConfigEntry<bool> PictureFineWidth;    // Width/Height move finely (off: the next size the same data takes)

        // diagnostics, for hunting stalls in logs
        public static ConfigEntry<bool> LogSlowSigns;        // hover text and refresh calls over 30 ms

        /// <summary>
        /// Set by Bind; while it is null, ResetToDefaults does nothing and returns 0.
        /// </summary>
        private static ConfigFile file;
        /// <summary>
        /// Lazily built caches for MenuKeyParts and MenuKeyText; null means they are built on the
        /// next call.
        /// </summary>
        private static string[] keyParts;
        private static string keyText;

        // writes back the defaults of every setting; returns how many had been changed
        public static int ResetToDefaults()
        {
            if (file == null)
            {
                return 0;
            }

            int changed = 0;
            // The caller's saving mode is remembered so the finally block can restore it, even if
            // a setter throws.
            bool wasSaving = file.SaveOnConfigSet;

            // With saving on set turned off, resetting many entries does not write the file once
            // per entry; the single Save below writes it once.
            file.SaveOnConfigSet = false;
            try
            {
                foreach (var entry in file)
                {
                    // Values are compared boxed, so only entries that differ from their default
                    // are written and counted. For example, with Scale at 1.2 and every other
                    // setting at its default, the loop returns 1.
                    if (!Equals(entry.Value.BoxedValue, entry.Value.DefaultValue))
                    {
                        entry.Value.BoxedValue = entry.Value.DefaultValue;
                        changed++;
                    }
                }
            }
            finally
            {
                file.SaveOnConfigSet = wasSaving;
            }

            // The file is saved even when nothing changed, in which case 0 is returned.
            file.Save();
            return changed;
        }

        public static void Bind(ConfigFile cfg)
        {
            // Stored before anything else so ResetToDefaults can reach this file.
            file = cfg;

            // Must come before the binds: after a rename, cfg is reloaded, and each Bind below
            // takes its value from what the file already holds.
            MoveOldFile(cfg);

            MenuKey = cfg.Bind("1 - Menu", "Toggle", new KeyboardShortcut(KeyCode.PageUp),
                Desc("Opens and closes the SignLink window.", 5));
            // Any change of the shortcut drops both caches, so the window's key caption follows
            // the new key.
            MenuKey.SettingChanged += (_, __) => { keyParts = null; keyText = null; };

            // The range keeps Scale between 0.6 and 1.5; the same pattern limits Width, Height and
            // Opacity below.
            MenuScale = cfg.Bind("1 - Menu", "Scale", 1f, Desc(
                "Text size in the window (1 = normal for your screen height). " +
                "The window keeps its size.",
                order: 4, range: new AcceptableValueRange<float>(0.6f, 1.5f)));
            MenuWidth = cfg.Bind("1 - Menu", "Width", 0f, Desc(
                "The window's width as a share of the screen's, up to 1 (the whole screen); 0 is automatic: " +
                "as wide as 80 % of the screen's height, on any screen shape. It never gets narrower than the " +
                "rows need at the text size. The window's edges and corners resize it too.",
                order: 3, range: new AcceptableValueRange<float>(0f, 1f)));
            MenuHeight = cfg.Bind("1 - Menu", "Height", 0.86f, Desc(
                "The window's height as a share of the screen's: 1 reaches from the top of the screen to the bottom.",
                order: 3, range: new AcceptableValueRange<float>(0.4f, 1f)));
            MenuOpacity = cfg.Bind("1 - Menu", "Opacity", 0.85f, Desc(
                "How solid the window is: 1 is opaque, 0.5 shows the world through it. The text stays readable.",
                order: 2, range: new AcceptableValueRange<float>(0.5f, 1f)));
            // Only names in Theme.Names are acceptable values; Language likewise takes only
            // Lang.Choices.
            MenuTheme = cfg.Bind("1 - Menu", "Theme", "Classic", Desc(
                "The window's look: Classic (dark wood and gold) or Nordic (slate and amber).",
                order: 2, range: new AcceptableValueList<string>(Theme.Names)));
            MenuLanguage = cfg.Bind("1 - Menu", "Language", "Game default", Desc(
                "The window's language: Game default follows the game's language setting (" +
                "English where SignLink has no translation for it), or a language chosen here.",
                order: 2, range: new AcceptableValueList<string>(Lang.Choices)));
            // -1 on either axis stands for the default place.
            WindowX = cfg.Bind("1 - Menu", "WindowX", -1f,
                Desc("Where the window was dragged: its left edge in screen pixels (-1: the default place).", 0));
            WindowY = cfg.Bind("1 - Menu", "WindowY", -1f,
                Desc("Where the window was dragged: its top edge in screen pixels (-1: the default place).", 0));

            Highlight = cfg.Bind("3 - Sign options", "Highlight", true, Desc(
                "While the window is open, signs' boards are outlined in the world: the selected one, Show all's, the one under the cursor (where content goes is HighlightContent's).",
                order: 4));
            HighlightContent = cfg.Bind("3 - Sign options", "HighlightContent", true, Desc(
                "While the window is open, where a sign's content goes is framed in the world, green over what will show, red where a wall or a floor stands in front of it, grey stripes seen from behind (the board's outline is Highlight's).",
                order: 3));

            PlayAnimations = cfg.Bind("4 - Playback", "PlayAnimations", true,
                Desc("Play the glyph animations saved on signs (moving art pieces). Off: they show their first frame, as players without SignLink see them.", 4));
            PlayGifs = cfg.Bind("4 - Playback", "PlayGifs", true,
                Desc("Play moving GIFs over their pictures. Off freezes them on their current frame.", 3));
            PlayDistance = cfg.Bind("4 - Playback", "Distance", 64f,
                Desc("Glyph animations and GIFs farther than this many metres pause.", 2, new AcceptableValueRange<float>(8f, 200f)));
            // Only 256, 512 or 1024 are acceptable here.
            GifMemory = cfg.Bind("4 - Playback", "GifMemoryMB", 256, Desc(
                "The memory the moving GIFs' frames may take on this computer, in MB: 256, 512 or 1024. More GIFs move at once with more; 1024 wants a PC with 16 GB of RAM, as the game itself takes several GB. Lowered, the farthest GIFs stop until the rest fit.",
                0, new AcceptableValueList<int>(256, 512, 1024)));
            GifFullQuality = cfg.Bind("4 - Playback", "GifFullQuality", true, Desc(
                "Moving GIFs play at their own size (at most 1024 pixels a side). Off (Saver): at most twice their sign's pixels, about a quarter of the memory for a big GIF on a small sign, but coarser. Only this computer changes; the world and the server are not touched.",
                order: 1));

            PngTransparency = cfg.Bind("5 - Pictures", "PngTransparency", true,
                Desc("A PNG's see-through parts stay empty on the sign, half-transparent ones half transparent.", 2));
            MovingGifs = cfg.Bind("5 - Pictures", "MovingGifs", true, Desc(
                "A GIF picked on 2 Content starts with Moving on: it plays over its still whenever its sign is near, on every computer that has the GIF file in its SignLink images folder " +
                "(its frames are not in the world). The Moving switch keeps your last choice here.",
                order: 1));
            PictureFineWidth = cfg.Bind("5 - Pictures", "FineWidth", true, Desc(
                "A picture's Width and Height move finely (dragged, typed, Shift + mouse wheel about " +
                "a pixel a notch). Your Resolution" +
                " stays: for the exact size the picture takes the pixels nearest it, a few more or less, on a server never " +
                "more than the multiplayer limit allows. Off: the next size it takes for the same data (20-150 cm a step on most pictures: the game reads only some pixel sizes exactly).",
                order: 1));

            LogSlowSigns = cfg.Bind("9 - Diagnostics", "LogSlowSigns", false,
                Desc("Log sign hover texts and text refreshes that take over 30 ms (to find stalls); off unless asked for.", 1));

            // Runs last, because it looks up the entries bound above and compares MenuWidth and
            // MenuHeight with their defaults.
            Migrate(cfg);
        }

        // renames an older plugin's config file to this one's name, once: the id
        // changed, and the settings should keep their values
        private static void MoveOldFile(ConfigFile cfg)
        {
            // Any failure is logged as a warning, and binding goes on with whatever the current
            // file holds.
            try
            {
                string currentName = System.IO.Path.GetFileName(cfg.ConfigFilePath);

                // When MoveFile returns false, nothing is reloaded and nothing is logged.
                if (!ConfigMoves.MoveFile(System.IO.Path.GetDirectoryName(cfg.ConfigFilePath), currentName))
                {
                    return;
                }

                // Reloads the renamed file's contents into cfg so the binds that follow read its
                // values.
                cfg.Reload();
                Plugin.Log.LogInfo($"config: {ConfigMoves.OldFile} is {currentName} now (the plugin's id changed), its settings kept");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"config: {ConfigMoves.OldFile} could not take the new name, the settings start anew: {e.Message}");
            }
        }

        // moves the old settings to their new places (a setting already changed
        // keeps its value), takes over an older window size, and drops the old
        // lines from the file
        private static void Migrate(ConfigFile cfg)
        {
            try
            {
                // OrphanedEntries is read by reflection as a non-public instance property: lines
                // in the file with no bound entry, keyed by section and key, with their raw text.
                // If the property is missing, the null-conditional skips GetValue and the method
                // returns below.
                var lost = typeof(ConfigFile).GetProperty("OrphanedEntries",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.GetValue(cfg) as System.Collections.Generic.Dictionary<ConfigDefinition, string>;

                if (lost == null || lost.Count == 0)
                {
                    return;
                }

                var orphaned = new System.Collections.Generic.Dictionary<string, string>();

                foreach (var pair in lost)
                {
                    // Flattens each key to "Section|Key", so "1 - Menu" and "Scale" become "1 -
                    // Menu|Scale", the form ConfigMoves works with.
                    orphaned[pair.Key.Section + "|" + pair.Key.Key] = pair.Value;
                }

                int moved = 0;
                int tidied = 0;

                foreach (var step in ConfigMoves.Plan(orphaned))
                {
                    // Each step names its target and source as "Section|Key", split at the bar
                    // into section and key.
                    string[] to = step.To.Split('|');
                    string[] from = step.From.Split('|');
                    var target = new ConfigDefinition(to[0], to[1]);

                    if (cfg.ContainsKey(target))
                    {
                        ConfigEntryBase entry = cfg[target];

                        // The old value is written only when the step is not superseded and the
                        // target still holds its default, so a setting the player already changed
                        // keeps its value.
                        if (!step.Superseded && Equals(entry.BoxedValue, entry.DefaultValue))
                        {
                            try
                            {
                                // The raw text is parsed by the entry's own type; if parsing
                                // throws, the target keeps its default and a warning is logged.
                                entry.SetSerializedValue(step.Value);
                                moved++;
                            }
                            catch (Exception e)
                            {
                                Plugin.Log.LogWarning($"config: {step.To} keeps its default, the old value cannot be read: {e.Message}");
                            }
                        }
                    }

                    // Removing the key from the orphan dictionary, which is cfg's own, keeps the
                    // next Save from writing the old line back. This runs whether or not the value
                    // was copied, and tidied counts only keys that were actually present.
                    if (lost.Remove(new ConfigDefinition(from[0], from[1])))
                    {
                        tidied++;
                    }
                }

                float width;
                float height;

                // The older size is taken only when both Width and Height are still at their
                // defaults. Both are then set together and counted as one move.
                if (ConfigMoves.OldSize(orphaned, out width, out height) &&
                    Equals(MenuWidth.BoxedValue, MenuWidth.DefaultValue) &&
                    Equals(MenuHeight.BoxedValue, MenuHeight.DefaultValue))
                {
                    MenuWidth.Value = width;
                    MenuHeight.Value = height;
                    moved++;
                }

                // Stale keys are only dropped; their values go nowhere.
                foreach (string stale in ConfigMoves.Stale(orphaned))
                {
                    string[] pair = stale.Split('|');

                    if (lost.Remove(new ConfigDefinition(pair[0], pair[1])))
                    {
                        tidied++;
                    }
                }

                // The file is written here only when lines were dropped.
                if (tidied > 0)
                {
                    cfg.Save();
                }

                if (moved > 0 || tidied > 0)
                {
                    Plugin.Log.LogInfo($"config: {moved} setting(s) moved from an older config to their sections, {tidied} old entries dropped");
                }
            }
            catch (Exception e)
            {
                // Any failure leaves the settings as bound and is logged as a warning.
                Plugin.Log.LogWarning($"config: the older settings could not be moved: {e.Message}");
            }
        }

        // read by the settings manager by its name: the order within a section
        private sealed class ConfigurationManagerAttributes
        {
            /// <summary>
            /// Desc always fills this with the order given to it.
            /// </summary>
            public int? Order;
        }

        // the toggle key's parts (the key caps one tells)
        public static string[] MenuKeyParts()
        {
            // Served from the cache until the MenuKey setting changes.
            if (keyParts != null)
            {
                return keyParts;
            }

            KeyboardShortcut shortcut = MenuKey.Value;
            var mods = new System.Collections.Generic.List<string>();

            // Modifier key codes are passed to HotkeyText.Parts by their enum names, together with
            // the main key's name.
            foreach (KeyCode k in shortcut.Modifiers)
            {
                mods.Add(k.ToString());
            }

            // The assignment fills the cache and returns it in one step.
            return keyParts = CynoVex.Kit.HotkeyText.Parts(shortcut.MainKey.ToString(), mods);
        }

        public static string MenuKeyText()
        {
            // Joins the parts with " + ", so parts "A" and "B" give "A + B"; the joined text is
            // cached as well.
            return keyText ?? (keyText = string.Join(" + ", MenuKeyParts()));
        }

        private static ConfigDescription Desc(string text, int order, AcceptableValueBase range = null)
        {
            // Every setting gets an attributes object carrying its order; a null range leaves the
            // value unconstrained.
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { Order = order });
        }
    }
}
