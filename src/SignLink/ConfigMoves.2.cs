using System;
using System.Collections.Generic;
using System.IO;

namespace SignLink;

// What older versions and the older id left in the config: the old file's name, which entries
// move where, which old size preset gives which window size, and which entries leave.
internal static class ConfigMoves
{
    public const string OldFile = "torrilor.signlink.cfg";

    public sealed class Move
    {
        public string From;
        public string To;
        public string Value;
        /// <summary>
        /// Set when an earlier move in the plan already claimed the same target, so the first one
        /// listed wins.
        /// </summary>
        public bool Superseded;   // an earlier move already has the same target
    }

    // Settings an older version kept in another section, as {old section, new section, keys...}
    private static readonly string[][] Moves =
    {
        new[] { "1 - API", "9 - Developer API", "Enabled", "Port", "Password", "AllowNetwork" },
        new[] { "2 - Playback", "4 - Playback", "PlayAnimations", "Distance" },
        new[] { "4 - Menu", "1 - Menu", "Toggle", "Scale" },
        new[] { "4 - Playback", "3 - Sign options", "RefreshSeconds" },
    };

    // Settings that got a new name, as {old section|key, new section|key}
    private static readonly string[][] Renamed =
    {
        new[] { "1 - Menu|ShowGhost", "3 - Sign options|Highlight" },
        new[] { "5 - Pictures|PlayGifs", "5 - Pictures|MovingGifs" },
        new[] { "9 - Developer API|LogSlowSigns", "9 - Diagnostics|LogSlowSigns" },
    };

    // entries of the earlier versions that live on nowhere - never kept as leftovers
    private static readonly string[] Dropped =
    {
        "3 - Viewer|HoverSprites", "3 - Signs in the world|HoverSprites", "Viewer|HoverSprites",
        "3 - Viewer|FastRefresh", "4 - Playback|FastRefresh",
        "5 - Pictures|MultiplayerSafe", "5 - Building|AllowOnServers", "2 - Building|AllowOnServers",
        "1 - Menu|WindowSize", "4 - Menu|WindowSize", "3 - Sign options|ShowAll",
        "5 - Pictures|FineWidthSteps", "3 - Sign options|PreventEditor",
        "3 - Signs in the world|PictureSigns", "3 - Viewer|PictureSigns",
        "9 - Developer API|Enabled", "9 - Developer API|Port", "9 - Developer API|AllowNetwork", "9 - Developer API|Password",
        "1 - API|Enabled", "1 - API|Port", "1 - API|AllowNetwork", "1 - API|Password",
    };

    // the moves for the orphaned entries (section|key to value): section moves first, then renames
    public static List<Move> Plan(IDictionary<string, string> orphaned)
    {
        var plan = new List<Move>();
        var taken = new HashSet<string>();
        // A move is planned only when the old key is actually among the orphans; taken.Add returns
        // false for a target that was already seen.
        void Add(string from, string to)
        {
            if (orphaned.TryGetValue(from, out string value))
                plan.Add(new Move { From = from, To = to, Value = value, Superseded = !taken.Add(to) });
        }
        // Index 0 is the old section and index 1 the new one; from index 2 on come the keys, each
        // keeping its name in the new section.
        foreach (string[] move in Moves)
            for (int i = 2; i < move.Length; i++) Add(move[0] + "|" + move[i], move[1] + "|" + move[i]);
        foreach (string[] rename in Renamed) Add(rename[0], rename[1]);
        return plan;
    }

    // the older id's file takes the current name when it exists and nothing has that name yet
    public static bool MoveFile(string dir, string now)
    {
        // If the current name already is the old name there is nothing to move; the comparison
        // ignores case because file names on Windows do.
        if (string.Equals(now, OldFile, StringComparison.OrdinalIgnoreCase)) return false;
        string old = Path.Combine(dir, OldFile);
        string current = Path.Combine(dir, now);
        // An existing file under the new name is never overwritten, so a config already in use
        // keeps its settings.
        if (!File.Exists(old) || File.Exists(current)) return false;
        File.Move(old, current);
        return true;
    }

    // the old WindowSize preset as the window's width and height shares
    public static bool OldSize(IDictionary<string, string> orphaned, out float width, out float height)
    {
        width = height = 0f;
        // The first preset key found decides the size; an unrecognised value returns false and
        // does not go on to the other key.
        foreach (string key in new[] { "1 - Menu|WindowSize", "4 - Menu|WindowSize" })
        {
            if (!orphaned.TryGetValue(key, out string size)) continue;
            switch ((size ?? "").Trim())
            {
                case "Small": width = 0.33f; height = 0.7f; return true;
                case "Medium": width = 0.38f; height = 0.78f; return true;
                // Width 0 is the automatic width, and 0.86 is the same as MenuHeight's default.
                case "Large": width = 0f; height = 0.86f; return true;
                case "VeryLarge": width = 0.5f; height = 0.92f; return true;
                default: return false;
            }
        }
        return false;
    }

    // the retired entries present among the orphaned ones
    public static List<string> Stale(IDictionary<string, string> orphaned)
    {
        var stale = new List<string>();
        foreach (string key in Dropped)
            if (orphaned.ContainsKey(key)) stale.Add(key);
        return stale;
    }
}
