using System;
using System.Collections.Generic;
using System.Text;
using SignLink.Pictures;
using SignLink.Signs;
using UnityEngine;

namespace SignLink.Animation
{
    /// <summary>
    /// Flip book saved on the sign: "signlink_anim" (packed frames and fps) plus
    /// the sign's text (first frame).
    /// </summary>
    internal sealed class StoredAnims
    {
        public int Count => playing.Count;
        public bool Drives(Sign s) => s && playing.ContainsKey(s);

        /// <summary>Frames as blob. The blob plus its first frame must fit
        /// StoredAnims.MaxBytes.</summary>
        public static byte[] Pack(IList<string> frames, float fps) => AnimBlob.Pack(frames, fps);
        /// <summary>Reads a stored blob; false on anything wrong.</summary>
        public static bool TryUnpack(byte[] blob, out string[] frames, out float fps) => AnimBlob.TryUnpack(blob, out frames, out fps);

        /// <summary>The animation stored on the sign: the blob, or null.</summary>
        public static byte[] Blob(Sign s) => SignFinder.Zdo(s)?.GetByteArray(Key, null);

        public static readonly int Key = "signlink_anim".GetStableHashCode();
        /// <summary>Whether it is still (0, the default: it plays). Otherwise the sign
        /// shows the first frame and stays. Stored as the blob's fingerprint (see Mark),
        /// so a frames change by any path stops it without a state push.</summary>
        public static readonly int StillKey = "signlink_anim_still".GetStableHashCode();

        /// <summary>Saves the frames on the sign, the first one as its text.</summary>
        /// <returns>A report for the chat.</returns>
        public string Store(Sign s, IList<string> frames, float fps, string name = null)
        {
            if (frames.Count == 0)
                throw new ArgumentException("no frames");
            if (fps <= 0f || fps > 60f)
                throw new ArgumentException("fps must be in (0, 60]");
            if (!AnimBlob.Fits(frames, out long all))
                throw new ArgumentException(all + " characters in all: over the " + AnimBlob.MaxChars + " a saved animation holds (no game would play it)");
            SignText.RequireEdit(s);
            byte[] blob = Pack(frames, fps);
            // Both are sent: the blob and the first frame as the sign's text, so the cap counts
            // both.
            int cost = blob.Length + Encoding.UTF8.GetByteCount(frames[0]);
            if (cost > MaxBytes)
                throw new ArgumentException((cost / 1024) + " KB with the first frame as text: over " + (MaxBytes / 1024) + " KB, too big to send in multiplayer");
            SignText.RequireRoom(s, SaveCost.Bytes(new[] { frames[0] }, blob.Length), "this animation");
            // SetContent writes the first frame as text and returns the sign to use; the blob goes
            // on that sign's ZDO.
            var zdo = SignFinder.Zdo(SignBuilder.SetContent(s, new[] { frames[0] }, name)[0]);
            zdo.Set(Key, blob);
            // A new blob would already expire the old mark, but it is reset so the key holds no
            // leftover value.
            if (zdo.GetInt(StillKey, 0) != 0) zdo.Set(StillKey, 0, false);
            paused.Remove(zdo.m_uid);
            // Zero forces a scan on the next Step, so the new frames are judged without waiting up
            // to a second.
            nextScan = 0f;
            return "{\"ok\":true,\"frames\":" + frames.Count + ",\"kb\":" + (blob.Length / 1024) + "}";
        }

        public bool Remove(Sign s)
        {
            var zdo = SignFinder.Zdo(s);
            var blob = Blob(s);
            if (zdo == null || blob == null || blob.Length == 0) return false;
            SignText.RequireEdit(s);
            // Claims ownership before writing the ZDO, so the change is made by this client.
            s.m_nview.ClaimOwnership();
            zdo.Set(Key, Array.Empty<byte>());
            if (zdo.GetInt(StillKey, 0) != 0) zdo.Set(StillKey, 0, false);
            // Clears the recorded source so the sign no longer reports an animation recipe.
            SignMarks.SetSource(s, "");
            Forget(s);
            return true;
        }

        public static bool HasFrames(ZDO zdo)
        {
            var blob = zdo?.GetByteArray(Key, null);
            return blob != null && blob.Length != 0;
        }

