/*
 * Lets the user pick a piece from the art library, reads it in the background, and answers the
 * size, scale, preview, cost and placement questions the rest of the window asks of a source. Tick
 * is the driver. It syncs the selection with the session's chosen recipe through Take, then builds
 * a key from the piece's path and bytes. When that key changes, it drops the old read and starts a
 * new one through StartRead. That read runs Read and hands the resulting Quick record to the shown
 * fields and the thumbnail. Draw lays out a grouped, virtualised list through Lines and ListRows,
 * and defers every click through w.Later. Scale, FitHint, Preview, Heavy, Summary and Act all read
 * from the current Quick record.
 */
using System;
using System.Collections.Generic;
using CynoVex.Kit;
using SignLink.Pictures;
using SignLink.Presets;
using SignLink.Signs;
using UnityEngine;


namespace SignLink.UI.Sources
{
    /// <summary>
    /// Selected, an index into ArtLibrary.Items, is the single piece of state the other members
    /// derive from: Current, the read key, the recipe written back in Tick and the list highlight
    /// all come from it.
    /// </summary>
    internal sealed class ArtSource : Source
    {
        #region Reading the piece

        /// <summary>
        /// Everything the quick view and the resize need, worked out off the main thread.
        /// Built whole and dropped as one thing, so a newer pick can never show half of one.
        /// </summary>
        private sealed class Quick
        {
            /// <summary>
            /// The path this read was for; Summary, Preview and Act compare it to Current.Path so a
            /// result for another piece is never used.
            /// </summary>
            public string Path;
            /// <summary>
            /// Left null by the catch in Read, which is how StartRead tells a failed read from a
            /// good one.
            /// </summary>
            public string[] Texts;
            public float Fps;
            /// <summary>
            /// Set by TextTransform.Supports; null means supported, which fills Heights, lets Scale
            /// snap and makes Movable true, while any reason makes the size fixed at scale 1.
            /// </summary>
            public string Why;
            public System.Collections.Generic.List<double> Heights;
            /// <summary>
            /// For an animation, the first text plus the packed animation; otherwise every text
            /// with no extra bytes.
            /// </summary>
            public long Save;
            /// <summary>
            /// Equal to Save except for an animation, where it counts the first text alone, the
            /// cost of putting it on still.
            /// </summary>
            public long SaveStill;
            /// <summary>
            /// Largest UTF-8 byte count of any single text, starting from 0, passed to
            /// SaveCost.Heavy.
            /// </summary>
            public long Largest;
            /// <summary>
            /// W, H and Rows are filled only when the pixel readback succeeds; Rows holds one entry
            /// per frame.
            /// </summary>
            public int W;
            public int H;
            public System.Collections.Generic.List<byte[]> Rows;
            /// <summary>
            /// Tried only when the readback fails, so glyph art still gets a thumbnail.
            /// </summary>
            public byte[] Picture;
            /// <summary>
            /// Size in metres, left zero when neither the preset nor the readback gave one, in
            /// which case Size reports false.
            /// </summary>
            public Vector2 NaturalM;
            /// <summary>
            /// A closure so the label text is made when StartRead's completion calls it; it
            /// defaults to an empty string.
            /// </summary>
            public Func<string> Info = () => "";
        }

        /// <summary>
        /// Fed by StartRead's completion and cleared by Tick whenever the read key changes.
        /// </summary>
        private readonly Thumb thumb = new Thumb();
        /// <summary>
        /// At most one background read, keyed by path and bytes, so a newer pick replaces an older
        /// one.
        /// </summary>
        private readonly Job<Quick> quickJob = new Job<Quick>();
        /// <summary>
        /// The scale that was last worked out, and the snap taken from it. Drawing asks for this
        /// every frame, so it is worked out once per scale rather than once per frame.
        /// </summary>
        private double snapped = 1;
        /// <summary>
        /// True when the last Take ran outside editing, which is when entering editing should
        /// remember the piece being shown.
        /// </summary>
        private bool shownOwn = true;

        private Vector2 scroll;
        /// <summary>
        /// Made once on first use and reused each frame instead of allocating a new lambda per
        /// draw.
        /// </summary>
        private System.Action showList, hideList;

