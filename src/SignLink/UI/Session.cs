using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using SignLink.Animation;
using SignLink.Pictures;
using SignLink.Presets;
using SignLink.Signs;

namespace SignLink.UI {
    // What the window knows about the sign you are looking at, turned into words.
    // Read on repaint; everything else just reads the result, so the window can
    // ask as many times as it likes for free.
    internal sealed class Session {
        public Sign Target { get; private set; }
        public bool HasTarget => (bool)Target && SignFinder.Zdo(Target) != null;

        public List<Sign> Stack { get; private set; } = new List<Sign>();
        public Sign First => Stack.Count > 0 ? Stack[0] : SignFinder.Root(Target);

        public string Name = "";
        public string Version = "";            // which SignLink wrote it
        public string MadeWith = "";           // in words
        public int Bytes, Largest, Gifs, Tools;
        public int Frames; public float Fps;   // the stored animation, or none
        public bool HasAnim;
        public bool CanEdit = true;            // false = someone else's ward
        public bool Loaded = true;             // its model is in, so we see it for real
        public readonly Held Held = new Held();

        // hidden by the game's content settings
        public bool Hidden;
        public const string HiddenWords = "[hidden by the game's content settings]";
        const string HiddenMissing = "Hidden by the game's content settings";
        public string Reason;                  // why it cannot be edited, or null
        public string Missing;                 // why the written edit could not be set up, or null

        // where the centre of the sign's lettering is, if it could be told
        public double C0x, C0y;
        public bool CentreKnown;

        // the size the view has on the sign as it is
        public Vector2 NaturalM;

        // What the signs at hand cost in the save, and what the other signs around
        // them already cost. The area is refigured only every few seconds or when the
        // sign at hand changes.
        public long SaveBytes;
        public long AreaOthers;
        public int AreaSigns;
        public bool SignLinks;       // it is one we made, so the count above is all ours
        public int AreaCount => AreaSigns + (SignLinks ? 1 : 0);     // every sign SignLink now holds here
        public long AreaNow => AreaOthers + (SignLinks ? SaveBytes : 0);
        const float AreaEvery = 2f;
        Sign areaOf; float areaAt;

        // Everything that depends on what's at the point is read twice a second,
        // or at once when the thing at the point changes. The values below are what
        // the window uses between reads.
        Sign stackOf;                          // what stackKey was worked out for
        string stackKey;                       // names the thing at the point; null until known
        string heldKey;                        // the properties Held was last read for
        float stackAt = -1f;                   // when both were last read
        string loadedFor;                      // stackKey whose content we have looked at
        readonly Choice own = new Choice();    // what you asked for, when no written edit is set up
        Choice loaded;                         // the written edit set up from the sign, if any
        public Choice Chosen => loaded ?? own; // what will go on, whether you asked for it or not
        public bool Editing => loaded != null; // an edit you wrote, not yet put on

        // Sets a written edit up from what the sign says was put there; false when it cannot.
        public Func<SignRecipe, Choice, bool> LoadInto;

        // What a written edit is re-stating, so one that just says what is there
        // changes nothing at all. raw is the properties string, which changes only
        // if a hand or the game writes this sign between our own reads. held is the
        // recipe as it was read off the sign.
        string loadedRaw;
        SignRecipe loadedHeld;

        // SignLink's own pose stored on the sign.
        float signTilt;
        float signTurn;
        bool signEdge;

        // why the last written edit could not be set up
        string loadedMissing;

        // the text made from the text here, so it is not cut to fit over and
        // over while nothing here has changed
        string madeFrom;
        Fit madeFit;
        string madeText;

        public readonly Thumb View = new Thumb();
        public string ViewInfo = "";
        // a reading that is done off the main thread a step at a time
        readonly Job<Reading> viewJob = new Job<Reading>();

        // whether the text here can be rewritten, checked the same way
        readonly Job<bool> movableJob = new Job<bool>();
        string movableFor;

        // Whether the change decided on is one SignLink is to hand back.
        public bool Live { get; private set; }

        private static readonly Dictionary<string, string[]> plainPieces  = new Dictionary<string, string[]>();