        /// <summary>Still mode means: a "still" key matching the blob's current
        /// fingerprint. A "still" key with no (or different) frames is expired
        /// and reads as playing.</summary>
        public static bool Still(ZDO zdo)
        {
            int mark = zdo?.GetInt(StillKey, 0) ?? 0;
            if (mark == 0) return false;
            var blob = zdo.GetByteArray(Key, null);
            return blob != null && blob.Length != 0 && Mark(blob) == mark;
        }

        /// <summary>Fingerprint of the blob (its length, first and last 4 KB), so
        /// "still" does not outlive the frames it was set for. Never 0 or 1.</summary>
        private static int Mark(byte[] blob)
        {
            // The "still" key stores this value, so a blob with different length, head or tail
            // yields a different mark and the old "still" expires. 0 means playing and is never
            // returned; 1 is also mapped away, to 2.
            uint h = 2166136261u;                        // FNV-1a, deterministic
            void Add(byte g) { h = (h ^ g) * 16777619u; }
            for (int i = 0; i < 4; i++) Add((byte)(blob.Length >> (8 * i)));
            int head = Math.Min(4096, blob.Length);
            for (int i = 0; i < head; i++) Add(blob[i]);
            // Starts at head so a blob under 8 KB is not hashed twice; for a 3000-byte blob head
            // is 3000 and this loop adds nothing.
            for (int i = Math.Max(head, blob.Length - 4096); i < blob.Length; i++) Add(blob[i]);
            int m = (int)h;
            return m == 0 || m == 1 ? 2 : m;
        }

        /// <summary>Starts (still = false) or ends playback of an animation that is
        /// already there, without touching the blob. Returns a report for the chat.</summary>
        public string SetMoving(Sign s, bool on)
        {
            // s may be a leftover reference: bool check before any Unity call.
            var zdo = s ? SignFinder.Zdo(s) : null;
            if (zdo == null) throw new InvalidOperationException("the sign is gone (unloaded or removed)");
            if (!HasFrames(zdo)) return "that sign has no saved animation any more.";
            SignText.RequireEdit(s);
            s.m_nview.ClaimOwnership();
            // Playing writes 0; still writes the mark of the current blob, which a later frames
            // change invalidates.
            zdo.Set(StillKey, on ? 0 : Mark(zdo.GetByteArray(Key, null)), false);
            var stored = SignRecipe.Parse(SignMarks.Source(s));
            // The stored recipe's Still flag is flipped only when it disagrees with the new state.
            if (stored.Kind == SignRecipe.Kinds.Art && stored.Still == on)
            {
                stored.Still = !on;
                SignMarks.SetSource(s, stored.ToString());
            }
            if (on)
            {
                // Lets a rejected set be judged again when play is asked for.
                rejected.Remove(zdo.m_uid);
                nextScan = 0f;
                return "it moves again, for every SignLink player.";
            }
            Forget(s);
            return "it moves no more, for anyone: its sign shows the first frame; Moving starts it again.";
        }