        /// <summary>
        /// Works out everything about a preset in one go and never throws: any failure ends up in
        /// Info, with Texts left null.
        /// </summary>
        private static Quick Read(Preset p)
        {
            var quick = new Quick { Path = p.Path };
            string name = p.Name;
            try
            {
                Preset.Content content = p.Load();
                quick.Texts = content.Texts;
                quick.Fps = content.Fps;
                TextTransform.Supports(content.Texts, out quick.Why);
                if (quick.Why == null) quick.Heights = TextTransform.Heights(content.Texts);

                var frames = new System.Collections.Generic.List<System.Collections.Generic.IList<string>>();
                // An animation makes each text its own frame, while other kinds make all texts one
                // frame; three texts give three one-line frames for an animation but one
                // three-line frame for a stack.
                if (p.Kind == Preset.Kinds.Anim)
                    foreach (string text in content.Texts)
                        frames.Add(new[] { text });
                else frames.Add(content.Texts);
                bool stack = p.Kind == Preset.Kinds.Stack;
                bool anim = p.Kind == Preset.Kinds.Anim;
                int stacked = content.Texts.Length;
                float fps = content.Fps;
                // The packed animation length is counted as extra bytes on top of the first text,
                // since that text is what sits on the sign.
                long save = p.Kind == Preset.Kinds.Anim
                    ? SaveCost.Bytes(new[] { content.Texts[0] }, Animation.StoredAnims.Pack(content.Texts, content.Fps).Length)
                    : SaveCost.Bytes(content.Texts, 0);
                quick.Save = save;
                quick.SaveStill = p.Kind == Preset.Kinds.Anim ? SaveCost.Bytes(new[] { content.Texts[0] }, 0) : save;
                foreach (string body in content.Texts)
                    quick.Largest = Math.Max(quick.Largest, System.Text.Encoding.UTF8.GetByteCount(body));
                // The preset's own size, in world units, is converted to metres through WuPerM.
                if (p.Size(out double w, out double h))
                    quick.NaturalM = new Vector2((float)(w / Snippets.WuPerM), (float)(h / Snippets.WuPerM));

                // When the preset gave no size, the pixel size times the scale the readback found
                // is used; a 64-pixel width at realScale 0.5 gives 32 world units before dividing
                // by WuPerM.
                if (TextReadback.ReadFrames(frames, out quick.W, out quick.H, out var pixels, out double realScale, true))
                {
                    if (quick.NaturalM.x <= 0f && realScale > 0)
                        quick.NaturalM = new Vector2((float)(quick.W * realScale / Snippets.WuPerM), (float)(quick.H * realScale / Snippets.WuPerM));
                    // One thumbnail row set per read frame.
                    quick.Rows = pixels.ConvertAll(g => Thumb.Rows(g, quick.W, quick.H));
                    int frames_n = pixels.Count;
                    quick.Info = () => anim ? Lang.F("{0}: {1} x {2} pixels, {3}, {4} frames at {5:0.#} fps", name, quick.W, quick.H, SaveCost.Label(save), frames_n, fps)
                        : stack ? Lang.F("{0}: {1} x {2} pixels on {3} stacked signs, {4}", name, quick.W, quick.H, stacked, SaveCost.Label(save))
                        : Lang.F("{0}: {1} x {2} pixels, {3}", name, quick.W, quick.H, SaveCost.Label(save));
                }
                else
                {
                    // ReadPicture may be null, and then Picture stays null and the label says
                    // there is no quick view.
                    quick.Picture = p.ReadPicture?.Invoke();
                    bool glyph = quick.Picture != null;
                    quick.Info = () => glyph
                        ? (stack ? Lang.F("{0}: glyph art on {1} stacked signs, {2}", name, stacked, SaveCost.Label(save))
                                 : Lang.F("{0}: glyph art, {1}", name, SaveCost.Label(save)))
                        : (stack ? Lang.F("{0}: no quick view on {1} stacked signs, {2}", name, stacked, SaveCost.Label(save))
                                 : Lang.F("{0}: no quick view, {1}", name, SaveCost.Label(save)));
                }
            }
            catch (Exception e)
            {
                // Texts is reset because it may already have been set before the exception, and a
                // non-null Texts would count as success.
                quick.Texts = null;
                string why = e.Message;
                quick.Info = () => Lang.F("{0}: cannot read it: {1}", name, why);
            }
            return quick;
        }

        private Quick shown;
        private string shownError;
        private string shownKey;
        /// <summary>
        /// Asks the job for a read of p under key. Its completion keeps the Quick only when Texts
        /// is set, otherwise it keeps the label as the error. It then feeds the thumbnail from rows
        /// or, failing that, the glyph picture.
        /// </summary>
        private void StartRead(Preset p, string key, float now)
        {
            // Uses the same key and 0.15 as the Wants check in Tick; the factory copies p into its
            // own local before the read runs.
            quickJob.Want(key, now, 0.15f, () => { Preset q = p; return () => Read(q); },
                q =>
                {
                    string info = q.Info();
                    shown = q.Texts != null ? q : null;
                    shownError = q.Texts == null ? info : null;
                    if (q.Rows != null) thumb.Set(q.W, q.H, q.Rows, q.Fps);
                    else if (q.Picture != null)
                    {
                        Texture2D texture = PictureImporter.LoadTexture(q.Picture);
                        if (texture) thumb.SetTexture(texture);
                    }
                    thumb.Info = info;
                },
                e =>
                {
                    shownError = Lang.F("{0}: cannot read it: {1}", p.Name, e.Message);
                    thumb.Info = shownError;
                });
        }

        #endregion

        #region The list

