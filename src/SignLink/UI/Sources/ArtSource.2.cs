using System;
using System.Collections.Generic;
using CynoVex.Kit;
using SignLink.Animation;
using SignLink.Presets;
using SignLink.Pictures;
using SignLink.Signs;
using UnityEngine;

namespace SignLink.UI.Sources
{
    /// <summary>
    /// The source for the pieces in the art folder: a list that folds by category, a quick
    /// view of the picked piece, what it costs to save and send, and putting it on a sign,
    /// still or moving.
    /// </summary>
    internal sealed class ArtSource : Source
    {
        public int Selected = -1;
        private bool browsing = true;
        private Vector2 scroll;
        private readonly CynoVex.Kit.ListRows lines = new CynoVex.Kit.ListRows();
        private int linesCount = -1;
        private int linesVersion = -1;
        private readonly Thumb thumb = new Thumb();
        private Quick shown;
        private string shownError;
        private string shownKey;
        private string snapKey;
        private double snapped = 1.0;
        private Choice shownFor;
        private readonly Job<Quick> quickJob = new Job<Quick>();
        private bool shownOwn = true;
        private string ownPath;
        private bool ownKept;
        private string focusGroup;
        private List<Preset> linesFor;
        private int[] lineItem;
        private string[] lineWords;
        private string[] lineGroup;
        private bool[] lineCategory;
        private int reveal = -1;
        /// <summary>
        /// The open categories are static, so the fold state is shared across every instance of
        /// this source and survives reopening the window.
        /// </summary>
        private static readonly HashSet<string> open = new HashSet<string>();
        private static int openVersion;
        private string openedFor;

        // the size rows, and the last preview that was built, which is kept while the fit of
        // a large piece is still being dragged
        private SizeRows size;
        private string previewKey;
        private string previewWant;
        private float previewWantAt;
        private PreviewContent previewContent;

        /// <summary>What one piece holds, read once in the background.</summary>
        private sealed class Quick
        {
            public string Path;
            public string[] Texts;
            public float Fps;
            public string Why;
            public List<double> Heights;
            public long Save;
            public long SaveStill;
            public long Largest;
            public double Load;
            public int W;
            public int H;
            public List<byte[]> Rows;
            public byte[] Picture;
            public Vector2 NaturalM;
            public string Info = string.Empty;
        }

        /// <summary>Everything in the folder, which is what the row keys and the save align to.</summary>
        private static List<Preset> Items => ArtLibrary.Items;

        /// <summary>What is picked, or nothing when the folder is empty or nothing is selected.</summary>
        public Preset Current => Selected >= 0 && Selected < Items.Count ? Items[Selected] : null;

        /// <summary>Where a group's own line is, or -1 when there is not one.</summary>
        private int Heading(string group)
        {
            if (lineItem == null || lineCategory == null || lineGroup == null)
            {
                return -1;
            }
            for (int i = 0; i < lineItem.Length; i++)
            {
                if (lineItem[i] < 0 && lineCategory[i] && lineGroup[i] == group)
                {
                    return i;
                }
            }
            return -1;
        }

        public override bool Fold(Session s, bool openIt)
        {
            // With no focused heading the fold acts on the category of the picked piece.
            string group = focusGroup ?? Current?.Category;
            if (string.IsNullOrEmpty(group))
            {
                return false;
            }
            // took is false when the category was already in the wanted state, so openVersion only
            // moves, and the rows are only rebuilt, on a real change.
            bool took = openIt ? open.Add(group) : open.Remove(group);
            // Closing a category moves focus to its heading, since the picked piece's row is no
            // longer shown.
            if (!openIt)
            {
                focusGroup = group;
            }
            if (took)
            {
                openVersion++;
            }
            return took;
        }

        public override bool Step(Session s, int dir)
        {
            int[] items = lineItem;
            if (items == null || items.Length == 0 || lineCategory == null)
            {
                return false;
            }
            // A focused category heading takes precedence over the selected piece as the place to
            // step from; with neither, the walk starts at the top or bottom end depending on dir.
            int from = focusGroup != null ? Heading(focusGroup) : Selected >= 0 ? Array.IndexOf(items, Selected) : -1;
            if (from < 0 && Current != null)
            {
                from = Heading(Current.Category);
            }
            // The walk stops at the first row that is either a category heading or a piece; group
            // name rows (negative item, not a category) are passed over.
            for (int i = from < 0 ? (dir > 0 ? 0 : items.Length - 1) : from + dir; i >= 0 && i < items.Length; i += dir)
            {
                if (items[i] < 0 && lineCategory[i])
                {
                    focusGroup = lineGroup[i];
                    reveal = i;
                    return true;
                }
                if (items[i] >= 0)
                {
                    // Moving onto a different piece resets it to moving, matching a click in the
                    // list; stepping back onto the same piece keeps its setting.
                    if (items[i] != Selected)
                    {
                        s.Chosen.Still = false;
                    }
                    Selected = items[i];
                    focusGroup = null;
                    reveal = i;
                    return true;
                }
            }
            return false;
        }

