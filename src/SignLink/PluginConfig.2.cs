using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace SignLink;

// The settings. Each has a description and an Order for the configuration manager (higher first
// within a section), so the settings a player changes most come first; every setting is Browsable.
internal static class PluginConfig
{
    // 1 - Menu
    public static ConfigEntry<KeyboardShortcut> MenuKey;
    public static ConfigEntry<float> MenuScale;        // 0.6-1.5, the text size in the window (the window keeps its size)
    public static ConfigEntry<float> MenuWidth;        // the window's width as a share of the screen's, up to 1 (the whole screen); 0 = automatic: 80 % of the screen's height (rows need more, never less)
    public static ConfigEntry<float> MenuHeight;       // the window's height, 0.4-1
    public static ConfigEntry<float> MenuOpacity;      // 0.5 (see-through) to 1 (solid): how solid the window's background is; the text stays readable
    public static ConfigEntry<bool>  Highlight;        // the selected sign is outlined in the world while the window is open: its board, and where its content goes
    public static ConfigEntry<bool>  HighlightContent; // with Highlight: where the content will go too (green over what will show, red where a wall or a floor hides it, grey stripes behind the sign)
    public static ConfigEntry<float> WindowX;          // where the window was dragged: its left edge, screen pixels (-1 = a default place)
    public static ConfigEntry<float> WindowY;          // and its top edge (-1 = a default place)
    // 5 - Pictures
    public static ConfigEntry<bool>  PngTransparency;  // a PNG's see-through parts stay see-through on the sign
    public static ConfigEntry<bool>  MovingGifs;       // GIF files picked on 2 Content start with Moving on (the Moving switch keeps your last choice here)
    // 4 - Playback
    public static ConfigEntry<bool>  PlayAnimations;   // the glyph animations saved on signs
    public static ConfigEntry<bool>  PlayGifs;         // every moving picture: GIFs and GIF animations (off: they stop on their current frame)
    public static ConfigEntry<float> PlayDistance;     // 8-200 m: animations and GIFs farther than this pause
    public static ConfigEntry<int>   GifMemory;        // the GIFs' frame memory cap in MB (256/512/1024): more GIFs move before some stop, but the game itself takes several GB of RAM; lowered, the farthest GIFs stop
    // 3 - Sign options
    public static ConfigEntry<float> RefreshSeconds;   // 3 - Sign options: how often changed sign texts are re-read (the game's own pace is 2 s; lowering makes content changes - animations, other players' edits - show up sooner)
    public static ConfigEntry<bool>  PictureFineWidth; // 5 - Pictures: a picture's width and height move finely; off: every Width or Height value gives it its next size (20-150 cm a step on most pictures)
    // 9 - Diagnostics
    public static ConfigEntry<bool>  LogSlowSigns;     // slow sign hover texts and text refreshes (over 30 ms) to the log, to find stalls

