using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using SignLink.Pictures;
using SignLink.Signs;
using UnityEngine;
using UnityEngine.UI;

namespace SignLink.Animation
{
    /// <summary>Plays several screens at once, on a <b>frame budget</b>: every screen is a texture
    ///  re-uploaded to the GPU when its next frame is due, so the nearer screens upload first and
    ///  the uploads of one game frame stop at 5 ms.
    /// 
    ///  Frames are counted once however many screens share them. The whole set is bounded by the GIF
    ///  memory budget. A stopped GIF's frames are parked for a while, so a return trip uploads them
    ///  again instead of decoding them again.</summary>
    internal sealed class ScreenPlayer
    {
        /// <summary>One playing GIF on one sign.</summary>
        private sealed class Screen
        {
            public Sign Sign;
            public string Id;
            /// <summary>The gif key this screen plays (a stamp@size) - null for frames that did not
            ///  come in as a stamped GIF.</summary>
            public string Key;
            public GameObject Go;
            public Texture2D Tex;
            public byte[][] Frames;
            public int[] Delays;
            public int SourceW;
            public int SourceH;
            public long[] Ends;
            public long Total;
            public long Bytes;
            public int W, H, Shown, Skipped;
            public float Fps;
            public float Started, LastUpload;
            public bool Loop, Lit, Idle, Paused;
            public List<Sign> Hidden;
            public double SumMs, MaxMs;
            public float WinAt, Rate;
            public int WinShown;
            public int Index = -1;
            public uint Revision;
            public string Src;
            public int TextHash;
            public float Dist;
        }

        private const float RateWindow = 2f, IdleSeconds = 3f;
        public const string LitShader = "Legacy Shaders/Diffuse";
        public const float ParkSeconds = 600f;

        /// <summary>The lit GIF material, built ONCE and shared by every lit screen.</summary>
        private static Material litMaterial;
        private static bool litLooked;

        /// <summary>The material a lit screen\'s RawImage draws through: the game\'s own
        ///  \'Legacy Shaders/Diffuse\'. Looked up late, once, and retained.</summary>
        internal static Material LitMaterial()
        {
            if (litLooked) return litMaterial;
            litLooked = true;
            var shader = Shader.Find(LitShader);
            if (shader == null)
            {
                Plugin.Log.LogWarning("screens: the game has no '" + LitShader + "' shader, so a GIF lit by the scene glows instead");
                return null;
            }
            litMaterial = new Material(shader) { name = "SignLinkScreenLit" };
            return litMaterial;
        }

        internal static void DropLitMaterial()
        {
            if (litMaterial) UnityEngine.Object.Destroy(litMaterial);
            litMaterial = null;
            litLooked = false;
        }
        private const double FrameBudgetMs = 5.0;  // a frame is 16.7 ms at 60 fps / 6.9 at 144: stay under both
        private readonly List<Screen> screens = new List<Screen>();
        /// <summary>How many playing screens use each frame: a wall showing one GIF decodes its
        ///  frames once and every screen shares them.</summary>
        private readonly Dictionary<byte[], int> users = new Dictionary<byte[], int>();
        private long held;

        /// <summary>The budget, in bytes, from the GIF memory setting (MB). Read every time, so an
        ///  edit takes effect.</summary>
        public static long Budget
        {
            get
            {
                return (long)(PluginConfig.GifMemory?.Value ?? 256) << 20;
            }
        }

        /// <summary>The most frame bytes one GIF may use: 25/32 of the budget.</summary>
        public static long FrameCap { get { return Budget * 25 / 32; } }

        /// <summary>A stopped GIF\'s frames, parked in memory: starting the same GIF again uploads
        ///  them to the GPU instead of decoding and downloading them again. Kept for ParkSeconds,
        ///  keyed by the gif key (stamp@size).</summary>
        private readonly Dictionary<string, Parked> parked = new Dictionary<string, Parked>();
        private long parkedBytes;
        private float nextExpiry;

        /// <summary>Parked frame bytes count against the same budget as playing ones.</summary>
        public long Held { get { return held + parkedBytes; } }

        /// <summary>How many frame bytes more can be admitted before the budget is spent.</summary>
        public long Room { get { return Budget - held; } }

        /// <summary>Whether the playing frames and these bytes fit the budget: if they do, the oldest
        ///  parked sets are dropped until parked frames fit as well.</summary>
        public bool CanHold(long bytes)
        {
            if (bytes == 0) return true;
            if (held + bytes > Budget) return false;
            while ((held + parkedBytes + bytes > Budget) && parked.Count > 0)
            {
                DropOldest("to make room");
            }
            return held + parkedBytes + bytes <= Budget;
        }

        private void DropOldest(string why)
        {
            string oldest = null;
            float oldestAt = float.MaxValue;
            foreach (var kv in parked) if (kv.Value.At < oldestAt) { oldestAt = kv.Value.At; oldest = kv.Key; }
            if (oldest != null) Drop(oldest, why);
        }