        public override string Title => "Art";

        public override SignRecipe.Kinds Kind => SignRecipe.Kinds.Art;

        /// <summary>
        /// Reads one piece the way a put would, so the window can say what it holds, how big
        /// it is where it was saved, what that costs in a save, and how long it takes to build
        /// and arrive. Any failure is kept and shown rather than thrown: a piece made by hand
        /// may have any part of it missing or wrong.
        /// </summary>
        private static Quick Read(Preset p)
        {
            Quick q = new Quick { Path = p.Path };
            try
            {
                Preset.Content content = p.Load();
                q.Texts = content.Texts;
                q.Fps = content.Fps;
                TextTransform.Supports(content.Texts, out q.Why);
                if (q.Why == null)
                {
                    q.Heights = TextTransform.Heights(content.Texts);
                }
                List<IList<string>> frames = new List<IList<string>>();
                if (p.Kind == Preset.Kinds.Anim)
                {
                    foreach (string frame in content.Texts)
                    {
                        frames.Add(new[] { frame });
                    }
                }
                else
                {
                    frames.Add(content.Texts);
                }
                string describes = p.Kind == Preset.Kinds.Stack ? " on " + content.Texts.Length + " stacked signs" : string.Empty;
                // For a moving piece the save holds the first frame as sign text plus the packed
                // frames as extra bytes; a still or stacked piece is all its texts with nothing
                // extra.
                long save = p.Kind == Preset.Kinds.Anim
                    ? SaveCost.Bytes(new[] { content.Texts[0] }, StoredAnims.Pack(content.Texts, content.Fps).Length)
                    : SaveCost.Bytes(content.Texts, 0L);
                describes += ", " + SaveCost.Label(save) + " in the world save";
                q.Save = save;
                // SaveStill is what a moving piece costs when only its first frame is kept; for
                // other kinds it equals Save.
                q.SaveStill = p.Kind == Preset.Kinds.Anim
                    ? SaveCost.Bytes(new[] { content.Texts[0] }, 0L)
                    : save;
                foreach (string frame in content.Texts)
                {
                    q.Largest = Math.Max(q.Largest, System.Text.Encoding.UTF8.GetByteCount(frame));
                    if (p.Kind == Preset.Kinds.Anim)
                    {
                        // A moving piece builds one frame at a time, so its load is the slowest
                        // single frame, not the sum of all of them.
                        q.Load = Math.Max(q.Load, SaveCost.LoadSeconds(SaveCost.Glyphs(new[] { frame })));
                    }
                }
                if (p.Kind != Preset.Kinds.Anim)
                {
                    q.Load = SaveCost.LoadSeconds(SaveCost.Glyphs(content.Texts));
                }
                double wait = SaveCost.WaitSeconds(q.Load, q.Save);
                bool heavy = SaveCost.Heavy(q.Load, q.Save, q.Largest);
                if (heavy || SaveCost.Level(wait) > 0)
                {
                    describes += "; " + (heavy ? "very large, " : string.Empty) + wait.ToString("0.#") + " s to arrive";
                }
                if (p.Size(out double w, out double h))
                {
                    // Stored sizes are divided by 40 to get metres; for example a 200 by 80 piece
                    // becomes 5 by 2 m.
                    q.NaturalM = new Vector2((float)(w / Snippets.WuPerM), (float)(h / Snippets.WuPerM));
                }
                List<int[]> runs;
                double scale;
                if (TextReadback.ReadFrames(frames, out q.W, out q.H, out runs, out scale, true))
                {
                    // The size read back from the glyphs is used only when the piece has no stored
                    // size of its own.
                    if (q.NaturalM.x <= 0f && scale > 0.0)
                    {
                        q.NaturalM = new Vector2((float)(q.W * scale / Snippets.WuPerM), (float)(q.H * scale / Snippets.WuPerM));
                    }
                    q.Rows = runs.ConvertAll(g => Thumb.Rows(g, q.W, q.H));
                    q.Info = p.Name + ": " + q.W + " x " + q.H + " pixels" + describes
                        + (p.Kind == Preset.Kinds.Anim
                            ? ", " + runs.Count + " frames at " + content.Fps.ToString("0.#") + " fps"
                            : string.Empty);
                }
                else
                {
                    // When the glyphs cannot be read back into pixels, the piece's own picture, if
                    // it has one, is used for the quick view instead.
                    q.Picture = p.ReadPicture?.Invoke();
                    q.Info = q.Picture != null ? p.Name + ": glyph art" + describes : p.Name + ": no quick view" + describes;
                }
            }
            catch (Exception e)
            {
                // Texts is cleared so the caller treats the whole result as an error, even when
                // some fields were filled in before the failure.
                q.Texts = null;
                q.Info = p.Name + ": cannot read it: " + e.Message;
            }
            return q;
        }