        // the building tried on in its place
        public Verb Verb { get; private set; }

        // Asks Stack[0] whole, which costs for a sign with a lot written on it.
        // Enough for a button to read once it has been, not for anything
        // that can do without it.
        public long Glyphs { get; private set; }

        // the number above was of the sign at that key; know that before reading it
        public bool GlyphsKnown => glyphsFor != null && glyphsFor == stackKey;
        string glyphsFor;

        // names the stack at hand; null until known
        public string StackKey => stackKey;

        // the sign at hand changed, or should be read again
        public event Action Changed;

        // what is on the sign now, so its window and the game's overlay read
        // the same numbers
        public float SignTilt => signTilt;
        public float SignTurn => signTurn;

        // What would go on the sign: either it is already like that, so it would not be
        // touched at all, or else the at-hand pose it would be set to.
        public bool PendingPose(Sign target, Fit fit, out Vector3 pos, out Quaternion rot) {
            bool same = Change.SamePose(Held.Fit, fit);
            if (same) { pos = target.transform.position; rot = target.transform.rotation; }
            else SignPose.Preview(target, (float)fit.Tilt, (float)fit.Turn, fit.Edge, out pos, out rot);
            return same;
        }

        // The sign at hand changed (or the menu was just opened on it).
        // `sameContent` says it is the same SignLink content one over, so the
        // view already shown still applies; any other change clears it.
        public void Select(Sign s, bool sameContent = false) {
            Target = s; this.sameContent = sameContent && (bool)s;
            stackAt = -1f;                   // read the new sign on the next frame
            if (!this.sameContent) {
                View.Clear(); ViewInfo = ""; NaturalM = Vector2.zero; viewJob.Abandon();
            }
            Changed?.Invoke();
        }

        // Like Select with nowhere specific: drop every cached read and make
        // the next frame read whatever it is already pointed at, if anything.
        public void Fresh() {
            stackOf = null; heldKey = null;
            sameContent = false;             // same targets, but not the same edit
            Touch();
        }

        // Another thing has changed in the world while the window is up, most often
        // someone else writing one of its signs: read it on the next frame
        // rather than in half a second.
        public void Touch() {
            stackAt = -1f;
            Changed?.Invoke();
        }

        // Called every frame the window is up. Reads the sign at hand,
        // works out its words, finds what it could be changed into and whether the
        // two are the same.
        // Done in one place so everything that is shown this frame agrees.
        public void Refresh(float now) {
            // Only repaint frames read the sign, so layout and input events in the same frame see
            // the same values and the sign is not read twice per frame.
            if (Event.current.type != EventType.Repaint) return;   // a skipped event frame, nothing to re-read
            // A sign whose world data is gone is dropped here, so everything below sees no target
            // rather than a dead one.
            if (Target && SignFinder.Zdo(Target) == null) Target = null;
            bool other = stackOf != Target;

            // What the sign looks like (its words, who wrote it, how much
            // it holds) is settled 2 times a second. What it will become is worked
            // out every frame.

            if (now - stackAt >= 0.5f || other) {
                stackAt = now; stackOf = Target;
                ReadStack(now, other);

                // The held read is keyed on the stack's ids and revisions, the bottom sign's
                // rotation and whether it is hidden. A turn or a change in the content settings
                // re-reads it even when no sign's data changed.
                string heldFor = Stack.Count > 0
                        ? stackKey + "|" + Stack[0].transform.rotation + (Hidden ? "|hidden" : "")
                        : null;
                // The edit set up is kept only when the stack is unchanged or the caller said the
                // content is the same. Any other change of target makes ReadHeld start over.
                if (heldFor != heldKey) { ReadHeld(other && !sameContent); heldKey = heldFor; }
            }

            UpdateView(now);
            // Decide and Live run every frame, because the choice can change between the
            // half-second reads.
            Verb = Change.Decide(Held, Chosen);
            Live = Change.Live(Held, Chosen, Verb);
        }

        // the name shown for a sign, unless the game's content settings hide it
        public static string ShownName(Sign s) {
            if (!s) return "";
            return s.m_isViewable ? SignRecipe.Clean(SignMarks.Name(s)) : HiddenWords;
        }