        /// <summary>
        /// -1 means nothing is picked; Current range-checks the index, so a shrunken library gives
        /// null rather than throwing.
        /// </summary>
        public int Selected = -1; // an index into the library, which is sorted the way it is shown
        /// <summary>
        /// Whether the list is shown; Draw turns it back on during layout whenever nothing is
        /// picked.
        /// </summary>
        private bool browsing = true;
        /// <summary>
        /// Line to scroll into view on the next layout, or -1; Step sets it and Draw consumes it.
        /// </summary>
        private int reveal = -1;
        /// <summary>
        /// Static, so the open groups are shared by every instance and kept while the view is shut;
        /// each change bumps openVersion so Lines lays out again.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> open
            = new System.Collections.Generic.HashSet<string>();
        private readonly ListRows lines = new ListRows();
        private static int openVersion;
        private int linesCount = -1;
        private int linesVersion = -1;
        /// <summary>The language they were laid out in, so switching the interface language lays them out again.</summary>
        private string linesLang;
        private System.Collections.Generic.List<Preset> linesFor;
        private int[] lineItem;                       // the library index a line holds, or less than zero for a heading
        /// <summary>
        /// Parallel to lineItem, one entry per line; lineKey is the group prefixed with "art." and
        /// is used as the fold's key.
        /// </summary>
        private string[] lineWords, lineGroup, lineKey;
        /// <summary>The view has just been opened, so the category holding the current piece is asked to open.</summary>
        private string openedFor;

        /// <summary>
        /// Lays the lines out again when the library, the open groups or the interface language changed:
        /// a heading for each group, and the rows of the groups that are open.
        /// </summary>
        private void Lines(List<Preset> items)
        {
            string lang = Lang.Current;
            // The cached layout is reused while the list reference, its count, the open groups'
            // version and the language all match.
            if (linesFor == items && linesCount == items.Count && linesVersion == openVersion && lang == linesLang) return;
            linesFor = items;
            linesCount = items.Count;
            linesVersion = openVersion;
            linesLang = lang;
            var item = new List<int>();
            var words = new List<string>();
            var group = new List<string>();
            // Two counts are made: members per category for the heading text, and uses per name to
            // spot duplicates.
            var inGroup = new Dictionary<string, int>();
            var named = new Dictionary<string, int>();
            foreach (Preset p in items)
            {
                inGroup[p.Category] = inGroup.TryGetValue(p.Category, out int had) ? had + 1 : 1;
                named[p.Name] = named.TryGetValue(p.Name, out int seen) ? seen + 1 : 1;
            }
            for (int i = 0; i < items.Count; i++)
            {
                Preset p = items[i];
                bool isOpen = open.Contains(p.Category);
                // A heading is emitted whenever the category differs from the previous item's, so
                // categories ordered A, A, B, A would give two A headings; grouping relies on the
                // library order.
                if (i == 0 || items[i - 1].Category != p.Category)
                {
                    // -1 marks a heading line for Step, Heading and Draw.
                    item.Add(-1);
                    words.Add(string.Format("{0}   ({1})", p.Category, inGroup[p.Category]));
                    group.Add(p.Category);
                }
                // Items of shut groups get no line, only their heading does.
                if (isOpen)
                {
                    // A name used twice says which kind of art each one is.
                    string name = named[p.Name] > 1
                        ? (p.Pixel ? Lang.F("{0} (pixel art)", p.Name) : Lang.F("{0} (glyph art)", p.Name))
                        : p.Name;
                    string kind = p.Kind == Preset.Kinds.Anim ? Lang.T("animation")
                        : p.Kind == Preset.Kinds.Stack ? Lang.T("several signs") : Lang.T("one sign");
                    item.Add(i);
                    // Reads like "Name   (one sign, size)", with the size taken from the preset's
                    // SizeLabel.
                    words.Add(name + "   (" + kind + ", " + p.SizeLabel + ")");
                    group.Add(p.Category);
                }
            }
            lineItem = item.ToArray();
            lineWords = words.ToArray();
            lineGroup = group.ToArray();
            lineKey = System.Array.ConvertAll(lineGroup, g => "art." + g);
        }
        #endregion

        #region Being a source

        public override string Title => "Art";
        public override SignRecipe.Kinds Kind => SignRecipe.Kinds.Art;
        private static List<Preset> Items => ArtLibrary.Items;
        public Preset Current => Selected >= 0 && Selected < Items.Count ? Items[Selected] : null;

        /// <summary>The line naming a group.</summary>
        private int Heading(string group)
        {
            // Gives the first heading line of the group, or -1 when nothing has been laid out yet
            // or the group is absent.
            if (lineItem != null && lineGroup != null)
                for (int i = 0; i < lineItem.Length; i++)
                    if (lineItem[i] < 0 && lineGroup[i] == group) return i;
            return -1;
        }

        /// <summary>The group the view is held on between visits, told apart from "all of them are shut".</summary>
        private string focusGroup;