        public override bool Load(SignRecipe r, Choice into, Session s)
        {
            int at = Preset.Find(Items, r.Path);
            if (at < 0)
            {
                return false;
            }
            Preset p = Items[at];
            into.Recipe = SignRecipe.ForPiece(Kind, r.Light, p.Path, r.Still);
            into.Light = r.Light;
            // A piece that has no frames is always still, whatever the recipe says.
            into.Still = r.Still || p.Kind != Preset.Kinds.Anim;
            if (into == s.Chosen)
            {
                shownFor = null;
            }
            return true;
        }

        /// <summary>
        /// Steps into the placer, out of it, or onto a different sign. While the placer is
        /// open what is picked is the sign's, and the window's own pick is kept aside and
        /// given back once it closes.
        /// </summary>
        private void Take(Session s)
        {
            // The window's own pick is saved only once, when the session moves from not editing to
            // editing, so stepping between signs while editing does not overwrite it.
            if (shownOwn && s.Editing)
            {
                ownPath = Current?.Path;
                ownKept = true;
            }
            shownFor = s.Chosen;
            shownOwn = !s.Editing;
            if (!s.Editing && ownKept)
            {
                ownKept = false;
                // The pick is looked up again by path because the folder may have changed while
                // the placer was open; a piece that is gone leaves nothing picked.
                Selected = ownPath == null ? -1 : Items.FindIndex(p => p.Path == ownPath);
            }
            SignRecipe r = s.Chosen.Recipe;
            if (r.Kind != Kind)
            {
                // a sign being edited that has no art on it leaves nothing picked here
                if (s.Editing)
                {
                    Selected = -1;
                }
                return;
            }
            Selected = Preset.Find(Items, r.Path);
        }

        // -------------------------------------------------------------------- Source

        public override void Tick(Session s, float now)
        {
            // Take runs only when the session's chosen settings object changes identity, not on
            // every edit to it; Load and Revert clear shownFor to force a re-take on the next
            // tick.
            if (!ReferenceEquals(s.Chosen, shownFor))
            {
                Take(s);
            }
            Preset current = Current;
            // The key carries the byte count as well as the path, so a piece rewritten on disc
            // under the same path is read again and its quick view, errors and snapped scale are
            // dropped.
            string key = current == null ? null : current.Path + "|" + current.Bytes;
            if (key != shownKey)
            {
                shownKey = key;
                shown = null;
                shownError = null;
                snapKey = null;
                // Forgetting the job keeps a read of the previous piece that finishes late from
                // landing in shown for the new one.
                quickJob.Forget();
                thumb.Clear();
                thumb.Info = current == null ? string.Empty : current.Name + ": reading ...";
            }
            /*
             * Reading a piece opens the file and pushes every glyph through the rasteriser,
             * so it waits until the selection has been left alone for a moment and then reads
             * it once.
             */
            quickJob.Want(key, now, 0.15f, () =>
            {
                Preset p = current;
                return () => Read(p);
            }, q =>
            {
                // A read that failed comes back with Texts null and the message in Info, so shown
                // and shownError are never both set by one result.
                shown = q.Texts != null ? q : null;
                shownError = q.Texts == null ? q.Info : null;
                if (q.Rows != null)
                {
                    thumb.Set(q.W, q.H, q.Rows, q.Fps);
                }
                else if (q.Picture != null)
                {
                    Texture2D tex = PictureImporter.LoadTexture(q.Picture);
                    if (tex)
                    {
                        thumb.SetTexture(tex);
                    }
                }
                thumb.Info = q.Info;
            }, error =>
            {
                // This path is taken for failures outside Read itself, which already catches its
                // own; current is the piece captured for this key.
                shownError = current.Name + ": cannot read it: " + error.Message;
                thumb.Info = shownError;
            });
            // The recipe is rebuilt every tick from the pick, the glow and the still setting, so
            // it never lags behind a change made in the window.
            s.Chosen.Recipe = current != null
                ? SignRecipe.ForPiece(Kind, s.Chosen.Light, current.Path, Still(s, current))
                : SignRecipe.None;
            thumb.Paused = current != null && Still(s, current);
        }