    // Binds the settings once the older id's file has taken the new name, then moves what older
    // versions kept elsewhere: values move into the sections the options live in now (a setting
    // already changed here keeps its value), the retired entries leave the config file, and the
    // old size presets become Width/Height.
    public static void Bind(ConfigFile cfg)
    {
        _file = cfg;
        // The order matters: once the older id's file has been moved and reloaded, the Bind calls
        // below read its values instead of writing fresh defaults over a new file.
        MoveOldFile(cfg);   // first: the file's name sets which id's settings Bind reads next
        MenuKey = cfg.Bind("1 - Menu", "Toggle", new KeyboardShortcut(KeyCode.PageUp), Desc("Opens and closes the SignLink window.", 5));
        MenuKey.SettingChanged += (_, _) => { _keyParts = null; _keyText = null; };   // the cached key texts follow a changed key
        MenuScale = cfg.Bind("1 - Menu", "Scale", 1f,
            Desc("Text size in the window (1 = normal for your screen height). The window keeps its size.", 4, range: new AcceptableValueRange<float>(0.6f, 1.5f)));
        MenuWidth = cfg.Bind("1 - Menu", "Width", 0f,
            Desc("The window's width as a share of the screen's, up to 1 (the whole screen); 0 is automatic: as wide as 80 % of the screen's height, on any screen shape. It never gets narrower than the rows need at the text size. The window's edges and corners resize it too.", 3,
                range: new AcceptableValueRange<float>(0f, 1f)));
        MenuHeight = cfg.Bind("1 - Menu", "Height", 0.86f,
            Desc("The window's height as a share of the screen's: 1 reaches from the top of the screen to the bottom.", 3,
                range: new AcceptableValueRange<float>(0.4f, 1f)));
        MenuOpacity = cfg.Bind("1 - Menu", "Opacity", 0.8f,
            Desc("How solid the window is: 1 is opaque, 0.5 shows the world through it. The text stays readable.", 2,
                range: new AcceptableValueRange<float>(0.5f, 1f)));
        WindowX = cfg.Bind("1 - Menu", "WindowX", -1f, Desc("Where the window was dragged: its left edge in screen pixels (-1: the default place).", 0));
        WindowY = cfg.Bind("1 - Menu", "WindowY", -1f, Desc("Where the window was dragged: its top edge in screen pixels (-1: the default place).", 0));

        Highlight = cfg.Bind("3 - Sign options", "Highlight", true,
            Desc("While the window is open, the selected sign is outlined in the world (its board, and where its content goes), and so is the sign under the cursor.", 4));
        // older configs had a ShowGhost switch in 1 - Menu; Migrate moves its value to Highlight
        HighlightContent = cfg.Bind("3 - Sign options", "HighlightContent", true,
            Desc("With Highlight on: where the content goes is framed too, green over what will show, red where a wall or a floor stands in front of it, grey stripes seen from behind (off: the sign's board alone).", 3));
        // 4 - Playback: the switches and the distance for the playback
        PlayAnimations = cfg.Bind("4 - Playback", "PlayAnimations", true,
            Desc("Play the glyph animations saved on signs (moving art pieces, the API's animations). Off: they show their first frame, as players without SignLink see them.", 4));
        PlayGifs = cfg.Bind("4 - Playback", "PlayGifs", true,
            Desc("Play moving GIFs over their pictures. Off freezes them on their current frame.", 3));
        PlayDistance = cfg.Bind("4 - Playback", "Distance", 64f,
            Desc("Glyph animations and GIFs farther than this many metres pause.", 2,
                range: new AcceptableValueRange<float>(8f, 200f)));
        GifMemory = cfg.Bind("4 - Playback", "GifMemoryMB", 256, Desc(
            "The memory the moving GIFs' frames may take on this computer, in MB: 256, 512 or 1024. More GIFs move at once with more; 1024 wants a PC with 16 GB of RAM, as the game itself takes several GB. Lowered, the farthest GIFs stop until the rest fit.", 1,
            range: new AcceptableValueList<int>(256, 512, 1024)));
        RefreshSeconds = cfg.Bind("3 - Sign options", "RefreshSeconds", 2f,
            Desc("How often changed sign texts are re-read, in seconds. 2 is the game's own pace (nothing extra runs); lower it only for animations a tool writes into signs over the network, or to see other players' sign edits sooner.", 1,
                range: new AcceptableValueRange<float>(0.1f, 2f)));
        PngTransparency = cfg.Bind("5 - Pictures", "PngTransparency", true,
            Desc("A PNG's see-through parts stay empty on the sign, half-transparent ones half transparent.", 2));
        MovingGifs = cfg.Bind("5 - Pictures", "MovingGifs", true,
            Desc("A GIF picked on 2 Content starts with Moving on: it plays over its still whenever its sign is near, on every computer that has the GIF file in its SignLink images folder (its frames are not in the world). The Moving switch keeps your last choice here.", 1));
        PictureFineWidth = cfg.Bind("5 - Pictures", "FineWidth", true,
            Desc("A picture's Width and Height move finely (dragged, typed, Shift + mouse wheel about a pixel a notch). Your Resolution stays: for the exact size the picture takes the pixels nearest it, a few more or less, on a server never more than the multiplayer limit allows. Off: the next size it takes for the same data (20-150 cm a step on most pictures: the game reads only some pixel sizes exactly).", 1));
        // 9 - Diagnostics
        LogSlowSigns = cfg.Bind("9 - Diagnostics", "LogSlowSigns", false,
            Desc("Log sign hover texts and text refreshes that take over 30 ms (to find stalls); off unless asked for.", 1));
        Migrate(cfg);
    }

    // The plugin's id changed, so BepInEx opened a file under the new name; the older id's file
    // takes that name when no file has it yet, and its settings are read again.
    private static void MoveOldFile(ConfigFile cfg)
    {
        try
        {
            string now = Path.GetFileName(cfg.ConfigFilePath);
            if (!ConfigMoves.MoveFile(Path.GetDirectoryName(cfg.ConfigFilePath), now)) return;
            cfg.Reload();   // the moved file's settings
            Plugin.Log.LogInfo("config: " + ConfigMoves.OldFile + " is " + now + " now (the plugin's id changed), its settings kept");
        }
        catch (Exception ex) { Plugin.Log.LogWarning("config: " + ConfigMoves.OldFile + " could not take the new name, the settings start anew: " + ex.Message); }
    }