        /// <summary>A play request for this GIF can reuse its parked frames: hands the set over and
        ///  forgets the entry.</summary>
        public bool TakeParked(string key, out ScreenFrames frames)
        {
            frames = null;
            Parked p;
            if (key == null || !parked.TryGetValue(key, out p)) return false;
            parked.Remove(key);
            parkedBytes -= p.Frames.Bytes;
            frames = p.Frames;
            return true;
        }

        /// <summary>A GIF\'s frames, whether they are playing on a screen or parked in memory. Null
        ///  when this GIF is not in memory at all. Touches nothing.</summary>
        public ScreenFrames FramesFor(string key)
        {
            if (key == null) return null;
            foreach (var sc in screens)
            {
                if (sc.Key == key)
                    return new ScreenFrames { W = sc.W, H = sc.H, Frames = sc.Frames, DelaysMs = sc.Delays, Bytes = sc.Bytes, SourceW = sc.SourceW, SourceH = sc.SourceH, Key = key };
            }
            Parked p;
            return parked.TryGetValue(key, out p) ? p.Frames : null;
        }

        /// <summary>A GIF\'s frames from the stamp alone, at the width <paramref name="screenW"/> gives
        ///  for its source size: a playing screen first, then a parked set. Null when this GIF is not
        ///  in memory at this size.</summary>
        public ScreenFrames FramesFor(string stamp, Func<int, int, int> screenW)
        {
            if (stamp == null) return null;
            string prefix = stamp + "@";
            foreach (var sc in screens)
            {
                if (sc.Key != null && sc.Key.StartsWith(prefix, StringComparison.Ordinal) && sc.W == screenW(sc.SourceW, sc.SourceH))
                    return FramesFor(sc.Key);
            }
            foreach (var entry in parked)
            {
                if (entry.Key.StartsWith(prefix, StringComparison.Ordinal) && entry.Value.Frames.W == screenW(entry.Value.Frames.SourceW, entry.Value.Frames.SourceH))
                    return entry.Value.Frames;
            }
            return null;
        }

        /// <summary>Admitting this GIF: whatever it would free on this sign (its current GIF, shared
        ///  frames counted once) plus the room left decides.</summary>
        private bool Fits(Sign s, long bytes)
        {
            long others = held;
            foreach (var sc in screens) if (sc.Sign == s) others -= OnlyHere(sc);
            return others + bytes <= Budget;
        }

        /// <summary>What playing on this sign would give back: its current GIF\'s frames, counted once.</summary>
        public long Frees(Sign s)
        {
            long freed = 0;
            foreach (var sc in screens) if (sc.Sign == s) freed += OnlyHere(sc);
            return freed;
        }

        /// <summary>The bytes of this screen\'s frames that no other screen uses.</summary>
        private long OnlyHere(Screen sc)
        {
            long only = 0;
            var counted = new HashSet<byte[]>();
            foreach (var frame in sc.Frames) if (counted.Add(frame) && users.TryGetValue(frame, out int n) && n == 1) only += frame.Length;
            return only;
        }

        // ------------------------------------------------------------------ parked set

        private void Expire(float now)
        {
            // Scanned every five seconds (and only while something is parked) - not every frame.
            if (parked.Count == 0 || now < nextExpiry) return;
            nextExpiry = now + 5f;
            List<string> stale = null;
            foreach (var kv in parked) if (now - kv.Value.At > ParkSeconds) (stale ?? (stale = new List<string>())).Add(kv.Key);
            if (stale != null) foreach (var key in stale) Drop(key, string.Format("after {0:0} minutes unused", ParkSeconds / 60));
        }

        private void Park(Screen sc, float now)
        {
            if (sc.Key == null) return;
            // None while another copy of the same set is still on screen.
            foreach (var other in screens) if (other != sc && other.Key == sc.Key) return;
            if (parked.TryGetValue(sc.Key, out var replaced)) parkedBytes -= replaced.Frames.Bytes;
            parked[sc.Key] = new Parked
            {
                Frames = new ScreenFrames { W = sc.W, H = sc.H, Frames = sc.Frames, DelaysMs = sc.Delays, Bytes = sc.Bytes, SourceW = sc.SourceW, SourceH = sc.SourceH, Key = sc.Key },
                At = now
            };
            parkedBytes += sc.Bytes;
        }

        /// <summary>Parks a stopped GIF\'s frames (within the budget).</summary>
        public void Park(ScreenFrames f, float now)
        {
            if (f == null || f.Key == null || parked.ContainsKey(f.Key)) return;
            foreach (var sc in screens) if (sc.Key == f.Key) return;
            if (!CanHold(f.Bytes)) return;  // the budget is all playing GIFs: there is no room
            parked[f.Key] = new Parked { Frames = f, At = now };
            parkedBytes += f.Bytes;
        }

