using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SignLink.Pictures;
using SignLink.Signs;
using UnityEngine;

namespace SignLink.Animation
{
    /// <summary>
    /// Brings back the GIF screens over picture signs. Every couple of seconds it picks the nearest sign in range whose
    /// GIF has no screen yet, reads and decodes the file on a worker thread, and puts the screen on when that is done.
    /// When the size of the frames is already known, room is made in the screens before the file is read, and the sign
    /// waits when there is not enough.
    /// </summary>
    internal sealed class ScreenRestore
    {
        private const float ScanEvery = 2f;

        /// <summary>
        /// Attempts per gate key, with the time tried; one file is decoded at most once a minute,
        /// whichever sign asks.
        /// </summary>
        private readonly Dictionary<string, float> decoded = new Dictionary<string, float>();

        /// <summary>
        /// Signs not to be tried before the time given.
        /// </summary>
        private readonly Dictionary<ZDOID, float> waiting = new Dictionary<ZDOID, float>();

        /// <summary>
        /// Signs waiting for room; kept until the screen plays or the sign is skipped.
        /// </summary>
        private readonly HashSet<ZDOID> noRoom = new HashSet<ZDOID>();

        /// <summary>
        /// Frame size and count per file stamp; written from the worker thread, so always locked.
        /// </summary>
        private readonly Dictionary<string, Measured> measured = new Dictionary<string, Measured>();

        /// <summary>
        /// Signs whose missing file was already logged.
        /// </summary>
        private readonly HashSet<ZDOID> told = new HashSet<ZDOID>();

        /// <summary>
        /// The picture source each sign was given up on; a new source makes the sign eligible
        /// again.
        /// </summary>
        private readonly Dictionary<ZDOID, string> skipped = new Dictionary<ZDOID, string>();

        private readonly Dictionary<ZDOID, string> paused = new Dictionary<ZDOID, string>();

        private float nextScan;

        /// <summary>
        /// At most one decode at a time; cleared on the main thread by Finish or by the error
        /// handler.
        /// </summary>
        private bool busy;

        private const float RetrySeconds = 60f;

        /// <summary>Whether this screen gave up on this very picture (it stays off until the sign is changed).</summary>
        public bool Skipped(Sign s)
        {
            ZDO zdo = s ? SignFinder.Zdo(s) : null;
            return zdo != null && skipped.TryGetValue(zdo.m_uid, out var gave) && gave == SignMarks.Source(s);
        }

        /// <summary>Whether it waits, quietly, until the screens have room (the picture stays off until then).</summary>
        public bool WaitsForRoom(Sign s)
        {
            ZDO zdo = s ? SignFinder.Zdo(s) : null;
            return zdo != null && noRoom.Contains(zdo.m_uid);
        }

        /// <summary>Makes the next scan happen right away (a picture was just carved or changed there).</summary>
        public void Soon() => nextScan = 0f;

        /// <summary>Forgets every GIF already looked at, so the next scan starts again (a restart, or the files on disk changed).</summary>
        public void Rescan()
        {
            // Skipped, paused and logged signs are kept.
            decoded.Clear();
            waiting.Clear();
            noRoom.Clear();
            nextScan = 0f;
        }

        /// <summary>The screens have room again: try the pictures that were waiting for that.</summary>
        public void RoomFreed()
        {
            if (noRoom.Count == 0)
                return;
            // Dropping their retry times makes them eligible at the next scan; they stay in noRoom
            // until resolved.
            foreach (var uid in noRoom)
                waiting.Remove(uid);
            nextScan = 0f;
        }

        /// <summary>Tries this sign again in a minute (logged only the first time when once is set).</summary>
        private void Retry(Sign s, string why, float now, bool once = false)
        {
            ZDO zdo = s ? SignFinder.Zdo(s) : null;
            if (zdo == null)
                return;
            waiting[zdo.m_uid] = now + RetrySeconds;
            // Add is false when this sign was already logged.
            if (!once || told.Add(zdo.m_uid))
                Plugin.Log.LogInfo($"screen on {SignFinder.Id(s)} waits: {why}");
        }

        /// <summary>Remembers whether the player paused this sign's screen, so a restored screen comes back paused.</summary>
        public void Pause(Sign s, bool on)
        {
            ZDO zdo = s ? SignFinder.Zdo(s) : null;
            if (zdo == null)
                return;
            if (on)
                paused[zdo.m_uid] = SignMarks.Source(s);
            else
                paused.Remove(zdo.m_uid);
        }