        bool sameContent;   // what the next read is set up to find: exactly the sign it is already reading
        void ReadStack(float now, bool other) {
            Stack = Target ? SignFinder.Stack(Target) : new List<Sign>();
            Bytes = 0; Largest = 0; Gifs = 0; Tools = 0;
            var buf = new StringBuilder();
            foreach (var o in Stack) {
                int b = SignText.TextBytes(o);
                Bytes += b; if (b > Largest) Largest = b;
                // The key joins each sign's id and data revision, so a write to any sign in the
                // stack gives a new key and forces the held read and the view to be redone.
                buf.Append(SignFinder.Id(o)).Append('@').Append(SignFinder.Zdo(o)?.DataRevision).Append(' ');
                if (Plugin.Screens.Plays(o)) Gifs++;
                if (Plugin.Text.Drives(o)) Tools++;
            }
            Sign first = Stack.Count > 0 ? Stack[0] : null;
            Name = first ? ShownName(first) : "";
            Version = first ? SignRecipe.Clean(SignMarks.MadeWith(first)) : "";
            SignLinks = first && (Version.Length > 0 || SignMarks.IsSignLinks(Stack));
            MadeWith = !first ? "" : Version.Length > 0 ? "SignLink " + Version
                     : SignLinks ? "SignLink (older version)" : "not SignLink";
            // what writing it into the sign file costs
            var blob = first ? StoredAnims.Blob(first) : null;
            // Worked example: two signs holding 300 and 500 bytes, with a 1000-byte animation
            // blob, give 800 + 200 + 1008 = 2008.
            SaveBytes = Bytes + 100L * Stack.Count            // the strokes, plus a little per sign
                      + ((blob != null && blob.Length > 0) ? blob.Length + 8 : 0);
            if (!first) { AreaSigns = 0; AreaOthers = 0; areaOf = null; }
            else if (other || first != areaOf || now - areaAt >= AreaEvery) {
                areaOf = first; areaAt = now;     // this one was never looked at (or is a new one)
                AreaOthers = SignArea.Others(first.transform.position, Stack, out AreaSigns);
            }

            HasAnim = first && Plugin.Stored.Info(first, out Frames, out Fps);
            if (!HasAnim) { Frames = 0; Fps = 0; }

            CanEdit = !first || SignText.CanEdit(first);
            // stackKey stays null for an empty stack, and UpdateView and StackKey treat null as
            // nothing known.
            stackKey = Stack.Count > 0 ? buf.ToString() : null;

            // Has it loaded? Asked once per stack, then remembered.
            if (!first) Loaded = true;
            else if (stackKey != null && stackKey == loadedFor) Loaded = true;
            else { Loaded = SignFinder.IsLoaded(first); loadedFor = Loaded ? stackKey : null; }

            // hidden by the content settings, which keep a sign's own words away from
            // the client
            Hidden = first && !first.m_isViewable;
            Reason = first && !CanEdit ? "a ward you have no access to protects this sign" : null;

            Held.HasSign = HasTarget;
            Held.Empty = Bytes == 0;
            Held.Bytes = Bytes;
            Held.Text = first ? SignText.SavedText(first) : "";
        }