        private void Drop(string key, string why)
        {
            if (!parked.TryGetValue(key, out var p)) return;
            parked.Remove(key);
            parkedBytes -= p.Frames.Bytes;
            Plugin.Log.LogInfo("parked frames of " + key.Split('|')[0] + " dropped " + why + " (" + (p.Frames.Bytes >> 20) + " MB); " + parked.Count + " set(s) parked, " + (Held >> 20) + " MB held");
        }

        /// <summary>Validates a GIF bitmap, then plays it on that sign (StartFrames). Replaces whatever
        ///  it was showing. <paramref name="rgb"/> is the upload\'s own bytes - top row first; the
        ///  flip is done here ONCE, not once per repeat of the frame.</summary>
        public string Start(string id, int w, int h, float fps, float cx, float cy, float pitch, bool loop, bool hideText, bool point, bool lit, byte[] rgb, float now)
        {
            // Width and height are capped at 4096 each, so w * h * 3 is at most about 50 million
            // and fits in an int without overflow.
            if (w <= 0 || h <= 0 || w > 4096 || h > 4096) throw new ArgumentException("w and h must be 1..4096");
            if (fps <= 0 || fps > 60) throw new ArgumentException("fps must be in (0, 60]");
            CheckPlace(cx, cy, pitch);
            int frameSize = w * h * 3;
            // An empty body is rejected as well as a partial one, so n below is at least one and
            // frames[0] exists for the first upload.
            if (rgb.Length == 0 || rgb.Length % frameSize != 0) throw new ArgumentException("body is " + rgb.Length + " bytes, not a whole number of " + w + " x " + h + " RGB frames");
            var s = SignFinder.Find(id);
            // This check uses the whole body and counts only what the sign already plays as free;
            // StartTimed checks the budget again once it knows which frames are new.
            if (!Fits(s, rgb.Length))
                throw new ArgumentException("too big to play: the screens hold " + (Held >> 20) + " MB of frames already (at most " + (Budget >> 20) + " MB)");
            int n = rgb.Length / frameSize, rowSize = w * 3;
            var frames = new byte[n][];
            for (int i = 0; i < n; i++)
            {
                var f = new byte[frameSize];
                // Rows are copied in reverse so that the texture gets bottom row first. For h = 3,
                // source row 0 goes to row 2 and row 2 goes to row 0. The flip is paid once per
                // frame here and never during playback.
                for (int y = 0; y < h; y++)
                    Buffer.BlockCopy(rgb, i * frameSize + y * rowSize, f, (h - 1 - y) * rowSize, rowSize);
                frames[i] = f;
            }
            return StartFrames(s, w, h, fps, cx, cy, pitch, loop, hideText, point, lit, frames, now);
        }

        public string StartFrames(Sign s, int w, int h, float fps, float cx, float cy, float pitch, bool loop, bool hideText, bool point, bool lit, byte[][] frames, float now)
        {
            if (fps <= 0 || fps > 60) throw new ArgumentException("fps must be in (0, 60]");
            var ms = new int[frames.Length];
            // Every frame gets the same delay, at least 11 ms. At 24 fps that is round(41.67) = 42
            // ms; at 60 fps it is round(16.67) = 17 ms.
            for (int i = 0; i < ms.Length; i++) ms[i] = Math.Max(11, (int)Math.Round(1000 / fps));
            return StartTimed(s, w, h, ms, cx, cy, pitch, loop, hideText, point, lit, frames, now);
        }

