using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace SignLink.Presets
{
    // The preset library embedded in the mod DLL: every resource under Prefix sits in a folder; a ".txt"
    // file is a piece (see Preset.FromFileName), with an optional ".png" picture and ".fit" file of the
    // same name beside it. groups.tsv gives pieces their group and the groups their order.
    internal static class ArtLibrary
    {
        public const string Classics = "Classics";     // the group of every piece groups.tsv does not name

        private const string Prefix = "SignLink.Art.";   // art/<folder>/<file>
        private const string GroupsFile = "SignLink.Art.groups.tsv";

        private static List<Preset> items;

        public static List<Preset> Items { get { return items ?? (items = Load()); } }

        // Groups in the order groups.tsv lists them, unlisted ones last; by name within a group.
        private static List<Preset> Load()
        {
            var list = new List<Preset>();
            var assembly = typeof(ArtLibrary).Assembly;
            // A set, so each test for a .png or .fit beside a piece is one lookup.
            var names = new HashSet<string>(assembly.GetManifestResourceNames());
            var order = new List<string>();
            var groups = Groups(order);
            foreach (string r in names)
            {
                if (!r.StartsWith(Prefix, StringComparison.Ordinal)) continue;
                // Only the first '/' splits folder from file, so a file may carry further '/' of
                // its own.
                string rest = r.Substring(Prefix.Length).Replace('\\', '/');
                int sep = rest.IndexOf('/');
                if (sep < 0) continue;
                string folder = rest.Substring(0, sep), file = rest.Substring(sep + 1);
                string name; Preset.Kinds kind;
                if (!Preset.FromFileName(file, out name, out kind)) continue;
                string picture = names.Contains(Prefix + rest.Substring(0, sep + 1) + name + ".png")
                    ? Prefix + rest.Substring(0, sep + 1) + name + ".png" : null;
                string fit = names.Contains(Prefix + rest.Substring(0, sep + 1) + name + ".fit")
                    ? Prefix + rest.Substring(0, sep + 1) + name + ".fit" : null;
                // groups.tsv keys are "folder/name", with the name taken after the kind suffix is
                // removed.
                string group; bool overridden = groups.TryGetValue(folder + "/" + name, out group);
                long size;
                // The size is read once here. Load then checks it before reading, and ThumbKey
                // depends on it.
                using (var s = assembly.GetManifestResourceStream(r)) size = s != null ? s.Length : 0;
                list.Add(new Preset
                {
                    Name = name, Kind = kind, Bytes = size, Path = r,
                    Category = overridden ? group : Classics,
                    Pixel = folder == "pixel",
                    ReadText = () => ReadString(r),
                    ReadPicture = picture == null ? (Func<byte[]>)null : () => ReadBytes(picture),
                    ReadFit = fit == null ? (Func<string>)null : () => ReadString(fit),
                });
            }
            // Pieces with no listed group all share rank order.Count, so they sort after the
            // listed ones. Classics sorts last unless groups.tsv lists it.
            list.Sort((a, b) => a.Category != b.Category
                ? Rank(order, a.Category).CompareTo(Rank(order, b.Category))
                : String.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        private static Dictionary<string, string> Groups(List<string> order)
        {
            var byName = new Dictionary<string, string>(StringComparer.Ordinal);
            // Without groups.tsv every piece goes to Classics, in name order.
            if (Array.IndexOf(typeof(ArtLibrary).Assembly.GetManifestResourceNames(), GroupsFile) < 0) return byName;
            foreach (string line in ReadString(GroupsFile).Split('\n'))
            {
                string l = line.TrimEnd('\r');
                int tab = l.IndexOf('\t');
                if (tab < 0) continue;
                string key = l.Substring(0, tab), group = l.Substring(tab + 1);
                // A "#group" line sets order, and the first mention wins. Other lines starting
                // with '#' are skipped. For a key given twice, the later line wins.
                if (key == "#group") { if (!order.Contains(group)) order.Add(group); }
                else if (!key.StartsWith("#", StringComparison.Ordinal)) byName[key] = group;
            }
            return byName;
        }

        private static int Rank(List<string> order, string group)
        {
            int i = order.IndexOf(group);
            return i < 0 ? order.Count : i;
        }

        private static byte[] ReadBytes(string resource)
        {
            using (var s = typeof(ArtLibrary).Assembly.GetManifestResourceStream(resource))
            using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        private static string ReadString(string resource)
        {
            // UTF8Encoding(false) does not strip a byte-order mark, so a BOM becomes U+FEFF at the
            // start of the text.
            return new UTF8Encoding(false).GetString(ReadBytes(resource));
        }
    }

    // One piece of the library or of another folder. A plain file is one sign's text; a stack holds its
    // signs joined by '\u001D'; an animation starts with a "#signlink anim" line (optionally "fps=F")
    // and holds its frames joined by '\u001E'.
    internal sealed class Preset
    {
        public const double MaxWu = 32767;
        public bool Centre(out double x, out double y)
        {
            x = y = 0;
            // An unreadable .fit counts as having no centre rather than throwing.
            try { return ReadFit != null && ParseFit(ReadFit(), out x, out y); }
            catch (Exception) { return false; }
        }

        // A finite number no larger than MaxWu either way.
        private static bool Wu(string s, out double v)
        {
            return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)
                && !Double.IsNaN(v) && !Double.IsInfinity(v) && Math.Abs(v) <= MaxWu;
        }

        // The "centre=x,y" line of a .fit file.
        public static bool ParseFit(string text, out double x, out double y)
        {
            x = y = 0;
            foreach (string line in (text ?? "").Split('\n'))
            {
                string l = line.Trim();
                if (!l.StartsWith("centre=", StringComparison.Ordinal)) continue;
                string[] p = l.Substring(7).Split(',');
                // Only the first centre= line counts, even when it is malformed.
                return p.Length == 2 && Wu(p[0], out x) && Wu(p[1], out y);
            }
            return false;
        }

        // The "size=w,h" line of the .fit file, both positive.
        public bool Size(out double w, out double h)
        {
            w = h = 0;
            try
            {
                foreach (string line in (ReadFit?.Invoke() ?? "").Split('\n'))
                {
                    string l = line.Trim();
                    if (!l.StartsWith("size=", StringComparison.Ordinal)) continue;
                    string[] p = l.Substring(5).Split(',');
                    // Only the first size= line counts. A size of zero or below means no size.
                    return p.Length == 2 && Wu(p[0], out w) && Wu(p[1], out h) && w > 0 && h > 0;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// "Tree (tall)" gives group "Tree". A name that starts with " (" keeps the whole name.
        /// </summary>
        public string Group { get { int i = Name.IndexOf(" (", StringComparison.Ordinal); return i > 0 ? Name.Substring(0, i) : Name; } }

        public string Variant
        {
            get
            {
                if (Name.Length <= Group.Length) return "";
                // "Tree (tall)" gives "tall".
                return Name.Substring(Group.Length).Trim().TrimStart('(').TrimEnd(')');
            }
        }

        // What the preset holds: one sign's text, a whole stack, or a clip.
        public string KindLabel { get { return Kind == Kinds.Stack ? "several signs" : Kind == Kinds.Anim ? "animation" : "one sign"; } }

        /// <summary>
        /// Below 1 MiB this shows whole KB with at least 1, so 300 bytes shows "1 KB". From there
        /// it shows MB with one decimal in the current culture.
        /// </summary>
        public string SizeLabel { get { return Bytes < (1 << 20) ? Math.Max(1L, Bytes / 1024) + " KB" : (Bytes / 1048576.0).ToString("0.#") + " MB"; } }

        // Identifies the piece by path and size, for this build of the mod.
        public string ThumbKey { get { return thumbKey ?? (thumbKey = Path + "|" + Bytes + "|" + typeof(Preset).Assembly.GetName().Version); } }

        private string thumbKey;

        // Name and kind from a file name: ".anim.txt" is a clip, ".stack.txt" a stack, any other ".txt"
        // one sign; false for anything else.
        public static bool FromFileName(string file, out string name, out Kinds kind)
        {
            name = null;
            kind = Kinds.Text;
            // ".anim.txt" and ".stack.txt" are tested before plain ".txt", which they would
            // otherwise match.
            if (file.EndsWith(".anim.txt", StringComparison.OrdinalIgnoreCase))
                { kind = Kinds.Anim; name = file.Substring(0, file.Length - 9); }
            else if (file.EndsWith(".stack.txt", StringComparison.OrdinalIgnoreCase))
                { kind = Kinds.Stack; name = file.Substring(0, file.Length - 10); }
            else if (file.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                name = file.Substring(0, file.Length - 4);
            return name != null;
        }

        // Index of the preset a saved id refers to: by path first, otherwise by name when exactly one
        // preset has it; -1 when none matches or the name is ambiguous.
        public static int Find(List<Preset> items, string id)
        {
            if (String.IsNullOrEmpty(id)) return -1;
            int idx = items.FindIndex(p => p.Path == id);
            if (idx >= 0) return idx;
            idx = items.FindIndex(p => p.Name == id);
            // A name held by more than one preset gives -1, so an ambiguous id never selects any
            // of them.
            return idx >= 0 && items.FindLastIndex(p => p.Name == id) != idx ? -1 : idx;
        }

        // Limits on what Load reads.
        public const long MaxBytes = 32L * 1024 * 1024;
        public const int MaxSigns = 64, MaxFrames = Animation.AnimBlob.MaxFrames;
        public enum Kinds { Text, Stack, Anim }

        public string Name;
        public bool Pixel;
        public Kinds Kind;
        public long Bytes;            // size of the file or resource
        public string Path;           // what identifies it: the resource name or the file's path
        public Func<string> ReadText;
        public Func<byte[]> ReadPicture;
        public Func<string> ReadFit;
        // The group this belongs to, in the picker's order.
        public string Category;

        // Reads the piece apart: a stack into its signs, a clip into its frames and rate.
        public Content Load()
        {
            // Bytes is the size measured at load. The text is not read when it is too large.
            if (Bytes > MaxBytes) throw new ArgumentException(String.Format("{0}: {1:0.#} MB is too large to be a sign piece (up to {2} MB)", Name, Bytes / 1048576.0, MaxBytes >> 20));
            string text = ReadText();
            switch (Kind)
            {
                case Kinds.Stack:
                    // An empty text still gives one empty sign, because Split always returns at
                    // least one element.
                    string[] cells = text.Split(SignSep);
                    if (cells.Length > MaxSigns) throw new ArgumentException(String.Format("{0}: {1} signs is too large to be a sign piece (up to {2})", Name, cells.Length, MaxSigns));
                    return new Content { Texts = cells };
                case Kinds.Anim:
                    int eol = text.IndexOf('\n');
                    // The header must be the first line and followed by a newline. A file with the
                    // header alone is refused.
                    if (!text.StartsWith(AnimHeader, StringComparison.Ordinal) || eol < 0)
                        throw new ArgumentException(Name + ": no '#signlink anim fps=F' first line");
                    float fps = 4;
                    // fps from the header when above 0 and at most 60; 4 otherwise.
                    foreach (string k in text.Substring(0, eol).Split(' '))
                        if (k.StartsWith("fps=", StringComparison.Ordinal)
                            && Single.TryParse(k.Substring(4), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v)
                            && v > 0 && v <= 60) fps = v;
                    // Frames start after the header line. An empty body still gives one empty
                    // frame.
                    string[] frames = text.Substring(eol + 1).Split(FrameSep);
                    if (frames.Length > MaxFrames) throw new ArgumentException(String.Format("{0}: {1} frames is too large to be a sign piece (up to {2})", Name, frames.Length, MaxFrames));
                    return new Content { Texts = frames, Fps = fps };
                default:
                    return new Content { Texts = new[] { text } };
            }
        }

        // What a piece holds once read: its sign texts or frames, and the frame rate for a clip.
        private const char FrameSep = Animation.AnimBlob.FrameSep, SignSep = Signs.SignClip.SignSep;
        private const string AnimHeader = "#signlink anim";
        internal sealed class Content
        {
            public string[] Texts;
            public float Fps;
        }
    }
}