        /// <summary>There was not room right now: the picture waits until the screens have been freed (or a minute has passed).</summary>
        private void Later(Sign s, string why, float now)
        {
            ZDO zdo = s ? SignFinder.Zdo(s) : null;
            if (zdo == null)
                return;
            waiting[zdo.m_uid] = now + RetrySeconds;
            noRoom.Add(zdo.m_uid);
            Plugin.Log.LogInfo($"screen on {SignFinder.Id(s)} waits: {why}");
        }

        /// <summary>Forgets everything (the world was left).</summary>
        public void Clear()
        {
            decoded.Clear();
            waiting.Clear();
            noRoom.Clear();
            skipped.Clear();
            paused.Clear();
            told.Clear();
        }

        private void Skip(Sign s, string why)
        {
            ZDO zdo = s ? SignFinder.Zdo(s) : null;
            if (zdo == null)
                return;
            // A skipped sign no longer reports waiting for room.
            noRoom.Remove(zdo.m_uid);
            skipped[zdo.m_uid] = SignMarks.Source(s);
            Plugin.Log.LogInfo($"screen on {SignFinder.Id(s)} not restored: {why}");
        }

        public void Step(float now)
        {
            if (!ZNet.instance)
            {
                // With no world, everything is forgotten, but only when something is held.
                if (decoded.Count > 0 || waiting.Count > 0 || skipped.Count > 0 || paused.Count > 0
                    || noRoom.Count > 0 || told.Count > 0)
                    Clear();
                return;
            }
            if (busy || now < nextScan)
                return;
            // Set before the other checks, so with GIFs off or no player the scan still runs only
            // every ScanEvery seconds.
            nextScan = now + ScanEvery;
            if (!PluginConfig.PlayGifs.Value)
                return;
            Player me = Player.m_localPlayer;
            if (!me)
                return;

            Vector3 at = me.transform.position;
            float range = PluginConfig.PlayDistance.Value;
            Sign pick = null;
            string pickSrc = null;
            SignRecipe pickRecipe = null;

            foreach (Sign s in SignFinder.Loaded())
            {
                ZDO zdo = SignFinder.Zdo(s);
                if (zdo == null || zdo.GetInt(SignBuilder.CopyKey, 0) != 0)
                    continue;                          // a copy (or a screen)
                // The raw key is checked for a picture first; Source then gives the recipe, empty
                // for old saves.
                string src = zdo.GetString(SignMarks.SourceKey, "");
                if (!src.StartsWith("pic|", StringComparison.Ordinal))
                    continue;                          // not a picture
                src = SignMarks.Source(s);
                if (src.Length == 0)
                    continue;                          // old save: no recipe to read
                if (skipped.TryGetValue(zdo.m_uid, out string gave) && gave == src)
                    continue;                          // gave up on this one (the sign changes, then it tries again)
                if (waiting.TryGetValue(zdo.m_uid, out float retryAt) && now < retryAt)
                    continue;                          // not yet time to try again
                if (Plugin.Screens.Plays(s))
                    continue;                          // already has its screen

                float dist = Vector3.Distance(at, s.transform.position);
                if (dist > range)
                    continue;
                SignRecipe r = SignRecipe.Parse(src);
                if (r.Kind != SignRecipe.Kinds.Picture || !r.Animate
                    || !r.File.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
                    || !SignFinder.IsLoaded(s))        // never to a sign that is not there
                    continue;
                pick = s;
                // Shrinking the range leaves the nearest sign picked; on a tie the first found
                // stays.
                range = dist;
                pickSrc = src;
                pickRecipe = r;
            }

            if (pick)
                Start(pick, pickSrc, pickRecipe, now);

            // Each table is capped at 2000 entries; waiting and noRoom are cleared together so
            // that no sign is left in noRoom without a retry time.
            if (skipped.Count > 2000)
                skipped.Clear();
            if (paused.Count > 2000)
                paused.Clear();
            if (waiting.Count > 2000)
            {
                waiting.Clear();
                noRoom.Clear();
            }
            if (decoded.Count > 2000)
                decoded.Clear();
            if (told.Count > 2000)
                told.Clear();
            lock (measured)
            {
                if (measured.Count > 2000)
                    measured.Clear();
            }
        }