        /// <summary>A GIF plays to its own beat: every frame shows at its recorded delay.</summary>
        /// <param name="delaysMs">one recorded delay per frame</param>
        /// <param name="cx">the rectangle is centered here (pixels from the sign, x is east)</param>
        /// <param name="cy">the rectangle is centered here (pixels from the sign, y is up)</param>
        /// <param name="pitch">the width of one source pixel, in pixels</param>
        /// <param name="hideText">the text of the signs stacked with this one is hidden while this
        ///  plays and shows again when it stops</param>
        /// <param name="point">draw the pixels as blocks instead of blending them together</param>
        /// <param name="frames">the frames, as RGB, w x h x 3 bytes each</param>
        /// <param name="sourceW">the GIF\'s own frame width (0 when unknown)</param>
        /// <param name="sourceH">the GIF\'s own frame height (0 when unknown)</param>
        /// <param name="pitchY">the height of one source pixel in pixels (0 = same as pitch: square)</param>
        /// <param name="key">the gif key (stamp@size) - lets this set be parked and handed back
        ///  (TakeParked) instead of decoding and downloading again</param>
        public string StartTimed(Sign s, int w, int h, int[] delaysMs, float cx, float cy, float pitch, bool loop, bool hideText, bool point, bool lit, byte[][] frames, float now,
            string key = null, int sourceW = 0, int sourceH = 0, float pitchY = 0f)
        {
            if (w <= 0 || h <= 0 || w > 4096 || h > 4096) throw new ArgumentException("w and h must be 1..4096");
            CheckPlace(cx, cy, pitch, pitchY);
            if (frames.Length == 0) throw new ArgumentException("no frames");
            if (delaysMs.Length != frames.Length) throw new ArgumentException("one delay per frame");
            long bytes = 0;
            // A frame array listed more than once, for example a held still repeated in the
            // timeline, counts toward the bytes only once. That is because the set is keyed by
            // reference.
            var stored = new HashSet<byte[]>();
            foreach (var frame in frames)
            {
                // The length check is what later allows LoadRawTextureData to take any frame of
                // this screen without a size mismatch.
                if (frame == null || frame.Length != w * h * 3) throw new ArgumentException("every frame must be " + w + " x " + h + " x 3 bytes");
                if (stored.Add(frame)) bytes += frame.Length;
            }
            // Whatever this sign was playing goes.
            Stop(s, keep: false);
            // Only one thing plays on a sign at a time, so a text animation running on this sign
            // is stopped here as well.
            Plugin.Text.Stop(s);
            // A GIF this sign played a while ago is still parked: take those bytes first (the
            // CanHold check below must see them as free), so a failed start can give them back.
            Parked taken = null;
            // This runs after Stop with keep: false, so a set this very sign had parked is still
            // found here.
            if (key != null && parked.TryGetValue(key, out taken))
            {
                // TakeParked removes the entry and takes its bytes out of parkedBytes. The local
                // taken still holds the entry so it can be put back on failure.
                TakeParked(key, out var ignored);
            }

            // Only the NEW frames count - the ones a still-playing copy of this GIF already holds
            // are not asked for again.
            long further = 0;
            // A frame already in users is held by a screen that is still playing, so sharing it
            // costs nothing more.
            foreach (var frame in stored) if (!users.ContainsKey(frame)) further += frame.Length;
            if (!CanHold(further))
            {
                // The check for the key still being present keeps the put-back from counting the
                // same bytes twice in parkedBytes.
                if (taken != null && !parked.ContainsKey(key))
                {
                    parked[key] = taken;
                    parkedBytes += taken.Frames.Bytes;
                }
                throw new ArgumentException("too big to play: the screens hold " + (Held >> 20) + " MB of frames already (at most " + (Budget >> 20) + " MB)");
            }

            // Ends holds the running sum of the delays, so for delays 100, 50 and 100 it is 100,
            // 150 and 250, and total is 250 ms.
            var ends = FrameTimes.Ends(delaysMs);
            long total = ends[ends.Length - 1];
            // The fps is the average rate. For 3 frames over 250 ms it is 3 * 1000 / 250 = 12 fps.
            // Max(1, ...) guards against a total of zero.
            float fps = frames.Length * 1000f / Math.Max(1L, total);
            var tex = new Texture2D(w, h, TextureFormat.RGB24, false)
            {
                name = "SignLinkScreen",
                filterMode = point ? FilterMode.Point : FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // The first frame is uploaded before the screen is listed, which is why Index starts
            // at 0 and Shown at 1.
            tex.LoadRawTextureData(frames[0]);
            tex.Apply(updateMipmaps: false);

            var go = new GameObject("SignLinkScreen", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(s.m_textWidget.transform, worldPositionStays: false);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // Size and position are halved, which converts the caller's pixel units into the text
            // widget's rect units. A 64-pixel-wide GIF at pitch 2 becomes 64 wide.
            rt.sizeDelta = new Vector2(w * pitch / 2f, h * (pitchY > 0 ? pitchY : pitch) / 2f);
            rt.anchoredPosition = new Vector2(cx / 2f, cy / 2f);
            var image = go.AddComponent<RawImage>();
            image.texture = tex;
            image.raycastTarget = false;
            // lit: the game\'s own legacy diffuse, lit by the scene. Not lit: unlit, at full white
            // light - legible in the dark, and glowing.
            var mat = lit ? LitMaterial() : null;
            if (mat) image.material = mat;

            var hidden = hideText ? SignFinder.Stack(s) : new List<Sign>();
            foreach (var o in hidden) o.m_textWidget.enabled = false;

            // The reference counts are raised only after every check has passed. That way a thrown
            // start never leaves counts behind that Dispose would have to undo.
            foreach (var frame in stored) users[frame] = users.TryGetValue(frame, out int k) ? k + 1 : 1;
            held += further;
            screens.Add(new Screen
            {
                Sign = s, Id = SignFinder.Id(s), Key = key, Go = go, Tex = tex, Frames = frames, Delays = delaysMs,
                Revision = SignFinder.Zdo(s)?.DataRevision ?? 0,
                Src = SignMarks.Source(s), TextHash = SignText.SavedText(s).GetHashCode(),
                SourceW = sourceW, SourceH = sourceH,
                Ends = ends, Total = total,
                Bytes = bytes, W = w, H = h, Fps = fps,
                Started = now, LastUpload = now,
                WinAt = now, Loop = loop, Lit = (mat != null), Hidden = hidden,
                Index = 0, Shown = 1
            });
            Plugin.Log.LogInfo("screen on " + SignFinder.Id(s) + ": " + w + "x" + h + ", " + frames.Length + " frames at " + fps.ToString("0.#") + " fps (" + (bytes >> 20) + " MB), "
                + (mat != null ? "lit by the scene" : "glowing") + ", hides the text of " + hidden.Count + " sign(s); " + screens.Count + " screen(s) playing, " + parked.Count + " parked, " + (Held >> 20) + " MB held");
            return "{\"ok\":true,\"frames\":" + frames.Length + ",\"w\":" + w + ",\"h\":" + h + ",\"mb\":" + Json.F(bytes / 1048576.0) + ",\"lit\":" + (mat != null ? "true" : "false") + "}";
        }

        private static void CheckPlace(float cx, float cy, float pitch, float pitchY = 0)
        {
            // The checks are written as !(x <= limit) so that NaN fails them too; a plain x >
            // limit would let NaN through.
            if (!(Math.Abs(cx) <= 40000f) || !(Math.Abs(cy) <= 40000f)) throw new ArgumentException("the screen's place is not a number within 1 km of the sign");
            if (!(pitch > 0) || !(pitch <= 4096) || !(pitchY >= 0) || !(pitchY <= 4096)) throw new ArgumentException("pitch must be positive, at most " + 4096);
        }

        // ------------------------------------------------------------------ per-frame driver

        /// <summary>Advance every playing screen, nearest first, within the upload time a game frame
        ///  gives them.</summary>
        public void Step(float now)
        {
            // Out of a world: everything stops.
            if (ZNet.instance == null)
            {
                // Parked sets go as well, because their frames belong to the world that was left.
                if (screens.Count > 0 || parked.Count > 0) StopAll();
                return;
            }
            Expire(now);
            if (screens.Count == 0) return;
            // The operator\'s switch and the playback distance: a screen that is not played is not
            // uploaded at all; one back in range picks up where its own clock says it should be.
            bool play = PluginConfig.PlayGifs.Value;
            Player player = Player.m_localPlayer;
            float far = PluginConfig.PlayDistance.Value;
            // Trim runs before the loop, so a lowered memory setting takes effect before anything
            // is uploaded this frame.
            Trim(now, player);
            // The nearer GIFs come first, so when there are more than fit in a frame the farther
            // ones wait. Their clock is their own, so a wait is a skipped frame, not a slower GIF.
            foreach (var sc in screens) sc.Dist = player && sc.Sign ? Vector3.Distance(player.transform.position, sc.Sign.transform.position) : 0f;
            // Farther sorts by descending distance, so index 0 is the farthest screen.
            screens.Sort(Farther);
            double spentMs = 0;
            // Sorted farthest first, so walking backwards visits the nearest first; going backwards
            // also lets gone screens be removed on the way.
            for (int i = screens.Count - 1; i >= 0; i--)
            {
                var sc = screens[i];
                var zdo = sc.Sign ? SignFinder.Zdo(sc.Sign) : null;
                // A sign that has lost its zdo is treated as gone. Its frames are parked so that a
                // return trip can reuse them.
                if (zdo == null) { Dispose(sc, "its sign is gone", now, true); screens.RemoveAt(i); continue; }
                if (zdo.DataRevision != sc.Revision)
                {
                    sc.Revision = zdo.DataRevision;
                    // A revision change alone may be unrelated data. The screen is dropped only
                    // when the source mark or the saved text really differ.
                    if (SignMarks.Source(sc.Sign) != sc.Src || SignText.SavedText(sc.Sign).GetHashCode() != sc.TextHash)
                    {
                        Dispose(sc, "its sign was written again", now, true);
                        screens.RemoveAt(i);
                        continue;
                    }
                }
                // Rate is frames shown per second over a window of at least 2 s. For example, 30
                // frames shown in 2.5 s gives 12.
                if (now - sc.WinAt >= RateWindow) { sc.Rate = sc.WinShown / (now - sc.WinAt); sc.WinShown = 0; sc.WinAt = now; }
                // While the screen is paused or hidden, LastUpload keeps moving forward, so it
                // never counts as stale and never logs idle.
                if (sc.Paused || (sc.Go && !sc.Go.activeSelf)) { sc.LastUpload = now; continue; }  // rests, nothing wrong
                if (!play) { Idle(sc, now, "GIFs are paused (Playing tab)", expected: true); continue; }
                if (sc.Dist > far) { if (Stale(sc, now)) Idle(sc, now, string.Format("{0:0} m from the sign, over the Playback Distance of {1:0} m", sc.Dist, far), expected: true); continue; }

                // This local is the play position in ms since Started.
                long elapsedMs = (long)((now - sc.Started) * 1000);
                // A non-looping GIF freezes on its last frame: total - 1 still falls inside the
                // final frame's span.
                if (!sc.Loop && elapsedMs >= sc.Total) elapsedMs = sc.Total - 1;
                int due = FrameTimes.FrameAt(sc.Ends, sc.Loop ? elapsedMs % sc.Total : elapsedMs);
                // A screen shows a NEW frame or rests: re-uploading the frame already shown is
                // not done.
                if (due == sc.Index)
                {
                    if (Stale(sc, now))
                        Idle(sc, now, string.Format("frame {0} of {1} is due (the frames last {2} ms together)", due, sc.Frames.Length, sc.Total));
                    continue;
                }
                // The budget is checked before the upload, so the nearest due screen always
                // uploads even when it alone takes longer than 5 ms.
                if (spentMs > FrameBudgetMs) { if (Stale(sc, now)) Idle(sc, now, string.Format("the nearer GIFs take the {0:0} ms a game frame gives the uploads", FrameBudgetMs), expected: true); continue; }
                // A screen whose uploads cost more than 50 ms a second shows only every n-th frame.
                double cost = sc.Shown > 0 ? sc.SumMs / sc.Shown * sc.Fps : 0;
                int every = cost > 50.0 ? (int)Math.Ceiling(cost / 50.0) : 1;
                if (every > 1 && now - sc.LastUpload < every / sc.Fps) { if (Stale(sc, now)) Idle(sc, now, string.Format("its uploads cost {0:0} ms of every second: every {1}th frame shows", cost, every)); continue; }

                // This counts the frames passed over, wrapping around the loop. With 10 frames,
                // going from index 8 to 1 skips 9, 0, which is ((1 - 8 - 1) % 10 + 10) % 10 = 2.
                sc.Skipped += ((due - sc.Index - 1) % sc.Frames.Length + sc.Frames.Length) % sc.Frames.Length;
                var sw = Stopwatch.StartNew();
                sc.Tex.LoadRawTextureData(sc.Frames[due]);
                sc.Tex.Apply(updateMipmaps: false);
                double ms = sw.Elapsed.TotalMilliseconds;
                spentMs += ms;
                sc.SumMs += ms;
                if (ms > sc.MaxMs) sc.MaxMs = ms;
                sc.Index = due;
                sc.Shown++;
                sc.WinShown++;
                sc.LastUpload = now;
                sc.Idle = false;
            }
        }

        /// <summary>
        /// A screen that has already logged as idle stays non-stale until an upload clears Idle, so
        /// each idle spell logs once.
        /// </summary>
        private static bool Stale(Screen sc, float now) { return !sc.Idle && now - sc.LastUpload >= IdleSeconds; }

        /// <summary>"Nothing to show" is not always an error: routine cases are Info, the others a
        ///  Warning. Either way it logs once, not every frame.</summary>
        private static void Idle(Screen sc, float now, string why, bool expected = false)
        {
            if (!Stale(sc, now)) return;
            sc.Idle = true;
            var message = "screen on " + sc.Id + " has shown no new frame for " + IdleSeconds.ToString("0") + " s: " + why;
            if (expected) Plugin.Log.LogInfo(message);
            else Plugin.Log.LogWarning(message);
        }

        /// <summary>Makes room for need bytes by parking the farthest idle screens (out of range or
        ///  paused, not on <paramref name="near"/>) - only when that would make enough room.</summary>
        public bool MakeRoom(long need, Sign near, float now)
        {
            if (Room >= need) return true;
            var me = Player.m_localPlayer;
            if (!me || !near) return false;
            var far = PluginConfig.PlayDistance.Value;
            var at = me.transform.position;
            // The reference compare avoids Unity's overloaded == on destroyed objects. The sign
            // asking for room is never parked to make room for itself.
            Func<Screen, float, bool> idle = (sc, d) => (object)sc.Sign != (object)near && (d > far || sc.Paused);
            long gain = IdleGain(at, idle);
            // When parking every idle screen still would not make enough room, nothing is parked,
            // so the playing wall is not broken up for nothing.
            if (Room + gain < need) return false;  // keep the wall; THIS GIF cannot play
            while (Room < need)
            {
                var farthest = Farthest(at, idle);
                if (farthest == null) return false;
                screens.Remove(farthest);
                Dispose(farthest, $"parked to make room for a GIF {Vector3.Distance(at, near.transform.position):0} m from you (it stood " +
                    $"{Vector3.Distance(at, farthest.Sign.transform.position):0} m away{(farthest.Paused ? ", paused" : "")})", now, keep: true);
            }
            return true;
        }

        /// <summary>What MakeRoom would free among the screens it would park - a frame counts only
        ///  when every screen using it is one of them.</summary>
        private long IdleGain(Vector3 me, Func<Screen, float, bool> idle)
        {
            var mine = new Dictionary<byte[], int>();  // frame -> how many of the screens idle here use it
            foreach (var sc in screens)
            {
                if (sc.Sign && idle(sc, Vector3.Distance(me, sc.Sign.transform.position)))
                    foreach (var frame in new HashSet<byte[]>(sc.Frames)) mine[frame] = mine.TryGetValue(frame, out int n) ? n + 1 : 1;
            }
            long gain = 0;
            // A frame is freed only when every screen using it is in the idle set. A frame shared
            // with a screen that keeps playing stays held.
            foreach (var kv in mine) if (users.TryGetValue(kv.Key, out int n) && n == kv.Value) gain += kv.Key.Length;  // all users are here
            return gain;
        }

        /// <summary>What parking every idle screen (out of range or paused, not on
        ///  <paramref name="near"/>) would free.</summary>
        public long Parkable(Sign near)
        {
            var me = Player.m_localPlayer;
            if (!me || !near) return 0;
            var far = PluginConfig.PlayDistance.Value;
            return IdleGain(me.transform.position, (sc, d) => (object)sc.Sign != (object)near && (d > far || sc.Paused));
        }

        /// <summary>Whether any screen of this GIF is playing right now.</summary>
        public bool Playing(string key)
        {
            if (key == null) return false;
            foreach (var sc in screens) if (sc.Key == key) return true;
            return false;
        }

        /// <summary>The farthest screen <paramref name="takes"/> accepts: first among those whose
        ///  stopping frees some frames, then among all.</summary>
        private Screen Farthest(Vector3 me, Func<Screen, float, bool> takes)
        {
            Screen worst = null;
            float worstD = -1f;

            // The first pass only considers screens that actually free bytes. The second pass,
            // which runs only when the first found none, takes any screen so the loop can still
            // move forward.
            for (int pass = 0; pass < 2 && worst == null; pass++)
                foreach (var sc in screens)
                    if (sc.Sign)
                    {
                        float d = Vector3.Distance(me, sc.Sign.transform.position);
                        if (d > worstD && takes(sc, d) && (pass == 1 || OnlyHere(sc) > 0)) { worstD = d; worst = sc; }
                    }

            return worst;
        }

        /// <summary>Keeps held within the budget by parking the farthest playing screens, then drops
        ///  the oldest parked sets until held and parked frames together fit.</summary>
        private void Trim(float now, Player p)
        {
            long budget = Budget;
            while (held > budget && screens.Count > 0)
            {
                // Without a player, distances are taken from the world origin.
                var worst = Farthest(p ? p.transform.position : Vector3.zero, (sc, d) => true);
                if (worst == null) break;  // no screen still has its sign
                screens.Remove(worst);
                Dispose(worst, $"stopped: the GIF memory is {budget >> 20} MB now (the farthest first)", now, keep: true);
            }
            while (held + parkedBytes > budget && parked.Count > 0) DropOldest("over the GIF memory");
        }

        /// <summary>Stops the GIF on one sign, or every screen (null). Its frames are parked unless
        ///  <paramref name="keep"/> is false. Returns how many stopped.</summary>
        public int Stop(Sign only, bool keep = true)
        {
            int n = 0;
            for (int i = screens.Count - 1; i >= 0; i--)
            {
                // Null means every screen. The reference compare makes sure a destroyed sign still
                // matches its own screens.
                if ((object)only != null && (object)screens[i].Sign != (object)only) continue;
                Dispose(screens[i], keep ? "stopped (its frames parked)" : "stopped", Time.unscaledTime, keep);
                screens.RemoveAt(i);
                n++;
            }
            return n;
        }

        /// <summary>Stops every screen and drops every parked set.</summary>
        public void StopAll()
        {
            Stop(null, keep: false);
            parked.Clear();
            parkedBytes = 0;
        }

        /// <summary>Does this sign hold one of OUR screens?</summary>
        public bool Plays(Sign s)
        {
            return screens.Exists(sc => (object)sc.Sign == (object)s);
        }

        /// <summary>Is our screen on this sign paused?</summary>
        public bool Paused(Sign s) { return screens.Exists(sc => (object)sc.Sign == (object)s && sc.Paused); }

        /// <summary>The transform of the first screen playing on one of these signs, or null.</summary>
        public UnityEngine.Transform ScreenOver(IList<Sign> stack) {
            foreach (var sc in screens) {
                if (sc.Go == null) continue;
                foreach (var s in stack) if (sc.Sign == s) return sc.Go.transform;
            }
            return null;
        }

        /// <summary>Hides (<paramref name="on"/>) or shows again every screen that plays on, or hides
        ///  the text of, one of these signs.</summary>
        public void Veil(IList<Sign> stack, bool on) {
            foreach (var sc in screens) {
                bool covers = false;
                for (int i = 0; i < stack.Count && !covers; i++) {
                    var s = stack[i];
                    if (sc.Sign == s) covers = true;
                    else for (int j = 0; j < sc.Hidden.Count && !covers; j++) covers = sc.Hidden[j] == s;
                }
                if (covers && sc.Go != null && sc.Go.activeSelf == on) sc.Go.SetActive(!on);
            }
        }

        /// <summary>Pauses or resumes the GIF on one sign, or every screen (null). A resumed GIF
        ///  carries on from the frame it showed. Returns how many changed.</summary>
        public int Pause(Sign only, bool paused)
        {
            int n = 0;
            foreach (var sc in screens)
            {
                if ((object)only != null && (object)sc.Sign != (object)only) continue;
                if (sc.Paused == paused) continue;
                sc.Paused = paused;
                if (!paused)
                {
                    // Started is moved back by the end time of the frame before the one shown,
                    // which is the start of the shown frame. With Ends 100, 150, 250 and Index 2,
                    // play resumes at 150 ms.
                    long at = sc.Index > 0 && sc.Index <= sc.Ends.Length ? sc.Ends[sc.Index - 1] : 0;
                    sc.Started = Time.unscaledTime - at / 1000f;
                }
                n++;
            }
            return n;
        }

        /// <summary>Frees a screen: its frames no other screen uses leave the budget (parked first
        ///  when <paramref name="keep"/>), its objects are destroyed and the text it hid shows again.</summary>
        private void Dispose(Screen sc, string why, float now, bool keep)
        {
            long freed = 0;
            foreach (var frame in new HashSet<byte[]>(sc.Frames))
            {
                if (!users.TryGetValue(frame, out int n)) continue;
                // The reference count is decremented once per distinct frame, which matches the
                // increment in StartTimed over the same distinct set.
                if (n > 1) users[frame] = n - 1;
                else
                {
                    users.Remove(frame);
                    held -= frame.Length;
                    freed += frame.Length;
                }
            }
            // Park runs after this screen's counts are released and only when no other screen has
            // the same key. Its bytes move into parkedBytes, while frames still shared stay in
            // held as well.
            if (keep) Park(sc, now);
            // Only bytes that actually leave held are reported, so a waiting restore is woken only
            // when there is new room.
            if (freed > 0) Plugin.Restore?.RoomFreed();
            if (sc.Go) UnityEngine.Object.Destroy(sc.Go);
            if (sc.Tex) UnityEngine.Object.Destroy(sc.Tex);
            int shown = 0;
            foreach (var o in sc.Hidden)
            {
                // A hidden sign that has since been destroyed is skipped, so only live signs get
                // their text back.
                if (!o) continue;
                o.m_textWidget.enabled = true;
                shown++;
            }
            Plugin.Log.LogInfo(string.Format("screen on {0} {1} after {2:0.0} s: {3} frames shown, {4} skipped, ", sc.Id, why, now - sc.Started, sc.Shown, sc.Skipped)
                + string.Format("the text of {0} of {1} sign(s) shows again; {2} parked, {3} MB held", shown, sc.Hidden.Count, parked.Count, Held >> 20));
        }

        // ------------------------------------------------------------------ rows

        public sealed class Row { public string Text; public Sign Sign; public bool Paused; }

        public List<Row> Describe(float now)
        {
            var result = new List<Row>();
            bool play = PluginConfig.PlayGifs.Value;
            // By id: a wall\'s many copies keep their order instead of swapping places on every refresh.
            var mine = new List<Screen>(screens);
            mine.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            foreach (var sc in mine)
            {
                // "paused by the operator" and "frozen by the GIF switch" look alike (all dark) but
                // mean different things.
                string state = sc.Paused ? "paused" : (!play ? "frozen (Play all GIFs)" : string.Format("{0:0.#} shown/s", sc.Rate));
                result.Add(new Row { Text = $"{sc.W}x{sc.H}, {sc.Frames.Length} frames at {sc.Fps:0.#} fps ({state})" +
                    (sc.Lit ? ", lit by the scene" : ", glowing") + (sc.Hidden.Count > 1 ? $", covers {sc.Hidden.Count} signs" : ""), Sign = sc.Sign, Paused = sc.Paused });
            }
            return result;
        }

        /// <summary>Per screen: frames, rate, upload timing, memory.</summary>
        public string Stats(float now)
        {
            var j = new StringBuilder("[");
            for (int i = 0; i < screens.Count; i++)
            {
                var sc = screens[i];
                if (i > 0) j.Append(',');
                j.Append("{\"id\":").Append(Json.Str(sc.Id))
                    .Append(",\"w\":").Append(sc.W)
                    .Append(",\"h\":").Append(sc.H)
                    .Append(",\"frames\":").Append(sc.Frames.Length)
                    .Append(",\"fps\":").Append(Json.F(sc.Fps))
                    .Append(",\"shown\":").Append(sc.Shown)
                    .Append(",\"realFps\":").Append(Json.F(sc.Rate))
                    .Append(",\"paused\":").Append(sc.Paused ? "true" : "false")
                    .Append(",\"skipped\":").Append(sc.Skipped)
                    .Append(",\"avgMs\":").Append(Json.F(sc.Shown > 0 ? sc.SumMs / sc.Shown : 0))
                    .Append(",\"maxMs\":").Append(Json.F(sc.MaxMs))
                    .Append(",\"mb\":").Append(Json.F(sc.Bytes / 1048576.0))
                    .Append(",\"lit\":").Append(sc.Lit ? "true" : "false")
                    .Append('}');
            }
            return j.Append(']').ToString();
        }

        private static readonly Comparison<Screen> Farther = (a, b) => b.Dist.CompareTo(a.Dist);

        private sealed class Parked { public ScreenFrames Frames; public float At; }
    }
}