        public void Step(float now)
        {
            if (!ZNet.instance)                      // main menu: the previous world's signs are gone
            {
                // ZDO-bound state from the previous world is meaningless, so every cache is
                // dropped without restoring texts.
                if (playing.Count > 0) playing.Clear();
                if (rejected.Count + hashes.Count + paused.Count + evicted.Count > 0)
                {
                    rejected.Clear(); hashes.Clear(); paused.Clear(); evicted.Clear();
                }
                return;
            }
            if (!PluginConfig.PlayAnimations.Value) { if (playing.Count > 0) ForgetAll(); return; }

            if (now >= nextScan) Scan(now);
            if (playing.Count == 0) return;

            var player = Player.m_localPlayer;
            float maxDist = PluginConfig.PlayDistance.Value;
            double netTime = ZNet.instance.GetTimeSeconds();

            due.Clear(); due.AddRange(playing.Values);
            if (player && due.Count > 1)            // closest signs get their frames first within a tick
            { nearest.Me = player.transform.position; due.Sort(nearest); }
            if (now - spentSince >= 1f) { spentSince = now; spentMs = 0; }
            double spent = 0;

            foreach (var p in due)
            {
                // Shared across ticks: once 100 ms of drawing is spent within the current second,
                // no sign gets a new frame until spentSince is reset.
                if (spentMs >= BudgetMsPerSecond) break;  // this second's budget is spent
                // Return, not break, and the second's budget is kept; the remaining signs are not
                // drawn this tick, and since their Index is unchanged they still count as due next
                // tick.
                if (spent >= StepMs) return;              // leftover changes earn the next tick, not this one
                var zdo = p.Sign ? SignFinder.Zdo(p.Sign) : null;
                // Signs driven by Plugin.Text, paused or not viewable are skipped but stay in the
                // set.
                if (zdo == null || Plugin.Text.Drives(p.Sign) || paused.Contains(zdo.m_uid) || !p.Sign.m_isViewable) continue;
                if (player && Vector3.Distance(player.transform.position, p.Sign.transform.position) > maxDist) continue;

                // Frame index comes from the network time, not a local counter, so every client
                // shows the same frame. Example: netTime = 10.3 s at 4 fps over 6 frames gives
                // floor(41.2) = 41, 41 % 6 = 5.
                int frame = (int)(Math.Floor(netTime * p.Fps) % p.Frames.Length);
                // Only a changed frame is drawn, so a sign costs time only when its frame changes.
                if (frame == p.Index) continue;
                p.Index = frame;
                try
                {
                    double t = SignText.Apply(p.Sign, p.Frames[frame], true);
                    spentMs += t; spent += t;
                    bool over = t > StopMs;
                    // One slow frame is tolerated; only two in a row over StopMs stop the
                    // animation.
                    if (over && p.OverLast)
                        throw new InvalidOperationException("two frames in a row took over " + StopMs.ToString("0") + " ms to show (the last " + t.ToString("0") + " ms)");
                    p.OverLast = over;
                    // A frame is slow when its cost over a whole second at this fps passes the
                    // limit: 20 ms at 10 fps is 200 ms, over 150.
                    p.Slow[p.SlowAt] = t * p.Fps > SlowMsPerSecond;
                    p.SlowAt = (p.SlowAt + 1) % SlowWindow;
                    // Counts slow frames across the ring of the last SlowWindow changes;
                    // SlowFrames of them stop it.
                    int n = 0; foreach (bool slow in p.Slow) if (slow) n++;
                    if (n >= SlowFrames)
                        throw new InvalidOperationException("showing it takes over " + SlowMsPerSecond.ToString("0") + " ms of every second");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("stored animation on " + SignFinder.Id(p.Sign) + " stopped: " + ex.Message);
                    var z2 = SignFinder.Zdo(p.Sign);
                    // Keyed by hash so a new frames set on the same sign is judged again, while
                    // this one is skipped.
                    if (z2 != null) rejected[z2.m_uid] = p.Hash;   // do not retry on this frames revision
                    playing.Remove(p.Sign);
                    // Put back the sign's own text so no half-played frame stays shown.
                    SignText.Restore(p.Sign);
                }
            }
        }

        /// <summary>SlowFrames slow frames within the last SlowWindow frames stop it.</summary>
        private const int SlowWindow = 10, SlowFrames = 3;