        /// <summary>
        /// Opens or shuts the focused group, or else the current piece's group. Shutting it records
        /// focusGroup, so Step can start from its heading. The return value reports whether the
        /// open set changed.
        /// </summary>
        public override bool Fold(Session s, bool openIt)
        {
            string category = focusGroup ?? Current?.Category;
            if (string.IsNullOrEmpty(category)) return false;
            bool changed = openIt ? open.Add(category) : open.Remove(category);
            if (!openIt) focusGroup = category;
            if (changed) openVersion++;
            return changed;
        }

        /// <summary>
        /// Moves focus one line in dir. It starts from the focused heading, else the line holding
        /// Selected, else the heading of the current piece's group once that group is shut. With no
        /// start at all, it lands on the first line when going forward and the last line otherwise.
        /// </summary>
        public override bool Step(Session s, int dir)
        {
            var items = Items;
            Lines(items);
            int[] item = lineItem;
            if (item == null || item.Length == 0) return false;
            int at = focusGroup != null ? Heading(focusGroup)
                : Selected >= 0 ? System.Array.IndexOf(item, Selected) : -1;
            if (at < 0 && Current != null) at = Heading(Current.Category);
            int n = at < 0 ? (dir > 0 ? 0 : item.Length - 1) : at + dir;
            // Running off either end returns false and changes nothing.
            if (n < 0 || n >= item.Length) return false;
            // A heading just takes the focus.
            if (item[n] < 0)
            {
                focusGroup = lineGroup[n];
                reveal = n;
                return true;
            }
            // Moving to a different piece switches Still off, as picking one from the list does.
            if (item[n] != Selected) s.Chosen.Still = false;
            Selected = item[n];
            focusGroup = null;
            reveal = n;
            return true;
        }

        /// <summary>
        /// Fails when the recipe's path is not in the library. Anything other than an animation is
        /// always marked still.
        /// </summary>
        public override bool Load(SignRecipe r, Choice into, Session s)
        {
            int at = Preset.Find(Items, r.Path);
            if (at < 0) return false;
            into.Recipe = SignRecipe.ForPiece(Kind, r.Light, Items[at].Path, r.Still);
            into.Light = r.Light;
            into.Still = r.Still || Items[at].Kind != Preset.Kinds.Anim;
            // Clearing shownFor makes the next Tick run Take against the newly loaded choice.
            if (into == s.Chosen) shownFor = null;
            return true;
        }

        private Choice shownFor;

        /// <summary>
        /// Takes over a different piece of work's own first, except that the one being moved off is
        /// put back where the work last left it. Picking a different piece from this list is a
        /// different piece, not a different idea of the same one, so it is left where it is instead.
        /// </summary>
        private string ownPath;
        private bool ownKept;
        /// <summary>
        /// When editing starts, remembers the piece shown outside editing, and restores it when
        /// editing ends. The restored index stands only when the chosen recipe is not art, since a
        /// matching recipe overwrites Selected at the end.
        /// </summary>
        private void Take(Session s)
        {
            if (shownOwn && s.Editing) { ownPath = Current?.Path; ownKept = true; }
            shownFor = s.Chosen;
            shownOwn = !s.Editing;
            if (!s.Editing && ownKept)
            {
                ownKept = false;
                Selected = ownPath == null ? -1 : Items.FindIndex(p => p.Path == ownPath);
            }
            SignRecipe r = s.Chosen.Recipe;
            // A recipe of another kind clears the pick while editing but leaves it alone
            // otherwise.
            if (r.Kind != Kind) { if (s.Editing) Selected = -1; return; }
            Selected = Preset.Find(Items, r.Path);
        }

        /// <summary>
        /// Runs each frame: syncs with the session, restarts the read when the piece or its bytes
        /// change, and writes the chosen recipe back from Selected.
        /// </summary>
        public override void Tick(Session s, float now)
        {
            if (s.Chosen != shownFor) Take(s);
            Preset p = Current;
            // Including the byte count means a piece changed on disk at the same path is read
            // again.
            string key = p == null ? null : p.Path + "|" + p.Bytes;
            if (key != shownKey)
            {
                shownKey = key;
                shown = null;
                shownError = null;
                snapFor = null;
                // The pending read is forgotten and the thumbnail emptied, so a late result for
                // the old key is not shown.
                quickJob.Forget();
                thumb.Clear();
                thumb.Info = p == null ? "" : Lang.F("{0}: reading ...", p.Name);
            }
            if (quickJob.Wants(key, now, 0.15f)) StartRead(p, key, now);
            // The recipe is rewritten every tick, so it always follows Selected and Still; no pick
            // writes SignRecipe.None.
            s.Chosen.Recipe = p != null ? SignRecipe.ForPiece(Kind, s.Chosen.Light, p.Path, Still(s, p)) : SignRecipe.None;
            thumb.Paused = p != null && Still(s, p);
        }