        void ReadHeld(bool other) {
            Sign first = Stack.Count > 0 ? Stack[0] : null;
            string raw = first ? SignMarks.Source(first) : "";
            Fit before = Held.Fit;
            if (first) {
                // SignFit.Read fills the lettering centre as well, so C0x, C0y and CentreKnown are
                // only meaningful while there is a sign.
                Held.Fit = SignFit.Read(first, out C0x, out C0y, out CentreKnown);
                Held.Recipe = SignRecipe.Parse(raw);
                // Only an art piece under the glyph path, on more than one sign, written before
                // 0.20.145 or with an unreadable version, counts as old layers.
                Held.OldLayers =
                    Stack.Count > 1 && Held.Recipe.Kind == SignRecipe.Kinds.Art
                    && Held.Recipe.Path.StartsWith("SignLink.Art.glyph/", StringComparison.Ordinal)
                    && Before(Version, 0, 20, 145);

                // Only text of 50000 characters or less is unfitted. Longer text, and any other
                // kind, is kept as it is, and hidden text gives an empty string.
                Held.Made = Hidden ? "" : Held.Recipe.Kind == SignRecipe.Kinds.Text && Held.Text.Length <= Sources.TextSource.MaxChars
                    ? MadeOf(Held.Text, Held.Fit) : Held.Text;

                // Whether the text of what is at the point can be rewritten at all has to be
                // an actual attempt, so it is done as a job and never freezes the game
                if (stackKey != movableFor) {
                    movableFor = stackKey;
                    // When the content is known to be the same, the last Movable answer is kept
                    // until the job replies, so the control does not flicker off.
                    if (!sameContent) Held.Movable = false;
                    var checkFor = stackKey;
                    var texts = SignBuilder.Content(first);
                    var blob = StoredAnims.Blob(first);
                    movableJob.Abandon();
                    // The content and blob are taken on the main thread. Only the check itself
                    // runs in the job, and a reply counts only if movableFor still names the stack
                    // it was asked for.
                    movableJob.Want(checkFor, 0, 0, () => () => {
                        IList<string> tried = AnimBlob.TryUnpack(blob, out var tFrames, out _)
                            ? (IList<string>)tFrames : texts;
                        return TextTransform.Supports(tried, out _) && tried.Count > 0 && tried[0].Length > 0;
                    }, can => { if (movableFor == checkFor) Held.Movable = can; },
                       e => { if (movableFor == checkFor) Held.Movable = false; });
                }
            } else {
                Held.Fit = Fit.AsMade;
                Held.Recipe = SignRecipe.None;
                Held.OldLayers = false;
                Held.Made = Held.Text;
                Held.Movable = false;
                movableFor = null;
                C0x = C0y = 0; CentreKnown = false;
            }

            Missing = null;
            bool hid = Hidden && Held.Recipe.Kind == SignRecipe.Kinds.Text;
            // The hidden message is compared by reference to the constant, so it marks that the
            // last edit was blanked because the sign was hidden.
            bool wasHidden = loadedMissing == HiddenMissing;

            if (first && Held.Recipe.Kind != SignRecipe.Kinds.None && LoadInto != null) {
                // Keep the edit only if the sign is unchanged, it is not a new target, the
                // properties string is the same, and its hidden state matches the last time.
                if (loaded != null && !other && raw == loadedRaw && wasHidden == hid) {
                    // the same sign as before: keep the edit that is set up
                    Held.Recipe = loadedHeld.Copy();
                    Missing = loadedMissing;
                    Follow(before, other);
                } else if (loaded != null && !other && !hid && !wasHidden
                           && loaded.Recipe.SameItem(Held.Recipe)) {
                    if (raw != loadedRaw) {     // changed only in where or how it is shown: put it on with what is chosen
                        loaded = loaded.Copy(); loadedRaw = raw; loadedHeld = Held.Recipe.Copy(); loadedMissing = null;
                    }
                } else {
                    // Find what it says was put there, and whether it is still on this computer
                    var chosen = new Choice { Fit = Held.Fit, Light = Change.LightOf(Held), Text = Held.Made, Recipe = Held.Recipe.Copy() };
                    if (!hid && LoadInto(Held.Recipe, chosen)) {
                        loaded = chosen; loadedRaw = raw; loadedHeld = chosen.Recipe.Copy(); loadedMissing = null; Held.Recipe = loadedHeld.Copy();
                    } else { Missing = hid ? HiddenMissing : Held.Recipe.Kind == SignRecipe.Kinds.Text ? "Text too long to edit"
                                      : SignRecipe.Clean(Held.Recipe.Kind == SignRecipe.Kinds.Picture ? Held.Recipe.File : Held.Recipe.Path) + ": not on this computer";
                        Blank(raw, Missing); }
                }
            } else if (first) {
                if (loaded == null || other || raw != loadedRaw) Blank(raw, null);
                else Follow(before, other);
            } else {
                loaded = null;
            }
            // The pose settings, already what is on the sign, so nothing moves just for having opened this.
            SignPose.Read(first, out float ptilt, out float pturn, out bool pedge);
            // The chosen fit takes the sign's pose on a new target, or when the sign's pose moved
            // by more than 0.05 since the last read. Otherwise the user's pose choice stays.
            if (first && (other || Mathf.Abs(ptilt - signTilt) > 0.05f || Math.Abs(Mathf.DeltaAngle(pturn, signTurn)) > 0.05f || pedge != signEdge))
                Chosen.Fit = Chosen.Fit.Posed(pturn, ptilt, pedge);
            signTilt = ptilt; signTurn = pturn; signEdge = pedge;
            // sameContent applies to one held read only and is cleared after it.
            sameContent = false;
        }