        private void Scan(float now)
        {
            nextScan = now + 1f;
            if (now - judgeSecond >= 1f) { judgeSecond = now; judgesThisSecond = 0; }
            var player = Player.m_localPlayer;
            var me = player ? player.transform.position : Vector3.zero;
            float nearMax = PluginConfig.PlayDistance.Value + JudgeMargin;

            long chars = 0;
            float furthest = -1f;
            foreach (var q in playing.Values)
            {
                chars += q.Chars;
                if (q.Sign) furthest = Mathf.Max(furthest, Vector3.Distance(me, q.Sign.transform.position));
            }

            var keep = new HashSet<Sign>();
            foreach (var s in SignFinder.Loaded())
            {
                var zdo = SignFinder.Zdo(s);
                if (zdo == null || Still(zdo)) continue;
                playing.TryGetValue(s, out var p);
                // An unchanged data revision means nothing on the sign changed since it was
                // accepted, so skip hashing and judging.
                if (p != null && p.Revision == zdo.DataRevision) { keep.Add(s); continue; }
                byte[] blob = zdo.GetByteArray(Key, null);
                if (blob == null || blob.Length == 0) continue;
                float d = player ? Vector3.Distance(me, s.transform.position) : 0f;
                // Signs beyond play distance plus margin are not judged; one already playing stays
                // in the set.
                if (d > nearMax) { if (p != null) keep.Add(s); continue; }
                int hash = HashOf(zdo, blob);
                string text = zdo.GetString(ZDOVars.s_text, "");
                // Text-only refresh: the animation is unchanged.
                if (p != null && p.Hash == hash && text == p.Frames[0])
                { p.Revision = zdo.DataRevision; keep.Add(s); continue; }
                // A rejected frames set is not judged again until its hash changes.
                if (rejected.TryGetValue(zdo.m_uid, out int bad) && bad == hash) continue;
                // A sign evicted by the cap waits while it still would not fit and is not clearly nearer.
                if (evicted.TryGetValue(zdo.m_uid, out var gone) && gone.Key == hash && chars + gone.Value > MaxChars && !(d < furthest - Nearer))
                { if (p != null) keep.Add(s); continue; }
                // Judges run one per sign at a time and at most JudgesPerSecond per second, since
                // each unpacks and costs every frame.
                if (judging.Contains(zdo.m_uid) || judgesThisSecond >= JudgesPerSecond)
                { if (p != null) keep.Add(s); continue; }   // over budget: re-examined the next pass, while visible
                judgesThisSecond++;
                judging.Add(zdo.m_uid);
                Judge(s, zdo.m_uid, zdo.DataRevision, blob, hash, text);
                // The old frames keep playing until OnJudged replaces or rejects them.
                if (p != null) keep.Add(s);  // keep playing the old frame set until the new one is judged
            }
            // Copy the keys because Forget removes from playing.
            foreach (var s in new List<Sign>(playing.Keys))
                if (!keep.Contains(s)) Forget(s);
            // These caches are only skip hints; clearing them at most causes a re-hash or
            // re-judge.
            if (rejected.Count > 2000) rejected.Clear();
            if (hashes.Count > 2000) hashes.Clear();
            if (evicted.Count > 2000) evicted.Clear();
            EnforceCap();
        }

        /// <summary>FNV-1a, cached per ZDO and data revision.</summary>
        private int HashOf(ZDO zdo, byte[] blob)
        {
            if (hashes.TryGetValue(zdo.m_uid, out var cached) && cached.Key == zdo.DataRevision)
                return cached.Value;
            // Seeds the FNV-1a offset basis (2166136261 as int) with the length; int
            // multiplication wraps unchecked, matching the uint form.
            int h = -2128831035 ^ blob.Length;
            for (int i = 0; i < blob.Length; i++) h = (h ^ blob[i]) * 16777619;
            hashes[zdo.m_uid] = new KeyValuePair<uint, int>(zdo.DataRevision, h);
            return h;
        }