        public override void Draw(Session s, SignLinkWindow w, float now)
        {
            bool ready = Ready(s);
            List<Preset> items = Items;
            bool layout = Event.current.type == EventType.Layout;

            // This only switches on the Layout pass so that Layout and Repaint lay out the same
            // controls in the same frame.
            if (Current == null && !browsing && layout)
            {
                browsing = true;
            }
            Preset shownHere = Current;
            // The first time a piece is shown, its category is opened once; after that the user
            // may fold it again without it reopening.
            if (layout && shownHere != null && shownHere.Path != openedFor)
            {
                openedFor = shownHere.Path;
                if (open.Add(shownHere.Category))
                {
                    openVersion++;
                }
            }
            using (Widgets.Horizontal())
            {
                bool onSign = Current != null && s.Editing && s.Held.Recipe.Kind == Kind
                    && Preset.Find(items, s.Held.Recipe.Path) == Selected;
                GUILayout.Label(Current == null
                    ? "Nothing picked yet"
                    : Current.Name + "   (" + Current.KindLabel + ", " + Current.SizeLabel + ")" + (onSign ? "   · on the sign" : string.Empty),
                    Theme.Label, Widgets.W(Widgets.ContentWidth - 30f - 250f));

                Widgets.Keys("↑ ↓", "← →");
                GUI.enabled = Current != null || !browsing;
                bool want = Widgets.Toggle(browsing, browsing ? "Hide list" : "Browse pieces",
                    CynoVex.Kit.Theme.Tab, Widgets.W(170f));
                GUI.enabled = true;
                if (want != browsing)
                {
                    // State changes from clicks are put off with Later so that the rest of this
                    // frame's passes still draw the same rows.
                    w.Later(() => browsing = want);
                }
            }

            if (browsing)
            {
                using (Widgets.Scroll(ref scroll, 260f))
                {
                    if (items.Count == 0)
                    {
                        Widgets.Hint("   nothing here yet");
                    }
                    bool paint = Event.current.type == EventType.Repaint;
                    if (layout)
                    {
                        // Rows are rebuilt and the row plan set only on Layout; the other passes
                        // reuse that plan, so the number of controls matches between passes.
                        Lines(items);
                        if (reveal >= 0)
                        {
                            // reveal is used once to scroll the stepped-to row into view and then
                            // cleared, so the user can scroll freely afterwards.
                            lines.Reveal(reveal, ref scroll.y, Widgets.U(Widgets.Tall(260f)));
                            reveal = -1;
                        }
                        lines.Plan(lineItem.Length, scroll.y, Widgets.U(Widgets.Tall(260f)), lineItem, Widgets.ContentWidth, Widgets.U(1f));
                    }
                    if (lines.Above > 0f)
                    {
                        GUILayout.Space(lines.Above);
                    }
                    // Only the rows the plan marks as visible are drawn, with spacers above and
                    // below standing in for the rest.
                    for (int row = lines.First; row <= lines.Last && lineItem != null && row < lineItem.Length; row++)
                    {
                        int item = lineItem[row];
                        if (item < 0 && lineCategory[row])
                        {
                            string group = lineGroup[row];
                            if (Widgets.Button(lineWords[row], group == focusGroup ? CynoVex.Kit.Theme.FoldOn : CynoVex.Kit.Theme.Fold))
                            {
                                w.Later(() =>
                                {
                                    if (!open.Remove(group))
                                    {
                                        open.Add(group);
                                    }
                                    openVersion++;
                                    focusGroup = group;
                                });
                            }
                        }
                        else if (item < 0)
                        {
                            GUILayout.Label(lineWords[row], Theme.Label);
                        }
                        else
                        {
                            Preset p = items[item];
                            // a row does not ask for a thumbnail while it is off screen, and
                            // only asks for one on the Layout pass, peeking at it otherwise
                            Texture2D tile = layout
                                ? Thumbs.Get(p.ThumbKey, () => Thumbs.FromPiece(p), now)
                                : Thumbs.Peek(p.ThumbKey);
                            int pick = item;
                            if (Widgets.PictureItem(item == Selected && focusGroup == null, tile, lineWords[row], Widgets.ContentWidth - 30f, string.Empty))
                            {
                                w.Later(() =>
                                {
                                    // a newly picked piece starts out moving; re-picking the
                                    // current one keeps its setting
                                    if (pick != Selected)
                                    {
                                        s.Chosen.Still = false;
                                    }
                                    Selected = pick;
                                    focusGroup = null;
                                });
                            }
                        }
                        // Row heights are measured on Repaint, when the last rect is real, and fed
                        // back into the plan.
                        if (paint)
                        {
                            Rect band = GUILayoutUtility.GetLastRect();
                            lines.Saw(row, band.y, band.yMax);
                        }
                    }
                    if (lines.Below > 0f)
                    {
                        GUILayout.Space(lines.Below);
                    }
                }
            }

            // only a piece that moves has the Moving toggle
            if (Current != null && Current.Kind == Preset.Kinds.Anim)
            {
                GUI.enabled = ready;
                bool movingShow = Widgets.Check(!s.Chosen.Still, "Moving");
                // The check shows moving, the opposite of Still, so the two being equal means the
                // user has changed it.
                if (movingShow == s.Chosen.Still)
                {
                    w.Later(() => s.Chosen.Still = !movingShow);
                }
                GUI.enabled = true;
            }

            if (Widgets.Foldout("art.view", "Quick view", true, true))
            {
                thumb.Draw(Widgets.ContentWidth - 30f, 200f);
            }
            if (!ready)
            {
                Widgets.Hint(NotReady(s));
            }
            GUI.enabled = ready;
            LightRow.Draw(s, w, LightRow.PieceLights, LightRow.PieceNames);
            GUI.enabled = true;
            Arriving(s);
        }

