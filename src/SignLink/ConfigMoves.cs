using System.Collections.Generic;
using System.IO;

namespace SignLink
{
    // The settings file's renames: values found under old section and key names, the settings that
    // were dropped, the old window size, and the old settings file's name.
    internal static class ConfigMoves
    {
        /// <summary>
        /// Compared ignoring case in MoveFile.
        /// </summary>
        public const string OldFile = "torrilor.signlink.cfg";

        // A value under the old name, moved to the new one; a target that an earlier move already
        // filled is marked superseded, so the caller can say what happened to it.
        public sealed class Move
        {
            /// <summary>
            /// From and To are "section|key" strings, the form the orphaned keys use.
            /// </summary>
            public string From;
            public string To;
            public string Value;
            public bool Superseded;
        }

        // Sections that moved with their keys: old section, new section, then the keys.
        private static readonly string[][] Moves = new[] {
            new[] { "2 - Playback", "4 - Playback", "PlayAnimations", "Distance" },
            new[] { "4 - Menu",     "1 - Menu",     "Toggle", "Scale" }
        };
        // Single settings renamed: old "section|key", new "section|key".
        private static readonly string[][] Renamed = new[] {
            new[] { "1 - Menu|ShowGhost",     "3 - Sign options|Highlight" },
            new[] { "5 - Pictures|PlayGifs",  "5 - Pictures|MovingGifs" },
            new[] { "9 - Developer API|LogSlowSigns", "9 - Diagnostics|LogSlowSigns" }
        };
        /// <summary>
        /// The two WindowSize keys are listed here and are also read by OldSize. They are reported
        /// stale and their size is still carried over.
        /// </summary>
        private static readonly string[] Dropped = new[] {
            "3 - Viewer|HoverSprites", "3 - Signs in the world|HoverSprites", "Viewer|HoverSprites",
            "3 - Viewer|FastRefresh",  "4 - Playback|FastRefresh",            "Viewer|FastRefresh",
            "5 - Pictures|MultiplayerSafe", "5 - Building|AllowOnServers", "2 - Building|AllowOnServers",
            "1 - Menu|WindowSize", "4 - Menu|WindowSize",
            "3 - Sign options|ShowAll", "5 - Pictures|FineWidthSteps", "3 - Sign options|PreventEditor",
            "3 - Signs in the world|PictureSigns", "3 - Viewer|PictureSigns",
            "9 - Developer API|Enabled", "9 - Developer API|Port", "9 - Developer API|AllowNetwork",
            "9 - Developer API|Password", "1 - API|Enabled", "1 - API|Port", "1 - API|AllowNetwork",
            "1 - API|Password", "Server|Port", "3 - Sign options|RefreshSeconds", "4 - Playback|RefreshSeconds"
        };

        // The orphaned keys that name settings which no longer exist.
        public static List<string> Stale(IDictionary<string, string> orphaned)
        {
            var found = new List<string>();
            // Results follow this list's order, not the dictionary's, each key at most once.
            foreach (string key in Dropped) if (orphaned.ContainsKey(key)) found.Add(key);
            return found;
        }

        // The old window size word, read under either key it was stored under, turned into a width
        // and height share of the screen; a width of 0 takes the shape the height asks for. An
        // unknown word gives nothing.
        public static bool OldSize(IDictionary<string, string> orphaned, out float width, out float height)
        {
            width = height = 0f;
            // The first key present decides. An unknown word there returns false without trying
            // the other key.
            foreach (string key in new[] { "1 - Menu|WindowSize", "4 - Menu|WindowSize" })
            {
                string label;
                if (!orphaned.TryGetValue(key, out label)) continue;

                // A null value counts as empty. Spaces are trimmed, but the words match
                // case-sensitively.
                switch ((label ?? "").Trim())
                {
                    case "Small":     width =  0.33f; height = 0.70f; return true;
                    case "Medium":    width =  0.38f; height = 0.78f; return true;
                    // Width 0 goes through WidthSizing's height rule. On 1920x1080 that is a 0.45
                    // share.
                    case "Large":     width =  0f;    height = 0.86f; return true;
                    case "VeryLarge": width =  0.50f; height = 0.92f; return true;
                    default:          return false;
                }
            }
            return false;
        }

        // Renames the old settings file to the current name, unless the names match, the old file is
        // missing or the new one already exists.
        public static bool MoveFile(string dir, string now)
        {
            // A name that differs only in case is not moved either.
            if (string.Equals(now, OldFile, System.StringComparison.OrdinalIgnoreCase)) return false;
            string old = System.IO.Path.Combine(dir, OldFile),
                   fresh = System.IO.Path.Combine(dir, now);
            // An existing new file is never overwritten, and the old one then stays.
            if (!File.Exists(old) || File.Exists(fresh)) return false;
            // A failing File.Move throws to the caller.
            File.Move(old, fresh);
            return true;
        }

        // The moves for the orphaned values: each with its old key, new key and value.
        public static List<Move> Plan(IDictionary<string, string> orphaned)
        {
            var plan = new List<Move>();
            var moved = new HashSet<string>();
            void Take(string from, string to)
            {
                if (!orphaned.TryGetValue(from, out string value)) return;
                // Old keys that are absent add nothing. Moves run before Renamed, so on a shared
                // target the earlier move stays and the later one is marked superseded.
                plan.Add(new Move { From = from, To = to, Value = value, Superseded = !moved.Add(to) });
            }
            foreach (string[] move in Moves)
                for (int i = 2; i < move.Length; i++) Take($"{move[0]}|{move[i]}", $"{move[1]}|{move[i]}");
            foreach (string[] rn in Renamed) Take(rn[0], rn[1]);
            return plan;
        }
    }
}
