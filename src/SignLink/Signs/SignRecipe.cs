using SignLink.Pictures;
using SignLink.Presets;

namespace SignLink.Signs
{
    // What a sign holds, as a recipe that can be written out, read back and compared: a picture with its
    // settings, a piece of art by its path, or plain text.
    //
    // The text form, one line:
    //   the picture form:  "pic|" width "|" pitch "|" cover "|" transparent "|" glow "|" animate "|"
    //                      [detail "|"] file
    //   the art form:      "art|" glow "|" [still|] piece path
    //   the text form:     "text"
    // Anything Parse refuses is treated as no recipe at all.
    internal sealed class SignRecipe
    {
        public const float MaxWidthM = 300f;

        public enum Kinds { None, Picture, Art, Text }

        public Kinds Kind;
        public string File = "";
        public string Path = "";
        public GlowMode Light;
        public bool Still;
        public float WidthM;
        public float Pitch;
        public float Cover;
        public bool Transparent;
        public bool Glow;
        public bool Animate;
        public int Detail;    // 0 or less: left out of the text form

        public static SignRecipe None => new SignRecipe();

        // Foreign, unparseable, semantically inconsistent: "none", never an exception.
        public static SignRecipe Parse(string src)
        {
            var r = new SignRecipe();
            if (string.IsNullOrEmpty(src)) return r;
            if (src == "text") { r.Kind = Kinds.Text; return r; }

            bool isPicture = src.StartsWith("pic|", System.StringComparison.Ordinal);
            // Only a picture may hold a '|' in its file, so it alone is split into nine fields;
            // the tenth and later pieces stay in the last one. Art is split into three, so the
            // path keeps any '|' after the glow field.
            string[] f = src.Split(new[] { '|' }, isPicture ? 9 : 3);
            var inv = System.Globalization.CultureInfo.InvariantCulture;

            if (isPicture)
            {
                // Nine fields with a whole number in the eighth means the detail is present.
                // Otherwise the eighth and ninth together are a file that held one '|', e.g.
                // "a|b.png".
                bool withDetail = f.Length == 9 && int.TryParse(f[7], System.Globalization.NumberStyles.Integer, inv, out r.Detail);
                // With eight fields there is no detail, and the eighth field is the file.
                string file = withDetail ? f[8] : f.Length == 9 ? f[7] + "|" + f[8] : f.Length == 8 ? f[7] : "";
                if (f.Length < 8
                    || !float.TryParse(f[1], System.Globalization.NumberStyles.Float, inv, out r.WidthM)
                    || !float.TryParse(f[2], System.Globalization.NumberStyles.Float, inv, out r.Pitch)
                    || !float.TryParse(f[3], System.Globalization.NumberStyles.Float, inv, out r.Cover)
                    || file.Length == 0)
                    return None;
                // Detail must lie in 0..100000. Anything outside that range refuses the whole
                // recipe rather than being clamped.
                if (withDetail && (r.Detail < 0 || r.Detail > 100000)) return None;
                // Written as !(WidthM >= 0.001f) so that NaN fails too. A cover of anything but 0
                // or 2 refuses the recipe.
                if (!(r.WidthM >= 0.001f) || r.WidthM > MaxWidthM || !PictureOptions.ValidPitch(r.Pitch)
                    || r.Cover != 0 && r.Cover != 2)
                    return None;
                // Only "1" counts as true; any other text in these fields reads as false.
                r.Transparent = f[4] == "1"; r.Glow = f[5] == "1"; r.Animate = f[6] == "1"; r.File = file;
                r.Kind = Kinds.Picture;
                return r;
            }
            if (f[0] == "art" && f.Length == 3 && f[2].Length > 0)
            {
                r.Kind = Kinds.Art;
                // A glow name that GlowMode does not define falls back to its default rather than
                // refusing the art.
                r.Light = System.Enum.IsDefined(typeof(GlowMode), f[1])
                    ? (GlowMode)System.Enum.Parse(typeof(GlowMode), f[1]) : default(GlowMode);
                // A leading "still|" marks a still piece and is taken off; the remainder is the
                // path.
                r.Still = f[2].StartsWith("still|", System.StringComparison.Ordinal);
                r.Path = r.Still ? f[2].Substring(6) : f[2];
                if (r.Path.Length == 0) return None;
                return r;
            }
            return None;
        }