        /// <summary>
        /// How long the picked piece takes to arrive, whether it fits the multiplayer limits,
        /// and what it costs in the world save. A still one is measured as the one frame that
        /// is sent for it.
        /// </summary>
        private void Arriving(Session s)
        {
            Preset p = Current;
            // A quick view left over from another piece, or a failed read, shows no arrival
            // figures.
            Quick q = p != null && shown != null && shown.Path == p.Path && shown.Texts != null ? shown : null;
            if (q == null)
            {
                return;
            }
            long forTheSave = FirstFrameOnly(s, p) ? q.SaveStill : q.Save;
            double receiving = SaveCost.DownloadSeconds(forTheSave);
            double whole = q.Load + receiving;
            int level = SaveCost.Level(whole);
            string limit = Limit(s);
            Widgets.Field("Arriving", whole.ToString("0.#") + " s ("
                + receiving.ToString("0.#") + " s download, " + q.Load.ToString("0.#") + " s build)",
                level == 2 ? CynoVex.Kit.Theme.Warn : level == 1 ? Theme.Notice : Theme.Good);
            if (limit != null)
            {
                Widgets.Field("Multiplayer", limit, CynoVex.Kit.Theme.Warn);
            }
            else if (SignText.Shared())
            {
                Widgets.Field("Multiplayer", "fits the limits", CynoVex.Kit.Theme.Good);
            }
            else
            {
                Widgets.Field("Multiplayer", "no limit here", CynoVex.Kit.Theme.Small);
            }
            Widgets.Field("World save", SaveCost.Label(forTheSave));
        }