        private void Start(Sign s, string src, SignRecipe r, float now)
        {
            string name = SignRecipe.Clean(r.File);
            string path = PictureImporter.PathFor(r.File);
            if (path == null)
            { Skip(s, $"{name} is not a file name here, so its still stays"); return; }
            if (!File.Exists(path))
            { Retry(s, $"{name} is not in the images folder, so its still stays (looked for again every minute)", now, once: true); return; }

            var o = new PictureOptions();
            r.Apply(o);
            o.Detail = 0;                               // full detail
            string stamp = PictureImporter.Stamp(path);
            // A hit reuses frames already in memory for the width this sign's plan gives, without
            // reading the file.
            ScreenFrames hit = Plugin.Screens.FramesFor(stamp,
                (sw, sh) => PictureImporter.ScreenWidth(sw, sh, o.PlanFor(sw, sh).W, null));
            if (hit != null)
            {
                Finish(s, src, name, o, o.PlanFor(hit.SourceW, hit.SourceH), hit, "from memory");
                return;
            }

            ZDO zdo = SignFinder.Zdo(s);
            Measured m = null;
            if (stamp != null)
            {
                lock (measured)
                    measured.TryGetValue(stamp, out m);
            }
            // When the size is known, the gate is the screen key for the width this sign would
            // get, so the same file wanted at another width is not held off; otherwise it is the
            // stamp. A null stamp gives no gate and no hold-off.
            string gate = m != null
                ? PictureImporter.ScreenKey(stamp, PictureImporter.ScreenWidth(m.W, m.H, o.PlanFor(m.W, m.H).W, null))
                : stamp;
            // Example: tried at 100 s, now 130 s, so the sign waits until 160 s.
            if (gate != null && decoded.TryGetValue(gate, out float gaveUp) && now - gaveUp < RetrySeconds)
            {
                if (zdo != null)
                    waiting[zdo.m_uid] = gaveUp + RetrySeconds;   // tried not long ago: wait until its retry time
                return;
            }

            if (m != null)
            {
                /* The size of the frames is already known: room is made in the screens before the file is read,
                   and the sign waits when there is not enough. */
                int w = o.PlanFor(m.W, m.H).W;
                long bytes = PictureImporter.ScreenBytes(m.W, m.H,
                    PictureImporter.ScreenKept(m.W, m.H, m.Count, w, null), w, null);
                if (!Plugin.Screens.MakeRoom(bytes, s, now))
                {
                    Later(s, $"{name}: its frames would be {bytes >> 20} MB, the screens have room for {(Math.Max(0L, Plugin.Screens.Room) >> 20)} MB", now);
                    return;
                }
            }

            // Marked before the worker starts, so other signs showing the same file are held off
            // while it decodes.
            if (gate != null)
                decoded[gate] = now;
            if (zdo != null)
                waiting.Remove(zdo.m_uid);
            // Read on the main thread; the worker only uses these copies.
            long room = Plugin.Screens.Room;
            bool full = PictureImporter.FullQuality;
            busy = true;
            bool refusedForRoom = false;
            // Only the measured table is written here, under its lock; every other change of state
            // is posted back to the main thread.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var watch = Stopwatch.StartNew();
                    byte[] data = PictureImporter.ReadFile(path);
                    // When Inspect fails, the size and frame checks are passed over and GifScreen
                    // alone decides.
                    if (GifDecoder.Inspect(data, out int sw, out int sh, out int n))
                    {
                        // Recorded before the frame and room checks, so even a failed attempt lets
                        // the next one weigh room before reading the file.
                        if (stamp != null)
                            lock (measured)
                                measured[stamp] = new Measured { W = sw, H = sh, Count = n };
                        // A one-frame file is not an animation: it is skipped.
                        if (n < 2)
                            throw new InvalidOperationException("the file has one frame");
                        int w = o.PlanFor(sw, sh).W;
                        long bytes = PictureImporter.ScreenBytes(sw, sh, PictureImporter.ScreenKept(sw, sh, n, w, full), w, full);
                        // Kept so the catch can tell a lack of room from a broken file.
                        refusedForRoom = bytes > room;
                        if (refusedForRoom)
                            throw new InvalidOperationException(
                                $"its frames would be {bytes >> 20} MB, the screens have room for {(Math.Max(0L, room) >> 20)} MB");
                    }
                    ScreenFrames f = PictureImporter.GifScreen(data, (w, h) => o.PlanFor(w, h).W, null, full)
                                     ?? throw new InvalidOperationException("the file has one frame");
                    PicturePlan plan = o.PlanFor(f.SourceW, f.SourceH);
                    // With a stamp, this key matches the gate used once the size is known.
                    f.Key = PictureImporter.ScreenKey(stamp, f.W);
                    string how = $"decoded in {watch.Elapsed.TotalSeconds:0.0} s";
                    MainThread.Post(() => Finish(s, src, name, o, plan, f, how));
                }
                catch (Exception e)
                {
                    MainThread.Post(() =>
                    {
                        busy = false;
                        // Too big for the room there was: the attempt is forgotten and the sign is
                        // neither skipped nor made to wait, so the next scan, now knowing the
                        // size, goes through MakeRoom before reading.
                        if (refusedForRoom)
                        {
                            if (gate != null)
                                decoded.Remove(gate);
                            nextScan = 0f;
                        }
                        else if (e is IOException)
                            Retry(s, $"{name}: {e.Message} (read again in a minute)", Time.unscaledTime, false);
                        else
                            Skip(s, $"{name}: {e.Message}");
                    });
                }
            });
        }

        private void Finish(Sign s, string src, string name, PictureOptions o, PicturePlan plan, ScreenFrames frames, string how)
        {
            busy = false;
            // The width no longer matches the plan, so these frames are not shown.
            if (frames.W != PictureImporter.ScreenWidth(frames.SourceW, frames.SourceH, plan.W, null))
            {
                /* The frames were made for the other quality setting: the attempt is forgotten and the next scan
                   makes them again. */
                if (frames.Key != null)
                    decoded.Remove(frames.Key);
                nextScan = 0f;
                Plugin.Log.LogInfo($"screen on {SignFinder.Id(s)}: its frames were made for the other GIF quality ({frames.W} px wide), made again");
                return;
            }
            // The frames are parked, not dropped, so a later attempt can find them again through
            // FramesFor.
            if (!s || SignFinder.Zdo(s) == null || SignMarks.Source(s) != src || Plugin.Screens.Plays(s))
            {
                Plugin.Screens.Park(frames, Time.unscaledTime);   // gone, carved over, or ended up with its screen another way: kept in memory for later
                return;
            }
            Fit fit = SignFit.Read(s, out double _, out double _, out bool _);
            o.RightM = (float)(fit.Right / 40d);
            o.UpM = (float)(fit.Up / 40d);
            o.OutM = (float)(fit.Out / 40d);
            o.TiltDeg = (float)fit.Tilt;
            o.TurnDeg = (float)fit.Turn;
            o.EdgePivot = fit.Edge;
            o.Origin(plan, out double originX, out double originY);

            bool done = PictureImporter.PlayOver(s, frames, plan, originX, originY, !o.Glow, out string why, out bool buffer);
            // A full buffer gets one more try after room is made for exactly these frames.
            if (!done && buffer && Plugin.Screens.MakeRoom(frames.Bytes, s, Time.unscaledTime))
                done = PictureImporter.PlayOver(s, frames, plan, originX, originY, !o.Glow, out why, out buffer);
            if (!done)
            {
                if (buffer)        // a full buffer is not this file's fault: kept for when there is room, the screen tried again then
                {
                    Plugin.Screens.Park(frames, Time.unscaledTime);
                    if (frames.Key != null)
                        decoded.Remove(frames.Key);
                    Later(s, name + ": " + why, Time.unscaledTime);
                }
                else
                    Skip(s, name + ": " + why);
                return;
            }
            ZDO zdo = SignFinder.Zdo(s);
            if (zdo != null)
                noRoom.Remove(zdo.m_uid);
            // Paused only when it was paused over this same picture.
            bool toPause = zdo != null && paused.TryGetValue(zdo.m_uid, out string wasSrc) && wasSrc == src;
            if (toPause)
                Plugin.Screens.Pause(s, true);
            Plugin.Log.LogInfo($"screen restored on {SignFinder.Id(s)}: {name} {(toPause ? "is back, paused as the player left it" : "plays over its still again")} ({how})");
        }

        private sealed class Measured
        {
            public int W, H, Count;
        }
    }
}