        /// <summary>Unpacks and costs the frames off the game thread.</summary>
        private void Judge(Sign s, ZDOID uid, uint revision, byte[] blob, int hash, string text)
        {
            // Runs on a pool thread: it must not touch Unity objects or the dictionaries, only the
            // copied blob and text; results go back through MainThread.Post.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                var j = new Judged();
                try
                {
                    if (!AnimBlob.TryUnpack(blob, out string[] frames, out float fps))
                        j.Why = "unreadable";
                    else if (frames[0] != text)
                        j.Why = "its first frame is not the sign's text (edited by hand since)";
                    else
                    {
                        // Per frame: the budget is per changed frame, so frames are
                        // costed one at a time, never summed into one charset.
                        long worst = 0, total = 0;
                        foreach (var f in frames)
                        {
                            long c = SaveCost.Glyphs(new[] { f });
                            worst = Math.Max(worst, c);
                            total += c;
                            j.Chars += f.Length;
                        }
                        // Worst single frame bounds one change; steady cost is the mean frame cost
                        // times changes per second. Example: frames of 2000 and 4000 glyphs at 10
                        // fps: 3000 × 0.0135 × 10 ≈ 405 ms, rejected.
                        double oneChange = worst * GlyphMs;
                        double steady = total * GlyphMs * fps / frames.Length;
                        if (oneChange > MaxFrameMs)
                            j.Why = "too heavy to play: a frame takes about " + oneChange.ToString("0") + " ms to show";
                        else if (steady > MaxMsPerSecond)
                            j.Why = "too heavy to play: about " + steady.ToString("0") + " ms of every second";
                        else { j.Frames = frames; j.Fps = fps; }
                    }
                }
                catch (Exception ex) { j.Why = ex.Message; }
                MainThread.Post(() => OnJudged(s, uid, revision, hash, j));
            });
        }

        private void OnJudged(Sign s, ZDOID uid, uint revision, int hash, Judged j)
        {
            judging.Remove(uid);
            var zdo = s ? SignFinder.Zdo(s) : null;
            // The Sign object may now hold another ZDO; a result for a different uid is dropped.
            if (zdo == null || zdo.m_uid != uid) return;   // signs are recycled
            if (j.Why != null)
            {
                rejected[uid] = hash;
                Plugin.Log.LogInfo("a saved animation on " + SignFinder.Id(s) + " is not played (" + j.Why + "): its first frame shows");
                return;
            }
            // The frames may have changed while they were judged.
            if (HashOf(zdo, zdo.GetByteArray(Key, null) ?? new byte[0]) != hash) return;
            playing[s] = new Playing { Sign = s, Frames = j.Frames, Fps = j.Fps, Revision = zdo.DataRevision, Hash = hash, Chars = j.Chars };
            rejected.Remove(uid);
            evicted.Remove(uid);                           // re-accepted
            EnforceCap();
        }

        /// <summary>Evicts the furthest playing signs while their characters
        /// together are over MaxChars.</summary>
        private void EnforceCap()
        {
            long chars = 0;
            foreach (var q in playing.Values) chars += q.Chars;
            if (chars <= MaxChars) return;
            var player = Player.m_localPlayer;
            var me = player ? player.transform.position : Vector3.zero;
            var far = new List<Playing>(playing.Values);
            // Sorted furthest first; a destroyed sign counts as distance 0, so it is evicted last.
            far.Sort((a, b) =>
                (b.Sign ? Vector3.Distance(b.Sign.transform.position, me) : 0f)
                    .CompareTo(a.Sign ? Vector3.Distance(a.Sign.transform.position, me) : 0f));
            foreach (var p in far)
            {
                if (chars <= MaxChars) break;
                chars -= p.Chars;
                var z = p.Sign ? SignFinder.Zdo(p.Sign) : null;
                // Remembered with its size so Scan can tell if it would fit back.
                if (z != null) evicted[z.m_uid] = new KeyValuePair<int, long>(p.Hash, p.Chars);
                Forget(p.Sign);
            }
        }

        private void Forget(Sign s)
        {
            // Restore only a sign this mod was playing and that still exists.
            if (playing.Remove(s) && s && SignFinder.Zdo(s) != null) SignText.Restore(s);
        }

        public void StopAll() => ForgetAll();

        private void ForgetAll()
        {
            foreach (var s in new List<Sign>(playing.Keys)) Forget(s);
        }

        /// <summary>Frees the stored frames only: the sign and its text stay.</summary>
        public static void ClearBlob(Sign s)
        {
            var zdo = SignFinder.Zdo(s);
            var blob = zdo?.GetByteArray(Key, null);
            if (blob != null && blob.Length != 0) zdo.Set(Key, Array.Empty<byte>());
            if (zdo != null && zdo.GetInt(StillKey, 0) != 0) zdo.Set(StillKey, 0, false);
            // Static, so it reaches the live instance; the text is not restored, since the sign
            // keeps its current text.
            Plugin.Stored?.playing.Remove(s);
        }

        /// <summary>Whether the sign's animation is paused: it keeps its blob
        /// and is not played.</summary>
        public bool Paused(Sign s) { var z = s ? SignFinder.Zdo(s) : null; return z != null && paused.Contains(z.m_uid); }

        public void Pause(Sign s, bool pause)
        {
            var z = s ? SignFinder.Zdo(s) : null;
            if (z == null) return;
            // Pausing restores the text at once; playing state stays, so resume needs no new
            // judge.
            if (pause) { paused.Add(z.m_uid); SignText.Restore(s); }   // left paused mid-playback: show the real text, never the frame
            else paused.Remove(z.m_uid);
            // Index -1 matches no frame, so the next Step redraws even if the frame did not
            // advance.
            if (playing.TryGetValue(s, out var p)) p.Index = -1;   // redraw the current frame on resume
        }

        public List<KeyValuePair<string, Sign>> Describe()
        {
            var list = new List<KeyValuePair<string, Sign>>();
            foreach (var p in playing.Values)
                if (p.Sign) list.Add(new KeyValuePair<string, Sign>(p.Frames.Length + " frames at " + p.Fps.ToString("0.#") + " fps", p.Sign));
            return list;
        }

        /// <summary>Frame count and frames per second of the referenced sign's
        /// animation, or false when its animation is not currently playing
        /// (off by setting, or not judged yet).</summary>
        public bool Info(Sign s, out int frames, out float fps)
        {
            frames = 0; fps = 0;
            if (!s || !playing.TryGetValue(s, out var p)) return false;
            frames = p.Frames.Length; fps = p.Fps;
            return true;
        }

        private sealed class Playing
        {
            public Sign Sign;
            public string[] Frames;
            public float Fps;
            public uint Revision;
            public int Hash;
            public long Chars;
            public int Index = -1;
            public readonly bool[] Slow = new bool[SlowWindow];
            public int SlowAt;
            public bool OverLast;
        }

        private sealed class Judged
        {
            public string[] Frames;
            public float Fps;
            public long Chars;
            public string Why;
        }

        private sealed class Nearest : IComparer<Playing>
        {
            public Vector3 Me;
            /// <summary>
            /// A destroyed sign sorts last.
            /// </summary>
            private float Far(Playing p) => p.Sign ? (p.Sign.transform.position - Me).sqrMagnitude : float.MaxValue;
            public int Compare(Playing x, Playing y) => Far(x).CompareTo(Far(y));
        }

        private readonly Nearest nearest = new Nearest();
        private readonly Dictionary<Sign, Playing> playing = new Dictionary<Sign, Playing>();
        /// <summary>Largest blob plus first frame a sign may hold, in bytes.</summary>
        public const int MaxBytes = AnimBlob.MaxBytes;
        /// <summary>Slow limit for one frame's share of a second, in ms.</summary>
        private const double SlowMsPerSecond = 150;
        /// <summary>Most characters all playing signs may hold together.</summary>
        private const long MaxChars = 67108864L;
        private const double GlyphMs = 0.0135;
        private const double MaxFrameMs = 100, MaxMsPerSecond = 100;
        private const double BudgetMsPerSecond = 100;
        private const double StepMs = 6;
        /// <summary>An evicted sign comes back only when this much nearer than the
        /// furthest playing one.</summary>
        private const float Nearer = 4f;
        /// <summary>Over this for two frames in a row stops the animation.</summary>
        private const double StopMs = 150;
        private const float JudgeMargin = 16f;                         // re-check before walking into play distance
        private readonly Dictionary<ZDOID, int> rejected = new Dictionary<ZDOID, int>();   // uid -> rejected hash
        private readonly Dictionary<ZDOID, KeyValuePair<uint, int>> hashes = new Dictionary<ZDOID, KeyValuePair<uint, int>>();   // uid -> revision, fnv1a-32
        private readonly HashSet<ZDOID> judging = new HashSet<ZDOID>();
        private readonly HashSet<ZDOID> paused = new HashSet<ZDOID>();
        /// <summary>Signs left out of the playing set by the character cap, by uid:
        /// hash + characters.</summary>
        private readonly Dictionary<ZDOID, KeyValuePair<int, long>> evicted = new Dictionary<ZDOID, KeyValuePair<int, long>>();
        private float nextScan;
        private float judgeSecond;
        private int judgesThisSecond;
        private double spentMs;                                           // this second's time spent showing frames
        private float spentSince;
        private readonly List<Playing> due = new List<Playing>();
        /// <summary>At most this many judges start per second.</summary>
        private const int JudgesPerSecond = 2;
    }
}