        /// <summary>
        /// The rows before they reach the row plan: a category's own line ahead of its first
        /// piece, with the number of pieces in it, and while the category is open its pieces,
        /// with a group's name ahead of them where a group holds more than one.
        /// </summary>
        private void Lines(List<Preset> items)
        {
            // Rows are rebuilt only when the list object, its count or the fold state change.
            if (ReferenceEquals(linesFor, items) && linesCount == items.Count && linesVersion == openVersion)
            {
                return;
            }
            linesFor = items;
            linesCount = items.Count;
            linesVersion = openVersion;
            List<int> item = new List<int>();
            List<string> word = new List<string>();
            List<string> group = new List<string>();
            List<bool> category = new List<bool>();
            Dictionary<string, int> counted = new Dictionary<string, int>();
            foreach (Preset p in items)
            {
                // Counts are per category over the whole folder, so a heading shows its total even
                // while folded.
                counted[p.Category] = counted.TryGetValue(p.Category, out int at) ? at + 1 : 1;
            }
            for (int i = 0; i < items.Count; i++)
            {
                Preset p = items[i];
                bool expanded = open.Contains(p.Category);
                // A heading is added wherever the category changes between neighbours, so the
                // folder is assumed to be ordered by category; an unordered folder would give the
                // same category several headings.
                if (i == 0 || items[i - 1].Category != p.Category)
                {
                    item.Add(-1);
                    word.Add((expanded ? "▾" : "▸") + "  " + p.Category + "   (" + counted[p.Category] + ")");
                    group.Add(p.Category);
                    category.Add(true);
                }
                if (expanded)
                {
                    // a group's name on its own ahead of its pieces is the second level of the
                    // tree under the category, and is left out where there is only one
                    bool nested = (i > 0 && items[i - 1].Group == p.Group && items[i - 1].Category == p.Category)
                        || (i + 1 < items.Count && items[i + 1].Group == p.Group && items[i + 1].Category == p.Category);
                    // The group name is added once, before the first piece of a run of two or more
                    // with the same group in the same category.
                    if (nested && (i == 0 || items[i - 1].Group != p.Group))
                    {
                        item.Add(-1);
                        word.Add("   " + p.Group);
                        group.Add(p.Category);
                        category.Add(false);
                    }
                    item.Add(i);
                    word.Add(nested
                        ? "        " + (p.Variant.Length > 0 ? p.Variant : p.Pixel ? "pixel art" : "glyph art") + "   (" + p.KindLabel + ", " + p.SizeLabel + ")"
                        : p.Name + "   (" + p.KindLabel + ", " + p.SizeLabel + ")");
                    group.Add(p.Category);
                    category.Add(false);
                }
            }
            lineItem = item.ToArray();
            lineWords = word.ToArray();
            lineGroup = group.ToArray();
            lineCategory = category.ToArray();
        }

        public override void DrawSize(Session s, SignLinkWindow w)
        {
            bool on = GUI.enabled;
            GUI.enabled = on && Ready(s);
            size ??= new SizeRows("size." + Kind);
            Quick q = shown;
            size.Draw(s, shown != null ? shown.NaturalM : Vector2.zero, Current != null && Movable(s),
                Current != null ? FitHint(s) : null,
                k => q?.Heights == null ? k : TextTransform.Snap(q.Heights, k));
            GUI.enabled = on;
        }

        public override bool Reverts(Session s)
        {
            return s.HasTarget && Current != null
                && (s.Held.Recipe.Kind != Kind || !s.Held.Recipe.SameSettings(s.Chosen.Recipe));
        }

        public override void Revert(Session s)
        {
            if (s.Held.Recipe.Kind == Kind)
            {
                s.Chosen.Recipe = s.Held.Recipe.Copy();
                // the sign's piece comes back still when the sign keeps it still, or when the
                // piece has no frames to move
                s.Chosen.Still = s.Held.Recipe.Still || Preset.Find(Items, s.Held.Recipe.Path) is int at && at >= 0
                    && Items[at].Kind != Preset.Kinds.Anim;
                shownFor = null;
            }
            else
            {
                // Reverting to a sign that holds a different kind of content leaves nothing picked
                // here.
                Selected = -1;
            }
        }

        /// <summary>
        /// The piece's own size in metres, which the scale percentage is against; false until
        /// it is known.
        /// </summary>
        public override bool Size(Session s, out Vector2 metres)
        {
            metres = shown != null ? shown.NaturalM : Vector2.zero;
            return metres.x > 0f && metres.y > 0f;
        }

        public override bool Centre(Session s, out double x, out double y)
        {
            x = 0.0;
            y = 0.0;
            if (Current == null || !Current.Centre(out x, out y))
            {
                return false;
            }
            // a sign that is put again with the same piece keeps the centre it already has
            if (s.Editing && s.Held.Recipe.SameItem(s.Chosen.Recipe) && s.CentreKnown && s.Verb == Verb.Put)
            {
                x = s.C0x;
                y = s.C0y;
                return true;
            }
            // A piece the text transform supports is centred at the origin rather than at its
            // stored centre.
            if (shown != null && shown.Path == Current.Path && shown.Why == null)
            {
                x = 0.0;
                y = 0.0;
            }
            return true;
        }

        public override void Dispose()
        {
            thumb.Clear();
        }

        public override string Problem(Session s)
        {
            if (Current == null)
            {
                return "Pick a piece above";
            }
            return shown != null ? null : shownError ?? "Reading the piece ...";
        }