    private static void Migrate(ConfigFile cfg)
    {
        try
        {
            // BepInEx keeps entries that no Bind claimed in a non-public OrphanedEntries
            // dictionary; reading it by reflection yields null if the property is missing, and
            // then nothing is migrated.
            Dictionary<ConfigDefinition, string> orphaned = typeof(ConfigFile)
                .GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic)?
                .GetValue(cfg) as Dictionary<ConfigDefinition, string>;
            if (orphaned == null || orphaned.Count == 0) return;
            // every orphaned entry by section|key; the plan lists moves first, then renames, and
            // of two old entries with the same target only the first one sets it
            var orphans = new Dictionary<string, string>();
            // Keys become "section|key" so they match the strings in ConfigMoves; a later
            // duplicate key would overwrite an earlier one.
            foreach (var kv in orphaned) orphans[kv.Key.Section + "|" + kv.Key.Key] = kv.Value;
            int moved = 0, dropped = 0;
            foreach (var move in ConfigMoves.Plan(orphans))
            {
                string[] to = move.To.Split('|');
                string[] from = move.From.Split('|');
                ConfigDefinition target = new ConfigDefinition(to[0], to[1]);
                // A move whose target is not bound in this version sets nothing, yet its old entry
                // is still removed below.
                if (cfg.ContainsKey(target))
                {
                    ConfigEntryBase e = cfg[target];
                    // a default is overwritten; anything else was set by hand and stays
                    if (!move.Superseded && Equals(e.BoxedValue, e.DefaultValue))
                    {
                        try { e.SetSerializedValue(move.Value); moved++; }
                        catch (Exception ex) { Plugin.Log.LogWarning("config: " + move.To + " keeps its default, the old value cannot be read: " + ex.Message); }
                    }
                }
                // The old entry is removed even when its value was not taken, so it does not stay
                // behind as a leftover after saving.
                if (orphaned.Remove(new ConfigDefinition(from[0], from[1]))) dropped++;
            }
            // the old WindowSize preset becomes the window's width and height
            if (ConfigMoves.OldSize(orphans, out float width, out float height)
                && Equals(MenuWidth.BoxedValue, MenuWidth.DefaultValue) && Equals(MenuHeight.BoxedValue, MenuHeight.DefaultValue))
            {
                MenuWidth.Value = width;
                MenuHeight.Value = height;
                moved++;
            }
            // retired and merged entries disappear from the config file entirely
            foreach (string key in ConfigMoves.Stale(orphans))
            {
                string[] old = key.Split('|');
                if (orphaned.Remove(new ConfigDefinition(old[0], old[1]))) dropped++;
            }
            // Saving rewrites the file from the bound and remaining orphaned entries, which is how
            // the removed keys disappear; with nothing dropped the file is left as it is.
            if (dropped > 0) cfg.Save();   // the dropped entries leave the file
            if (moved > 0 || dropped > 0) Plugin.Log.LogInfo($"config: {moved} setting(s) moved from an older config to their sections, {dropped} old entries dropped");
        }
        catch (Exception ex) { Plugin.Log.LogWarning("config: the older settings could not be moved: " + ex.Message); }
    }

    private static ConfigFile _file;   // the config itself, for resetting it to defaults

    // Puts every changed setting back to its DefaultValue and saves once. Returns how many
    // settings changed so the caller can say what it did.
    public static int ResetToDefaults()
    {
        if (_file == null) return 0;
        int changed = 0;
        // The player's SaveOnConfigSet choice is restored in finally even if a setter throws, and
        // the single Save below runs after it.
        bool save = _file.SaveOnConfigSet;
        _file.SaveOnConfigSet = false;   // one save at the end, not one per setting
        try
        {
            // Only entries that differ are counted, so a config already at its defaults returns 0
            // but is still saved.
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> e in _file)
                if (!Equals(e.Value.BoxedValue, e.Value.DefaultValue)) { e.Value.BoxedValue = e.Value.DefaultValue; changed++; }
        }
        finally { _file.SaveOnConfigSet = save; }
        _file.Save();
        return changed;
    }

    private static string[] _keyParts;   // the menu key as its parts; reset when the binding changes
    private static string _keyText;      // and as joined text, the log and error messages' way

    public static string[] MenuKeyParts()
    {
        if (_keyParts != null) return _keyParts;
        KeyboardShortcut s = MenuKey.Value;
        var mods = new List<string>();
        foreach (KeyCode k in s.Modifiers) mods.Add(k.ToString());
        return _keyParts = CynoVex.Kit.HotkeyText.Parts(s.MainKey.ToString(), mods);
    }

    /// <summary>
    /// Cached until MenuKey changes; for example Ctrl and PageUp would be joined with " + " between
    /// the parts.
    /// </summary>
    public static string MenuKeyText() => _keyText ?? (_keyText = string.Join(" + ", MenuKeyParts()));   // the player's binding for the guidance texts

    // the configuration manager reads Order and Browsable from a ConfigurationManagerAttributes
    // object among the description's tags, so no other mod's code is referenced
    private static ConfigDescription Desc(string text, int order, AcceptableValueBase range = null, bool browsable = true)
        => new ConfigDescription(text, range, new ConfigurationManagerAttributes { Order = order, Browsable = browsable ? null : false });

    /// <summary>
    /// The configuration manager matches this class by name and reads its fields, so the field
    /// names Order and Browsable have to stay as they are.
    /// </summary>
    private sealed class ConfigurationManagerAttributes
    {
        public int? Order;
        public bool? Browsable;
    }
}