        // A fit the sign just changed to goes on what is chosen, as long as
        // what is chosen was still the fit it had before.
        void Follow(Fit heldWas, bool other) {
            // Follow only when the sign's fit really changed and the edit still had the old fit.
            // An edit the user had moved keeps its own fit.
            if (other || loaded == null || Held.Fit.Same(heldWas) || !loaded.Fit.Same(heldWas)) return;
            loaded.Fit = Held.Fit;
        }

        // before a release, and so can still have been written the way the old
        // file was
        static bool Before(string version, int major, int minor, int patch) {
            string[] p = (version ?? "").Split('.');
            // A version that is missing, has fewer than three parts or has a part that is not a
            // number counts as before, so an unknown version is treated as old.
            return p.Length < 3 || !int.TryParse(p[0], out int a) || !int.TryParse(p[1], out int b)
                || !int.TryParse(p[2], out int c) || (a == major ? (b == minor ? c < patch : b < minor) : a < major);
        }

        // Nothing chosen that is worth keeping: the fit that is there, no picture,
        // no text, lit as made.
        void Blank(string raw, string missing) {
            loaded = new Choice { Fit = Held.Fit, Light = GlowMode.AsMade, Recipe = SignRecipe.None, Text = "" };
            loadedRaw = raw; loadedHeld = Held.Recipe.Copy(); loadedMissing = missing;
        }

        // the text as it was before it was fitted, kept until the text or the
        // fit changes
        string MadeOf(string text, Fit fit) {
            // madeFrom being null means nothing is cached yet, so the first call always computes.
            if (madeFrom == null || text != madeFrom || !madeFit.Equals(fit)) {
                madeFrom = text;
                madeFit = fit;
                madeText = TextTransform.Unfit(text, fit);
            }
            return madeText;
        }

        // Works out what the sign at hand looks like, as a job that runs a little
        // at a time, and shows it once it is done.
        void UpdateView(float now) {
            if (stackKey == null || !Target) {
                if (View.Has) View.Clear();
                ViewInfo = ""; NaturalM = Vector2.zero; return;
            }

            // what cannot be known yet, rather than something there is definitely nothing
            if (!Loaded) return;

            // A sign with nothing you may look at shows nothing at all
            if (Hidden) {
                if (View.Has) View.Clear();
                ViewInfo = "Hidden by the game's content settings.";
                NaturalM = Vector2.zero; glyphsFor = null;
                if (viewJob.Busy || viewJob.Done != null) viewJob.Abandon();
                return;
            }

            // What the sign holds is gathered here, read off the main thread, and
            // kept until the sign changes.
            Sign root = Stack[0];
            // The first function runs on the main thread and gathers the content, blob, library
            // copy and name. The function it returns runs off the main thread and touches only
            // those copies.
            viewJob.Want(stackKey, now, 0, () => {
                var texts = SignBuilder.Content(root);
                var blob = StoredAnims.Blob(root);
                var pieces = new List<Preset>(ArtLibrary.Items);
                string signName = Name;
                return () => Read(texts, blob, pieces, signName);
            }, r => {
                Glyphs = r.Glyphs;
                // The key the result was computed for is kept, so GlyphsKnown is false once the
                // stack has moved on.
                glyphsFor = viewJob.Done;                       
                // This is the natural size on the sign: the width or height times the pitch, over
                // 40, over the fit scale. W=80, Pitch=0.5, Scale=2 gives 0.5. A zero pitch or
                // scale gives zero.
                NaturalM = r.Pitch > 0 && Held.Fit.Scale > 0
                    ? new Vector2((float)(r.W * r.Pitch / Snippets.WuPerM / Held.Fit.Scale), (float)(r.H * r.Pitch / Snippets.WuPerM / Held.Fit.Scale))
                    : Vector2.zero;
                if (r.Rows != null) View.Set(r.W, r.H, r.Rows, r.Fps);
                else if (r.Render != null) {
                    var t = PictureImporter.LoadTexture(r.Render);
                    if (t) View.SetTexture(t); else View.Clear();
                } else View.Clear();
                ViewInfo = r.Info;
            }, e => { ViewInfo = ""; Plugin.Log.LogWarning("quick view: " + e.Message); });
        }