        #endregion

        #region Drawing

        /// <summary>
        /// State that changes the set of controls is only touched in the Layout pass or deferred
        /// through w.Later, keeping Unity's IMGUI layout and repaint passes in step.
        /// </summary>
        public override void Draw(Session s, SignLinkWindow w, float now)
        {
            bool ok = Ready(s);
            var items = Items;
            bool layout = Event.current.type == EventType.Layout;

            Preset picked = Current;
            if (picked == null && !browsing && layout) browsing = true;
            // Opening the view, and whatever it is opened from, shows the group the current
            // piece is in already open, so the piece being filled in is at hand rather than
            // above a heading asking to be opened.
            if (layout && picked != null && picked.Path != openedFor)
            {
                openedFor = picked.Path;
                // HashSet.Add is true only for a newly opened group, so openVersion moves only
                // then.
                if (open.Add(picked.Category)) openVersion++;
            }

            using (Widgets.Horizontal())
            {
                Widgets.Header(Lang.T("Art"));
                GUILayout.FlexibleSpace();
                Widgets.KeysHere(Theme.Tab, AllArrows);
                // Toggles browsing through the cached delegates, after the current GUI pass.
                if (ListButton(browsing, picked != null, Lang.T("Browse pieces")))
                    w.Later(browsing ? (hideList ?? (hideList = () => browsing = false))
                        : (showList ?? (showList = () => browsing = true)));
            }
            // Marks the name as on the sign when editing and the held art recipe resolves to this
            // same library index.
            if (picked != null && !browsing)
                GUILayout.Label(s.Editing && s.Held.Recipe.Kind == Kind && Preset.Find(items, s.Held.Recipe.Path) == Selected
                    ? Lang.F("{0}   · on the sign", picked.Name) : picked.Name, Theme.Label);

            // Shown only while browsing.
            if (browsing)
            using (Widgets.Scroll(ref scroll, 260f, null))
            {
                if (items.Count == 0) Widgets.Hint("   " + Lang.T("nothing here yet"));
                bool repaint = Event.current.type == EventType.Repaint;
                if (layout)
                {
                    Lines(items);
                    if (reveal >= 0)
                    {
                        // Adjusts scroll.y so the line from Step is inside the 260-high view.
                        lines.Reveal(reveal, ref scroll.y, Widgets.U(Widgets.Tall(260f)));
                        reveal = -1;
                    }
                    // Works out which lines are visible (First to Last) and the space above and
                    // below them, so only visible rows are drawn.
                    lines.Plan(lineItem.Length, scroll.y, Widgets.U(Widgets.Tall(260f)), lineItem, Widgets.ContentWidth, Widgets.U(1f));
                }
                if (lines.Above > 0f) GUILayout.Space(lines.Above);
                // The bound checks cover lineItem being null or shorter in a pass before Lines has
                // run.
                for (int n = lines.First; n <= lines.Last && lineItem != null && n < lineItem.Length; n++)
                {
                    int i = lineItem[n];
                    if (i < 0)
                    {
                        string group = lineGroup[n];
                        if (Widgets.FoldHead(lineKey[n], lineWords[n], open.Contains(group), group == focusGroup ? Theme.FoldOn : Theme.Fold))
                            w.Later(() =>
                            {
                                // Remove returning false means the group was shut, so it is opened
                                // instead.
                                if (!open.Remove(group)) open.Add(group);
                                openVersion++;
                                // The opened group is kept on screen between visits, so there is
                                // something to step back to when no piece is picked.
                                focusGroup = group;
                            });
                    }
                    else
                    {
                        Preset p = items[i];
                        // Thumbnails are fetched or built only in the Layout pass; other passes
                        // peek at what exists.
                        var thumbnail = layout ? Thumbs.Get(p.ThumbKey, () => Thumbs.FromPiece(p), now) : Thumbs.Peek(p.ThumbKey);
                        int pick = i;
                        if (Widgets.PictureItem(i == Selected && focusGroup == null, thumbnail, lineWords[n],
                            Widgets.ContentWidth - 30f, "", false))
                            w.Later(() => { if (pick != Selected) s.Chosen.Still = false; Selected = pick; focusGroup = null; browsing = false; });
                    }
                    // Measured positions are recorded in the Repaint pass for the next Plan.
                    if (repaint)
                    {
                        Rect r = GUILayoutUtility.GetLastRect();
                        lines.Saw(n, r.y, r.yMax);
                    }
                }
                if (lines.Below > 0f) GUILayout.Space(lines.Below);
            }
            if (Widgets.Foldout("art.view", Lang.T("Quick view"), true, Current != null))
                thumb.Draw(Widgets.ContentWidth - 30f, 220f);
            if (!ok) Widgets.Hint(NotReady(s));

            GUI.enabled = ok;
            LightRow.Draw(s, w, LightRow.PieceLights, LightRow.PieceNames);
            if (Current != null && Current.Kind == Preset.Kinds.Anim)
            {
                // The checkbox returns the new ticked state, so moving equal to Still means it was
                // just toggled.
                bool moving = Widgets.Check(!s.Chosen.Still, Lang.T("Moving"));
                if (moving == s.Chosen.Still) w.Later(() => s.Chosen.Still = !moving);
            }
            GUI.enabled = true;

            Summary(s);
        }