        /// <summary>
        /// True while the picked piece is still being read, so the button can say it is busy.
        /// </summary>
        public override bool Calculating(Session s)
        {
            return Current != null && shown == null && shownError == null;
        }

        public override string What(Session s)
        {
            return "'" + Current?.Name + "'";
        }

        /// <summary>
        /// True when a piece that moves is set to stand still, so only its first frame is put.
        /// </summary>
        private static bool Still(Session s, Preset p)
        {
            return p.Kind == Preset.Kinds.Anim && s.Chosen.Still;
        }

        /// <summary>
        /// True when the sign already keeps the frames of this same piece while standing
        /// still, so putting it again keeps them.
        /// </summary>
        private static bool KeepsFrames(Sign root, Preset p)
        {
            ZDO z = root ? SignFinder.Zdo(root) : null;
            // The frames count as this piece's only when the sign has stored frames, is stopped
            // and its source recipe points at the same path.
            return p != null && p.Kind == Preset.Kinds.Anim && StoredAnims.HasFrames(z) && StoredAnims.Still(z)
                && SignRecipe.Parse(SignMarks.Source(root)).Path == p.Path;
        }

        /// <summary>
        /// True when only the first frame of a moving piece would be saved: it is set still,
        /// and there is no sign that already keeps its frames.
        /// </summary>
        private static bool FirstFrameOnly(Session s, Preset p)
        {
            return Still(s, p) && (!s.HasTarget || !KeepsFrames(s.First, p));
        }

        public override bool Heavy(Session s, out double loadSeconds, out long saveBytes, out long largest)
        {
            loadSeconds = shown?.Load ?? 0.0;
            saveBytes = shown != null
                ? Current != null && FirstFrameOnly(s, Current) ? shown.SaveStill : shown.Save
                : -1L;
            largest = shown?.Largest ?? 0L;
            return shown != null && SaveCost.Heavy(loadSeconds, saveBytes, largest);
        }

        /// <summary>
        /// A piece the text transform does not support is put at its own size, so the size
        /// controls are off for it.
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
        /// The scale the piece really comes out at: the requested one snapped to what the
        /// piece's line heights allow, worked out once per request. A piece that cannot be
        /// scaled stays at 1.
        /// </summary>
        private double Scale(Session s)
        {
            if (shown == null || shown.Why != null)
            {
                return 1.0;
            }
            double request = s.Chosen.Fit.Scale;
            string key = shown.Path + "|" + request;
            if (key != snapKey)
            {
                snapKey = key;
                // Heights are preferred; the texts are measured only when no heights were taken,
                // which is when the transform does not support the piece.
                snapped = shown.Heights != null
                    ? TextTransform.Snap(shown.Heights, request)
                    : TextTransform.Snap(shown.Texts, request);
                // A snap that gives zero or less falls back to 1 so the piece is never put at no
                // size.
                if (snapped <= 0.0)
                {
                    snapped = 1.0;
                }
            }
            return snapped;
        }

        public override string FitHint(Session s)
        {
            if (Current == null)
            {
                return null;
            }
            if (shown == null)
            {
                return shownError ?? "Reading ...";
            }
            if (shown.Why != null)
            {
                return "Fixed size";
            }
            double numbered = Scale(s);
            // The hint is only shown when snapping moved the scale by more than 0.0005; otherwise
            // a single space keeps the line's height.
            return Math.Abs(numbered - s.Chosen.Fit.Scale) > 0.0005
                ? (shown.NaturalM.x > 0f ? "Goes on " + (numbered * shown.NaturalM.x).ToString("0.##") + " m wide" : "Goes on at " + (numbered * 100.0).ToString("0.#") + " %")
                : " ";
        }

