/*
 * Drives the picture panel of the sign window: it browses picture files folder by folder, reads
 * their sizes, decodes the chosen one, grids it into a quick view, encodes the grid to count its
 * cost and finally places it on the target sign. It can also read back a picture that is already
 * written on a sign whose file is not in the list. Tick runs each frame and builds a chain of
 * string keys (decode, then grid, then options, then cost); each background Job starts only when
 * its key changes, and each later stage waits for the earlier one's result under the same key.
 * Draw and DrawSize only show state and defer most edits through SignLinkWindow.Later, while Act
 * checks that the counted file, stamp and target are still current before it places anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CynoVex.Kit;
using Splatform;
using SignLink.Pictures;
using SignLink.Signs;
using UnityEngine;

namespace SignLink.UI.Sources
{
    internal sealed class PictureSource : Source
    {
        /// <summary>
        /// Shown as the reason whenever a header cannot be read or sized; ReadHeaders stores it in
        /// Header.Error, and Why returns it when the selected file has no usable size.
        /// </summary>
        private const string Unreadable =
            "cannot read: PNG, JPG or GIF only (convert HEIC or WebP first)";

        /// <summary>
        /// Compared with the header's width times height in Decode, only to choose the waiting
        /// caption for the quick view.
        /// </summary>
        private const long LargePhoto = 12000000;

        /// <summary>
        /// Stands in the file field while the picture comes from a sign; because it never matches a
        /// listed file, keys and thumbnail checks keyed on file keep sign pictures apart from disk
        /// pictures.
        /// </summary>
        private const string SignFile = "<the sign>";

        /// <summary>
        /// Live options for the picture being edited; Take may swap this object for a saved one, so
        /// code must not keep references to it across Take.
        /// </summary>
        private PictureOptions o = new PictureOptions
        {
            WidthM = 2f,
            Pitch = PictureOptions.Pitches[1],
            Place = Placement.Custom,
        };

        /// <summary>
        /// Places or starts the encode on the target; its Busy flag feeds Busy and the "Working
        /// ..." message in Why.
        /// </summary>
        private readonly ImportJob job = new ImportJob();
        /// <summary>
        /// Full paths of the listed files; selected indexes into this list, and RowWords uses its
        /// reference identity to notice a fresh list.
        /// </summary>
        private List<string> files = new List<string>();
        /// <summary>
        /// Index into files of the chosen picture, or -1 when none is chosen.
        /// </summary>
        private int selected = -1;
        /// <summary>
        /// Row that the list should scroll into view at the next Layout pass; -1 means nothing to
        /// reveal.
        /// </summary>
        private int revealRow = -1;

        /// <summary>
        /// Folder being browsed, relative to the picture root; empty means the root, which hides
        /// the ".." row.
        /// </summary>
        private string inFolder = "";
        private List<string> folders = new List<string>();
        /// <summary>
        /// Keyboard row across the up row, folder rows and file rows together, or -1; it can sit on
        /// a folder row while selected stays on a file.
        /// </summary>
        private int cursor = -1;

        /// <summary>
        /// True when the choice last shown was not an edit; with ownOptions and ownFile it keeps
        /// the user's own settings while an existing sign is edited.
        /// </summary>
        private bool shownOwn = true;
        private Choice shownFor;
        private PictureOptions ownOptions;
        private string ownFile;

        /// <summary>
        /// Sizes and stamps of the listed files, replaced as a whole each time headerJob returns.
        /// </summary>
        private readonly Dictionary<string, Header> headers = new Dictionary<string, Header>();
        private readonly Job<Dictionary<string, Header>> headerJob = new Job<Dictionary<string, Header>>();
        private readonly Job<Decoded> decodeJob = new Job<Decoded>();
        private readonly Job<Gridded> gridJob = new Job<Gridded>();
        private readonly Thumb thumb = new Thumb();
        private Vector2 listScroll;
        private bool browsing = true;

        /// <summary>
        /// Folder write time, folder and file list joined; headerJob reads headers again only when
        /// this string changes.
        /// </summary>
        private string headerKey;
        /// <summary>
        /// Bumped when headers gain or change entries, so RowWords knows to rebuild its cached row
        /// texts.
        /// </summary>
        private int headersChanged;
        private Decoded source;
        private string readError;
        private string readErrorKey;
        /// <summary>
        /// Grid pixels from the last finished grid job; gridKey names the wantKey they were made
        /// for, and Count refuses them when their length does not match the plan.
        /// </summary>
        private int[] gridPx;
        private string gridKey;
        private string gridError;
        private string gridErrorKey;
        private string thumbFile;
        /// <summary>
        /// Created once on first Draw and reused; it reads known, header and o at call time, so it
        /// follows later picks.
        /// </summary>
        private Func<float, float> snapDetail;

        /// <summary>
        /// One when an ".." row leads to the parent folder, zero at the root.
        /// </summary>
        private int Up => inFolder.Length > 0 ? 1 : 0;

        /// <summary>
        /// Maps a file index to its list row. Example: inside a subfolder with two folders, file 0
        /// is row 1 + 2 + 0 = 3.
        /// </summary>
        private int FileRow(int i) => Up + folders.Count + i;

        /// <summary>
        /// Selects a file row. A new pick cancels any running placement, arms up to six Max steps
        /// toward the current cost target (or none when the target is 0), and returns resolution to
        /// automatic and animation to the saved setting.
        /// </summary>
        private void Pick(Session s, int pick)
        {
            if (pick != selected)
            {
                job.Cancel();
                maxTarget = MaxTarget(s);
                maxSteps = maxTarget > 0 ? 6 : 0;
                maxLastW = -1;
                maxNothing = false;
                o.DetailAuto = true;
                o.Animate = PluginConfig.MovingGifs.Value;
            }
            selected = pick;
            cursor = FileRow(pick);
        }

        /// <summary>
        /// Moves the cursor one row in dir, skipping file rows whose header is known to be bad.
        /// With no cursor it starts from the selected file's row, or from the first row going down
        /// and the last row going up. Landing on a file also picks it; landing on a folder only
        /// moves the cursor. Returns false at either end.
        /// </summary>
        public override bool Step(Session s, int dir)
        {
            int n = Up + folders.Count + files.Count;
            if (n == 0) return false;
            // A cursor beyond the current row count, left over from a longer list, is ignored.
            int from = cursor >= 0 && cursor < n ? cursor
                : selected >= 0 ? FileRow(selected) : -1;
            for (int k = from < 0 ? (dir > 0 ? 0 : n - 1) : from + dir;
                 k >= 0 && k < n; k += dir)
            {
                int pick = k - Up - folders.Count;
                // rowBad can be shorter than the list, or null before the first Layout, so only
                // indexes it covers are skipped.
                if (pick >= 0 && rowBad != null && pick < rowBad.Length && rowBad[pick]) continue;
                cursor = k;
                if (pick >= 0) Pick(s, pick);
                revealRow = k;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Closing goes to the parent folder when inside one. Opening works only when the cursor is
        /// on the up row or a folder row, and enters the parent or that folder.
        /// </summary>
        public override bool Fold(Session s, bool open)
        {
            if (!open)
                return inFolder.Length > 0 && Enter(PictureImporter.DirOf(inFolder));
            if (cursor < 0 || cursor >= Up + folders.Count) return false;
            return Enter(cursor < Up ? PictureImporter.DirOf(inFolder)
                : PictureImporter.Relative(folders[cursor - Up]));
        }

        /// <summary>
        /// Switches to a folder and re-lists it.
        /// </summary>
        private bool Enter(string folder)
        {
            string left = inFolder;
            inFolder = folder;
            Relist();
            cursor = -1;
            // When going up, the folder just left is found in the new list and the cursor is
            // placed on it. Example: leaving "a/b" for "a" puts the cursor on the row for "a/b",
            // shifted by one for the ".." row when "a" is not the root.
            if (left.Length > folder.Length)
                cursor = folders.FindIndex(f => string.Equals(
                    PictureImporter.Relative(f), left, System.StringComparison.OrdinalIgnoreCase));
            if (cursor >= 0) cursor += Up;
            // The list is shown again, scrolled to the top, and asked to reveal the cursor row
            // (row 0 when there is none).
            browsing = true;
            listScroll.y = 0f;
            revealRow = Mathf.Max(0, cursor);
            return true;
        }

        public override string Title => "Picture";
        public override SignRecipe.Kinds Kind => SignRecipe.Kinds.Picture;
        public override bool Resizable => false;
        /// <summary>
        /// Also busy while an Act waits on pendingAct for its exact count.
        /// </summary>
        public override bool Busy => job.Busy || pendingAct != null;

        public override void OnOpen() => Reload();

        /// <summary>
        /// Clears the quick view texture after everything OnClose drops.
        /// </summary>
        public override void Dispose()
        {
            OnClose();
            thumb.Clear();
        }

        /// <summary>
        /// Beyond what OnLeave drops, abandons the grid and cost work and their results, so
        /// reopening starts those stages afresh.
        /// </summary>
        public override void OnClose()
        {
            OnLeave();
            job.Cancel();
            gridJob.Abandon();
            gridKey = null;
            gridPx = null;
            costJob.Abandon();
            costFor = null;
            cost = null;
        }

        /// <summary>
        /// Drops a waiting Act, the decoded pixels and any sign read; the grid and cost stay for
        /// OnClose.
        /// </summary>
        public override void OnLeave()
        {
            DropPending();
            source = null;
            decodeJob.Abandon();
            signJob.Abandon();
            signRead = null;
            signHeader = null;
        }

        /// <summary>
        /// Re-lists the folder and drops decode, sign read, grid and cost results; the grid and
        /// cost jobs are told to Forget, not Abandon, unlike in OnClose.
        /// </summary>
        private void Reload()
        {
            DropPending();
            Relist();
            source = null;
            decodeJob.Abandon();
            signJob.Abandon();
            signRead = null;
            signHeader = null;
            gridJob.Forget();
            gridKey = null;
            gridPx = null;
            costJob.Forget();
            costFor = null;
            cost = null;
        }

        /// <summary>
        /// Reads the folder again and keeps the selection by path: the old selected file is looked
        /// up in the new list, so it survives reordering and becomes -1 when the file is gone.
        /// </summary>
        private void Relist()
        {
            string before = selected >= 0 && selected < files.Count ? files[selected] : null;
            files = PictureImporter.Files(inFolder, true);
            folders = PictureImporter.Folders(inFolder);
            selected = before == null ? -1 : files.IndexOf(before);
            // Without a selection, the cursor stays put unless it now points past the last row.
            cursor = selected >= 0 ? FileRow(selected)
                : cursor >= Up + folders.Count + files.Count ? -1 : cursor;
            long dir = 0;
            // The folder's write time goes into headerKey so that added or replaced files trigger
            // a new header read; if it cannot be read, 0 is used and the key still changes with
            // the file list.
            try { dir = Directory.GetLastWriteTimeUtc(PictureImporter.FolderPath(inFolder)).Ticks; }
            catch (System.Exception) { }
            headerKey = dir + "|" + inFolder + "|" + string.Join("\n", files.ToArray());
            headerJob.Forget();
        }

        /// <summary>
        /// Finds a recipe's file in the list, given as a path with either slash. If the file lies
        /// in another folder that still exists and the file resolves, the browser moves there
        /// first. Returns -1 for null, empty or unlisted names.
        /// </summary>
        private int IndexOf(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return -1;
            string want = fileName.Replace('\\', '/');
            string dir = PictureImporter.DirOf(want);
            if (!string.Equals(dir, inFolder, System.StringComparison.OrdinalIgnoreCase)
                && PictureImporter.PathFor(want) != null
                && Directory.Exists(PictureImporter.FolderPath(dir)))
            {
                inFolder = dir;
                Relist();
                cursor = -1;
            }
            return files.FindIndex(f => string.Equals(
                PictureImporter.Relative(f), want, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Works out the memory figures for a moving GIF: what its frames need at the planned
        /// width, what room the screens have, and what the target's own screens would free. It runs
        /// at most once per frame, however many Layout passes ask.
        /// </summary>
        private void RoomForGif(Session s)
        {
            if (roomFrame == Time.frameCount) return;
            roomFrame = Time.frameCount;
            int rw = plan.W;
            // Figures come from disk only when the decoded source is this file, has more than one
            // frame and its header is known; otherwise every need is zero.
            bool fromDisk = source != null && source.File == file && source.Count > 1 && known;
            int keep = fromDisk ? PictureImporter.ScreenKept(source.MW, source.MH, source.Count, rw) : 0;
            gifNeed = fromDisk ? PictureImporter.ScreenBytes(source.MW, source.MH, keep, rw) : 0;
            int stride = fromDisk ? GifDecoder.Stride(source.Count,
                PictureImporter.ScreenFrameBytes(source.MW, source.MH, rw), Animation.ScreenPlayer.FrameCap) : 0;
            // The motion text is rebuilt only when the frame stride or count changes. Example: 300
            // frames with stride 3 reads "300 frames, a long GIF: one frame in 3 moves".
            if (stride != gifStride || (fromDisk ? source.Count : 0) != gifCount)
            {
                gifStride = stride;
                gifCount = fromDisk ? source.Count : 0;
                gifMotion = !fromDisk ? null
                    : stride > 1
                        ? string.Format("{0} frames, a long GIF: one frame in {1} moves (the same speed, less smooth).",
                            gifCount, stride)
                        : string.Format("{0} frames, all of them move.", gifCount);
            }
            // Frames already made for this file's stamp at this width mean the GIF is already held
            // by a screen; if that screen is playing, no new room is needed.
            var picture = gifNeed > 0 ? Plugin.Screens.FramesFor(Stamp(file),
                (gw, gh) => PictureImporter.ScreenWidth(gw, gh, rw)) : null;
            gifHeld = picture != null && Plugin.Screens.Playing(picture.Key);
            // Room counts what the target's screens could give up, so replacing a sign's own GIF
            // is not reported as lacking room.
            gifRoom = Plugin.Screens.Room
                + (gifNeed > 0 && s.HasTarget ? Plugin.Screens.Parkable(s.Target) : 0);
            gifOwn = gifNeed > 0 ? OwnScreen(s) : 0;
        }

        /// <summary>
        /// Adds up what each sign of the stack frees, or the target alone when the stack is empty;
        /// zero without a target.
        /// </summary>
        private static long OwnScreen(Session s)
        {
            long own = 0;
            if (s.HasTarget)
                foreach (Sign e in s.Stack.Count > 0 ? s.Stack : new List<Sign> { s.Target })
                    own += Plugin.Screens.Frees(e);
            return own;
        }

        /// <summary>
        /// Stamp of a file, or null when it cannot be read, so a vanished file counts as changed.
        /// </summary>
        private static string Stamp(string file)
        {
            try { return PictureImporter.Stamp(file); }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// Builds a picture recipe for the given choice from the current options with r applied to
        /// a copy, so o itself is not changed. When the choice is the one on show, clearing
        /// shownFor makes the next Tick run Take again.
        /// </summary>
        public override bool Load(SignRecipe r, Choice into, Session s)
        {
            maxNothing = false;
            PictureOptions more = o.Clone();
            r.Apply(more);
            into.Recipe = SignRecipe.ForPicture(more, r.File);
            into.Light = Change.LightOf(into.Recipe);
            if (ReferenceEquals(into, s.Chosen)) shownFor = null;
            return true;
        }

        /// <summary>
        /// Per-frame update. Order matters: Take first picks up a new choice, then fit, light and
        /// transparency flags, then file and header, then resolution, plan and keys, and only then
        /// the decode, grid and cost jobs; the recipe written at the end reflects all of these.
        /// </summary>
        public override void Tick(Session s, float now)
        {
            if (!ReferenceEquals(s.Chosen, shownFor)) Take(s);
            // Choosing a listed file while reading from a sign ends sign mode.
            if (fromSign && selected >= 0) LeaveSign();
            ApplyFit(s.Chosen.Fit);
            bool picks = fromSign || (selected >= 0 && selected < files.Count);
            s.Chosen.Light = Change.PictureLight(s.Chosen.Light, picks, o.Glow);
            // Once something is picked, the light mode chosen in the light row decides o.Glow.
            if (picks) o.Glow = s.Chosen.Light != GlowMode.Lit;
            // Pictures read from a sign are always treated as transparent.
            o.Transparent = fromSign || PluginConfig.PngTransparency.Value;
            if (fromSign) o.Animate = signHeld.Animate;
            if (headerJob.Wants(headerKey, now, 0))
                StartHeaders(now);
            if (fromSign)
            {
                ReadSign(s, now);
                file = SignFile;
                name = signHeld.File;
                header = signHeader;
            }
            else
            {
                file = selected >= 0 && selected < files.Count ? files[selected] : null;
                name = file != null ? PictureImporter.Relative(file) : "";
                header = file != null && headers.TryGetValue(file, out Header h) ? h : null;
            }
            // known means the header was read without error and has a positive size; most later
            // steps depend on it.
            known = header != null && header.Error == null && header.W > 0 && header.H > 0;
            if (known)
            {
                // Automatic detail asks PictureOptions for a width from the file size and whether
                // signs are shared.
                if (o.DetailAuto)
                {
                    o.Detail = PictureOptions.AutoDetail(header.W, header.H, SignText.Shared());
                }
                else if (o.Detail <= 0)
                {
                    PictureOptions wide = o.Clone();
                    wide.Detail = 0;
                    o.Detail = Mathf.Max(1, wide.PlanFor(header.W, header.H).W);
                }
            }
            o.Fine = PluginConfig.PictureFineWidth.Value;
            o.FineCap = FineCapFor(s);
            // Runs once after Take applied a recipe with a Detail: that Detail is kept only when
            // it plans the same width and pitch as Detail 0; otherwise Detail becomes the Detail-0
            // width.
            if (known && checkDetail)
            {
                checkDetail = false;
                PictureOptions wide = o.Clone();
                wide.Detail = 0;
                PicturePlan a = wide.PlanFor(header.W, header.H);
                PicturePlan b = o.PlanFor(header.W, header.H);
                if (b.W != a.W || Mathf.Abs(b.Pitch - a.Pitch) > 0.00001f)
                    o.Detail = Mathf.Max(1, a.W);
            }
            Plan();
            // decoded needs the decoded source to be this file at this header's stamp, so a file
            // changed on disk is not treated as decoded.
            decoded = known && source != null && source.File == file && source.Stamp == header.Stamp;
            Keys();
            // The cost key is set only when the finished grid was made for the current wantKey;
            // until then Count has nothing to start.
            costKey = wantKey != null && wantKey == gridKey ? optionsKey : null;
            counted = costFor != null && costFor == costKey;
            // On a new file the quick view is cleared at once and given a loading caption.
            if (file != thumbFile)
            {
                thumbFile = file;
                thumb.Clear();
                thumb.Info = file == null ? ""
                    : fromSign ? "reading the picture from the sign ..."
                    : "Loading " + name + " ...";
            }
            if (!fromSign) Decode(now);
            MakeGrid(now);
            Count(now);
            // Decoded disk pictures also feed the shared thumbnail cache under decodeKey.
            if (decoded && !fromSign)
                Thumbs.Put(decodeKey, source.Rgba, source.W, source.H, now);
            showCoarsened = known && plan.Coarsened;
            showCapped = known && plan.Capped;
            showCostError = counted && costError != null;
            // A waiting Act runs only once Max stepping has finished, so it sees the final count.
            if (!StepMax() && maxSteps <= 0) Pending();
            if (fromSign)
                s.Chosen.Recipe = !known || AsOnSign() ? signHeld.Copy() : SignRecipeFor(plan);
            else
                s.Chosen.Recipe = selected < 0 ? SignRecipe.None
                    : known ? SignRecipe.ForPicture(o, plan, name)
                    : SignRecipe.ForPicture(o, name);
        }

        /// <summary>
        /// The file list is copied when the job starts, so ReadHeaders never sees later changes to
        /// files. Results replace headers whole and bump headersChanged.
        /// </summary>
        private void StartHeaders(float now)
        {
            headerJob.Want(headerKey, now, 0,
                () =>
                {
                    string[] list = files.ToArray();
                    return () => ReadHeaders(list);
                },
                got =>
                {
                    headers.Clear();
                    foreach (var kv in got) headers[kv.Key] = kv.Value;
                    headersChanged++;
                },
                _ => { });
        }

        /// <summary>
        /// Draws the header bar, the file list, the quick view, the resolution controls, light and
        /// GIF options, and the cost summary. State changes from clicks go through w.Later so that
        /// the Layout and Repaint passes of one event draw the same controls.
        /// </summary>
        public override void Draw(Session s, SignLinkWindow w, float now)
        {
            bool ready = Ready(s);
            bool picks = fromSign || (selected >= 0 && selected < files.Count);
            // With nothing picked and the list hidden, the list is shown again, and only in Layout
            // so both passes agree.
            if (!picks && !browsing && Event.current.type == EventType.Layout) browsing = true;
            using (Widgets.Horizontal())
            {
                Widgets.Header("Picture");
                GUILayout.FlexibleSpace();
                GUILayout.Label(Up > 0 || folders.Count > 0 ? "↑ ↓ ← →" : "↑ ↓",
                    Theme.KeyHint, GUILayout.ExpandWidth(false));
                // "Hide list" is disabled when nothing is picked, since the panel would be empty.
                GUI.enabled = picks || !browsing;
                bool next = Widgets.Toggle(browsing,
                    browsing ? "Hide list" : "Browse pictures",
                    Theme.Tab, Widgets.W(170));
                GUI.enabled = true;
                if (next != browsing) w.Later(() => browsing = next);
                if (browsing)
                {
                    if (Widgets.Button("Reload", style: Theme.Button, options: Widgets.W(80))) w.Later(Reload);
                    if (Widgets.Button("Open folder", style: Theme.Button,
                            options: Widgets.W(110))) PictureImporter.OpenFolder(inFolder);
                }
            }
            if (fromSign && !browsing)
            {
                GUILayout.Label(SignRecipe.Clean(signHeld.File)
                    + (known ? string.Format("   {0} x {1}", header.W, header.H) : "")
                    + "   · on the sign", Theme.Label);
                Widgets.Hint(signError != null
                    ? "No file here, unreadable: " + signError
                    : "No file here: read from the sign");
            }
            else if (picks && !browsing)
            {
                // Picks comes from fromSign or a valid selected, and fromSign is false here, so
                // files[selected] is in range.
                string onFile = files[selected];
                Header onHeader = headers.TryGetValue(onFile, out Header got) ? got : null;
                // "on the sign" is shown when an edited sign already holds a picture recipe.
                bool placed = s.Editing && s.Chosen.Recipe.Kind == SignRecipe.Kinds.Picture;
                GUILayout.Label(PictureImporter.Relative(onFile)
                    + (onHeader != null && onHeader.Error == null
                        ? string.Format("   {0} x {1}", onHeader.W, onHeader.H) : "")
                    + (placed ? "   · on the sign" : ""), Theme.Label);
            }
            bool repaint = Event.current.type == EventType.Repaint;
            bool layout = Event.current.type == EventType.Layout;
            if (browsing)
            {
                using (Widgets.Scroll(ref listScroll, 160f))
                {
                    if (files.Count == 0 && folders.Count == 0) Widgets.Hint(Up > 0
                        ? "No pictures in this folder" : "Empty: Open folder");
                    // Rows count the ".." row and folder rows; file rows follow them.
                    int rows = Up + folders.Count;
                    int active = cursor >= 0 ? cursor : selected >= 0 ? FileRow(selected) : -1;
                    // In Layout the cached row texts are refreshed, a pending reveal scrolls the
                    // view, and rows.Plan chooses which rows to draw for the scroll position. Only
                    // those rows are drawn, with spaces above and below standing for the rest.
                    if (layout)
                    {
                        RowWords();
                        if (revealRow >= 0)
                        {
                            this.rows.Reveal(revealRow, ref listScroll.y, Widgets.U(Widgets.Tall(160)));
                            revealRow = -1;
                        }
                        this.rows.Plan(rows + rowFiles.Count, listScroll.y,
                            Widgets.U(Widgets.Tall(160)), rowFiles, Widgets.ContentWidth, Widgets.U(1));
                    }
                    if (this.rows.Above > 0f) GUILayout.Space(this.rows.Above);
                    for (int i = this.rows.First;
                         i <= this.rows.Last && rowFiles != null && i < rows + rowFiles.Count; i++)
                    {
                        if (i < rows)
                        {
                            bool up = i < Up;
                            int row = i;
                            string into = up ? PictureImporter.DirOf(inFolder)
                                : PictureImporter.Relative(folders[i - Up]);
                            // Clicking a folder row sets the cursor and enters it; the arrow shows
                            // which key would do the same.
                            if (Widgets.PictureItem(i == active, null,
                                up ? ".." : System.IO.Path.GetFileName(folders[i - Up]) + "/",
                                Widgets.ContentWidth - 30f,
                                i == active ? (up ? "←" : "→") : up ? "up" : "folder", true))
                                w.Later(() => { cursor = row; Enter(into); });
                        }
                        else
                        {
                            int pick = i - rows;
                            string file = rowFiles[pick];
                            string tkey = rowKey[pick];
                            bool bad = rowBad[pick];
                            // Thumbnails are loaded only in Layout; other passes Peek at the cache
                            // so they draw the same texture Layout loaded.
                            Texture2D shot = layout
                                ? Thumbs.Get(tkey, () => Thumbs.FromFile(file), now) : Thumbs.Peek(tkey);
                            // Bad files show but cannot be clicked; a pick hides the list.
                            GUI.enabled = !bad;
                            if (Widgets.PictureItem(i == active, shot, rowWords[pick],
                                Widgets.ContentWidth - 30f,
                                shot == null ? rowBox[pick] : "", false))
                                w.Later(() => { Pick(s, pick); browsing = false; });
                            GUI.enabled = true;
                        }
                        // Repaint reports each drawn row's real height so the next rows.Plan
                        // places rows and spaces by measured sizes.
                        if (repaint)
                        {
                            Rect box = GUILayoutUtility.GetLastRect();
                            this.rows.Saw(i, box.y, box.yMax);
                        }
                    }
                    if (this.rows.Below > 0f) GUILayout.Space(this.rows.Below);
                }
            }
            if (Widgets.Foldout("picture.view", "Quick view", true, true))
                thumb.Draw(Widgets.ContentWidth - 30f, 220f);
            GUI.enabled = ready;
            Widgets.Header("Resolution", new[] { "Shift+wheel" });
            using (Widgets.Vertical(Theme.Section))
            {
                // Without a known size the slider's top is 2000.
                int most = known ? MostDetail(header) : 2000;
                // The shown resolution is the planned width when there is one, else o.Detail,
                // capped at the most allowed; unknown sizes show at least 8.
                int mine = known ? Mathf.Max(1, Mathf.Min(plan.W > 0 ? plan.W : o.Detail, most))
                    : Mathf.Max(8, o.Detail);
                float resized;
                using (Widgets.Horizontal())
                {
                    GUILayout.Label("", Theme.Label, Widgets.W(Widgets.LabelW));
                    float half = Widgets.RestW / 2 - 4;
                    long target = MaxTarget(s);
                    GUI.enabled = ready && known && target > 0;
                    if (Widgets.Button("Max (multiplayer): " + SaveCost.Label(target),
                        style: Theme.SmallButton, options: Widgets.W(half)))
                        w.Later(() =>
                        {
                            maxTarget = target;
                            maxSteps = 6;
                            maxLastW = -1;
                            maxPressed = true;
                            maxNothing = false;
                            o.DetailAuto = false;
                        });
                    // Native or Most is disabled when the detail is already at the most allowed,
                    // and reads "Native" when that equals the file's own width.
                    GUI.enabled = ready && known && Mathf.Min(o.Detail, most) < most;
                    if (Widgets.Button(!known || most >= header.W
                            ? string.Format("Native: {0} px", most)
                            : string.Format("Most: {0} px", most),
                        style: Theme.SmallButton, options: Widgets.W(half)))
                        w.Later(() =>
                        {
                            o.Detail = most;
                            o.DetailAuto = false;
                            maxSteps = 0;
                        });
                    GUI.enabled = ready;
                }
                snapDetail ??= v => known ? o.Achievable(Mathf.RoundToInt(v), header.W, header.H) : v;
                GUI.enabled = ready && known;
                resized = Widgets.Number("pic.detail", "Resolution", mine,
                    8, Mathf.Max(8, most), 4, "px wide", "0", snap: snapDetail);
                GUI.enabled = ready;
                // Says Max found nothing to gain while the plan still has the width it stopped at.
                if (maxNothing && known && plan.W == maxNothingW)
                    Widgets.Hint(string.Format("Max: {0} px", plan.W));
                int chosen = Mathf.Clamp(Mathf.RoundToInt(resized), 1, Mathf.Max(1, most));
                // Not every width can be planned, so a slider move must change the achievable
                // width in the direction of travel. If it does not and no larger width is
                // reachable, the value stays; otherwise it goes to the notch FineStep gives from
                // the achievable width. While sliding, the notch is taken only after passing
                // halfway: with was 100 and a notch of 120, sliding to 105 keeps 100 and sliding
                // to 112 takes 120.
                if (chosen != mine && known)
                {
                    int slid = Widgets.Slid;
                    int heading = slid != 0 ? slid : System.Math.Sign(chosen - mine);
                    int was = o.Achievable(mine, header.W, header.H);
                    int next = o.Achievable(chosen, header.W, header.H);
                    if (System.Math.Sign(next - was) != heading)
                    {
                        if (heading > 0 && o.Achievable(Mathf.Max(1, most), header.W, header.H)
                            <= was) { next = mine; }
                        else
                        {
                        int step = Mathf.RoundToInt(FineStep.Notch(was, -heading, 1, "0", 1,
                            Mathf.Max(1, most), snapDetail));
                        next = slid != 0 && (chosen - (was + step) / 2f) * heading < 0 ? mine : step;
                        }
                    }
                    chosen = Mathf.Clamp(next, 1, Mathf.Max(1, most));
                }
                // Any manual change ends automatic detail and stops Max.
                if (chosen != mine)
                {
                    maxNothing = false;
                    o.Detail = chosen;
                    o.DetailAuto = false;
                    maxSteps = 0;
                }
                // Cover is stored as 2 when checked and 0 otherwise.
                o.Cover = Widgets.Check(o.Cover >= 2f, "Seamless pixels") ? 2f : 0f;
            }
            GUI.enabled = true;
            if (!ready) Widgets.Hint(NotReady(s));
            GUI.enabled = ready && picks;
            LightRow.Draw(s, w, LightRow.PictureLights, LightRow.PictureNames);
            // The moving option exists only for GIF files on disk; the choice is saved at once as
            // the default for later picks.
            if (!fromSign && file != null && file.EndsWith(".gif", System.StringComparison.OrdinalIgnoreCase))
            {
                bool moving = Widgets.Check(o.Animate, "Moving");
                if (moving != o.Animate)
                    w.Later(() =>
                    {
                        o.Animate = moving;
                        PluginConfig.MovingGifs.Value = moving;
                    });
                // Room figures are refreshed in Layout only, once per frame.
                if (Event.current.type == EventType.Layout) RoomForGif(s);
                string motion = source != null && source.File == file ? source.Motion ?? gifMotion : null;
                if (o.Animate && motion != null) Widgets.Hint(motion);
                long budget = Animation.ScreenPlayer.Budget;
                // Above the player budget the GIF cannot move at all; within it, the GIF is still
                // only when other GIFs leave less room than it needs, counting room that the
                // target's own screens would free.
                if (o.Animate && gifNeed > budget)
                    GUILayout.Label(string.Format("Too big to move: {0} MB of frames, at most {1} MB; a lower Resolution helps",
                        gifNeed >> 20, budget >> 20), Theme.Warn);
                else if (o.Animate && gifNeed > 0 && !gifHeld && gifNeed > gifRoom + gifOwn)
                    GUILayout.Label(string.Format("Still for now: other GIFs here hold {0} MB ",
                        (budget - gifRoom - gifOwn) >> 20)
                        + string.Format("of {0} MB; it needs {1} MB", budget >> 20, gifNeed >> 20), Theme.Warn);
                // The area meter gets what the GIF adds beyond what its own sign frees, or nothing
                // when its frames already play.
                if (o.Animate && gifNeed > 0) AreaMeter.Gifs(gifHeld ? 0 : System.Math.Max(0, gifNeed - gifOwn));
            }
            GUI.enabled = true;
            if (known)
            {
                Widgets.Header("Summary");
                using (Widgets.Vertical(Theme.Section))
                {
                    float col = Widgets.ContentWidth - 150f;
                    double pitchMm = plan.Pitch * 25;
                    // roughly means the exact count for these settings is not in yet, so figures
                    // are scaled from the last count for this file.
                    bool roughly = counted == false && Estimated;
                    Widgets.Field("Signs", !Have && !roughly ? "counting ..."
                        : cost.Pic.Bands.Count == 1 ? "1"
                        : string.Format("{0}, stacked", cost.Pic.Bands.Count), width: col);
                    Widgets.Field("Pixels", string.Format(fromSign ? "{0} x {1}, from the sign's {2} x {3}"
                        : "{0} x {1}, from {2} x {3}", plan.W, plan.H, header.W, header.H)
                        + (plan.W < header.W ? string.Format(" ({0:0.#} to one)", (double)header.W / plan.W)
                            : " (every one)"), width: col);
                    Widgets.Field("Size", string.Format("{0:0.##} x {1:0.##} m, a pixel is ",
                        plan.WidthM, plan.HeightM)
                        + (pitchMm >= 10 ? string.Format("{0:0.#} cm", pitchMm / 10)
                            : string.Format("{0:0.#} mm", pitchMm)), width: col);
                    if (fineShift != 0)
                        Widgets.Field("", string.Format("{0:+0;-0} px for this size", fineShift)
                            + (fineLimited ? " (limit)" : ""), Theme.Small, width: col);
                    if (showCoarsened)
                        Widgets.Field("", string.Format("file is {0} px wide", header.W), Theme.Warn, width: col);
                    if (showCapped)
                        Widgets.Field("", string.Format("{0} k pixel limit", 1000L),
                            Theme.Warn, width: col);
                    if (showCostError)
                        Widgets.Field("Cost", costError ?? "error", Theme.Warn, width: col);
                    else if (Have || roughly)
                    {
                        long glyphs = Have ? cost.Glyphs : Est(cost.Glyphs);
                        long world = SaveBytes();
                        // Glyphs count only drawn pixels, so the rest of the plan's pixels are
                        // see-through and cost nothing.
                        if (glyphs < plan.Pixels)
                            Widgets.Field("See-through", string.Format("{0} pixels, free",
                                plan.Pixels - glyphs), width: col);
                        double load = Load();
                        double download = SaveCost.DownloadSeconds(world);
                        double total = load + download;
                        // SaveCost.Level turns the total arrival time into one of three colours:
                        // good, notice or warning.
                        int level = SaveCost.Level(total);
                        string limit = Limit(s);
                        Widgets.Field("Arriving", string.Format("{0:0.#} s ({1:0.#} s download, {2:0.#} s build)",
                            total, download, load), level == 2 ? Theme.Warn
                            : level == 1 ? Theme.Notice : Theme.Good, width: col);
                        if (limit != null)
                            Widgets.Field("Multiplayer", limit, Theme.Warn, width: col);
                        else if (SignText.Shared())
                            Widgets.Field("Multiplayer", "fits the limits", Theme.Good, width: col);
                        else
                            Widgets.Field("Multiplayer", "no limit here", Theme.Small, width: col);
                        Widgets.Field("World save", (roughly ? "about " : "")
                            + SaveCost.Label(world) + (cost.Pic.Bands.Count > 1 && !roughly
                            ? ", the largest sign " + SaveCost.Label(cost.Largest) : "")
                            + (roughly ? " (counting ...)" : ""), width: col);
                    }
                }
            }
            // When editing, notes that the sign's picture was made with a different transparency
            // setting than the current one.
            if (s.Editing && !fromSign && s.Held.Recipe.Kind == SignRecipe.Kinds.Picture)
            {
                SignRecipe shown = s.Held.Recipe;
                var notes = new System.Collections.Generic.List<string>();
                if (shown.Transparent != o.Transparent)
                    notes.Add(shown.Transparent ? "with PNG transparency" : "without PNG transparency");
                if (notes.Count > 0)
                    Widgets.Hint("Made " + string.Join(" and ", notes.ToArray()));
            }
        }

        /// <summary>
        /// Runs when the session's chosen item changes. It keeps the user's own options aside when
        /// an edit begins and restores them when the edit ends. For a picture recipe it applies the
        /// recipe, looks up its file and, if the file cannot be found while editing, switches to
        /// reading the picture from the sign.
        /// </summary>
        private void Take(Session s)
        {
            maxSteps = 0;
            // Only the passage from own work into an edit saves a copy; moving between edits
            // leaves the saved copy alone.
            if (shownOwn && s.Editing)
            {
                ownOptions = o.Clone();
                ownFile = selected >= 0 && selected < files.Count ? files[selected] : null;
            }
            shownFor = s.Chosen;
            shownOwn = !s.Editing;
            browsing = false;
            bool restored = false;
            if (!s.Editing && ownOptions != null)
            {
                o = ownOptions;
                ownOptions = null;
                selected = ownFile != null ? files.IndexOf(ownFile) : -1;
                cursor = selected >= 0 ? FileRow(selected) : -1;
                restored = true;
            }
            SignRecipe shown = s.Chosen.Recipe;
            LeaveSign();
            if (shown.Kind != SignRecipe.Kinds.Picture)
            {
                // A non-picture sign being edited leaves nothing selected; outside an edit the
                // restored selection stays.
                if (s.Editing) selected = cursor = -1;
                return;
            }
            // Restored options win over the shown recipe, so coming back shows the user's own
            // settings.
            if (!restored)
            {
                shown.Apply(o);
                checkDetail = shown.Detail > 0;
            }
            int found = IndexOf(shown.File);
            // A miss may mean a stale list, so the folder is read once more before giving up.
            if (found < 0) { Relist(); found = IndexOf(shown.File); }
            selected = found;
            cursor = found >= 0 ? FileRow(found) : -1;
            if (found < 0 && s.Editing)
            {
                fromSign = true;
                signHeld = shown.Copy();
                // Columns the sign's recipe covers: width in metres times 40 over the pitch.
                // Example: 2 m at pitch 0.5 is 160 columns.
                signFileCols = shown.Pitch > 0
                    ? (int)System.Math.Round(shown.WidthM * 40 / shown.Pitch) : 0;
                signError = null;
                source = null;
                decodeJob.Abandon();
                thumbFile = null;
            }
        }

        /// <summary>
        /// Ends sign mode and forgets the sign read, so a later read starts fresh and is not taken
        /// as a repeat.
        /// </summary>
        private void LeaveSign()
        {
            fromSign = false;
            keptHashSet = false;
            signJob.Abandon();
            signRead = null;
            signHeader = null;
        }

        /// <summary>
        /// Copies the fit into the options, converting positions from world units to metres by
        /// WuPerM. A picture read from a sign adds its shift: the right shift adds straight, while
        /// the up shift is split by the tilt, cos into up and minus sin into out. At a tilt of 90
        /// degrees the whole up shift goes into out.
        /// </summary>
        private void ApplyFit(Fit f)
        {
            o.TiltDeg = (float)f.Tilt;
            o.TurnDeg = (float)f.Turn;
            o.EdgePivot = f.Edge;
            double right = f.Right, up = f.Up, stand = f.Out;
            if (fromSign && signRead != null && (signRead.ShiftR != 0 || signRead.ShiftU != 0))
            {
                double a = f.Tilt * System.Math.PI / 180;
                right += signRead.ShiftR;
                up += signRead.ShiftU * System.Math.Cos(a);
                stand -= signRead.ShiftU * System.Math.Sin(a);
            }
            o.RightM = (float)(right / Snippets.WuPerM);
            o.UpM = (float)(up / Snippets.WuPerM);
            o.OutM = (float)(stand / Snippets.WuPerM);
        }

        /// <summary>
        /// The read is keyed on the stack key, and only while the root sign exists, is loaded and
        /// is not hidden; a null key stops wanting a read.
        /// </summary>
        private void ReadSign(Session s, float now)
        {
            Sign root = s.Stack.Count > 0 ? s.Stack[0] : null;
            string wants = root && s.Loaded && !s.Hidden ? s.StackKey : null;
            if (!signJob.Wants(wants, now, 0)) return;
            StartRead(s, root, wants, now);
        }

        /// <summary>
        /// The outer function gathers the sign texts, held fit and recipe when the job starts; the
        /// returned function parses them, failing with the reader's reason. The parsed shift is
        /// turned by the held fit's turn into right and up.
        /// </summary>
        private void StartRead(Session s, Sign root, string key, float now)
        {
            signJob.Want(key, now, 0, () =>
            {
                double fitR, fitU;
                List<string> texts = SignBuilder.Content(root);
                Fit held = s.Held.Fit;
                SignRecipe recipe = s.Held.Recipe.Copy();
                held.Centre(0, 0, out fitR, out fitU);
                thumb.Info = "reading the picture from the sign ...";
                return () =>
                {
                    if (!SignPicture.Read(texts, fitR, fitU, out SignPicture p, out string why))
                        throw new System.InvalidOperationException(why);
                    double right, up;
                    Fit.TurnPoint(p.ShiftX, p.ShiftY, held.Turn, out right, out up);
                    return new FromSign { P = p, ShiftR = right, ShiftU = up,
                        Held = recipe, Hash = SignPicture.TextsHash(texts) };
                };
            }, got =>
            {
                // Results arriving after sign mode ended are dropped.
                if (!fromSign) return;
                // A read whose text hash equals the last read or the kept hash is a repeat: the
                // picture and header are refreshed but the user's detail and width are left alone.
                bool again = signRead != null && signRead.Hash == got.Hash
                    || keptHashSet && keptHash == got.Hash;
                keptHash = got.Hash;
                keptHashSet = true;
                // The held recipe is replaced only when it still names the same item, keeping the
                // column count in step.
                if (got.Held.Kind == SignRecipe.Kinds.Picture && got.Held.SameItem(signHeld))
                {
                    signHeld = got.Held;
                    signFileCols = signHeld.Pitch > 0
                        ? (int)System.Math.Round(signHeld.WidthM * 40 / signHeld.Pitch) : 0;
                }
                signRead = got;
                signError = null;
                // The job's finished key serves as the stamp, so header and source change whenever
                // a new read finishes.
                signHeader = new Header { W = got.P.W, H = got.P.H, Stamp = signJob.Done };
                source = new Decoded { File = SignFile, Stamp = signJob.Done,
                    Rgba = got.P.Rgba, W = got.P.W, H = got.P.H, SrcW = got.P.W, SrcH = got.P.H };
                signNativeM = (float)(got.P.W * got.P.Pitch / Snippets.WuPerM);
                if (again) return;
                // A new picture starts at its own width and its native size in metres, with Max
                // stopped.
                o.Detail = got.P.W;
                o.DetailAuto = false;
                o.WidthM = signNativeM;
                maxSteps = 0;
            }, e =>
            {
                if (!fromSign) return;
                signRead = null;
                signHeader = null;
                signError = e.Message;
                thumb.Clear();
                thumb.Info = "no quick view: " + e.Message;
            });
        }

        /// <summary>
        /// True when the plan, width, cover and glow all still match what the sign holds, so the
        /// sign's own recipe can be kept.
        /// </summary>
        private bool AsOnSign()
        {
            return signRead != null && plan.W == signRead.P.W
                && Mathf.Abs(o.WidthM - signNativeM) < 0.0001f
                && Mathf.Abs(o.Cover - signHeld.Cover) < 0.0001f
                && o.Glow == signHeld.Glow;
        }

        /// <summary>
        /// Builds a recipe for a changed sign picture; it keeps the sign's transparency and
        /// animation, and takes its width from the columns the read picture gives for this plan
        /// times the pitch over 40.
        /// </summary>
        private SignRecipe SignRecipeFor(PicturePlan p)
        {
            PictureOptions made = o.Clone();
            made.Transparent = signHeld.Transparent;
            made.Animate = signHeld.Animate;
            SignRecipe recipe = SignRecipe.ForPicture(made, p, signHeld.File);
            recipe.WidthM = signRead.P.RecipeColumns(p.W, p.Pitch, signFileCols) * p.Pitch / 40;
            return recipe;
        }

        public override string Problem(Session s) => Why(out _);

        /// <summary>
        /// Busy while an Act waits, or while Why reports a waiting step rather than a failure.
        /// </summary>
        public override bool Calculating(Session s) => pendingAct != null || Why(out bool b) != null && b;

        /// <summary>
        /// Returns the first reason the picture cannot be placed yet, or null when it can. The
        /// checks run in order of the pipeline, so the message names the earliest stage that is not
        /// done; waiting is set only for states that finish by themselves.
        /// </summary>
        private string Why(out bool waiting)
        {
            waiting = false;
            if (fromSign)
            {
                if (signError != null) return "The sign's picture cannot be read back: " + signError;
                if (!known) return Waiting("Reading the picture from the sign ...", out waiting);
                if (job.Busy) return "Working ...";
                if (GridFailed) return "These settings do not work: " + gridError;
                if (counted && costError != null) return "These settings do not work: " + costError;
                if (!counted && !Estimated) return Waiting("Counting what it costs ...", out waiting);
                return null;
            }
            if (selected < 0) return "Pick a picture above";
            if (header == null) return Waiting("Reading the folder ...", out waiting);
            if (header.Error != null) return header.Error;
            if (!known) return Unreadable;
            // A read error counts only for the decode key it was raised for, so picking another
            // file clears it.
            if (readErrorKey != null && readErrorKey == decodeKey) return readError;
            if (job.Busy) return "Working ...";
            if (!decoded) return Waiting("Reading the picture ...", out waiting);
            if (GridFailed) return "These settings do not work: " + gridError;
            if (counted && costError != null) return "These settings do not work: " + costError;
            // An estimate from an earlier count is enough to go on; only when there is neither is
            // the panel waiting.
            if (!counted && !Estimated) return Waiting("Counting what it costs ...", out waiting);
            return null;
        }

        private static string Waiting(string why, out bool waiting)
        {
            waiting = true;
            return why;
        }

        /// <summary>
        /// The sign's shift is divided by the fit's scale, floored at 0.000001 so a zero scale
        /// cannot divide by zero. Files always centre on the origin.
        /// </summary>
        public override bool Centre(Session s, out double x, out double y)
        {
            x = y = 0;
            if (fromSign && signRead != null)
            {
                double scale = System.Math.Max(0.000001, s.Chosen.Fit.Scale);
                x = signRead.ShiftR / scale;
                y = signRead.ShiftU / scale;
            }
            return true;
        }

        public override string What(Session s)
        {
            return string.Format("This picture ({0} x {1} pixels)", plan.W, plan.H);
        }

        public override PreviewContent Preview(Session s)
        {
            // A preview needs a known plan and a quick view made for the current file.
            if (!known || !thumb.Has || thumbFile != file || plan.W <= 0 || plan.H <= 0) return null;
            if (!Centre(s, out double c0x, out double c0y)) c0x = c0y = 0;
            // Lit is shown only without glow and when the count says every pixel is drawn.
            bool lit = !o.Glow && cost != null && costError == null && cost.File == file
                && !(cost.Glyphs < cost.Pixels);
            return new PreviewContent
            {
                Picture = thumb.Texture,
                Lit = lit,
                Wwu = (double)plan.W * plan.Pitch,
                Hwu = (double)plan.H * plan.Pitch,
                C0x = c0x,
                C0y = c0y,
                Fit = s.Chosen.Fit,
                Key = "picture|" + file,
            };
        }

        public override string Lighter(Session s)
        {
            return "Lighter: lower the Resolution";
        }

        /// <summary>
        /// Without shared signs or a target, the per-sign limit applies. Otherwise it is the
        /// smaller of that limit and what the area limit leaves after other signs, never below
        /// zero: with 100 allowed and 80 used by others, at most 20.
        /// </summary>
        private static long MaxTarget(Session s)
        {
            if (!SignText.Shared() || !s.HasTarget) return SaveCost.SignLimit;
            return System.Math.Min(SaveCost.SignLimit,
                System.Math.Max(0L, SaveCost.AreaLimit - s.AreaOthers));
        }

        /// <summary>
        /// State for Max: the byte target, steps left, the width of the last step (to spot a
        /// stall), whether the button started it, and whether it found nothing to gain and at which
        /// width.
        /// </summary>
        private long maxTarget;
        private int maxSteps;
        private int maxLastW = -1;
        private bool maxPressed;
        private bool maxNothing;
        private int maxNothingW = -1;

        private Func<float, float> snapWidth;
        private Func<float, float> snapHeight;

        /// <summary>
        /// One Max step per finished count: from the counted bytes, MaxStep proposes the next
        /// Detail. It stops when MaxStep says it is done or when the plan's width did not move
        /// since the last step; maxNothing records that a pressed Max changed nothing. A count
        /// without an exact result stops stepping. Returns true only when Detail was changed.
        /// </summary>
        private bool StepMax()
        {
            if (maxSteps <= 0 || !known || !counted) return false;
            if (!Have) { maxSteps = 0; return false; }
            bool capped = plan.W == maxLastW;
            if (capped || PictureOptions.MaxStep(plan.W, cost.Bytes, maxTarget,
                MostDetail(header), out int next))
            {
                maxNothing = maxPressed && (capped || maxLastW == -1);
                maxNothingW = plan.W;
                maxPressed = false;
                maxSteps = 0;
                return false;
            }
            maxLastW = plan.W;
            o.Detail = next;
            o.DetailAuto = false;
            maxSteps--;
            return true;
        }

        /// <summary>
        /// The widest detail allowed for the file's size.
        /// </summary>
        private static int MostDetail(Header h)
        {
            return PictureOptions.MaxDetail(h.W, h.H);
        }

        /// <summary>
        /// Uses exact figures when counted, scaled ones when estimated. The largest sign falls back
        /// to the whole save when there is one sign, and to the smaller of the counted largest and
        /// the save when stacked.
        /// </summary>
        public override bool Heavy(Session s, out double loadSeconds, out long saveBytes,
            out long largest)
        {
            loadSeconds = Load();
            saveBytes = SaveBytes();
            largest = Have ? cost.Largest
                : Estimated ? cost.Pic.Bands.Count > 1 ? System.Math.Min(cost.Largest, saveBytes) : saveBytes
                : 0;
            return SaveCost.Heavy(loadSeconds, saveBytes, largest);
        }

        /// <summary>
        /// Places the picture on the target. With only an estimate, the action is stored and runs
        /// again through Pending once the exact count is in; it gives up if the target changed, the
        /// count failed, a problem appeared, or the exact count turns out heavy when the estimate
        /// was not.
        /// </summary>
        public override void Act(Session s, SignLinkWindow w, Verb v)
        {
            if (!s.HasTarget || file == null) return;
            if (!Have && Estimated)
            {
                var pressedOn = s.Target;
                bool asked = Heavy(s, out _, out _, out _);
                pendingIn = w;
                pendingAct = () =>
                {
                    string why = Have ? Problem(s) ?? Limit(s) : null;
                    if (!Have || !ReferenceEquals(s.Target, pressedOn))
                    { w.Say("error: the picture or the sign changed while it was counted: press the button again"); return; }
                    if (why != null) { w.Say("error: " + why); return; }
                    if (!asked && Heavy(s, out _, out _, out _))
                    { w.Say("error: counted, it is very large for every player who arrives: press the button again to decide"); return; }
                    Act(s, w, v);
                };
                return;
            }
            ApplyFit(s.Chosen.Fit);
            var target = s.Target;
            if (fromSign)
            {
                ActFromSign(s, w, target);
                return;
            }
            // Values are captured now so the deferred step works on what was counted, even if the
            // selection changes in between.
            var onDisk = file;
            var wantedFor = optionsKey;
            var stamp = header?.Stamp;
            var from = source;
            var countedCost = Have && costFor == wantedFor ? cost : null;
            bool gif = onDisk.EndsWith(".gif", System.StringComparison.OrdinalIgnoreCase);
            job.Say = w.Say;
            System.Action<Sign> done = x => Placed(s, w, target, x);
            w.Later(() =>
            {
                // The file's stamp is read again just before placing; a changed file is re-listed
                // and nothing is placed.
                if (stamp == null || Stamp(onDisk) != stamp)
                {
                    Relist();
                    w.Say("error: the file changed on disk since it was counted; it is read again: press the button once more");
                    return;
                }
                // For a GIF counted at this stamp, ready screen frames at the counted width are
                // reused; a still GIF places the counted encode directly; otherwise the screen
                // frames are made first.
                if (gif && countedCost != null && countedCost.Stamp == stamp)
                {
                    int screenW = countedCost.Pic.Plan.W;
                    var frames = o.Animate
                        ? Plugin.Screens.FramesFor(stamp, (gw, gh) => PictureImporter.ScreenWidth(gw, gh, screenW))
                        : null;
                    if (!o.Animate || frames != null) { job.Place(target, countedCost.Pic.With(frames), o, done); return; }
                    job.StartScreen(target, onDisk, countedCost.Pic, o, done);
                    return;
                }
                if (gif) { job.Start(target, onDisk, o, done); return; }
                // Otherwise reuse, in order: the counted encode, the decoded pixels of this file
                // and stamp, or a full read of the file.
                if (countedCost != null && countedCost.Stamp == stamp)
                    job.Place(target, countedCost.Pic, o, done);
                else if (from != null && from.File == onDisk && from.Stamp == stamp)
                    job.Start(target, onDisk, from.Rgba, from.W, from.H,
                        from.SrcW, from.SrcH, o, done);
                else
                    job.Start(target, onDisk, o, done);
            });
        }

        /// <summary>
        /// If the target changed while placing, the session is only touched. Otherwise the first
        /// placed sign, when present, gives the new fit and is selected.
        /// </summary>
        private static void Placed(Session s, SignLinkWindow w, Sign target, Sign first)
        {
            if (!ReferenceEquals(s.Target, target)) { s.Touch(); return; }
            if (first)
            {
                s.Chosen.Fit = SignFit.Read(first, out _, out _, out _);
            }
            w.Select(first, false);
        }

        /// <summary>
        /// Needs the exact count for the current options. Before writing, the sign must be
        /// unchanged: either the stack key is the one the read was made for, or the bearer's text
        /// hash still matches. The placed sign is marked with the recipe it now holds.
        /// </summary>
        private void ActFromSign(Session s, SignLinkWindow w, Sign target)
        {
            var countedCost = Have && costFor == optionsKey ? cost : null;
            if (!known || signRead == null || countedCost == null) return;
            string readFor = signJob.Done;
            ulong hash = signRead.Hash;
            SignRecipe write = SignRecipeFor(countedCost.Pic.Plan);
            job.Say = w.Say;
            w.Later(() =>
            {
                Sign bearer = SignFinder.Root(target);
                if (s.StackKey != readFor
                    && (!bearer || SignPicture.TextsHash(SignBuilder.Content(bearer)) != hash))
                { signJob.Forget(); w.Say(
                    "error: the sign's picture changed meanwhile; it is read again: press the button once more");
                  return; }
                job.Place(target, countedCost.Pic, o, x =>
                {
                    SignMarks.SetSource(x, write.ToString());
                    Placed(s, w, target, x);
                });
            });
        }

        public override bool Size(Session s, out Vector2 metres)
        {
            metres = known ? new Vector2(plan.WidthM, plan.HeightM) : Vector2.zero;
            // A screened picture grows by two pixels' width on each axis.
            if (known && Screened(s)) metres += Vector2.one * (2 * plan.Pitch / 40);
            return known;
        }

        private bool Screened(Session s)
        {
            if (fromSign) return Plugin.Screens.ScreenOver(s.Stack.Count > 0
                ? s.Stack : new System.Collections.Generic.List<Sign> { s.Target }) != null;
            // From a sign, it is screened when a screen already covers the stack; from a file,
            // when a GIF is set to move.
            return o.Animate && file != null && file.EndsWith(".gif", System.StringComparison.OrdinalIgnoreCase);
        }

        private bool FineSteps() => PluginConfig.PictureFineWidth.Value && known && plan.W > 0 && plan.Pitch > 0;

        private void Finer(int dir)
        {
            float answer = NextWidth(dir);
            if (!float.IsNaN(answer)) o.WidthM = answer;
        }

        /// <summary>
        /// Finds the nearest width whose plan differs in direction dir. It doubles a pixel count
        /// from 1 until the planned width moves, up to 4096 pixels, then bisects between the last
        /// count that did not move and the first that did. Example: if 1 and 2 pixels do not move
        /// it but 4 does, 3 is tried next. Returns NaN when nothing in range moves; the answer is
        /// clamped to 0.25 to 60 m.
        /// </summary>
        private float NextWidth(int dir)
        {
            float width = plan.WidthM, pix = plan.Pitch / 40f;
            int small = 0, big = 1;
            while (big <= 1 << 12 && !Moves(width + dir * big * pix, width, dir))
            { small = big; big *= 2; }
            if (big > 1 << 12) return float.NaN;
            while (big - small > 1)
            {
                int half = (small + big) / 2;
                if (Moves(width + dir * (float)half * pix, width, dir)) big = half; else small = half;
            }
            return Mathf.Clamp(width + dir * (float)big * pix, 0.25f, 60f);
        }

        /// <summary>
        /// True when the plan for width m is wider than width going up, or narrower going down,
        /// past a 0.0001 m margin.
        /// </summary>
        private bool Moves(float m, float width, int dir)
        {
            PictureOptions one = o.Clone();
            one.WidthM = Mathf.Clamp(m, 0.25f, 60f);
            float got = one.PlanFor(header.W, header.H).WidthM;
            return dir > 0 ? got > width + 0.0001f : got < width - 0.0001f;
        }

        /// <summary>
        /// Cached fine-width cap and the inputs it was built for; capFrom is the cost already
        /// folded in.
        /// </summary>
        private int fineCap;
        private int capOwn;
        private string capFile, capStamp;
        private long capTarget;
        private bool capTransparent, capGlow;
        private float capCover;
        private Costed capFrom;

        /// <summary>
        /// Cap on the fine width in shared worlds. Any change of file, stamp, own detail, target,
        /// transparency, glow or cover resets the cap. Each new cost object for this file and stamp
        /// is folded in once through NextCap, aiming at 98% of the target. Without fine widths, a
        /// known size or shared signs it is 0; with no target left it is the own detail.
        /// </summary>
        private int FineCapFor(Session s)
        {
            if (!o.Fine || !known || !SignText.Shared()) return 0;
            int own = Math.Min(o.Detail, MostDetail(header));
            long target = MaxTarget(s);
            if (target <= 0) return Math.Max(1, own);
            if (capFile != file || capStamp != header.Stamp || capOwn != own || capTarget != target
                || capTransparent != o.Transparent || capGlow != o.Glow || !Same(capCover, o.Cover))
            {
                capFile = file;
                capStamp = header.Stamp;
                capOwn = own;
                capTarget = target;
                capTransparent = o.Transparent;
                capGlow = o.Glow;
                capCover = o.Cover;
                fineCap = 0;
                capFrom = null;
            }
            if (cost == null || costError != null || cost.File != file || cost.Stamp != header.Stamp
                || ReferenceEquals(cost, capFrom)) return fineCap;
            capFrom = cost;
            fineCap = PictureOptions.NextCap(fineCap, own, cost.Bytes, cost.Pixels,
                (long)(target * 0.98), (double)header.H / header.W);
            return fineCap;
        }

        /// <summary>
        /// Plans the options at size m and returns the planned width, or for high the planned
        /// height, with m taken as a height and turned into a width by the current plan's shape.
        /// </summary>
        private float Planned(float m, bool high)
        {
            if (!known || plan.W <= 0 || plan.H <= 0) return m;
            PictureOptions one = o.Clone();
            one.WidthM = high ? m * plan.W / plan.H : m;
            PicturePlan got = one.PlanFor(header.W, header.H);
            return high ? got.HeightM : got.WidthM;
        }

        /// <summary>
        /// Applies a size request. If the planned size moves in the requested direction, the width
        /// is taken as given. Otherwise a typed or notched change goes to the next planned width; a
        /// slider goes there only once past halfway between the current width and that width.
        /// </summary>
        private void SizeTo(float m, float width, bool high, int slid)
        {
            int dir = slid != 0 ? slid : System.Math.Sign(m - width);
            if (dir == 0 || Mathf.Abs(m - width) < 0.0001f) return;
            if (!known || plan.W <= 0) { o.WidthM = m; return; }
            float after = Planned(m, high);
            if (System.Math.Sign(after - width) == dir && Mathf.Abs(after - width) > 0.0001f)
            { o.WidthM = m; return; }
            if (slid == 0) { Finer(dir); return; }
            float step = NextWidth(dir);
            if (!float.IsNaN(step) && (m - (width + Planned(step, false)) / 2f) * dir >= 0) o.WidthM = step;
        }

        /// <summary>
        /// Draws the width and height controls; both set o.WidthM, height after conversion through
        /// the plan's shape. With fine steps, notches move one planned width at a time and no
        /// snapping is used.
        /// </summary>
        public override void DrawSize(Session s, SignLinkWindow w)
        {
            bool was = GUI.enabled;
            GUI.enabled = was && Ready(s) && (selected >= 0 || fromSign);
            using (Widgets.Vertical(Theme.Section))
            {
                float aspect = known ? (float)header.H / header.W : 0.75f;
                float wide = known ? plan.WidthM : o.WidthM;
                snapWidth ??= m => Planned(m, false);
                snapHeight ??= m => Planned(m, true);
                bool fine = FineSteps();
                // The top of the range is the plan's pixel count in metres and the bottom, without
                // fine steps, an eighth of that over 40, both within 0.25 to 30 m. Example: a
                // 160-pixel plan gives 0.5 to 30 m; an 8-pixel plan gives 0.25 to 8 m.
                float lo = 0.25f, hi = 30f;
                if (known && plan.W > 0)
                {
                    if (!fine) lo = Mathf.Clamp(plan.W * 0.125f / 40f, 0.25f, 30f);
                    hi = Mathf.Clamp(plan.W * 40f / 40f, lo, 30f);
                }
                float high = !fine && known && plan.W > 0 && plan.H > 0
                    ? (float)plan.H / plan.W : aspect;
                float newWide = Widgets.Number("pic.width", "Width (free)", wide,
                    lo, hi, 0.05f, "m", "0.##", snap: fine ? null : snapWidth);
                int dir = Widgets.Slid;
                if (Widgets.Notched != 0 && fine)
                {
                    Finer(Widgets.Notched);
                }
                else if (Math.Abs(newWide - wide) > 0.0001f)
                {
                    SizeTo(newWide, wide, false, dir);
                }
                float height = known ? plan.HeightM : o.WidthM * aspect;
                float newHigh = Widgets.Number("pic.height", "Height (same shape)", height,
                    lo * high, hi * high, 0.05f, "m", "0.##", snap: fine ? null : snapHeight);
                int updown = Widgets.Slid;
                if (Widgets.Notched != 0 && fine)
                {
                    Finer(Widgets.Notched);
                }
                else if (Math.Abs(newHigh - height) > 0.0001f)
                {
                    // The height is turned back into a width by the plan's shape, clamped to the
                    // width range, and sized against the width.
                    SizeTo(Mathf.Clamp(known && plan.H > 0 ? newHigh * plan.W / plan.H
                        : newHigh / aspect, lo, hi), wide, false, updown);
                }
            }
            GUI.enabled = was;
        }

        /// <summary>
        /// True only for the same picture item whose width differs by more than a millimetre.
        /// </summary>
        public override bool SizeDiffers(Session s, SignRecipe r)
        {
            return r.Kind == SignRecipe.Kinds.Picture && s.Chosen.Recipe.SameItem(r)
                && Mathf.Abs(o.WidthM - r.WidthM) > 0.001f;
        }

        public override void SizeAs(Session s, SignRecipe r)
        {
            if (!SizeDiffers(s, r)) return;
            o.WidthM = r.WidthM;
        }

        /// <summary>
        /// True when the target's picture would change: a different item, or the same item with
        /// another width, pitch or cover.
        /// </summary>
        public override bool Reverts(Session s)
        {
            SignRecipe held = s.Held.Recipe;
            SignRecipe next = s.Chosen.Recipe;
            if (!s.HasTarget || next.Kind != SignRecipe.Kinds.Picture) return false;
            if (held.Kind != SignRecipe.Kinds.Picture || !held.SameItem(next)) return true;
            return Mathf.Abs(held.WidthM - next.WidthM) > 0.0001f
                || Mathf.Abs(held.Pitch - next.Pitch) > 0.000001f
                || Mathf.Abs(held.Cover - next.Cover) > 0.0001f;
        }

        /// <summary>
        /// Puts back the target's own picture recipe and lets Take re-apply it; from a sign, the
        /// read picture's native detail and width return as well. A target without a picture leaves
        /// sign mode and clears the selection.
        /// </summary>
        public override void Revert(Session s)
        {
            if (s.Held.Recipe.Kind == SignRecipe.Kinds.Picture)
            {
                s.Chosen.Recipe = s.Held.Recipe.Copy();
                shownFor = null;
                maxSteps = 0;
                if (fromSign && signRead != null)
                {
                    o.Detail = signRead.P.W;
                    o.DetailAuto = false;
                    o.WidthM = signNativeM;
                }
            }
            else
            {
                LeaveSign();
                selected = cursor = -1;
            }
        }

        /// <summary>
        /// Row cache for the file list, rebuilt by RowWords; all arrays are indexed like rowFiles.
        /// </summary>
        private List<string> rowFiles;
        private int rowHeaders = -1;
        private string[] rowWords;
        private string[] rowKey;
        private string[] rowBox;
        private bool[] rowBad;
        private readonly ListRows rows = new ListRows();

        /// <summary>
        /// Rebuilds the row texts only when the file list object or headersChanged differ from the
        /// last build. A row shows the name with its size or error, marks GIFs as moving, keys its
        /// thumbnail by file and stamp (null when unread or bad), and shows a megapixel count when
        /// the file is too large for a thumbnail. Example: a 6000 x 4000 file shows "24 MP" if that
        /// exceeds the thumbnail limit.
        /// </summary>
        private void RowWords()
        {
            if (ReferenceEquals(rowFiles, files) && rowHeaders == headersChanged) return;
            rowFiles = files;
            rowHeaders = headersChanged;
            int n = files.Count;
            rowWords = new string[n];
            rowKey = new string[n];
            rowBox = new string[n];
            rowBad = new bool[n];
            for (int i = 0; i < n; i++)
            {
                string file = files[i];
                Header head = headers.TryGetValue(file, out Header seen) ? seen : null;
                bool bad = head != null && head.Error != null;
                string extra = head == null ? "" : bad ? "   " + head.Error
                    : string.Format("   {0} x {1}", head.W, head.H);
                bool gif = file.EndsWith(".gif", System.StringComparison.OrdinalIgnoreCase);
                long pixels = head != null && !bad ? (long)head.W * head.H : 0;
                rowWords[i] = System.IO.Path.GetFileName(file) + extra
                    + (gif && !bad ? "   moving" : "");
                rowKey[i] = head != null && !bad ? file + "|" + head.Stamp : null;
                rowBox[i] = pixels <= Thumbs.MaxDecodePixels ? "" : pixels / 1000000 + " MP";
                rowBad[i] = bad;
            }
        }

        /// <summary>
        /// Float equality for the caches: NaN equals NaN, and 0 differs from -0 because 1/0 and
        /// 1/-0 are infinities of opposite sign. Any other pair is equal only when ==.
        /// </summary>
        private static bool Same(float a, float b)
        {
            return a != b ? float.IsNaN(a) && float.IsNaN(b) : a != 0f || 1f / a == 1f / b;
        }

        private int planSrcW = -1;
        private int planSrcH;
        private int planDetail;
        private int planFineCap;
        private int planPixels;
        private float planWidth;
        private float planPitch;
        private bool planFine;

        /// <summary>
        /// Plans the picture again only when size, detail, width, fine settings, pitch or pixel
        /// count changed. It also works out how far fine widths shifted the own detail, and whether
        /// the cap held that shift back.
        /// </summary>
        private void Plan()
        {
            if (!known)
            {
                plan = default(PicturePlan);
                fineShift = 0;
                fineLimited = false;
                planSrcW = -1;
                return;
            }
            if (planSrcW == header.W && planSrcH == header.H && planDetail == o.Detail
                && Same(planWidth, o.WidthM) && planFine == o.Fine && planFineCap == o.FineCap
                && Same(planPitch, o.Pitch) && planPixels == o.Pixels) return;
            planSrcW = header.W;
            planSrcH = header.H;
            planDetail = o.Detail;
            planWidth = o.WidthM;
            planFine = o.Fine;
            planFineCap = o.FineCap;
            planPitch = o.Pitch;
            planPixels = o.Pixels;
            plan = o.PlanFor(header.W, header.H);
            // A quick view already at the plan's size gets the new caption at once.
            if (thumb.Has && thumb.Texture.width == plan.W && thumb.Texture.height == plan.H)
                thumb.Info = Caption(plan);
            int most = MostDetail(header);
            int own = Math.Min(o.Detail, most);
            fineShift = o.Fine && !plan.Coarsened && !plan.Capped ? plan.W - own : 0;
            int fine = PictureOptions.FineDetail(o.WidthM, own, most, out float _);
            // Limited when the cap stopped the fine width from reaching a value above the plan,
            // above both cap and own detail, and within the larger of 2 pixels and 10% of the own
            // detail.
            fineLimited = fineShift != 0 && o.FineCap > 0 && fine > plan.W
                && fine > Math.Max(o.FineCap, own) && fine - own <= Math.Max(2d, own * 0.1);
        }

        private static string Caption(PicturePlan p)
        {
            return string.Format("{0} x {1} px, {2:0.##} x {3:0.##} m", p.W, p.H, p.WidthM, p.HeightM);
        }

        private string keyFile, keyStamp, keyDecode, keyWant;
        private int keyW, keyH;
        private bool keyTransparent, keyGlow;
        private float keyPitch, keyCover, keyRight, keyUp, keyOut, keyMaxKb, keyTilt, keyTurn;

        /// <summary>
        /// Builds the three cache keys. decodeKey names the file and stamp; wantKey adds the
        /// planned size and transparency and exists only once decoded; optionsKey adds pitch,
        /// cover, position, size limit, glow and angles. Each is rebuilt only when its own inputs
        /// change, so an unchanged string keeps the jobs idle.
        /// </summary>
        private void Keys()
        {
            if (!known) decodeKey = null;
            else if (decodeKey == null || file != keyFile || header.Stamp != keyStamp)
            {
                keyFile = file;
                keyStamp = header.Stamp;
                decodeKey = file + "|" + header.Stamp;
            }
            if (!decoded) wantKey = null;
            else if (wantKey == null || decodeKey != keyDecode || plan.W != keyW || plan.H != keyH
                || o.Transparent != keyTransparent)
            {
                keyDecode = decodeKey;
                keyW = plan.W;
                keyH = plan.H;
                keyTransparent = o.Transparent;
                wantKey = string.Format("{0}|{1}x{2}|{3}", decodeKey, plan.W, plan.H, o.Transparent);
            }
            if (wantKey == null)
            {
                optionsKey = null;
                return;
            }
            if (optionsKey == null || wantKey != keyWant || !Same(plan.Pitch, keyPitch)
                || !Same(o.Cover, keyCover) || !Same(o.RightM, keyRight) || !Same(o.UpM, keyUp)
                || !Same(o.OutM, keyOut) || !Same(o.MaxKb, keyMaxKb) || o.Glow != keyGlow
                || !Same(o.TiltDeg, keyTilt) || !Same(o.TurnDeg, keyTurn))
            {
                keyWant = wantKey;
                keyPitch = plan.Pitch;
                keyCover = o.Cover;
                keyRight = o.RightM;
                keyUp = o.UpM;
                keyOut = o.OutM;
                keyMaxKb = o.MaxKb;
                keyGlow = o.Glow;
                keyTilt = o.TiltDeg;
                keyTurn = o.TurnDeg;
                optionsKey = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}",
                    wantKey, plan.Pitch, o.Cover, o.RightM, o.UpM, o.OutM, o.MaxKb, o.Glow,
                    o.TiltDeg, o.TurnDeg);
            }
        }

        /// <summary>
        /// Sign-mode state: the held recipe and its columns, the read job and result, and the kept
        /// hash used to spot repeated reads.
        /// </summary>
        private bool fromSign;
        private SignRecipe signHeld = SignRecipe.None;
        private int signFileCols;
        private readonly Job<FromSign> signJob = new Job<FromSign>();
        private FromSign signRead;
        private ulong keptHash;
        private bool keptHashSet;
        private bool checkDetail;
        private Header signHeader;
        private string signError;
        private float signNativeM;
        private Costed cost;
        /// <summary>
        /// Job key the current cost was made for; counted compares it with costKey.
        /// </summary>
        private string costFor = null;
        private readonly Job<Costed> costJob = new Job<Costed>();
        private string costError;
        private string file, name, decodeKey, wantKey, optionsKey, costKey;
        private Header header;
        private bool known, decoded, counted;
        private PicturePlan plan;
        private int roomFrame = -1;
        private bool showCoarsened, showCapped, showCostError, fineLimited;
        private int fineShift;
        private long gifNeed, gifRoom, gifOwn;
        private bool gifHeld;
        private int gifStride, gifCount;
        private string gifMotion;

        /// <summary>
        /// Size and stamp of a file, or the error that makes it unusable.
        /// </summary>
        private sealed class Header { public int W; public int H; public string Error; public string Stamp = ""; }
        /// <summary>
        /// Pixels decoded from a file or a sign. W and H are the possibly halved pixels; SrcW and
        /// SrcH the source size after orientation. MW, MH and Count describe a GIF's frames.
        /// </summary>
        private sealed class Decoded
        {
            public string File; public string Stamp; public byte[] Rgba;
            public int W, H, SrcW, SrcH; public string Motion;
            public int MW, MH, Count;
        }

        /// <summary>
        /// A finished grid: the plan's pixels, their quick-view rows, the plan and the wantKey it
        /// was made for.
        /// </summary>
        private sealed class Gridded
        {
            public int[] Px; public byte[] Rows; public PicturePlan Plan; public string Key;
        }

        private sealed class FromSign
        {
            public SignPicture P; public double ShiftR, ShiftU; public SignRecipe Held; public ulong Hash;
        }

        /// <summary>
        /// A finished count: the encoded picture, its save bytes, largest sign, drawn glyphs and
        /// the file, stamp and pixel count it was made from.
        /// </summary>
        private sealed class Costed
        {
            public EncodedPicture Pic; public long Bytes; public int Largest, Glyphs;
            public string Stamp; public string File; public long Pixels;
        }

        /// <summary>
        /// Reads each file's stamp and size; a file that is not readable, has no size or throws is
        /// kept with the Unreadable error, so one bad file never stops the rest.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, Header> ReadHeaders(string[] list)
        {
            var headers = new System.Collections.Generic.Dictionary<string, Header>();
            foreach (string file in list)
            {
                var h = new Header { Stamp = Stamp(file) ?? "" };
                try
                {
                    if (!PictureImporter.IsReadable(file)
                        || !ImageHeader.ImageSize(file, out h.W, out h.H)) h.Error = Unreadable;
                }
                catch (System.Exception) { h.Error = Unreadable; }
                headers[file] = h;
            }
            return headers;
        }

        /// <summary>
        /// Decodes the selected file when decodeKey changes. The result becomes source unless sign
        /// mode began meanwhile. When the decoded size differs from the header, the header is
        /// corrected and headersChanged bumped so the rows show it. Errors are kept with the key
        /// they were raised for.
        /// </summary>
        private void Decode(float now)
        {
            if (!decodeJob.Wants(decodeKey, now, 0.3f)) return;
            decodeJob.WantStoppable(decodeKey, now, 0.3f, () =>
            {
                string file = this.file;
                string stamp = header.Stamp;
                thumb.Info = (long)header.W * header.H > LargePhoto
                    ? "reading a large photo ..." : "reading " + name + " ...";
                readErrorKey = null;
                return stale => DecodeFile(file, stamp, stale);
            }, d =>
            {
                if (fromSign) return;
                source = d;
                if (headers.TryGetValue(d.File, out Header h) && (h.W != d.SrcW || h.H != d.SrcH))
                {
                    h.W = d.SrcW;
                    h.H = d.SrcH;
                    headersChanged++;
                }
            }, e =>
            {
                readError = "cannot read: " + e.Message;
                readErrorKey = decodeJob.Done;
                thumb.Info = "no quick view: " + e.Message;
            });
        }

        /// <summary>
        /// Reads and decodes a file, checking stale to stop early. A GIF keeps its first frame,
        /// frame count and frame size, halved while above 4,000,000 pixels. Other files are read
        /// through MainThread.Run with a 15-second wait, converted to RGBA with the same halving,
        /// then turned upright by their orientation.
        /// </summary>
        private static Decoded DecodeFile(string file, string stamp, System.Func<bool> stale)
        {
            byte[] bytes = System.IO.File.ReadAllBytes(file);
            var g = new Decoded { File = file, Stamp = stamp };
            if (GifDecoder.IsGif(bytes))
            {
                GifImage gif = GifDecoder.Decode(bytes, 200L << 20, 1, stale, null, null);
                g.Motion = gif.SourceFrames < 2 ? "One frame: it does not move." : null;
                g.MW = gif.Width;
                g.MH = gif.Height;
                g.Count = gif.SourceFrames;
                g.Rgba = PictureImporter.GifFrameRgba(gif.Frames[0]);
                g.W = g.SrcW = gif.Width;
                g.H = g.SrcH = gif.Height;
                for (int h = RawPixels.Halvings(g.W, g.H, 4000000L); h > 0; h--)
                    g.Rgba = RawPixels.Halve(g.Rgba, ref g.W, ref g.H);
                return g;
            }
            int rot = PictureImporter.Orientation(bytes);
            // A request that went stale before or during the read throws a cancel instead of
            // returning pixels.
            if (stale()) throw new System.OperationCanceledException("no longer wanted");
            PictureImporter.RawTexture raw = MainThread.Run(() =>
                stale() ? null : PictureImporter.ReadRaw(bytes), 15000);
            if (raw == null) throw new System.OperationCanceledException("no longer wanted");
            // Clearing the large buffers as soon as they are used lets them be freed before the
            // next allocation.
            bytes = null;
            g.Rgba = RawPixels.ToRgba(raw.Bytes, raw.Format, raw.W, raw.H,
                RawPixels.Halvings(raw.W, raw.H, 4000000L), out g.W, out g.H);
            g.SrcW = raw.W;
            g.SrcH = raw.H;
            raw = null;
            g.Rgba = ImageHeader.Orient(g.Rgba, g.W, g.H, rot, out g.W, out g.H);
            // Orientations 5 and above swap width and height, so the source size is swapped to
            // match the turned pixels.
            if (rot >= 5) { int t = g.SrcW; g.SrcW = g.SrcH; g.SrcH = t; }
            return g;
        }

        /// <summary>
        /// Grids the decoded pixels when wantKey changes. It plans from the source size, not the
        /// halved size, so the grid matches Tick's plan. The result sets the quick view, gridPx and
        /// gridKey; a failure is kept with its key for GridFailed.
        /// </summary>
        private void MakeGrid(float now)
        {
            if (!gridJob.Wants(wantKey, now, 0.3f)) return;
            gridJob.WantStoppable(wantKey, now, 0.3f, () =>
            {
                var d = source;
                var opts = o.Clone();
                string key = wantKey;
                thumb.Info = "drawing the quick view ...";
                return stale =>
                {
                    PicturePlan plan = opts.PlanFor(d.SrcW, d.SrcH);
                    int[] px = PictureImporter.Grid(d.Rgba, d.W, d.H, plan, !opts.Transparent, stale);
                    return new Gridded { Px = px, Rows = Thumb.Rows(px, plan.W, plan.H),
                        Plan = plan, Key = key };
                };
            }, g =>
            {
                thumb.Set(g.Plan.W, g.Plan.H, new[] { g.Rows }, 0f);
                gridPx = g.Px;
                gridKey = g.Key;
                thumb.Info = Caption(g.Plan);
            }, e =>
            {
                thumb.Info = "no quick view: " + e.Message;
                gridError = e.Message;
                gridErrorKey = gridJob.Done;
            });
        }

        /// <summary>
        /// Encodes the grid when costKey changes, counting bytes and drawn glyphs. A grid whose
        /// length is not the plan's width times height fails the count instead of encoding. Success
        /// or failure both record costFor, so counted turns true either way.
        /// </summary>
        private void Count(float now)
        {
            if (!costJob.Wants(costKey, now, 0.5f)) return;
            costJob.WantStoppable(costKey, now, 0.5f, () =>
            {
                int[] px = gridPx;
                var opts = o.Clone();
                PicturePlan plan = this.plan;
                string name = this.name;
                string stamp = header.Stamp;
                string file = this.file;
                int srcW = header.W, srcH = header.H;
                if (px == null || px.Length != (long)plan.W * plan.H)
                    throw new System.InvalidOperationException("the quick view is not this grid");
                return stale =>
                {
                    EncodedPicture pic = PictureImporter.EncodeGrid(px, plan, opts, stale);
                    pic.Name = name;
                    pic.SourceW = srcW;
                    pic.SourceH = srcH;
                    int glyphs = 0;
                    foreach (int v in px) if (PixelText.Drawn(v)) glyphs++;
                    return new Costed { Pic = pic, Bytes = pic.SaveBytes, Largest = pic.MaxBytes,
                        Glyphs = glyphs, Stamp = stamp, File = file, Pixels = (long)plan.Pixels };
                };
            }, c =>
            {
                cost = c;
                costFor = costJob.Done;
                costError = null;
            }, e =>
            {
                cost = null;
                costFor = costJob.Done;
                costError = e.Message;
            });
        }

        /// <summary>
        /// An exact count for the current options.
        /// </summary>
        private bool Have => counted && costError == null && cost != null;

        private bool GridFailed => wantKey != null && gridErrorKey == wantKey;

        /// <summary>
        /// An earlier count for this file and stamp that can be scaled to the current plan while
        /// the exact one is pending.
        /// </summary>
        private bool Estimated => !counted && known && cost != null && costError == null
            && cost.Pixels > 0 && cost.File == file && cost.Stamp == header.Stamp && !GridFailed;

        /// <summary>
        /// Scales a counted figure by the current plan's pixels over the counted pixels.
        /// </summary>
        private long Est(long n)
        {
            return SaveCost.Scaled(n, cost.Pixels, plan.Pixels);
        }

        private long SaveBytes()
        {
            // -1 when there is neither an exact nor an estimated count.
            return Have ? cost.Bytes : Estimated ? Est(cost.Bytes) : -1;
        }

        /// <summary>
        /// Falls back to the plan's own load time when nothing is counted.
        /// </summary>
        private double Load()
        {
            return Have ? SaveCost.LoadSeconds(cost.Glyphs)
                : Estimated ? SaveCost.LoadSeconds(Est(cost.Glyphs)) : plan.LoadSeconds;
        }

        /// <summary>
        /// Runs a stored Act once no estimate stands in for the count; it is cleared first, so the
        /// Act may store a new one.
        /// </summary>
        private void Pending()
        {
            if (pendingAct == null || Estimated) return;
            var act = pendingAct;
            pendingAct = null;
            pendingIn = null;
            act();
        }

        /// <summary>
        /// Asks the waiting window to stay open before dropping the stored Act.
        /// </summary>
        private void DropPending()
        {
            pendingIn?.KeepOpen();
            pendingAct = null;
            pendingIn = null;
        }

        private System.Action pendingAct;
        private SignLinkWindow pendingIn;
    }
}