        /// <summary>
        /// What the picked piece will look like and cost.
        /// </summary>
        private void Summary(Session s)
        {
            Preset p = Current;
            // Shows nothing until a successful read for the current piece is in.
            Quick q = p != null && shown != null && shown.Path == p.Path && shown.Texts != null ? shown : null;
            if (q == null) return;
            Widgets.Header(Lang.T("Summary"));
            using (Widgets.Vertical(Theme.Section))
            {
                Source.Row(Lang.T("Pixels"), q.Rows != null ? string.Format("{0} x {1}", q.W, q.H) : Lang.T("glyph art"), null);
                int signs = p.Kind == Preset.Kinds.Stack ? q.Texts.Length : 1;
                Source.Row(Lang.T("Signs"), signs == 1 ? "1" : Lang.F("{0}, stacked", signs), null);
                // True when an animation will go on as its first frame alone, which is why the
                // cost below switches to SaveStill.
                bool first = FirstFrameOnly(s, p);
                if (p.Kind == Preset.Kinds.Anim)
                {
                    string frames = Lang.F(first ? "{0} at {1:0.#} fps, goes on still" : "{0} at {1:0.#} fps", q.Texts.Length, q.Fps);
                    Source.Row(Lang.T("Frames"), frames, null);
                }
                long bytes = first ? q.SaveStill : q.Save;
                Source.Row(Lang.T("Content size"), SaveCost.Label(bytes), null);
                CostRows(s, bytes);
            }
        }

        #endregion

        #region Size, placement and rules

        private SizeRows size;

        /// <summary>
        /// Restores GUI.enabled on the way out; without supported heights the snapping callback
        /// hands the asked scale back unchanged.
        /// </summary>
        public override void DrawSize(Session s, SignLinkWindow w)
        {
            bool on = GUI.enabled;
            GUI.enabled = on && Ready(s);
            if (size == null) size = new SizeRows("size." + Kind);
            Quick q = shown;
            size.Draw(s, shown != null ? shown.NaturalM : Vector2.zero, Current != null && Movable(s),
                Current != null ? FitHint(s) : null,
                k => q?.Heights != null ? TextTransform.Snap(q.Heights, k) : k);
            GUI.enabled = on;
        }

        /// <summary>
        /// True with a target and a current piece whenever the held recipe is of another kind or
        /// differs in its settings.
        /// </summary>
        public override bool Reverts(Session s)
        {
            return s.HasTarget && Current != null &&
                   (s.Held.Recipe.Kind != Kind || !s.Held.Recipe.SameSettings(s.Chosen.Recipe));
        }

        /// <summary>
        /// For an art recipe, copies it back and marks it still when it was held still or its path
        /// is not an animation; clearing shownFor lets Take reselect it. Any other kind just clears
        /// the pick.
        /// </summary>
        public override void Revert(Session s)
        {
            if (s.Held.Recipe.Kind == Kind)
            {
                s.Chosen.Recipe = s.Held.Recipe.Copy();
                s.Chosen.Still = s.Held.Recipe.Still ||
                    (Preset.Find(Items, s.Held.Recipe.Path) is int at && at >= 0 && Items[at].Kind != Preset.Kinds.Anim);
                shownFor = null;
            }
            else Selected = -1;
        }

        /// <summary>
        /// False until a read has supplied a positive width and height.
        /// </summary>
        public override bool Size(Session s, out Vector2 metres) { metres = shown != null ? shown.NaturalM : Vector2.zero; return metres.x > 0 && metres.y > 0; }

        /// <summary>
        /// Returns false when the preset has no centre. While moving the same item with a known
        /// centre, it returns the session's C0x and C0y instead. A matching read that passed the
        /// Supports check reports the origin.
        /// </summary>
        public override bool Centre(Session s, out double x, out double y)
        {
            x = y = 0; if (Current == null || !Current.Centre(out x, out y)) return false;
            if (s.Editing && s.Held.Recipe.SameItem(s.Chosen.Recipe) && s.CentreKnown && s.Verb == Verb.Move)
            { x = s.C0x; y = s.C0y; return true; }
            if (shown != null && shown.Path == Current.Path && shown.Why == null) { x = y = 0; }
            return true;
        }

        public override void Dispose()
        {
            thumb.Clear();
        }

        /// <summary>Forgets the piece behind what was being read, so a late answer finds no-one at the door.</summary>
        public override void OnClose()
        {
            // Abandons the job rather than forgetting it, then drops everything shown, so
            // reopening starts a fresh read.
            quickJob.Abandon();
            thumb.Clear();
            shown = null;
            shownError = null;
            shownKey = null;
        }

