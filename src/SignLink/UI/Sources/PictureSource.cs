/*
 * Lets the user pick an image from the picture folder and its sub-folders, plans its pixel grid
 * from a width and a resolution, prices it in save bytes and places it on a sign. When an edited
 * sign's picture has no file, the picture is read back from the sign's own text instead. Tick
 * derives the header, the plan and a chain of string keys. Each background job (headers, decode,
 * quick-view grid, count) restarts only when its key changes, so each stage waits on the one
 * before. Draw renders and defers presses through the window's Later. Act places from a finished
 * count, or parks the press until one arrives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CynoVex.Kit;
using SignLink.Animation;
using SignLink.Pictures;
using SignLink.Signs;
using UnityEngine;
using static CynoVex.Kit.Widgets;
using static SignLink.UI.Change;
using static SignLink.UI.Source;

namespace SignLink.UI.Sources
{
    /// <summary>
    /// The third source: an image file in the picture folder.
    /// Three numbers: the width, how many picture pixels per metre,
    /// and what is blank.
    /// </summary>
    internal sealed class PictureSource : Source
    {
        /// <summary>
        /// Becomes the Header.Error of any file whose size cannot be read. It goes through Lang.T
        /// wherever it is shown, so the listing row and the problem line use the same words.
        /// </summary>
        const string Unreadable = "cannot read: PNG, JPG or GIF only (convert HEIC or WebP first)";

        /// <summary>Over this many pixels the quick view says it reads a large photo.</summary>
        const long LargePhoto = 12_000_000;

        // the options set here
        PictureOptions o = new PictureOptions { WidthM = 2f, Pitch = PictureOptions.Pitches[1], Place = Placement.Custom };

        /// <summary>
        /// The placing work. Its Busy makes the whole source Busy, and Pick and OnClose cancel it.
        /// </summary>
        readonly ImportJob job = new ImportJob();

        /// <summary>
        /// The files of inFolder as PictureImporter lists them. Relist replaces the list object,
        /// and RowWords notices that by reference. selected indexes into it, with -1 for no pick.
        /// </summary>
        List<string> files = new List<string>();
        int selected = -1;
        /// <summary>
        /// A listing row to scroll into view at the next layout pass; set back to -1 once Reveal
        /// has used it.
        /// </summary>
        int revealRow = -1;
        /// <summary>
        /// Relative path of the folder shown. An empty path is the top folder, which has no '..'
        /// row (see Up).
        /// </summary>
        string inFolder = "";
        List<string> folders = new List<string>();
        /// <summary>
        /// Keyboard row over the whole listing: '..' first, then the folders, then the files, or -1
        /// for none. It can rest on a folder while selected still names a file.
        /// </summary>
        int cursor = -1;
        /// <summary>
        /// True while the last Take was for an import rather than an edit. The first edit after an
        /// import then saves the import's options into ownOptions.
        /// </summary>
        bool shownOwn = true;

        /// <summary>
        /// Pixel size per full file path, replaced wholesale by headerJob. Decode can correct an
        /// entry to the decoded size and bumps headersChanged when it does.
        /// </summary>
        readonly Dictionary<string, Header> headers = new Dictionary<string, Header>();
        readonly Job<Dictionary<string, Header>> headerJob = new Job<Dictionary<string, Header>>();
        readonly Job<Decoded> decodeJob = new Job<Decoded>();
        readonly Job<Gridded> gridJob = new Job<Gridded>();
        readonly Thumb thumb = new Thumb();

        /// <summary>
        /// Whether the file listing is open. Picking a file closes it; having nothing picked
        /// reopens it at the next layout pass.
        /// </summary>
        bool browsing = true;

        /// <summary>A picture read back from a sign being edited.</summary>
        SignRecipe signHeld = SignRecipe.None;
        /// <summary>
        /// Reads the picture back from the sign's text; keyed by the session's StackKey.
        /// </summary>
        readonly Job<FromSign> signJob = new Job<FromSign>();
        readonly Job<Costed> costJob = new Job<Costed>();
        /// <summary>
        /// The frame RoomForGif last ran on, so its work is done at most once per frame.
        /// </summary>
        int roomFrame = -1;
        /// <summary>
        /// Virtual rows of the listing: only rows between First and Last are drawn, with spacers
        /// above and below.
        /// </summary>
        readonly ListRows rows = new ListRows();
        /// <summary>
        /// headersChanged as RowWords last saw it; a new value rebuilds the row texts.
        /// </summary>
        int rowHeaders = -1;
        /// <summary>
        /// Width StepMax stepped from last time; the same width on the next count means the size
        /// stopped moving. -1 before the first step.
        /// </summary>
        int maxLastW = -1;
        /// <summary>
        /// The width at which a Multiplayer max press left the size unchanged, so its hint is shown
        /// only while the plan is still at that width.
        /// </summary>
        int maxNothingW = -1;
        /// <summary>
        /// Source width the current plan_ was made for; -1 forces Plan to recompute.
        /// </summary>
        int planSrcW = -1;

        Vector2 listScroll;
        Choice shownFor;
        PictureOptions ownOptions;
        string ownFile;
        string headerKey;
        Decoded source;
        string readError;
        string readErrorKey;
        /// <summary>
        /// Delegates for opening and closing the listing, built on first use and reused on later
        /// draws.
        /// </summary>
        Action showList;
        Action hideList;
        /// <summary>
        /// The quick view's grid pixels, one int per plan pixel. Count encodes from it, but only
        /// while gridKey equals wantKey.
        /// </summary>
        int[] gridPx;
        string gridKey;
        string thumbFile;

        bool fromSign;
        /// <summary>
        /// Columns the read-back picture had in its recipe, from WidthM * 40 / Pitch. For example 2
        /// m at pitch 0.5 gives 160.
        /// </summary>
        int signFileCols;
        FromSign signRead;
        /// <summary>
        /// Text hash of the last read-back. A later read with the same hash keeps the options the
        /// user has set.
        /// </summary>
        ulong keptHash;
        bool keptHashSet;
        /// <summary>
        /// Set by Take when a loaded recipe carries a detail; Tick checks that detail once against
        /// the file's header.
        /// </summary>
        bool checkDetail;
        Header signHeader;
        string signError;
        float signNativeM;

        Costed cost;
        string costFor;
        string costError;

        /// <summary>
        /// file, name, header, known, decoded and counted are derived again on each Tick, and Draw
        /// and the actions read them from there.
        /// </summary>
        string file;
        string name;
        string decodeKey;
        string wantKey;
        string optionsKey;
        string costKey;
        Header header;
        /// <summary>
        /// Header present, without error, and with a positive width and height; most planning and
        /// every summary row need it.
        /// </summary>
        bool known;
        bool decoded;
        bool counted;
        /// <summary>
        /// The plan for the current options and header; default when nothing is known.
        /// </summary>
        PicturePlan plan_;
        /// <summary>
        /// Width the plan would have at the file's most detail, for the "Max for this size" button.
        /// </summary>
        int maxForSizeW;
        bool showCoarsened;
        bool showCapped;
        bool showCostError;

        /// <summary>
        /// Bytes of screen frames the picked GIF needs; 0 when it is not a decoded multi-frame GIF.
        /// </summary>
        long gifNeed;
        /// <summary>
        /// Screen budget still free in the area, plus what the target sign could park.
        /// </summary>
        long gifRoom;
        /// <summary>
        /// What the signs in hand already hold on screens, which this GIF would free.
        /// </summary>
        long gifOwn;
        bool gifHeld;
        /// <summary>
        /// One frame in gifStride is kept when the GIF has more frames than the screen player
        /// takes.
        /// </summary>
        int gifStride;
        int gifCount;
        /// <summary>
        /// Motion hint text, rebuilt only when the stride, the frame count or the language changes.
        /// </summary>
        string gifMotion;
        string gifMotionLang;

        /// <summary>
        /// The file list the row arrays below were built from; compared by reference in RowWords.
        /// </summary>
        List<string> rowFiles;
        int headersChanged;
        string rowLang;
        string[] rowWords;
        string[] rowKey;
        string[] rowBox;
        /// <summary>
        /// Per file row: true when its header read failed, so the row is disabled and Step skips
        /// it.
        /// </summary>
        bool[] rowBad;

        /// <summary>
        /// How many more StepMax steps may run. Six are armed by Pick when the target is positive,
        /// and by the Multiplayer max button.
        /// </summary>
        int maxSteps;
        /// <summary>
        /// Set by the button press, so a press that changes nothing can say so once.
        /// </summary>
        bool maxPressed;
        bool maxNothing;
        /// <summary>
        /// The byte target StepMax steps towards.
        /// </summary>
        long maxTarget;
        /// <summary>
        /// Snap functions for the width and height sliders, built once. They read the current plan
        /// through this, so they stay current.
        /// </summary>
        Func<float, float> snapWidth;
        Func<float, float> snapHeight;

        /// <summary>
        /// The fine width's pixel cap, together with the inputs it was worked out from. A change in
        /// any input starts the cap again from 0.
        /// </summary>
        int fineCap;
        int fineOwn;
        string fineFile;
        string fineStamp;
        long fineTarget;
        bool fineTransparent;
        bool fineGlow;
        float fineCover;
        /// <summary>
        /// The count the cap was last stepped from; the same count object does not step it twice.
        /// </summary>
        Costed fineFrom;
        Func<float, float> snapDetail;

        /// <summary>
        /// Inputs Plan last used; when all match, plan_ is kept as it is.
        /// </summary>
        int planSrcH;
        int planDetail;
        int planFineCap;
        int planPixels;
        float planWidth;
        float planPitch;
        bool planFine;

        /// <summary>
        /// Inputs the keys were last built from. Each key is rebuilt only when one of its own
        /// inputs differs.
        /// </summary>
        string keyFile;
        string keyStamp;
        string keyDecode;
        string keyWant;
        int keyW;
        int keyH;
        bool keyTransparent;
        bool keyGlow;
        float keyPitch;
        float keyCover;
        float keyRight;
        float keyUp;
        float keyOut;
        float keyMaxKb;
        float keyTilt;
        float keyTurn;

        /// <summary>
        /// The grid failure message, and the wantKey it failed for; GridFailed compares that key.
        /// </summary>
        string gridError;
        string gridErrorKey;
        /// <summary>
        /// A press parked until the count arrives. It makes the source Busy, and Pending runs it.
        /// </summary>
        Action pendingAct;
        SignLinkWindow pendingIn;

        /// <summary>
        /// 1 when a '..' row leads to the parent folder, which is row 0; 0 at the top folder.
        /// </summary>
        int Up => inFolder.Length > 0 ? 1 : 0;

        /// <summary>The row of a file in the listing: folders go first.</summary>
        int FileRow(int i) => Up + folders.Count + i;

        /// <summary>
        /// Picking a different file cancels a placing job, takes a fresh multiplayer byte target,
        /// and arms six StepMax steps only when that target is positive. It also puts the
        /// resolution back on automatic and the moving setting back to the config's. Picking the
        /// same file again keeps all of that and only moves the cursor.
        /// </summary>
        void Pick(Session s, int pick)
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
        /// Step to the next selectable row, skipping a file that cannot be
        /// read; returns false at the end of the list.
        /// </summary>
        public override bool Step(Session s, int dir)
        {
            // Rows in all, for example Up 1, two folders and three files give 6 rows.
            int count = Up + folders.Count + files.Count;
            if (count == 0) return false;
            // Starts from the cursor when it is in range, else from the selected file's row. With
            // neither, the walk starts at row 0 going down, or the last row going up.
            int at = cursor >= 0 && cursor < count ? cursor : selected >= 0 ? FileRow(selected) : -1;
            for (int r = at < 0 ? (dir > 0 ? 0 : count - 1) : at + dir; r >= 0 && r < count; r += dir)
            {
                // A negative pick is '..' or a folder row, which can always be stopped on. For
                // example, with Up 1 and two folders, row 3 is file 0.
                int pick = r - Up - folders.Count;
                // Skips a file whose header read failed; a file whose header is not read yet is
                // still selectable.
                if (pick >= 0 && rowBad != null && pick < rowBad.Length && rowBad[pick]) continue;
                cursor = r;
                // Only file rows change the selection; a folder row moves the cursor alone.
                if (pick >= 0) Pick(s, pick);
                revealRow = r;
                return true;
            }
            return false;
        }

        /// <summary>Right opens a folder; left goes back up to its parent.</summary>
        public override bool Fold(Session s, bool open)
        {
            // Going back needs a sub-folder to be open. At the top folder this returns false.
            if (!open)
                return inFolder.Length > 0 && Enter(PictureImporter.DirOf(inFolder));
            // Opening needs the cursor on '..' (which goes to the parent) or on a folder row; with
            // the cursor on a file row it returns false.
            return cursor >= 0 && cursor < Up + folders.Count
                && Enter(cursor < Up ? PictureImporter.DirOf(inFolder) : PictureImporter.Relative(folders[cursor - Up]));
        }

        bool Enter(string folder)
        {
            // Coming back up means the old path is longer than the new one. The cursor then lands
            // on the folder just left, matched case-insensitively. A miss leaves -1, because Up is
            // added only on a hit.
            string left = inFolder;
            inFolder = folder;
            Relist();

            cursor = -1;
            if (left.Length > folder.Length)
                cursor = folders.FindIndex(f => string.Equals(
                    PictureImporter.Relative(f), left, StringComparison.OrdinalIgnoreCase));
            if (cursor >= 0) cursor += Up;

            // Entering a folder always opens the listing at its top, then scrolls to the cursor
            // row, or row 0.
            browsing = true;
            listScroll.y = 0;
            revealRow = Math.Max(0, cursor);
            return true;
        }

        /// <summary>
        /// How many file pixels share one picture pixel along a row: 1 when
        /// the picture is not made smaller.
        /// </summary>
        static string Ratio(int fileW, int planW)
        {
            // No ratio when the plan is unset or not narrower than the file.
            if (planW <= 0 || planW >= fileW) return "1";
            // For example, a file 4000 wide planned at 1000 gives 4, shown as "4". A file 1050
            // wide at 1000 is under 1.1 times, so the text shows "1.05".
            double f = (double)fileW / planW;
            // A near-even ratio wears more decimals.
            return f.ToString(fileW < planW * 1.1 ? "0.0##" : "0.#",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        // ---------------------------------------------------------------------
        // Source contract
        // ---------------------------------------------------------------------

        public override string Title => "Picture";
        public override SignRecipe.Kinds Kind => SignRecipe.Kinds.Picture;
        public override bool Resizable => false;

        /// <summary>
        /// A parked press counts as busy, so the window treats the source as working until Pending
        /// runs or drops it.
        /// </summary>
        public override bool Busy => job.Busy || pendingAct != null;

        public override void OnOpen() => Reload();

        public override void Dispose()
        {
            OnClose();
            thumb.Clear();
        }

        /// <summary>
        /// Does everything OnLeave does, then drops the grid, the count and the quick view image as
        /// well.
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
            thumb.Clear();
            thumbFile = null;
        }

        // Leaving the source for another one: what was decoded or read back
        // is dropped.
        public override void OnLeave()
        {
            // A parked press is dropped, so it cannot run against a source that is no longer
            // shown.
            DropPending();
            source = null;
            decodeJob.Abandon();
            signJob.Abandon();
            signRead = null;
            signHeader = null;
        }

        /// <summary>
        /// Lists the folder again and drops every derived result, so each job starts over from its
        /// key. The quick view image itself stays until a new grid replaces it.
        /// </summary>
        void Reload()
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
        /// Lists inFolder again, keeping the pick by file path rather than by index.
        /// </summary>
        void Relist()
        {
            string wasFile = selected >= 0 && selected < files.Count ? files[selected] : null;
            files = PictureImporter.Files(inFolder, true);
            folders = PictureImporter.Folders(inFolder);

            // If the picked file is gone, there is no pick.
            selected = wasFile == null ? -1 : files.IndexOf(wasFile);
            // Without a pick, the cursor is kept unless the shorter listing leaves it past the
            // end.
            cursor = selected >= 0 ? FileRow(selected) : cursor >= Up + folders.Count + files.Count ? -1 : cursor;

            // The key holds the folder's write time, its path and the whole file list, so a change
            // in any of them makes headerJob read again. A failed time read leaves 0.
            long touched = 0;
            try { touched = Directory.GetLastWriteTimeUtc(PictureImporter.FolderPath(inFolder)).Ticks; }
            catch (Exception) { }
            headerKey = touched + "|" + inFolder + "|" + string.Join("\n", files.ToArray());
            headerJob.Forget();
        }

        int IndexOf(string fileName)
        {
            // An empty or null name finds nothing.
            if (string.IsNullOrEmpty(fileName)) return -1;

            // A picture's name is its path relative to the folder: look for it
            // in the sub-folders too, and come to the folder it is in.
            string want = fileName.Replace('\\', '/');
            string beside = PictureImporter.DirOf(want);
            // The listing switches to the file's folder only when that folder differs, the file
            // resolves and the folder exists. Otherwise the search stays in the current listing
            // and can return -1.
            if (!string.Equals(beside, inFolder, StringComparison.OrdinalIgnoreCase)
                && PictureImporter.PathFor(want) != null
                && Directory.Exists(PictureImporter.FolderPath(beside)))
            {
                inFolder = beside;
                Relist();
                cursor = -1;
            }
            return files.FindIndex(f => string.Equals(
                PictureImporter.Relative(f), want, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// How much shared room the animation has got, and whether what is
        /// here is already counted in it. Worked out at most once a frame.
        /// </summary>
        void RoomForGif(Session s)
        {
            // The work below is redone at most once per frame.
            if (roomFrame == UnityEngine.Time.frameCount) return;
            roomFrame = UnityEngine.Time.frameCount;

            int plan = plan_.W;
            // Only a decoded multi-frame GIF that is the current file, with a known header, needs
            // screen room.
            bool have = source != null && source.File == this.file && source.Count > 1 && known;
            // Frames kept and their bytes, at the plan's width.
            int keep = have ? PictureImporter.ScreenKept(source.MW, source.MH, source.Count, plan) : 0;
            gifNeed = have ? PictureImporter.ScreenBytes(source.MW, source.MH, keep, plan) : 0;
            // Frame stride against the screen player's frame cap; 0 when there is no GIF.
            int stride = have ? GifDecoder.Stride(source.Count,
                PictureImporter.ScreenFrameBytes(source.MW, source.MH, plan), ScreenPlayer.FrameCap) : 0;
            string lang = Lang.Current;
            // The motion text is rebuilt only when something it shows changes, so it is not
            // formatted on every frame.
            if (stride != gifStride || (have ? source.Count : 0) != gifCount || lang != gifMotionLang)
            {
                gifStride = stride;
                gifCount = have ? source.Count : 0;
                gifMotionLang = lang;
                gifMotion = !have ? null : stride > 1
                    ? Lang.F("{0} frames, a long GIF: one frame in {1} moves (the same speed, less smooth).",
                        gifCount, stride)
                    : Lang.F("{0} frames, all of them move.", gifCount);
            }
            // Frames already parked for this file's stamp. gifHeld is true only when they are also
            // playing.
            ScreenFrames held = gifNeed > 0 ? Plugin.Screens.FramesFor(Stamp(file),
                (gw, gh) => PictureImporter.ScreenWidth(gw, gh, plan)) : null;
            gifHeld = held != null && Plugin.Screens.Playing(held.Key);
            // Free budget, plus what the target could park; the parkable share counts only with a
            // target and a need.
            gifRoom = Plugin.Screens.Room + (gifNeed > 0 && s.HasTarget ? Plugin.Screens.Parkable(s.Target) : 0);
            gifOwn = gifNeed > 0 ? OwnScreen(s) : 0;
        }

        /// <summary>What is already on the sign being worked on.</summary>
        static long OwnScreen(Session s)
        {
            if (!s.HasTarget) return 0;
            long own = 0;
            // Counts every sign in the stack, or the target alone when the stack is empty.
            foreach (Sign sg in s.Stack.Count > 0 ? s.Stack : new List<Sign> { s.Target })
                own += Plugin.Screens.Frees(sg);
            return own;
        }

        /// <summary>
        /// Null when the stamp cannot be read. Act treats a null or changed stamp as a changed
        /// file.
        /// </summary>
        static string Stamp(string file)
        {
            try { return PictureImporter.Stamp(file); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Applies the recipe to a clone of the current options and stores a picture recipe built
        /// from it, with the light mode taken from that recipe. When the chosen entry is the one
        /// filled, shownFor is cleared so the next Tick runs Take on it.
        /// </summary>
        public override bool Load(SignRecipe r, Choice into, Session s)
        {
            maxNothing = false;
            PictureOptions loaded = o.Clone();
            r.Apply(loaded);
            into.Recipe = SignRecipe.ForPicture(loaded, r.File);

            into.Light = Change.LightOf(into.Recipe);
            if (ReferenceEquals(into, s.Chosen)) shownFor = null;
            return true;
        }

        public override void Tick(Session s, float now)
        {
            // Take runs whenever the session's chosen entry is a different object from the one
            // last shown.
            if (!ReferenceEquals(s.Chosen, shownFor)) Take(s);
            // Picking a file while reading back from a sign ends the read-back.
            if (fromSign && selected >= 0) LeaveSign();
            ApplyFit(s.Chosen.Fit);

            bool chosen = fromSign || (selected >= 0 && selected < files.Count);
            // The light mode is kept in line with whether anything is picked; Glow is on unless
            // the mode is Lit.
            s.Chosen.Light = Change.PictureLight(s.Chosen.Light, chosen, o.Glow);
            if (chosen) o.Glow = s.Chosen.Light != GlowMode.Lit;

            // A picture read back keeps what it was made with on its own
            // sign; the option setting is for an import.
            o.Transparent = fromSign || PluginConfig.PngTransparency.Value;
            // A read-back GIF keeps its own moving setting.
            if (fromSign) o.Animate = signHeld.Animate;

            // The folder's headers are read off the main thread.
            if (headerJob.Wants(headerKey, now))
                StartHeaders(now);

            // While reading back, the file name is FromSignFile and the header comes from the
            // read; otherwise both come from the listing and the headers dictionary.
            if (fromSign)
            {
                ReadSign(s, now);
                file = FromSignFile;
                name = signHeld.File;
                header = signHeader;
            }
            else
            {
                file = selected >= 0 && selected < files.Count ? files[selected] : null;
                name = file != null ? PictureImporter.Relative(file) : "";
                headers.TryGetValue(file ?? "", out header);
            }
            known = header != null && header.Error == null && header.W > 0 && header.H > 0;

            if (known)
            {
                // Automatic detail is worked out from the header. A detail of 0 or below is
                // replaced by the width an exact plan gives, and at least 1.
                if (o.DetailAuto)
                    o.Detail = PictureOptions.AutoDetail(header.W, header.H, SignText.Shared());
                else if (o.Detail <= 0)
                {
                    PictureOptions exact = o.Clone();
                    exact.Detail = 0;
                    o.Detail = Math.Max(1, exact.PlanFor(header.W, header.H).W);
                }
            }

            o.Fine = PluginConfig.PictureFineWidth.Value;
            // The fine cap needs Fine and Detail set first, so it is worked out after them.
            o.FineCap = FineCapFor(s);

            // A detail loaded from a recipe is checked once against the
            // file's own pixels.
            if (known && checkDetail)
            {
                // Runs once per loaded recipe. If the loaded detail plans to a different width or
                // pitch than the exact plan, it is replaced by the exact width. For example, a
                // recipe saying 900 on a file whose exact plan is 800 wide becomes 800.
                checkDetail = false;
                PictureOptions exact = o.Clone();
                exact.Detail = 0;
                PicturePlan ex = exact.PlanFor(header.W, header.H);
                PicturePlan pl = o.PlanFor(header.W, header.H);
                if (pl.W != ex.W || System.Math.Abs(pl.Pitch - ex.Pitch) > 1e-5f)
                    o.Detail = Math.Max(1, ex.W);
            }

            // Order matters here. Plan comes first, decoded needs the current header, and Keys
            // needs both, because wantKey is built only once the file is decoded.
            Plan();
            decoded = known && source != null && source.File == file && source.Stamp == header.Stamp;
            Keys();

            // Counting is keyed only when the grid shown is the current plan's; counted means the
            // count for these exact options is in.
            costKey = wantKey != null && wantKey == gridKey ? optionsKey : null;
            counted = costFor != null && costFor == costKey;
            // A new file clears the quick view and forgets the grid. It forgets the decode too,
            // unless the decode already matches.
            if (file != thumbFile)
            {
                thumbFile = file;
                thumb.Clear();
                thumb.Info = file == null ? "" : fromSign ? Lang.T("reading the picture from the sign ...")
                    : Lang.F("Loading {0} ...", name);
                gridJob.Forget();
                if (!decoded) decodeJob.Forget();
            }

            // A read-back never decodes a file; its pixels arrive from signJob.
            if (!fromSign) Decode(now);
            MakeGrid(now);
            Count(now);

            // Decoded pixels go into the thumbnail cache under decodeKey.
            if (decoded && !fromSign)
                Thumbs.Put(decodeKey, source.Rgba, source.W, source.H, now);

            showCoarsened = known && plan_.Coarsened;
            showCapped = known && plan_.Capped;
            showCostError = counted && costError != null;

            // A pending press runs only when StepMax took no step this tick and no steps remain,
            // so it acts on the stepped resolution.
            if (!StepMax() && maxSteps <= 0) Pending();

            // A read-back sends the sign's own recipe while nothing has changed from the sign, or
            // while the header is still unknown. Otherwise it sends a recipe re-encoded at the
            // current plan.
            if (fromSign)
                s.Chosen.Recipe = !known || AsOnSign() ? signHeld.Copy() : SignRecipeFor(plan_);
            else
                s.Chosen.Recipe = selected < 0 ? SignRecipe.None
                    : known ? SignRecipe.ForPicture(o, plan_, name)
                    : SignRecipe.ForPicture(o, name);
        }

        /// <summary>
        /// The file list is copied on the main thread when the read starts, so the worker never
        /// touches files. The result replaces the whole dictionary and bumps headersChanged for
        /// RowWords.
        /// </summary>
        void StartHeaders(float now)
        {
            headerJob.Want(headerKey, now, 0, () =>
            {
                string[] list = files.ToArray();
                return () => ReadHeaders(list);
            }, got =>
            {
                headers.Clear();
                foreach (KeyValuePair<string, Header> kv in got) headers[kv.Key] = kv.Value;
                headersChanged++;
            }, _ => { });
        }

        // ---------------------------------------------------------------------
        // Drawing
        // ---------------------------------------------------------------------

        public override void Draw(Session s, SignLinkWindow w, float now)
        {
            // ready and picked are worked out once per pass and used by every control below.
            bool ready = Ready(s);
            bool picked = fromSign || (selected >= 0 && selected < files.Count);

            // Nothing picked at all: the picture list is what there is, so it
            // goes open.

            if (!picked && !browsing && Event.current.type == EventType.Layout)
                browsing = true;

            using (Horizontal())
            {
                Widgets.Header(Lang.T("Picture"));
                GUILayout.FlexibleSpace();
                // Left and right keys are shown only when there are folders to open or a parent to
                // go back to.
                KeysHere(Theme.Tab, Up > 0 || folders.Count > 0 ? AllArrows : UpDown);

                // Opening and closing go through Later, so the layout and repaint passes of one
                // frame see the same state.
                if (ListButton(browsing, picked, Lang.T("Browse pictures")))
                    w.Later(!browsing ? showList ?? (showList = () => browsing = true)
                                      : hideList ?? (hideList = () => browsing = false));
                if (browsing)
                {
                    if (Widgets.Button(Lang.T("Reload"), Theme.Button, W(80)))
                        w.Later(Reload);
                    if (Widgets.Button(Lang.T("Open folder"), Theme.Button, W(110)))
                        PictureImporter.OpenFolder(inFolder);
                }
            }

            // The picture of the sign being edited, or the file picked.
            if (fromSign && !browsing)
            {
                // The read-back file name, with its pixel size once the read is in. The hint gives
                // the read error when there is one.
                GUILayout.Label(Lang.F("{0}   · on the sign",
                    SignRecipe.Clean(signHeld.File) + (known ? $"   {header.W} x {header.H}" : "")), Theme.Label);
                Hint(signError != null
                    ? Lang.F("No file here, unreadable: {0}", signError)
                    : Lang.T("No file here: read from the sign"));
            }
            else if (picked && !browsing)
            {
                // Drawn only while the listing is closed and a file is picked; the size shows only
                // for a header without error.
                string sel = files[selected];
                headers.TryGetValue(sel, out Header h);
                bool inSign = s.Editing && s.Chosen.Recipe.Kind == SignRecipe.Kinds.Picture;
                string label = PictureImporter.Relative(sel)
                    + (h != null && h.Error == null ? $"   {h.W} x {h.H}" : "");
                GUILayout.Label(inSign ? Lang.F("{0}   · on the sign", label) : label, Theme.Label);
            }

            // Rows are planned at layout and measured at repaint.
            bool layout = Event.current.type == EventType.Layout;
            bool repaint = Event.current.type == EventType.Repaint;
            if (browsing)
            {
                using (Scroll(ref listScroll, 160f, null))
                {
                    if (files.Count == 0 && folders.Count == 0)
                        Hint(Up > 0 ? Lang.T("No pictures in this folder") : Lang.T("Empty: Open folder"));

                    int nf = Up + folders.Count;
                    // The highlighted row: the cursor, else the selected file's row.
                    int at = cursor >= 0 ? cursor : selected >= 0 ? FileRow(selected) : -1;

                    if (layout)
                    {
                        // Row texts are refreshed only at layout, so both passes draw the same
                        // rows.
                        RowWords();
                        if (revealRow >= 0)
                        {
                            // A row asked for by Step or Enter is brought into view once, then
                            // forgotten.
                            rows.Reveal(revealRow, ref listScroll.y, U(Tall(160f)));
                            revealRow = -1;
                        }
                        rows.Plan(nf + rowFiles.Count, listScroll.y, U(Tall(160f)),
                            rowFiles, ContentWidth, U(1f));
                    }
                    if (rows.Above > 0) GUILayout.Space(rows.Above);

                    // rowFiles can lag behind files until the next layout pass, so rows are
                    // bounded by rowFiles, and the loop is skipped while it is null.
                    for (int r = rows.First; r <= rows.Last && rowFiles != null && r < nf + rowFiles.Count; r++)
                    {
                        if (r < nf)
                        {
                            bool up = r < Up;
                            int row = r;
                            // The target folder is worked out now, while the row's data is
                            // current, and is captured for the deferred Enter.
                            string into = up ? PictureImporter.DirOf(inFolder)
                                : PictureImporter.Relative(folders[r - Up]);
                            // The highlighted row shows an arrow for the key that opens it; other
                            // rows show "up" or "folder".
                            string note = r == at ? (up ? "←" : "→") : up ? Lang.T("up") : Lang.T("folder");
                            if (Widgets.PictureItem(r == at, null, up ? ".." : Path.GetFileName(folders[r - Up]) + "/",
                                ContentWidth - 30, note, true))
                                w.Later(() => { cursor = row; Enter(into); });
                        }
                        else
                        {
                            int pick = r - nf;
                            string f = rowFiles[pick];
                            string key = rowKey[pick];
                            bool bad = rowBad[pick];
                            // Only the layout pass may start a thumbnail load through Get; other
                            // passes only Peek at the cache. A null key (no header yet, or a bad
                            // file) gives no picture.
                            Texture2D pic = layout ? Thumbs.Get(key, () => Thumbs.FromFile(f), now) : Thumbs.Peek(key);
                            GUI.enabled = !bad;
                            // Without a thumbnail the row shows its megapixel box text instead.
                            if (Widgets.PictureItem(r == at, pic, rowWords[pick], ContentWidth - 30, pic == null ? rowBox[pick] : "", false))
                                w.Later(() => { Pick(s, pick); browsing = false;});
                            GUI.enabled = true;
                        }

                        // Repaint records where each drawn row really ended, so the next plan
                        // places the rows by measured heights.
                        if (repaint)
                        {
                            Rect wasDrawn = GUILayoutUtility.GetLastRect();
                            rows.Saw(r, wasDrawn.y, wasDrawn.yMax);
                        }
                    }

                    if (rows.Below > 0) GUILayout.Space(rows.Below);
                }
            }

            if (Widgets.Foldout("picture.view", Lang.T("Quick view"), true, file != null))
                thumb.Draw(ContentWidth - 30, 220);

            GUI.enabled = ready;
            Widgets.Header(Lang.T("Resolution"), new[] { "Shift+wheel" });
            using (Vertical(Theme.Section))
            {
                // The number is capped where the file cannot give more.
                int most = known ? MostDetail(header) : 2000;
                // Resolution shown: the plan's width, or the set detail, capped at what the file
                // can give; at least 8 while the header is unknown.
                int detail = known ? Math.Max(1, Math.Min(plan_.W > 0 ? plan_.W : o.Detail, most)) : Math.Max(8, o.Detail);
                using (Horizontal())
                {
                    GUILayout.Label("", Theme.Label, W(LabelW));
                    float wide = (RestW - 8) / 2;

                    // Steps the resolution up towards the multiplayer target.
                    long target = MaxTarget(s);
                    // The button needs a positive target. Its press arms six steps and marks the
                    // press, so a press that changes nothing shows a hint.
                    GUI.enabled = ready && known && target > 0;
                    if (Widgets.Button(Lang.F("Multiplayer max: {0}", SaveCost.Label(target)), Theme.SmallButton, W(wide)))
                        w.Later(() => { maxTarget = target; maxSteps = 6; maxLastW = -1; maxPressed = true; maxNothing = false; o.DetailAuto = false; });

                    // The most the file can give at this size.
                    GUI.enabled = ready && known && maxForSizeW > plan_.W;
                    if (Widgets.Button(Lang.T("Max for this size"), Theme.SmallButton, W(wide)))
                        w.Later(() => { o.Detail = most; o.DetailAuto = false; maxSteps = 0; });

                    GUI.enabled = ready;
                }

                // Snaps a slider value to a width the options can reach for this file; left as it
                // is while the header is unknown.
                snapDetail ??= v => known ? o.Achievable(Mathf.RoundToInt(v), header.W, header.H) : v;
                GUI.enabled = ready && known;
                float pick = Widgets.Number("pic.detail", Lang.T("Resolution"), detail, 8f, Math.Max(8, most), 4f,
                    Lang.T("px wide"), "0", 0f, snapDetail);
                GUI.enabled = ready;
                // Shown after a Multiplayer max press that left the width unchanged, until the
                // width moves.
                if (maxNothing && known && plan_.W == maxNothingW)
                    Hint(Lang.F("Multiplayer max: {0} px", plan_.W));

                // The slider's value, clamped to 1 through the file's most.
                int want = Mathf.Clamp(Mathf.RoundToInt(pick), 1, Math.Max(1, most));
                if (want != detail && known)
                {
                    // Direction: the slider's own motion if it slid, else the sign of the change.
                    int dir = Widgets.Slid != 0 ? Widgets.Slid : Math.Sign(want - detail);

                    // A change that does not move the size is walked over,
                    // in its own direction, until the size does.
                    int had = o.Achievable(detail, header.W, header.H);
                    // Both values are turned into the widths they would really place, so a change
                    // that keeps the same width can be seen.
                    int got = o.Achievable(want, header.W, header.H);
                    // Nothing further to go to: it stays.
                    if (Math.Sign(got - had) != dir && dir > 0
                        && o.Achievable(Math.Max(1, most), header.W, header.H) <= had)
                        got = detail;
                    else if (Math.Sign(got - had) != dir)
                    {
                        // Otherwise the next notch is found that changes the width. A slide takes
                        // it only once past the halfway point between the width it had and that
                        // notch. For example, at 400 with a notch at 420, a slide to 405 stays,
                        // and one to 412 jumps to 420.
                        int notch = Mathf.RoundToInt(FineStep.Notch(had, -dir, 1, "0", 1, Math.Max(1, most), snapDetail));
                        got = Widgets.Slid != 0 && (want - (had + notch) / 2f) * dir < 0 ? detail : notch;
                    }
                    want = Mathf.Clamp(got, 1, Math.Max(1, most));
                }
                // Any real change leaves the automatic and stepped modes and clears the max hint.
                if (want != detail)
                {
                    maxNothing = false;
                    o.Detail = want;
                    o.DetailAuto = false;
                    maxSteps = 0;
                }

                // Cover is kept as 2 when checked and 0 when not.
                o.Cover = Widgets.Check(o.Cover >= 2, Lang.T("Seamless pixels")) ? 2f : 0f;
            }

            GUI.enabled = true;

            if (!ready) Hint(NotReady(s));

            // Light and the moving GIF: only with a picture picked.
            GUI.enabled = ready && picked;
            // Light and GIF controls stay dimmed until something is picked.
            LightRow.Draw(s, w, LightRow.PictureLights, LightRow.PictureNames);
            if (!fromSign && file != null && file.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
            {
                // The moving setting is also saved into the config, so the next GIF picked starts
                // with it.
                bool moving = Widgets.Check(o.Animate, Lang.T("Moving"));
                if (moving != o.Animate)
                    w.Later(() => { o.Animate = moving; PluginConfig.MovingGifs.Value = moving; });

                // Screen room is worked out at layout only, so the repaint pass draws the same
                // warnings.
                if (Event.current.type == EventType.Layout) RoomForGif(s);

                // One frame never moves.
                string look = source != null && source.File == file
                    ? source.OneFrame ? Lang.T("One frame: it does not move.") : gifMotion
                    : null;
                if (o.Animate && look != null) Hint(look);

                // Too big to play, or other screens hold the rest of the budget.
                long space = ScreenPlayer.Budget;
                // For example, 300 MB of frames against a 256 MB budget reads "too big". A need
                // that fits the budget, but not what is free plus what this sign holds, reads
                // "still for now".
                if (o.Animate && gifNeed > space)
                    GUILayout.Label(Lang.F("Too big to move: {0} MB of frames, at most {1} MB; a lower Resolution helps",
                        gifNeed >> 20, space >> 20), Theme.Warn);
                else if (o.Animate && gifNeed > 0 && !gifHeld && gifNeed > gifRoom + gifOwn)
                    GUILayout.Label(Lang.F("Still for now: other GIFs here hold {0} MB of {1} MB; it needs {2} MB",
                        (space - gifRoom - gifOwn) >> 20, space >> 20, gifNeed >> 20), Theme.Warn);

                // What this GIF adds to the area, not counting what is
                // already playing or already on this sign.
                if (o.Animate && gifNeed > 0)
                    AreaMeter.Gifs(gifHeld ? 0 : Math.Max(0, gifNeed - gifOwn));
            }
            GUI.enabled = true;

            if (known) // nothing to count before there is a picture to count
            {
                Widgets.Header(Lang.T("Summary"));
                using (Vertical(Theme.Section))
                {
                    // An estimate carries the word "about", not a wait line.
                    bool est = !Have && Estimated;
                    Row(Lang.T("Native pixels"), $"{header.W} x {header.H}");
                    Row(Lang.T("Resolution pixels"), string.Format("{0} x {1} (1:{2})", plan_.W, plan_.H, Ratio(header.W, plan_.W)));
                    if (showCoarsened) Row("", Lang.F("file is {0} px wide", header.W), Theme.Warn);
                    if (showCapped) Row("", Lang.F("{0} k pixel limit", 1000L), Theme.Warn);

                    // One band reads "1"; more bands read as a stacked count. Before any count the
                    // row reads "counting ...".
                    Row(Lang.T("Signs"), showCostError ? "-"
                        : !Have && !est ? Lang.T("counting ...")
                        : cost.Pic.Bands.Count == 1 ? "1"
                        : Lang.F("{0}, stacked", cost.Pic.Bands.Count));
                    if (showCostError)
                        Row(Lang.T("Cost"), costError ?? Lang.T("error"), Theme.Warn);
                    else if (Have || est)
                    {
                        // Glyphs are the drawn pixels, so the pixels left over are blank. For
                        // example, 10,000 plan pixels with 7,500 glyphs show 2,500 free.
                        long glyphs = Have ? cost.Glyphs : Est(cost.Glyphs);
                        long save = SaveBytes();
                        if (glyphs < plan_.Pixels) // some pixels are empty
                            Row(Lang.T("See-through"), Lang.F("{0} pixels, free", plan_.Pixels - glyphs));
                        // The estimated size carries "about" until the exact count replaces it.
                        Row(Lang.T("Content size"),
                            est ? Lang.F("about {0} (counting ...)", SaveCost.Label(save)) : SaveCost.Label(save));
                        CostRows(s, save);
                    }
                }
            }

            // The held picture was made with another PNG transparency setting.
            if (s.Editing && !fromSign && s.Held.Recipe.Kind == SignRecipe.Kinds.Picture)
            {
                SignRecipe held = s.Held.Recipe;
                if (held.Transparent != o.Transparent)
                    Hint(held.Transparent ? Lang.T("Made with PNG transparency") : Lang.T("Made without PNG transparency"));
            }
        }

        // ---------------------------------------------------------------------
        // What the session asks
        // ---------------------------------------------------------------------

        void Take(Session s)
        {
            // Any stepping stops. When an import is left for an edit, the import's options and
            // file are saved for later.
            maxSteps = 0;
            if (shownOwn && s.Editing)
            {
                ownOptions = o.Clone();
                ownFile = selected >= 0 && selected < files.Count ? files[selected] : null;
            }
            shownFor = s.Chosen;
            // shownOwn remembers whether this Take was for an import, for the next call.
            shownOwn = !s.Editing;
            browsing = false;

            // A new sign: the source remembers the options it showed to an
            // import, and hands them back, whatever is loaded meanwhile.
            bool restored = false;
            // Back on an import after an edit, the saved options and pick come back, even though
            // an edit loaded other options meanwhile.
            if (!s.Editing && ownOptions != null)
            {
                o = ownOptions;
                ownOptions = null;
                selected = ownFile != null ? files.IndexOf(ownFile) : -1;
                cursor = selected >= 0 ? FileRow(selected) : -1;
                restored = true;
            }

            SignRecipe r = s.Chosen.Recipe;

            // Any read-back ends; it starts again below only if still needed.
            LeaveSign();

            // A recipe of another kind clears the pick during an edit, and keeps it on an import.
            if (r.Kind != SignRecipe.Kinds.Picture)
            {
                // Nothing to show of this source: with a sign being edited the
                // pick goes, otherwise it stays.
                if (s.Editing) selected = cursor = -1;
                return;
            }

            // Restored import options are not overwritten by the recipe. A recipe carrying a
            // detail asks for the once-only check in Tick.
            if (!restored)
            {
                r.Apply(o);
                checkDetail = r.Detail > 0;
            }
            // IndexOf may switch folders; if the file is still not found, the folder is listed
            // again and searched once more.
            int at = IndexOf(r.File);
            if (at < 0)
            {
                Relist();
                at = IndexOf(r.File);
            }
            selected = at;
            cursor = at >= 0 ? FileRow(at) : -1;

            // No file for the picture of the sign being edited: it is read
            // back from the sign.
            if (at < 0 && s.Editing)
            {
                // During an edit, a picture with no file is read back from the sign. The current
                // decode is dropped so nothing of the old file is shown.
                fromSign = true;
                signHeld = r.Copy();
                signFileCols = r.Pitch > 0 ? (int)Math.Round(r.WidthM * 40 / r.Pitch) : 0;
                signError = null;
                source = null;
                decodeJob.Abandon();
                thumbFile = null;
            }
        }

        /// <summary>
        /// Ends the read-back and forgets its result and its kept hash, so a later read-back starts
        /// fresh.
        /// </summary>
        void LeaveSign() { fromSign = false; keptHashSet = false; signJob.Abandon(); signRead = null; signHeader = null; }

        /// <summary>The held fit, put into the options in metres.</summary>
        void ApplyFit(Fit f)
        {
            // Tilt, turn and pivot are copied as they are; the shifts are turned into metres
            // below.
            o.TiltDeg = (float)f.Tilt;
            o.TurnDeg = (float)f.Turn;
            o.EdgePivot = f.Edge;

            // A picture read back adds its inner shift on the sign, turned by
            // the tilt the sign holds now.
            double right = f.Right;
            double up = f.Up;
            double @out = f.Out;
            // For example, a 90 degree tilt turns the read shift upwards entirely into a shift
            // outwards, with the sign reversed.
            if (fromSign && signRead != null && (signRead.ShiftR != 0 || signRead.ShiftU != 0))
            {
                double t = f.Tilt * Math.PI / 180;
                right += signRead.ShiftR;
                up += signRead.ShiftU * Math.Cos(t);
                @out -= signRead.ShiftU * Math.Sin(t);
            }
            // The fit is in world units; the options keep metres.
            o.RightM = (float)(right / Snippets.WuPerM);
            o.UpM = (float)(up / Snippets.WuPerM);
            o.OutM = (float)(@out / Snippets.WuPerM);
        }
        /// <summary>
        /// Used as both file and source.File while reading back, so every check that compares
        /// source.File with file also holds for the read picture.
        /// </summary>
        const string FromSignFile = "<the sign>";

        /// <summary>Reads the picture off the first sign of the stack.</summary>
        void ReadSign(Session s, float now)
        {
            // The key is null unless there is a root sign, the session is loaded and it is not
            // hidden.
            Sign root = s.Stack.Count > 0 ? s.Stack[0] : null;
            string key = root && s.Loaded && !s.Hidden ? s.StackKey : null;
            if (signJob.Wants(key, now)) StartRead(s, root, key, now);
        }

        /// Not throttled: the read stops as soon as the sign in hand changes.
        void StartRead(Session s, Sign root, string key, float now)
        {
            // The texts, the held fit and recipe, and the centre are taken on the main thread; the
            // returned function parses them on the worker.
            signJob.Want(key, now, 0, () =>
            {
                List<string> texts = SignBuilder.Content(root);
                Fit f = s.Held.Fit;
                SignRecipe held = s.Held.Recipe.Copy();
                f.Centre(0, 0, out double fx, out double fy);

                thumb.Info = Lang.T("reading the picture from the sign ...");
                return () =>
                {
                    // A failed read throws its message, which reaches the error handler below.
                    if (!SignPicture.Read(texts, fx, fy, out SignPicture p, out string error))
                        throw new InvalidOperationException(error);
                    // The picture's offset is turned by the fit's turn into right and up shifts.
                    Fit.TurnPoint(p.ShiftX, p.ShiftY, f.Turn, out double r, out double u);
                    return new FromSign { P = p, ShiftR = r, ShiftU = u,
                        Held = held, Hash = SignPicture.TextsHash(texts) };
                };
            }, got =>
            {
                // A result that lands after the read-back has ended is ignored.
                if (!fromSign) return;
                // Same text as the last read, or as the one kept before, means the sign did not
                // change, so the options the user set are left alone.
                bool keep = signRead != null && signRead.Hash == got.Hash
                            || keptHashSet && keptHash == got.Hash;
                keptHash = got.Hash;
                keptHashSet = true;
                // The recipe read is taken only when it is the same item as the one held, and the
                // column count is refreshed from it.
                if (got.Held.Kind == SignRecipe.Kinds.Picture && got.Held.SameItem(signHeld))
                {
                    signHeld = got.Held;

                    signFileCols = signHeld.Pitch > 0
                        ? (int)Math.Round(signHeld.WidthM * 40 / signHeld.Pitch) : 0;
                }
                signRead = got;
                signError = null;
                // Header and source are built from the read pixels. Their stamp is the job's key,
                // so a new stack key counts as a new file.
                signHeader = new Header { W = got.P.W, H = got.P.H, Stamp = signJob.Done };
                source = new Decoded
                {
                    File = FromSignFile, Stamp = signJob.Done, Rgba = got.P.Rgba,
                    W = got.P.W, H = got.P.H, SrcW = got.P.W, SrcH = got.P.H,
                };
                // The sign's own width in metres: pixels times pitch, converted from world units.
                signNativeM = (float)(got.P.W * got.P.Pitch / Snippets.WuPerM);
                if (keep) return;

                // Once per new read: the quality and width are the sign's own.
                o.Detail = got.P.W;
                // On a new read, the detail and width are set to the sign's own, so the first plan
                // matches the sign.
                o.DetailAuto = false;
                o.WidthM = signNativeM;
                maxSteps = 0;
            }, e =>
            {
                // A failure after the read-back has ended is ignored; otherwise the error is shown
                // in the problem line and the quick view.
                if (!fromSign) return;
                signRead = null;
                signHeader = null;
                signError = e.Message;
                thumb.Clear();
                thumb.Info = Lang.F("no quick view: {0}", e.Message);
            });
        }

        /// <summary>Whether what is chosen is still the picture of the sign.</summary>
        bool AsOnSign() =>
            signRead != null && plan_.W == signRead.P.W
            && Math.Abs(o.WidthM - signNativeM) < 1e-4f
            && Math.Abs(o.Cover - signHeld.Cover) < 1e-4f
            && o.Glow == signHeld.Glow;

        /// <summary>A recipe on the read picture, through this source's own encode of it.</summary>
        SignRecipe SignRecipeFor(PicturePlan p)
        {
            // The read-back keeps the transparency and motion it was made with.
            PictureOptions exact = o.Clone();
            exact.Transparent = signHeld.Transparent;
            exact.Animate = signHeld.Animate;
            SignRecipe r = SignRecipe.ForPicture(exact, p, signHeld.File);
            // The width is given again from the columns the read picture yields at this plan's
            // pitch; pitch / 40 gives metres per column.
            r.WidthM = signRead.P.RecipeColumns(p.W, p.Pitch, signFileCols) * p.Pitch / 40;
            return r;
        }

        public override string Problem(Session s) => Why(out _);

        /// <summary>Still being worked out, as opposed to failed.</summary>
        public override bool Calculating(Session s) => pendingAct != null || Why(out bool w) != null && w;

        /// <summary>
        /// The first reason that applies wins, so the order of these checks decides which message
        /// is shown.
        /// </summary>
        string Why(out bool waiting)
        {
            waiting = false;

            if (fromSign)
            {
                // Read-back checks come first: a read error, then the wait for the read, then the
                // same work, grid and count checks as a file.
                if (signError != null)
                    return Lang.F("The sign's picture cannot be read back: {0}", signError);
                if (!known) return Waiting(Lang.T("Reading the picture from the sign ..."), out waiting);

                if (job.Busy) return Lang.T("Working ...");
                if (GridFailed) return Lang.F("These settings do not work: {0}", gridError);
                if (counted && costError != null) return Lang.F("These settings do not work: {0}", costError);
                if (!counted && !Estimated) return Waiting(Lang.T("Counting what it costs ..."), out waiting);
                return null;
            }

            // For a file, the checks go: no pick, no header yet, header error, unusable size.
            if (selected < 0) return Lang.T("Pick a picture above");
            if (header == null) return Waiting(Lang.T("Reading the folder ..."), out waiting);
            if (header.Error != null) return Lang.T(header.Error);
            if (!known) return Lang.T(Unreadable);

            // A file that cannot be read stops here, once.
            if (readErrorKey != null && readErrorKey == decodeKey) return readError;

            // A placing job hides every later reason.
            if (job.Busy) return Lang.T("Working ...");

            // Decoded and counted, or estimated.
            if (!decoded) return Waiting(Lang.T("Reading the picture ..."), out waiting);
            // A grid that failed for this plan outranks the count, since no count runs without a
            // grid.
            if (GridFailed) return Lang.F("These settings do not work: {0}", gridError);
            if (counted && costError != null) return Lang.F("These settings do not work: {0}", costError);
            // With an estimate shown there is nothing to wait for here.
            if (!counted && !Estimated) return Waiting(Lang.T("Counting what it costs ..."), out waiting);
            return null;
        }

        /// <summary>
        /// Marks a reason as a wait, for Calculating.
        /// </summary>
        static string Waiting(string why, out bool waiting)
        {
            waiting = true;
            return why;
        }

        /// <summary>
        /// The centre of the picture: a picture read back sits at its shift
        /// on the sign, in the fit's scale.
        /// </summary>
        public override bool Centre(Session s, out double x, out double y)
        {
            // A picked file is centred on the fit's origin, so this always returns true.
            x = y = 0;

            if (fromSign && signRead != null)
            {
                // The read shift is divided by the fit's scale, kept above a tiny floor so a zero
                // scale does not divide by zero.
                double d = Math.Max(1e-6, s.Chosen.Fit.Scale);
                x = signRead.ShiftR / d;
                y = signRead.ShiftU / d;
            }
            return true;
        }

        public override string What(Session s) => Lang.F("This picture ({0} x {1} pixels)", plan_.W, plan_.H);

        /// <summary>Nothing drawn until there is a quick view of it.</summary>
        public override PreviewContent Preview(Session s)
        {
            // No preview until the quick view is of this file and the plan has a size.
            if (!known || !thumb.Has || thumbFile != file || plan_.W <= 0 || plan_.H <= 0) return null;
            Centre(s, out double cx, out double cy);
            // Lit needs a count for this file with no blank pixels, and it is shown only when Glow
            // is off.
            bool lit = cost != null && costError == null && cost.File == file && cost.Glyphs >= cost.Pixels;
            return new PreviewContent
            {
                Picture = thumb.Texture,
                Lit = !o.Glow && lit,
                Wwu = plan_.W * (double)plan_.Pitch, Hwu = plan_.H * (double)plan_.Pitch,
                C0x = cx, C0y = cy, Fit = s.Chosen.Fit,
                Key = "picture|" + file,
            };
        }

        public override string Lighter(Session s) => Lang.T("Lighter: lower the Resolution");

        /// <summary>
        /// The byte target of the Multiplayer max button: 640x480, less what
        /// others in the area take on a shared world.
        /// </summary>
        static long MaxTarget(Session s) =>
            SignText.Shared() && s.HasTarget
                ? Math.Min(SaveCost.SignLimit, Math.Max(0L, SaveCost.AreaLimit - s.AreaOthers))
                : SaveCost.SignLimit;

        /// <summary>
        /// Steps the resolution towards the target: one step per finished
        /// count, until the bytes reach the target or the size stops moving.
        /// </summary>
        bool StepMax()
        {
            // Steps only after a count for the current options is in.
            if (maxSteps <= 0 || !known || !counted) return false;

            // A count that failed ends the stepping.
            if (!Have) // a failed count: nothing to step on
            {
                maxSteps = 0;
                return false;
            }

            // If the width did not move since the last step, or MaxStep has nothing further to
            // give, the stepping ends.
            bool flat = plan_.W == maxLastW;
            if (flat || PictureOptions.MaxStep(plan_.W, cost.Bytes, maxTarget,
                MostDetail(header), out int next))
            {
                // The "nothing to do" hint is set only for a button press whose first check
                // already stopped, or that never moved the size.
                maxNothing = maxPressed && (flat || maxLastW == -1);
                maxNothingW = plan_.W;
                maxPressed = false;
                maxSteps = 0;
                return false;
            }

            // Records the width stepped from, and sets the next detail; the next count decides the
            // next step.
            maxLastW = plan_.W;
            o.Detail = next;
            o.DetailAuto = false;
            maxSteps--;
            return true;
        }

        /// <summary>The most detail this file can give.</summary>
        static int MostDetail(Header h) => PictureOptions.MaxDetail(h.W, h.H);

        /// <summary>
        /// Reports the save size, and the largest single piece: exact when counted, estimated
        /// otherwise, 0 while unknown.
        /// </summary>
        public override bool Heavy(Session s, out long saveBytes, out long largest)
        {
            saveBytes = SaveBytes();
            // For an estimate over stacked bands, the older largest piece is capped at the
            // estimated total; one band makes the total the largest.
            largest = Have ? cost.Largest
                : Estimated
                    ? (cost.Pic.Bands.Count > 1 ? Math.Min(cost.Largest, saveBytes) : saveBytes)
                    : 0;
            return SaveCost.Heavy(saveBytes, largest);
        }

        public override void Act(Session s, SignLinkWindow w, Verb v)
        {
            // Nothing to place without a target sign or a file.
            if (!s.HasTarget || file == null) return;

            // A press made on an estimate is parked until the exact count arrives. Whether it was
            // already heavy is remembered, so the user is asked only about a size newly found to
            // be heavy.
            if (!Have && Estimated)
            {
                // The target at the press, compared when the parked press runs.
                Sign pressedOn = s.Target;
                bool asked = Heavy(s, out _, out _);
                pendingIn = w;
                pendingAct = () =>
                {
                    // The problem or limit is checked only with an exact count in.
                    string err = Have ? Problem(s) ?? Limit(s) : null;
                    // A failed count, or a different target, ends the press with a request to
                    // press again.
                    if (!Have || !ReferenceEquals(s.Target, pressedOn))
                    {
                        w.Say("error: " + Lang.T("the picture or the sign changed while it was counted: press the button again"));
                        return;
                    }
                    if (err != null) { w.Say("error: " + err); return; }
                    // The estimate did not look heavy but the exact count is, so the user gets a
                    // chance to decide.
                    if (!asked && Heavy(s, out _, out _))
                    {
                        w.Say("error: " + Lang.T("counted, it is very large for every player who arrives: press the button again to decide"));
                        return;
                    }
                    // Runs Act again, now with an exact count, which goes on to the placing path.
                    Act(s, w, v);
                };
                return;
            }
            // The current fit is put into the options before anything is placed.
            ApplyFit(s.Chosen.Fit);
            Sign target = s.Target;
            if (fromSign)
            {
                ActFromSign(s, w, target);
                return;
            }
            // Values are taken now; the deferred work below runs later and compares against them.
            string f = file;
            string key = optionsKey;
            string stamp = header?.Stamp;
            Decoded d = source;
            // Only a count for these exact options is placed from.
            Costed c = Have && costFor == key ? cost : null;
            bool gif = f.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);

            job.Say = w.Say;

            Action<Sign> done = x => Placed(s, w, target, x);

            // A file that changed since it was counted is read again, and
            // the press asks again.
            w.Later(() =>
            {
                // A file whose stamp moved since it was counted is listed again, and the press
                // asks to be made again.
                if (stamp == null || Stamp(f) != stamp)
                {
                    Relist();
                    w.Say("error: " + Lang.T("the file changed on disk since it was counted; it is read again: press the button once more"));
                    return;
                }
                // A counted GIF, not moving or with frames already parked for its stamp, is placed
                // straight from the count. A moving GIF without parked frames starts its screen.
                if (gif && c != null && c.Stamp == stamp)
                {
                    // The counted plan's width sizes the parked frames.
                    int planW = c.Pic.Plan.W;
                    ScreenFrames parked = o.Animate
                        ? Plugin.Screens.FramesFor(stamp, (gw, gh) =>
                            PictureImporter.ScreenWidth(gw, gh, planW))
                        : null;
                    // Parked already, or not moving: placed from the count.
                    if (!o.Animate || parked != null)
                        job.Place(target, c.Pic.With(parked), o, done);
                    else
                        job.StartScreen(target, f, c.Pic, o, done);
                }
                else if (gif) job.Start(target, f, o, done); // frames are not kept
                else if (c != null && c.Stamp == stamp) job.Place(target, c.Pic, o, done);
                else if (d != null && d.File == f && d.Stamp == stamp)
                    job.Start(target, f, d.Rgba, d.W, d.H, d.SrcW, d.SrcH, o, done);
                else job.Start(target, f, o, done); // decodes off the main thread
            });
        }

        /// <summary>
        /// Reads the fit back from the first sign placed and selects it. If the session has moved
        /// to another target meanwhile, the session is only touched.
        /// </summary>
        static void Placed(Session s, SignLinkWindow w, Sign target, Sign first)
        {
            // The session moved on while the text was still being written.
            if (!ReferenceEquals(s.Target, target)) { s.Touch(); return; }
            if (first)
                s.Chosen.Fit = SignFit.Read(first, out _, out _, out _);

            w.Select(first);
        }

        /// <summary>
        /// A picture read from a sign is placed back only if the sign's
        /// picture is still the one that was read.
        /// </summary>
        void ActFromSign(Session s, SignLinkWindow w, Sign target)
        {
            // The read-back places only from a finished count for the current options.
            Costed c = Have && costFor == optionsKey ? cost : null;
            if (!known || signRead == null || c == null) return;

            // The stack key and hash of the read, to check against when the deferred work runs.
            string readFor = signJob.Done;
            ulong hash = signRead.Hash;
            SignRecipe write = SignRecipeFor(c.Pic.Plan);

            job.Say = w.Say;

            w.Later(() =>
            {
                Sign root = SignFinder.Root(target);
                // The sign still holds the read picture if its stack key is unchanged, or if its
                // text hashes the same. Otherwise the read is forgotten and run again.
                if (s.StackKey != readFor
                    && !(root && SignPicture.TextsHash(SignBuilder.Content(root)) == hash))
                {
                    signJob.Forget();
                    w.Say("error: " + Lang.T("the sign's picture changed meanwhile; it is read again: press the button once more"));
                    return;
                }

                // The placed sign is marked with the read-back recipe as its source.
                job.Place(target, c.Pic, o, x => { SignMarks.SetSource(x, write.ToString()); Placed(s, w, target, x); });
            });
        }

        public override bool Size(Session s, out Vector2 metres)
        {
            // Nothing is sized until the header is known.
            metres = known ? new Vector2(plan_.WidthM, plan_.HeightM) : Vector2.zero;

            // A picture on a screen takes one pitch more on each side.
            if (known && Screened(s)) metres += Vector2.one * (2f * plan_.Pitch / 40f);
            return known;
        }

        /// <summary>
        /// Whether this picture is on a screen: a sign in hand already showing
        /// one, or a GIF picked with Moving on.
        /// </summary>
        bool Screened(Session s) =>
            fromSign
                ? Plugin.Screens.ScreenOver(s.Stack.Count > 0 ? s.Stack : new List<Sign> { s.Target }) != null
                : o.Animate && file != null && file.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);

        /// <summary>Whether the fine width is what the buttons use.</summary>
        bool FineSteps() => PluginConfig.PictureFineWidth.Value && known && plan_.W > 0 && plan_.Pitch > 0f;

        /// <summary>One press on the fine width: the next size that places something else.</summary>
        void Finer(int dir)
        {
            // A NaN width means no width in that direction changes the size, and the width stays.
            float next = NextWidth(dir);
            if (!float.IsNaN(next)) o.WidthM = next;
        }

        /// <summary>
        /// The nearest width in the given direction that places something
        /// else, or NaN when there is none: found by doubling, then halving.
        /// </summary>
        float NextWidth(int dir)
        {
            // One pixel step in metres at the current pitch.
            float here = plan_.WidthM;
            float step = plan_.Pitch / 40f;

            int near = 0, far = 1;
            // Doubles the step count until a width gives a different size, up to 4096 steps. For
            // example, when 1 and 2 steps move nothing but 4 does, the search is narrowed between
            // 2 and 4.
            while (far <= 4096 && !Moves(here + dir * far * step, here, dir)) { near = far; far *= 2; }
            if (far > 4096) return float.NaN;

            // Halves the gap until near and far are next to each other; far is then the smallest
            // step count that moves.
            while (far - near > 1)
            {
                int mid = (near + far) / 2;
                if (Moves(here + dir * mid * step, here, dir)) far = mid; else near = mid;
            }
            // The result stays within 0.25 m to 60 m.
            return Mathf.Clamp(here + dir * far * step, 0.25f, 60f);
        }

        /// <summary>Whether a width leads to a different size than the current one's.</summary>
        bool Moves(float m, float now, int dir)
        {
            // Plans a clone at the given width and compares its placed width with the current one,
            // allowing a tiny margin.
            PictureOptions exact = o.Clone();
            exact.WidthM = Mathf.Clamp(m, 0.25f, 60f);
            float got = exact.PlanFor(header.W, header.H).WidthM;
            return dir <= 0 ? got < now - 1e-4f : got > now + 1e-4f;
        }

        /// <summary>
        /// The fine width's pixel cap for this import, worked out again from
        /// each new count against the multiplayer target.
        /// </summary>
        int FineCapFor(Session s)
        {
            // No cap without Fine, a known header, and a shared world.
            if (!o.Fine || !known || !SignText.Shared()) return 0;
            // Detail held to what the file can give.
            int atQuality = Math.Min(o.Detail, MostDetail(header));
            long target = MaxTarget(s);
            if (target <= 0) return Math.Max(1, atQuality); // no target: what the file holds

            // Any change in the file, its stamp, the detail, the target, transparency, glow or
            // cover starts the cap from 0.
            if (file != fineFile || header.Stamp != fineStamp
                || fineOwn != atQuality || fineTarget != target
                || fineTransparent != o.Transparent || fineGlow != o.Glow || !Same(fineCover, o.Cover))
            {
                fineFile = file;
                fineStamp = header.Stamp;
                fineOwn = atQuality;
                fineTarget = target;
                fineTransparent = o.Transparent;
                fineGlow = o.Glow;
                fineCover = o.Cover;
                fineCap = 0;
                fineFrom = null;
            }
            // Without a new count for this file the cap stays where it is.
            if (cost == null || costError != null || cost.File != file || cost.Stamp != header.Stamp
                || ReferenceEquals(cost, fineFrom)) return fineCap;
            fineFrom = cost;
            // Each new count steps the cap towards 98% of the target, with the file's shape given
            // as height over width.
            fineCap = PictureOptions.NextCap(fineCap, atQuality, cost.Bytes, cost.Pixels,
                (long)(target * 0.98), (double)header.H / header.W);
            return fineCap;
        }

        /// <summary>The size a width (or a height) places, at the current pitch.</summary>
        float Planned(float m, bool high)
        {
            // While the header or plan is unknown, the value is returned as it is.
            if (!known || plan_.W <= 0 || plan_.H <= 0) return m;
            PictureOptions exact = o.Clone();

            // A height is turned into the width of the same shape.
            exact.WidthM = high ? m * plan_.W / plan_.H : m;
            PicturePlan to = exact.PlanFor(header.W, header.H);
            return high ? to.HeightM : to.WidthM;
        }

        /// <summary>
        /// Moves the width towards a slider's value: straight there when the
        /// size changes, one fine step for a click, otherwise the next width
        /// once the slider is past the halfway point.
        /// </summary>
        void SizeTo(float m, float now, bool high, int slid)
        {
            // Direction from the slider's motion, or else from the sign of the change.
            int dir = slid != 0 ? slid : Math.Sign(m - now);

            if (dir == 0 || Math.Abs(m - now) < 1e-4f) return;

            // Without a known plan, the width is set as it is.
            if (!known || plan_.W <= 0)
            {
                o.WidthM = m;
                return;
            }

            float got = Planned(m, high);

            // A value that really moves the size in its own direction is taken straight.
            if (Math.Sign(got - now) == dir && Math.Abs(got - now) > 1e-4f)
            {
                o.WidthM = m;
                return;
            }

            // A click that would not move the size takes one fine step.
            if (slid == 0) { Finer(dir); return; } // a click: one step

            // A slide takes the next width only once it is past the halfway point between the
            // current size and that width.
            float next = NextWidth(dir);
            if (!float.IsNaN(next) && (m - (now + Planned(next, false)) / 2) * dir >= 0)
                o.WidthM = next;
        }

        public override void DrawSize(Session s, SignLinkWindow w)
        {
            // Dimmed with the rest.
            bool was = GUI.enabled;
            // Dimmed unless ready and something is picked, or the picture is being read back.
            GUI.enabled = was && Ready(s) && (selected >= 0 || fromSign);

            using (Vertical(Theme.Section))
            {
                // Shape as height over width, 0.75 while the header is unknown.
                float aspect = known ? (float)header.H / header.W : 0.75f;
                float m = known ? plan_.WidthM : o.WidthM;

                snapWidth ??= v => Planned(v, false);
                snapHeight ??= v => Planned(v, true);
                bool fine = FineSteps();

                // The slider's ends.
                float min = 0.25f, most = 30f;
                // With a known plan, the slider's low end is the plan width * 0.125 / 40, unless
                // fine steps are on. For example, 800 pixels gives 2.5 m. Both ends stay within
                // 0.25 m to 30 m.
                if (known && plan_.W > 0)
                {
                    if (!fine) min = Mathf.Clamp(plan_.W * 0.125f / 40, 0.25f, 30f);
                    most = Mathf.Clamp(plan_.W * 40f / 40, min, 30f);
                }
                // The height slider's ends follow the plan's shape, or the header's when fine
                // steps are on.
                float relation = !fine && known && plan_.W > 0 && plan_.H > 0
                    ? (float)plan_.H / plan_.W : aspect;

                float pick = Widgets.Number("pic.width", Lang.T("Width"), m, min, most, 0.05f, "m", "0.##",
                    0, fine ? null : snapWidth);
                int sliding = Widgets.Slid;
                // With fine steps on, a notch press moves to the next width that changes the size;
                // otherwise a moved slider goes through SizeTo.
                if (Widgets.Notched != 0 & fine) Finer(Widgets.Notched);
                else if (Math.Abs(pick - m) > 1e-4f) SizeTo(pick, m, false, sliding);

                // The height slider shows the plan's height, or the width times the shape while
                // the header is unknown.
                float h = known ? plan_.HeightM : o.WidthM * aspect;
                float wantH = Widgets.Number("pic.height", Lang.T("Height (same shape)"), h, min * relation, most * relation, 0.05f, "m", "0.##",
                    0, fine ? null : snapHeight);
                int slidOne = Widgets.Slid;
                if (Widgets.Notched != 0 & fine) Finer(Widgets.Notched);
                else if (Math.Abs(wantH - h) > 1e-4f)
                    SizeTo(Mathf.Clamp(known && plan_.H > 0 ? wantH * plan_.W / plan_.H : wantH / aspect, min, most), m, false, slidOne);
            }

            // The enabled state is put back for the controls after this.
            GUI.enabled = was;
        }

        /// <summary>The same picture, at another width.</summary>
        public override bool SizeDiffers(Session s, SignRecipe r) =>
            r.Kind == SignRecipe.Kinds.Picture && s.Chosen.Recipe.SameItem(r)
                && Math.Abs(o.WidthM - r.WidthM) > 0.001f;

        /// <summary>
        /// Takes another recipe's width only when it is the same picture at another width.
        /// </summary>
        public override void SizeAs(Session s, SignRecipe r)
        {
            if (SizeDiffers(s, r)) o.WidthM = r.WidthM;
        }

        /// <summary>
        /// Reverting applies only with a target and a picture chosen. A different item on the sign,
        /// or none, always reverts.
        /// </summary>
        public override bool Reverts(Session s)
        {
            SignRecipe held = s.Held.Recipe;
            SignRecipe chosen = s.Chosen.Recipe;

            // A picture chosen here differs from what the sign holds.
            if (!s.HasTarget || chosen.Kind != SignRecipe.Kinds.Picture) return false;
            if (held.Kind != SignRecipe.Kinds.Picture || !held.SameItem(chosen)) return true;

            // The same item reverts when its width, pitch or cover differs.
            return Math.Abs(held.WidthM - chosen.WidthM) > 1e-4f
                || Math.Abs(held.Pitch - chosen.Pitch) > 1e-6f
                || Math.Abs(held.Cover - chosen.Cover) > 1e-4f;
        }

        /// <summary>
        /// Back to the sign's recipe. During a read-back, the sign's own detail and width come back
        /// too, and the next Tick runs Take.
        /// </summary>
        public override void Revert(Session s)
        {
            // A sign with a picture goes back to the picture it holds; a sign
            // without one drops the pick.
            if (s.Held.Recipe.Kind == SignRecipe.Kinds.Picture)
            {
                s.Chosen.Recipe = s.Held.Recipe.Copy();
                shownFor = null;
                maxSteps = 0;
                if (fromSign && signRead != null)
                {
                    o.Detail = signRead.P.W; // the sign's own pixels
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

        // ---------------------------------------------------------------------

        /// <summary>
        /// The row words, thumbnail keys and size boxes, made again only when
        /// the listing, the headers or the language change.
        /// </summary>
        void RowWords()
        {
            // Rebuilt only when the list object, headersChanged or the language differs from the
            // last build.
            string lang = Lang.Current;
            if (ReferenceEquals(rowFiles, files) && rowHeaders == headersChanged && lang == rowLang) return;
            rowFiles = files;
            rowHeaders = headersChanged;
            rowLang = lang;

            int n = files.Count;
            rowWords = new string[n];
            rowKey = new string[n];
            rowBox = new string[n];
            rowBad = new bool[n];
            for (int i = 0; i < n; i++)
            {
                string f = files[i];
                headers.TryGetValue(f, out Header h);
                // A header not read yet is not bad; its row shows the name alone.
                bool bad = h != null && h.Error != null;
                string size = h == null ? "" : bad ? "   " + Lang.T(h.Error) : $"   {h.W} x {h.H}";
                bool gif = f.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);
                // Computed as a long so a large width times height does not overflow.
                long pixels = h == null || bad ? 0L : (long)h.W * h.H;
                rowWords[i] = Path.GetFileName(f) + size + (gif && !bad ? "   " + Lang.T("moving") : "");
                // The thumbnail key holds the stamp, so a changed file loads a new thumbnail.
                rowKey[i] = h == null || bad ? null : f + "|" + h.Stamp;
                // Pictures over the thumbnail decode limit show their size in megapixels instead;
                // for example, 24,000,000 pixels shows "24 MP".
                rowBox[i] = pixels > Thumbs.MaxDecodePixels ? $"{pixels / 1_000_000L} MP" : "";
                rowBad[i] = bad;
            }
        }

        /// <summary>
        /// Equal floats: NaN equals NaN, and 0 differs from -0.
        /// </summary>
        static bool Same(float a, float b)
        {
            // For example, NaN with NaN gives true, and 0 with -0 gives false, because 1/0 and
            // 1/-0 are infinities of opposite sign.
            if (a != b) return float.IsNaN(a) && float.IsNaN(b);
            return a != 0 || 1 / a == 1 / b; // 0 == -0
        }

        /// <summary>
        /// plan_ is worked out again only when something it depends on
        /// changes.
        /// </summary>
        void Plan()
        {
            // Without a known header there is no plan, and the memo is reset so the next known
            // header plans again.
            if (!known)
            {
                plan_ = default;
                maxForSizeW = 0;
                planSrcW = -1;
                return;
            }
            // Every input of PlanFor is compared; a match keeps the plan.
            if (planSrcW == header.W && planSrcH == header.H
                && planDetail == o.Detail && Same(planWidth, o.WidthM) && planFine == o.Fine
                && planFineCap == o.FineCap && Same(planPitch, o.Pitch) && planPixels == o.Pixels)
                return;
            planSrcW = header.W;
            planSrcH = header.H;
            planDetail = o.Detail;
            planWidth = o.WidthM;
            planFine = o.Fine;
            planFineCap = o.FineCap;
            planPitch = o.Pitch;
            planPixels = o.Pixels;

            // The plan comes first; the max-for-size width below is planned from a clone at the
            // file's most detail.
            plan_ = o.PlanFor(header.W, header.H);

            // The Max button's "for this size": planned only, never decoded.
            PictureOptions atMost = o.Clone();
            atMost.Detail = MostDetail(header);
            maxForSizeW = atMost.PlanFor(header.W, header.H).W;
        }

        /// <summary>
        /// The decode, grid and options keys, built again only when what they
        /// are made of changes.
        /// </summary>
        void Keys()
        {
            // Three keys in a chain. decodeKey is the file and its stamp. wantKey adds the plan
            // size and transparency, only once decoded. optionsKey adds every option that changes
            // the encoding.
            if (!known) decodeKey = null;
            else if (decodeKey == null || file != keyFile || header.Stamp != keyStamp)
            {
                keyFile = file;
                keyStamp = header.Stamp;
                decodeKey = file + "|" + header.Stamp;
            }

            // No grid key until the file is decoded, so the grid never runs on missing pixels.
            if (!decoded) wantKey = null;
            else if (wantKey == null || decodeKey != keyDecode || plan_.W != keyW
                     || plan_.H != keyH || o.Transparent != keyTransparent)
            {
                keyDecode = decodeKey;
                keyW = plan_.W;
                keyH = plan_.H;
                keyTransparent = o.Transparent;
                wantKey = $"{decodeKey}|{plan_.W}x{plan_.H}|{o.Transparent}";
            }

            // With no grid key there is nothing to count, so optionsKey is cleared too.
            if (wantKey == null) { optionsKey = null; return; }
            // Floats are compared with Same, so a NaN option does not rebuild the key on every
            // tick.
            if (optionsKey == null || wantKey != keyWant || !Same(plan_.Pitch, keyPitch)
                || !Same(o.Cover, keyCover) || !Same(o.RightM, keyRight) || !Same(o.UpM, keyUp)
                || !Same(o.OutM, keyOut) || !Same(o.MaxKb, keyMaxKb)
                || o.Glow != keyGlow || !Same(o.TiltDeg, keyTilt) || !Same(o.TurnDeg, keyTurn))
            {
                keyWant = wantKey;
                keyPitch = plan_.Pitch;
                keyCover = o.Cover;
                keyRight = o.RightM;
                keyUp = o.UpM;
                keyOut = o.OutM;
                keyMaxKb = o.MaxKb;
                keyGlow = o.Glow;
                keyTilt = o.TiltDeg;
                keyTurn = o.TurnDeg;
                optionsKey = $"{wantKey}|{plan_.Pitch}|{o.Cover}|{o.RightM}|{o.UpM}|{o.OutM}|{o.MaxKb}|{o.Glow}|{o.TiltDeg}|{o.TurnDeg}";
            }
        }

        /// <summary>
        /// Every file's pixel size, off the main thread (only the size is
        /// kept).
        /// </summary>
        static Dictionary<string, Header> ReadHeaders(string[] list)
        {
            // One entry per file, even when it fails. A missing stamp becomes an empty string.
            Dictionary<string, Header> read = new Dictionary<string, Header>();
            foreach (string f in list)
            {
                Header h = new Header { Stamp = Stamp(f) ?? "" };
                try
                {
                    // A file PictureImporter will not read, or whose size cannot be read, gets the
                    // Unreadable error.
                    if (!PictureImporter.IsReadable(f) || !ImageHeader.ImageSize(f, out h.W, out h.H))
                        h.Error = Unreadable;
                }
                catch (Exception) { h.Error = Unreadable; }
                read[f] = h;
            }
            return read;
        }

        void Decode(float now)
        {
            // Nothing to do until decodeKey needs a new decode.
            if (!decodeJob.Wants(decodeKey, now, 0.3f)) return;


            decodeJob.WantStoppable(decodeKey, now, 0.3f, () =>
            {
                // The file and stamp are taken on the main thread; the worker works only from
                // these.
                string f = file;
                string stamp = header.Stamp;

                // For example, 4000 x 3000 is 12,000,000 pixels, which is not over LargePhoto;
                // 4000 x 3001 is.
                thumb.Info = (long)header.W * header.H > LargePhoto
                    ? Lang.T("reading a large photo ...")
                    : Lang.F("reading {0} ...", name);
                // A new decode clears the old read error, so Why stops reporting it.
                readErrorKey = null;

                return (Func<bool> stale) => DecodeFile(f, stamp, stale);
            }, d =>
            {
                // A decode that lands during a read-back is dropped.
                if (fromSign) return;
                source = d;

                // The decode's own size replaces the header's.
                if (headers.TryGetValue(d.File, out Header h) && (h.W != d.SrcW || h.H != d.SrcH))
                {
                    h.W = d.SrcW;
                    h.H = d.SrcH;
                    headersChanged++;
                }
            }, err =>
            {
                // The error is tied to its decodeKey, so Why shows it until another file or stamp
                // is decoded.
                readError = Lang.F("cannot read: {0}", err.Message);
                readErrorKey = decodeJob.Done;
                thumb.Info = Lang.F("no quick view: {0}", err.Message);
            });
        }

        /// <summary>
        /// The whole decode, on the worker: the stale check runs between the
        /// file read and the main-thread decode, so a picture no longer
        /// wanted is not decoded.
        /// </summary>
        static Decoded DecodeFile(string file, string stamp, Func<bool> stale)
        {
            // The file is read on the worker before anything else.
            byte[] bytes = PictureImporter.ReadFile(file);
            Decoded d = new Decoded { File = file, Stamp = stamp };

            // A GIF: its first frame becomes the held picture, halved down to
            // the pixel limit.
            if (GifDecoder.IsGif(bytes))
            {
                // A GIF's first frame is kept as the held pixels; MW, MH and Count keep the full
                // frame size and frame count for the screen budget.
                GifImage gif = GifDecoder.Decode(bytes, 200L << 20, 1, stale);
                d.OneFrame = gif.SourceFrames < 2;
                d.MW = gif.Width;
                d.MH = gif.Height;
                d.Count = gif.SourceFrames;
                d.Rgba = PictureImporter.GifFrameRgba(gif.Frames[0]);
                d.W = d.SrcW = gif.Width;
                d.H = d.SrcH = gif.Height;
                // Halve passes the width and height by ref, so W and H end at the held size while
                // SrcW and SrcH keep the file's size.
                for (int h = RawPixels.Halvings(d.W, d.H, 4_000_000L); h > 0; h--)
                    d.Rgba = RawPixels.Halve(d.Rgba, ref d.W, ref d.H);
                return d;
            }

            // The orientation is read before the stale check, from the bytes already in memory.
            int orientation = PictureImporter.Orientation(bytes); // EXIF, not pixel data
            if (stale())
                throw new OperationCanceledException("no longer wanted");

            // The raw read runs on the main thread and is skipped when the picture is no longer
            // wanted; a null result cancels the decode.
            PictureImporter.RawTexture raw = MainThread.Run(() => stale()
                ? null : PictureImporter.ReadRaw(bytes), 15000);
            if (raw == null)
                throw new OperationCanceledException("no longer wanted");
            bytes = null;

            // The pixels are converted to RGBA at the same halving count a GIF would use.
            d.Rgba = RawPixels.ToRgba(raw.Bytes, raw.Format, raw.W, raw.H,
                RawPixels.Halvings(raw.W, raw.H, 4_000_000L), out d.W, out d.H);
            d.SrcW = raw.W;
            d.SrcH = raw.H;
            raw = null;
            d.Rgba = ImageHeader.Orient(d.Rgba, d.W, d.H, orientation, out d.W, out d.H);
            // EXIF orientations 5 to 8 turn the picture a quarter turn, so the source width and
            // height are swapped to match.
            if (orientation >= 5) { int sw = d.SrcW; d.SrcW = d.SrcH; d.SrcH = sw; }
            return d;
        }

        /// <summary>
        /// The quick view is the plan's own pixels, made on the worker.
        /// </summary>
        void MakeGrid(float now)
        {
            // Nothing to do until wantKey needs a new grid.
            if (!gridJob.Wants(wantKey, now, 0.3f)) return;

            gridJob.WantStoppable(wantKey, now, 0.3f, () =>
            {
                // The decoded source, the options and the key are taken now; the worker uses only
                // these.
                Decoded d = source;
                PictureOptions opts = o.Clone();
                string key = wantKey;

                thumb.Info = Lang.T("drawing the quick view ...");

                return (Func<bool> stale) =>
                {
                    // The plan is made from the file's own size, while the grid is sampled from
                    // the held pixels, which may be halved.
                    PicturePlan p = opts.PlanFor(d.SrcW, d.SrcH);
                    // Transparency off means an opaque grid, hence the negation.
                    int[] px = PictureImporter.Grid(d.Rgba, d.W, d.H, p, !opts.Transparent, stale);

                    // Packed here, on the worker, not on the main thread.
                    return new Gridded { Px = px, Rows = Thumb.Rows(px, p.W, p.H), Plan = p, Key = key };
                };
            }, g =>
            {
                // One frame of rows, shown as frame 0.
                thumb.Set(g.Plan.W, g.Plan.H, new[] { g.Rows }, 0);

                // gridKey records which plan the pixels are for; Tick keys the count only when it
                // equals wantKey.
                gridPx = g.Px;
                gridKey = g.Key;
            }, err =>
            {
                thumb.Info = Lang.F("no quick view: {0}", err.Message);
                gridError = err.Message;
                // Keyed by the job's key, so GridFailed holds only for the plan that failed.
                gridErrorKey = gridJob.Done;
            });
        }

        void Count(float now)
        {
            // Nothing to do until costKey needs a new count.
            if (!costJob.Wants(costKey, now, 0.5f)) return;

            // The plan, the stamp and the grid are taken now, on the main
            // thread; a grid that is not this plan's is not counted.
            costJob.WantStoppable(costKey, now, 0.5f, () =>
            {
                int[] px = gridPx;
                PictureOptions opts = o.Clone();
                PicturePlan p = plan_;
                string nm = name;
                string stamp = header.Stamp;
                string f = file;
                int sw = header.W;
                int sh = header.H;
                // A grid of another size is refused. For example, a 100 x 75 plan needs exactly
                // 7,500 entries.
                if (px == null || px.Length != (long)p.W * p.H)
                    throw new InvalidOperationException(Lang.T("the quick view is not this grid"));

                return (Func<bool> stale) =>
                {
                    EncodedPicture pic = PictureImporter.EncodeGrid(px, p, opts, stale);
                    pic.Name = nm;
                    pic.SourceW = sw;
                    pic.SourceH = sh;
                    // Glyphs are the drawn pixels of the grid; the rest are free blank pixels.
                    int glyphs = 0;
                    foreach (int t in px)
                        if (PixelText.Drawn(t)) glyphs++;
                    return new Costed

                    {
                        Pic = pic, Bytes = pic.SaveBytes,
                        Largest = pic.MaxBytes, Glyphs = glyphs, Stamp = stamp, File = f,
                        Pixels = p.Pixels
                    };
                };
            }, c =>
            {
                // A success and a failure both set costFor, so counted becomes true either way,
                // and Why can report the failure.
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

        // ---------------------------------------------------------------------

        /// <summary>The count for the current options is in, without an error.</summary>
        bool Have => counted && costError == null && cost != null;

        /// <summary>The quick view for the current plan failed.</summary>
        bool GridFailed => wantKey != null && gridErrorKey == wantKey;

        /// <summary>
        /// An older count of this same file is there to scale from while the
        /// current one runs.
        /// </summary>
        bool Estimated => !counted && known && cost != null && costError == null
            && cost.Pixels > 0 && cost.File == file && cost.Stamp == header.Stamp && !GridFailed;

        /// <summary>
        /// Scales an older count's figure from its pixel count to the current plan's, through
        /// SaveCost.Scaled.
        /// </summary>
        long Est(long n) => SaveCost.Scaled(n, cost.Pixels, plan_.Pixels);

        /// <summary>
        /// The footprint of what is chosen, or -1 while unknown.
        /// </summary>
        long SaveBytes()
        {
            // -1 means unknown. Heavy and the summary get it while neither an exact count nor an
            // estimate is in.
            if (Have) return cost.Bytes;
            return Estimated ? Est(cost.Bytes) : -1;
        }

        /// <summary>Runs the press that was waiting on the count, once the count is in.</summary>
        void Pending()
        {
            // Waits while only an estimate is in; a finished or failed count runs the parked
            // press, which reports a failure itself.
            if (pendingAct == null || Estimated) return;
            // Cleared before running, so a press that parks itself again is not run twice.
            Action run = pendingAct;
            pendingAct = null;
            pendingIn = null;
            run();
        }

        /// <summary>Drops the press that was waiting on the count.</summary>
        void DropPending()
        {
            // The window the press was made in is asked to stay open when the press is dropped.
            pendingIn?.KeepOpen();
            pendingAct = null;
            pendingIn = null;
        }

        /// <summary>
        /// A file's pixel size. W and H stay 0 and Error is set when the size cannot be read. Stamp
        /// is the file's stamp, or empty when it cannot be read.
        /// </summary>
        sealed class Header
        {
            public int W;
            public int H;
            public string Error;
            public string Stamp = "";
        }

        /// <summary>
        /// Decoded pixels. W and H give the held, possibly halved, size; SrcW and SrcH give the
        /// file's size after orientation. OneFrame, MW, MH and Count are set only for a GIF.
        /// </summary>
        sealed class Decoded
        {
            public string File;
            public string Stamp;
            public byte[] Rgba;
            public int W;
            public int H;
            public int SrcW;
            public int SrcH;
            public bool OneFrame;
            public int MW;
            public int MH;
            public int Count;
        }

        /// <summary>
        /// A finished grid with its packed rows, the plan it was made at, and the wantKey it
        /// answers.
        /// </summary>
        sealed class Gridded
        {
            public int[] Px;
            public byte[] Rows;
            public PicturePlan Plan;
            public string Key;
        }

        /// <summary>
        /// A read-back picture, its shift turned into right and up, the recipe held at the read,
        /// and the hash of the sign's text.
        /// </summary>
        sealed class FromSign
        {
            public SignPicture P;
            public double ShiftR;
            public double ShiftU;
            public SignRecipe Held;
            public ulong Hash;
        }

        /// <summary>
        /// A finished count: the encoded picture, save and largest bytes, drawn-pixel count, plan
        /// pixels, and the file and stamp it was counted for.
        /// </summary>
        sealed class Costed
        {
            public EncodedPicture Pic;
            public long Bytes;
            public int Largest;
            public int Glyphs;
            public string Stamp;
            public string File;
            public long Pixels;
        }
    }
}