        /// <summary>
        /// What the piece will look like once put, with the fit and the glow applied. A moving
        /// piece's preview carries its frames and their rate.
        /// </summary>
        public override PreviewContent Preview(Session s)
        {
            Preset p = Current;
            Quick q = p != null && shown != null && shown.Path == p.Path ? shown : null;
            if (q == null || q.Texts == null || q.Texts.Length == 0)
            {
                return null;
            }
            Fit fit = s.Chosen.Fit;
            GlowMode light = s.Chosen.Light;
            bool moving = p.Kind == Preset.Kinds.Anim && !s.Chosen.Still && q.Fps > 0f && q.Texts.Length > 1;
            string key = "piece|" + p.Path + "|" + ContentPreview.FitKey(fit) + "|" + light + "|" + (moving ? "moving" : "still");
            // The same fit, glow and motion on the same piece reuse the last preview without
            // building it again.
            if (key == previewKey)
            {
                return previewContent;
            }
            float nowAt = Time.unscaledTime;
            if (key != previewWant)
            {
                previewWant = key;
                previewWantAt = nowAt;
            }

            // a large piece is not rebuilt while its fit is still being dragged: the last
            // picture is posed to the new fit until the request has rested for a moment
            if (previewContent != null && previewContent.Key.StartsWith("piece|" + p.Path + "|")
                && q.Save > 65536L
                && (nowAt - previewWantAt < 0.3f || GUIUtility.hotControl != 0))
            {
                return previewContent.Posed(fit);
            }

            previewKey = key;
            previewContent = null;

            // A still moving piece previews only its first frame, which is what the put would
            // place.
            IList<string> applied = SignGlow.Apply(moving || !(p.Kind == Preset.Kinds.Anim) ? q.Texts : (IList<string>)new[] { q.Texts[0] }, light);
            bool centreKnown = p.Centre(out double cx, out double cy);
            try
            {
                FitTexts.Result r = FitTexts.ForPut(applied, cx, cy, centreKnown, fit, true);
                previewContent = moving
                    ? PreviewContent.Moving(r.Texts, r, key, q.Fps)
                    : PreviewContent.Made(r.Texts, r, key);
            }
            catch (ArgumentException)
            {
                // a piece that cannot be fitted has no preview
            }
            return previewContent;
        }

        public override void Act(Session s, SignLinkWindow w, Verb v)
        {
            Preset p = Current;
            if (p == null || !s.HasTarget)
            {
                return;
            }
            // a quick view already read off the disc is a glyph list, which the put takes as
            // it is, so when its path still matches there is no second read to wait for
            Quick q = shown != null && shown.Path == p.Path ? shown : null;
            Fit fit = s.Chosen.Fit;
            GlowMode light = s.Chosen.Light;
            Sign target = s.Target;
            SignRecipe.Kinds kind = Kind;
            bool still = Still(s, p);
            w.Act(() =>
            {
                // The put falls back to loading the file when no matching quick view has arrived
                // yet.
                Preset.Content content = q != null
                    ? new Preset.Content { Texts = q.Texts, Fps = q.Fps }
                    : p.Load();
                // a still piece is put as its first frame, unless the sign already keeps this
                // piece's frames, in which case they all stay and only the motion stops
                bool retained = still && content.Texts.Length > 1 && KeepsFrames(SignFinder.Root(target), p);
                IList<string> put = SignGlow.Apply(still && !retained ? new[] { content.Texts[0] } : content.Texts, light);
                bool centreKnown = p.Centre(out double cx, out double cy);
                bool keepClock = (p.Kind == Preset.Kinds.Anim && !still) || retained;
                // A frame rate of 0 puts the piece without motion; a moving or kept piece gets at
                // least 0.1 fps so its clock never runs at zero.
                List<Sign> signs = SignFit.Put(target, put, cx, cy, centreKnown, fit, p.Name, keepClock ? System.Math.Max(0.1f, content.Fps) : 0f, true);
                SignMarks.SetSource(signs[0], SignRecipe.ForPiece(kind, light, p.Path, still).ToString());
                if (retained)
                {
                    // Kept frames are put with their clock, so motion is stopped again straight
                    // after the put.
                    Plugin.Stored.SetMoving(signs[0], false);
                }
                // The fit is read back from the sign, since the put may have changed the requested
                // fit, and the window then shows what was really placed.
                Fit placed = SignFit.Read(signs[0], out _, out _, out _);
                s.Chosen.Fit = placed;
                w.Select(signs[0]);
                string suffix = placed.Describe(light);
                if (retained)
                {
                    return "'" + p.Name + "' is on the sign" + suffix + ", not moving.";
                }
                if (keepClock)
                {
                    return "'" + p.Name + "' is on the sign" + suffix + ", moving.";
                }
                if (still)
                {
                    return "'" + p.Name + "' is on the sign" + suffix + ", still.";
                }
                string cost = SaveCost.Label(SaveCost.Bytes(put, 0L));
                return signs.Count > 1
                    ? "'" + p.Name + "' is on the sign" + suffix + " (" + signs.Count + " signs, " + cost + ")."
                    : "'" + p.Name + "' is on the sign" + suffix + " (" + cost + ").";
            });
        }
    }
}