        /// <summary>A tab switch keeps the piece behind the quick view, so a stage that arrives later still has it.</summary>
        public override void OnLeave() { }

        /// <summary>
        /// Null once a read is in; otherwise the read's error, or a reading notice while it runs.
        /// </summary>
        public override string Problem(Session s)
        {
            if (Current != null) return shown != null ? null : (shownError ?? Lang.T("Reading the piece ..."));
            return Lang.T("Pick a piece above");
        }

        /// <summary>
        /// True from a key change until the read either succeeds or fails.
        /// </summary>
        public override bool Calculating(Session s) { return Current != null && shown == null && shownError == null; }

        #endregion

        #region What one is

        public override string What(Session s)
        {
            // A missing piece gives two quotes with nothing between them.
            return "'" + Current?.Name + "'";
        }

        /// <summary>
        /// Only an animation can be still; other kinds always report false.
        /// </summary>
        private static bool Still(Session s, Preset p)
        {
            return p.Kind == Preset.Kinds.Anim && s.Chosen.Still;
        }

        /// <summary>
        /// Whether the sign being asked about already holds this library entry's frames and holds them still.
        /// </summary>
        private static bool KeepsFrames(Sign root, Preset p)
        {
            // Needs the root sign's ZDO to hold stored frames marked still and its source recipe
            // to name this path; a null root gives a null ZDO.
            ZDO z = root ? SignFinder.Zdo(root) : null;
            return p != null && p.Kind == Preset.Kinds.Anim
                && Animation.StoredAnims.HasFrames(z) && Animation.StoredAnims.Still(z)
                && SignRecipe.Parse(SignMarks.Source(root)).Path == p.Path;
        }

        /// <summary>
        /// Still, and either there is no target or the target does not already keep these frames,
        /// so only the first frame would be written.
        /// </summary>
        private static bool FirstFrameOnly(Session s, Preset p)
        {
            return Still(s, p) && (!s.HasTarget || !KeepsFrames(s.First, p));
        }

        /// <summary>
        /// What holding these frames on a sign will cost.
        /// </summary>
        public override bool Heavy(Session s, out long saveBytes, out long largest)
        {
            // -1 bytes and 0 largest until read; the cost follows FirstFrameOnly the same way
            // Summary does.
            saveBytes = shown != null ? (Current != null && FirstFrameOnly(s, Current) ? shown.SaveStill : shown.Save) : -1;
            largest = shown?.Largest ?? 0;
            return shown != null && SaveCost.Heavy(saveBytes, largest);
        }

        /// <summary>
        /// Treated as movable while no read has come in.
        /// </summary>
        public override bool Movable(Session s)
        {
            return shown == null || shown.Why == null;
        }

        public override double ShownScale(Session s)
        {
            return Scale(s);
        }

        /// <summary>
        /// The scale the picture is shown and worked out at, snapped so it is not half of one
        /// pixel, which is the same rule the idea's scale is held to.
        /// </summary>
        private double Scale(Session s)
        {
            // Scale 1 when unread or unsupported. The snap is recomputed only when the read object
            // or the asked scale changes, and a non-positive snap falls back to 1.
            if (shown == null || shown.Why != null) return 1.0;
            double want = s.Chosen.Fit.Scale;
            if (shown != snapFor || want != snapWant)
            {
                snapFor = shown;
                snapWant = want;
                // Snapped off its heights where there are any.
                snapped = shown.Heights != null
                    ? TextTransform.Snap(shown.Heights, want)
                    : TextTransform.Snap(shown.Texts, want);
                if (snapped <= 0) snapped = 1;
            }
            return snapped;
        }
        private Quick snapFor;
        private double snapWant;

        /// <summary>
        /// What the scale is actually coming out as, where it is not what was asked for.
        /// </summary>
        public override string FitHint(Session s)
        {
            // Returns a single space rather than null when the snap lands within 0.0005 of the
            // asked scale; asking 1.0, snapping to 0.95 with a 2 m width gives "Goes on 1.9 m
            // wide".
            if (Current == null) return null;
            if (shown == null) return shownError ?? Lang.T("Reading ...");
            if (shown.Why != null) return Lang.T("Fixed size");
            double at = Scale(s);
            return Math.Abs(at - s.Chosen.Fit.Scale) > 0.0005
                ? (shown.NaturalM.x > 0f
                    ? Lang.F("Goes on {0:0.##} m wide", at * shown.NaturalM.x)
                    : Lang.F("Goes on at {0:0.#} %", at * 100)) : " ";
        }