        public override string ToString()
        {
            switch (Kind)
            {
                case Kinds.Picture:
                    // A detail of 0 or less writes eight fields. Parse then reads an eighth field
                    // holding a whole number back as detail, so such a file name would not come
                    // back unchanged.
                    return Detail <= 0
                        ? string.Join("|", new[] { "pic", Num(WidthM), Num(Pitch), Num(Cover),
                            Transparent ? "1" : "0", Glow ? "1" : "0", Animate ? "1" : "0", File })
                        : string.Join("|", new[] { "pic", Num(WidthM), Num(Pitch), Num(Cover),
                            Transparent ? "1" : "0", Glow ? "1" : "0", Animate ? "1" : "0",
                            Detail.ToString(System.Globalization.CultureInfo.InvariantCulture), File });
                case Kinds.Art:
                    // Light is written by its enum name, the form Parse checks with
                    // Enum.IsDefined.
                    return "art|" + Light + "|" + (Still ? "still|" : "") + Path;
                case Kinds.Text:
                    return "text";
                default:
                    return "";
            }
        }

        private static string Num(float v)
        {
            // "R" with the invariant culture writes a float that parses back to the same value, so
            // Copy and SameSettings see equal numbers after a round trip.
            return v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Build a recipe from the options the player is editing and the picture's file.
        public static SignRecipe ForPicture(PictureOptions o, string file)
        {
            return new SignRecipe
            {
                Kind = Kinds.Picture,
                File = file ?? "", Detail = System.Math.Max(0, o.Detail),
                WidthM = o.WidthM, Pitch = o.Pitch, Cover = o.Cover,
                Transparent = o.Transparent, Glow = o.Glow, Animate = o.Animate,
            };
        }

        // As above, but width and pitch come from the plan rather than from the options.
        public static SignRecipe ForPicture(PictureOptions o, PicturePlan plan, string file)
        {
            var r = ForPicture(o, file);
            r.WidthM = plan.WidthM;
            r.Pitch = plan.Pitch;
            return r;
        }

        // A piece of a picture pack or of the art library; the path is kept as given.
        public static SignRecipe ForPiece(Kinds kind, GlowMode light, string path, bool still = false)
        {
            return new SignRecipe { Kind = kind, Light = light, Path = path ?? "", Still = still };
        }

        public static SignRecipe ForText() { return new SignRecipe { Kind = Kinds.Text }; }

        // The words on a sign: no angle brackets (they format), no control characters,
        // at most 80 characters.
        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Characters are counted before the ones left out. So "<b>hi" becomes "bhi", and at
            // most 80 characters are kept from whatever follows.
            var b = new System.Text.StringBuilder(System.Math.Min(s.Length, 80));
            foreach (char c in s)
            {
                if (b.Length >= 80) break;
                if (c == '<' || c == '>') continue;
                // Drops control characters below 32 and DEL (127). Everything else is kept,
                // including characters beyond ASCII.
                if (c >= 32 && c != 127) b.Append(c);
            }
            return b.ToString();
        }

        // Apply the recipe's look and size to the options.
        public void Apply(PictureOptions o)
        {
            o.WidthM = WidthM;
            // A pitch that is not valid falls back to the first entry of Pitches instead of
            // reaching the options.
            o.Pitch = PictureOptions.ValidPitch(Pitch) ? Pitch : PictureOptions.Pitches[0];
            // The recipe's detail is fixed, so automatic detail is turned off and does not
            // overwrite it.
            o.Detail = Detail; o.DetailAuto = false;
            o.Cover = Cover;
            o.Transparent = Transparent;
            o.Glow = Glow;
            o.Animate = Animate;
            o.Place = Placement.Custom;
        }

        // Same item: the file for a picture, the path for an art piece; any text sign matches another.
        public bool SameItem(SignRecipe o)
        {
            // Two None recipes never count as the same item. Picture files compare without regard
            // to case; art paths compare exactly.
            return o != null && Kind == o.Kind && Kind != Kinds.None
                && (Kind == Kinds.Picture ? string.Equals(File, o.File, System.StringComparison.OrdinalIgnoreCase)
                                          : Kind == Kinds.Text || Path == o.Path);
        }

        public bool SameSettings(SignRecipe o)
        {
            // Text signs have no settings, so any two match. Detail and File are left out of the
            // settings compare.
            return SameItem(o) && (Kind != Kinds.Picture
                ? Kind == Kinds.Text || Light == o.Light && Still == o.Still
                : WidthM == o.WidthM && Pitch == o.Pitch && Cover == o.Cover && Transparent == o.Transparent
                    && Glow == o.Glow && Animate == o.Animate);
        }

        // The text form is the state, so a copy is exactly as the original.
        public SignRecipe Copy() { return Parse(ToString()); }
    }
}