        // The reading of the view, off the main thread; handed back as the pictures'
        // own rows: nothing here touches a texture, and what the window draws from is
        // built afterwards.
        sealed class Reading {
            public long Glyphs;
            public int W, H;
            public double Pitch;
            public List<byte[]> Rows;
            public float Fps;
            public byte[] Render;
            public string Info = "";
        }
        static Reading Read(List<string> texts, byte[] blob, List<Preset> pieces, string signName) {
            var r = new Reading { Glyphs = SaveCost.Glyphs(texts) };

            // If the sign holds a stored animation, its frames are the view
            if (blob != null && blob.Length > 0 && AnimBlob.TryUnpack(blob, out var stored, out float fps)) {
                var frames = new List<IList<string>>();
                foreach (var t in stored) frames.Add(new[] { t });
                if (TextReadback.ReadFrames(frames, out r.W, out r.H, out var rows, true)) {
                    r.Rows = rows.ConvertAll(g => Thumb.Rows(g, r.W, r.H));
                    r.Fps = fps;
                    return r;
                }
            }

            // nothing written on it at all
            if (texts.Count == 1 && texts[0].Length == 0) return r;

            // the words on the signs, read back as a picture
            if (TextReadback.ReadFrames(new[] { texts }, out int w, out int h, out var grids, out double pitch, true)) {
                r.W = w; r.H = h; r.Pitch = pitch; r.Rows = grids.ConvertAll(g => Thumb.Rows(g, w, h));
                return r;
            }
            // a piece from the library that wrote exactly these words, or the one it is named after
            var made = Match(texts, pieces)
                ?? pieces.Find(p => p.Name == signName && p.ReadPicture != null);
            if (made != null) { r.Render = made.ReadPicture(); return r; }

            // Words that did not turn into a picture at all: shown as words.
            r.Info = TextReadback.Words(texts, 140);
            return r;
        }

        // The library piece whose words, with their glow marks taken off, are
        // exactly the words on these signs, if there is one.
        static Preset Match(List<string> texts, List<Preset> pieces) {
            // plainPieces is static and filled from job threads, so the lookup and the fill happen
            // under one lock.
            lock (plainPieces) {
                var seen = new string[texts.Count];
                for (int i = 0; i < seen.Length; i++) seen[i] = SignGlow.Strip(texts[i]);
                foreach (var p in pieces) if (p.ReadPicture != null && p.Kind != Preset.Kinds.Anim) {
                    if (!plainPieces.TryGetValue(p.Path, out var mine)) {
                        // A piece that fails to load is cached as empty. It never matches unless
                        // the sign has no texts, and it is not loaded again.
                        try { var t = p.Load().Texts; mine = new string[t.Length];
                            for (int i = 0; i < t.Length; i++) mine[i] = SignGlow.Strip(t[i]); }
                        catch (Exception) { mine = new string[0]; }
                        plainPieces[p.Path] = mine;
                    }
                    if (mine.Length != seen.Length) continue;
                    bool same = true;
                    for (int i = 0; i < mine.Length && same; i++) same = mine[i] == seen[i];
                    if (same) return p;
                }
                return null;
            }
        }
    }
}