        /// <summary>
        /// What the sign would show where it is aimed.
        /// </summary>
        public override PreviewContent Preview(Session s)
        {
            // Builds the aimed preview, caching it under a key made from path, fit, glow and
            // moving state.
            Preset p = Current;
            Quick q = p != null && shown != null && shown.Path == p.Path ? shown : null;
            if (q == null || q.Texts == null || q.Texts.Length == 0) return null;
            Fit fit = s.Chosen.Fit;
            GlowMode glow = s.Chosen.Light;
            bool moving = p.Kind == Preset.Kinds.Anim && !s.Chosen.Still && q.Fps > 0
                && q.Texts.Length > 1;
            string key = "piece|" + p.Path + "|" + ContentPreview.FitKey(fit) + "|" + glow + "|" + (moving ? "moving" : "still");
            if (key == previewKey) return previewContent;

            float now = Time.unscaledTime;
            // previewWantAt records when the wanted key last changed.
            if (key != previewWant) { previewWant = key; previewWantAt = now; }
            // For pieces saving over 64 KiB, while the key changed under 0.3 s ago or a control is
            // held, the last preview of the same path is reposed to the new fit instead of being
            // rebuilt.
            if (previewContent != null && previewContent.Key.StartsWith("piece|" + p.Path + "|")
                && q.Save > 64L * 1024)
                if (now - previewWantAt < 0.3f || GUIUtility.hotControl != 0)
                    return previewContent.Posed(fit);

            // The key is stored before building, so a fit that throws caches a null preview and is
            // not retried each frame.
            previewKey = key;
            previewContent = null;
            // Painted before it is sized, so the size comes out of the lines that will be shown.
            IList<string> glowed = SignGlow.Apply(
                p.Kind == Preset.Kinds.Anim && !moving ? new[] { q.Texts[0] } : q.Texts, glow);
            bool hasCentre = p.Centre(out double cx, out double cy);
            try
            {
                var made = FitTexts.ForPut(glowed, cx, cy, hasCentre, fit, true);
                if (moving) previewContent = PreviewContent.Moving(made.Texts, made, key, q.Fps);
                else previewContent = PreviewContent.Made(made.Texts, made, key, false);
            }
            catch (ArgumentException)
            {
                // Nothing is shown for a piece that cannot be fitted.
            }
            return previewContent;
        }
        private string previewKey, previewWant;
        private float previewWantAt;
        private PreviewContent previewContent;

        /// <summary>
        /// Puts the piece on the sign, against the library entry's own centre where that is known.
        /// </summary>
        public override void Act(Session s, SignLinkWindow w, Verb v)
        {
            // Values are captured here, before w.Act runs the work; content comes from the read
            // when it matches, otherwise the preset is loaded again.
            Preset p = Current;
            if (p == null || !s.HasTarget) return;
            Quick q = shown != null && shown.Path == p.Path ? shown : null;
            Fit fit = s.Chosen.Fit;
            GlowMode light = s.Chosen.Light;
            Sign target = s.Target;
            SignRecipe.Kinds kind = Kind;
            bool still = Still(s, p);
            w.Act(() =>
            {
                Preset.Content content = q != null ? new Preset.Content { Texts = q.Texts, Fps = q.Fps } : p.Load();
                // A still animation over a target that already keeps its frames keeps all of them
                // on the sign, marked not moving.
                bool holding = still && content.Texts.Length > 1 && KeepsFrames(SignFinder.Root(target), p);
                IList<string> outTexts = SignGlow.Apply(still && !holding ? new[] { content.Texts[0] } : content.Texts, light);
                bool has = p.Centre(out double cx, out double cy);
                // Reads as (animation and not still) or holding.
                bool animating = p.Kind == Preset.Kinds.Anim && !still || holding;
                List<Sign> rooted = SignFit.Put(target, outTexts, cx, cy, has, fit, p.Name,
                    animating ? Math.Max(0.1f, content.Fps) : 0f, true);
                // The animation is written after the source.
                SignMarks.SetSource(rooted[0], SignRecipe.ForPiece(kind, light, p.Path, still).ToString());
                if (holding) Plugin.Stored.SetMoving(rooted[0], false);
                // The fit actually applied is read back, so the session matches the sign.
                Fit applied = SignFit.Read(rooted[0], out _, out _, out _);
                s.Chosen.Fit = applied;
                w.Select(rooted[0], false);
                string suffix = applied.Describe(light);
                if (holding) return Lang.F("'{0}' is on the sign{1}, not moving.", p.Name, suffix);
                if (animating) return Lang.F("'{0}' is on the sign{1}, moving.", p.Name, suffix);
                if (still) return Lang.F("'{0}' is on the sign{1}, still.", p.Name, suffix);
                // The content cost is reported only for pieces that are neither animating, held
                // nor still.
                string cost = SaveCost.Label(SaveCost.Bytes(outTexts, 0));
                return rooted.Count <= 1
                    ? Lang.F("'{0}' is on the sign{1} ({2}).", p.Name, suffix, cost)
                    : Lang.F("'{0}' is on the sign{1} ({2} signs, {3}).", p.Name, suffix, rooted.Count, cost);
            });
        }

        #endregion
    }
}
