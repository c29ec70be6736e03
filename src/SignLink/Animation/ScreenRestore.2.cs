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
    // A sign that was saved while it played decodes again when its world loads, so
    // walking back to it shows the gif running again instead of the still it played
    // from.
    internal sealed class ScreenRestore
    {
        /// <summary>
        /// Decode times by gate key, which is the file stamp or the stamp joined with a screen
        /// width. A gate seen less than RetrySeconds ago is not decoded again.
        /// </summary>
        private readonly Dictionary<string, float> decoded = new Dictionary<string, float>();
        /// <summary>
        /// The earliest unscaled time each sign may be tried again. A sign with no entry is tried
        /// at the next scan.
        /// </summary>
        private readonly Dictionary<ZDOID, float> waiting = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Signs that wait only for screen room. RoomFreed drops their wait times, but they stay
        /// here until they play or are skipped.
        /// </summary>
        private readonly HashSet<ZDOID> noRoom = new HashSet<ZDOID>();
        /// <summary>
        /// Filled on the worker thread and read on the main thread, so every use is under
        /// lock(measured).
        /// </summary>
        private readonly Dictionary<string, Measured> measured = new Dictionary<string, Measured>();

        // The position scan, on the main thread.
        private const float ScanEvery = 2;
        private float nextScan;
        /// <summary>
        /// True from queuing a decode until its posted result runs, so only one decode is in flight
        /// at a time.
        /// </summary>
        private bool busy;

        /// <summary>
        /// The source size and frame count of a file, keyed by its stamp. Later starts can then
        /// size the frames before any read.
        /// </summary>
        private sealed class Measured { public int W, H, Count; }

        // What was last said, so a sign that never restores is said once a stay.
        private readonly HashSet<ZDOID> told = new HashSet<ZDOID>();

        // A retry every minute, for the reasons that can pass: the file turns up,
        // or the wait comes over.
        private const float RetrySeconds = 60f;

        // The source of what the player turned off, so a changed screen on the sign
        // plays its gif instead of keeping the old one turned off.
        private readonly Dictionary<ZDOID, string> skipped = new Dictionary<ZDOID, string>();

        // What is paused, with the source it was paused for, so the sign that plays
        // again goes on as the player left it, and a changed screen on the sign is
        // not frozen.
        private readonly Dictionary<ZDOID, string> paused = new Dictionary<ZDOID, string>();

        public bool Skipped(Sign s)
        {
            ZDO z = s ? SignFinder.Zdo(s) : null;
            // A skip counts only while the sign's source is the one that was skipped. A changed
            // screen plays again.
            return z != null && skipped.TryGetValue(z.m_uid, out string src) && src == SignMarks.Source(s);
        }

        // A sign whose screen waits for screens to free.
        public bool WaitsForRoom(Sign s)
        {
            ZDO z = s ? SignFinder.Zdo(s) : null;
            return z != null && noRoom.Contains(z.m_uid);
        }

        // Scan again at the next step.
        public void Soon() { nextScan = 0; }

        // A screen has gone: a sign erased, turned off, or played its gifs out, so
        // the signs that gave up over the room get another go.
        public void RoomFreed()
        {
            if (noRoom.Count == 0) return;
            // Only the wait times go. The ids stay in noRoom, so WaitsForRoom still reports them
            // until they play.
            foreach (ZDOID id in noRoom) waiting.Remove(id);
            nextScan = 0;
        }

        // Tried again in a minute; with once, the reason is said only the first time.
        private void Retry(Sign s, string why, float now, bool once = false)
        {
            ZDO z = s ? SignFinder.Zdo(s) : null;
            if (z == null) return;
            waiting[z.m_uid] = now + RetrySeconds;
            // HashSet.Add is false after the first time, so with once set a sign logs its reason
            // once until told is cleared.
            if (!once || told.Add(z.m_uid))
                Plugin.Log.LogInfo("screen on " + SignFinder.Id(s) + " waits: " + why);
        }

        // "Stopped playing": one sign, or every gif that plays here. A stopped sign
        // stays stopped until its screen changes.
        public void Stopped(Sign only)
        {
            if (only)
            {
                Skip(only, "stopped by a tool");
                return;
            }
            // With no sign given, every gif playing now is skipped at its current source.
            foreach (ScreenPlayer.Row r in Plugin.Screens.Describe(Time.unscaledTime))
                Skip(r.Sign, "stopped by a tool");
        }

        public void Pause(Sign s, bool on)
        {
            ZDO z = s ? SignFinder.Zdo(s) : null;
            if (z == null) return;
            // The source is kept so Finish pauses again only for the same screen.
            if (on) paused[z.m_uid] = SignMarks.Source(s);
            else paused.Remove(z.m_uid);
        }

        // A sign whose gif will not show now for want of room, watched again.
        private void Later(Sign s, string why, float now)
        {
            ZDO z = s ? SignFinder.Zdo(s) : null;
            if (z == null) return;
            waiting[z.m_uid] = now + RetrySeconds;
            noRoom.Add(z.m_uid);
            Plugin.Log.LogInfo("screen on " + SignFinder.Id(s) + " waits: " + why);
        }

        // A new visit to the world starts from nothing loaded.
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
            ZDO z = s ? SignFinder.Zdo(s) : null;
            if (z == null) return;
            // A skipped sign no longer waits for room.
            noRoom.Remove(z.m_uid);
            skipped[z.m_uid] = SignMarks.Source(s);
            Plugin.Log.LogInfo("screen on " + SignFinder.Id(s) + " not restored: " + why);
        }

        public void Step(float now)
        {
            if (!ZNet.instance)
            {
                // Without a network instance there is no world. Every list is emptied, so the next
                // world starts fresh, and the Count checks keep this from clearing every frame.
                if (decoded.Count > 0 || waiting.Count > 0 || skipped.Count > 0 || paused.Count > 0 || noRoom.Count > 0 || told.Count > 0) Clear();
                return;
            }
            if (busy || now < nextScan) return;
            // The next scan is set before the config and player checks, so those checks also run
            // at most every ScanEvery (2) seconds.
            nextScan = now + ScanEvery;
            if (!PluginConfig.PlayGifs.Value) return;
            Player me = Player.m_localPlayer;
            if (!me) return;
            Vector3 here = me.transform.position;
            float range = PluginConfig.PlayDistance.Value;

            Sign play = null;
            string src = null;
            SignRecipe pickRecipe = null;
            foreach (Sign a in SignFinder.Loaded())
            {
                ZDO zd = SignFinder.Zdo(a);
                // Signs carrying a non-zero CopyKey are never restored here.
                if (zd == null || zd.GetInt(SignBuilder.CopyKey, 0) != 0) continue;
                string s = zd.GetString(SignMarks.SourceKey, "");
                // The raw key is tested for the pic| prefix first. SignMarks.Source then gives the
                // source the screen actually played from.
                if (!s.StartsWith("pic|", StringComparison.Ordinal)) continue;
                // The source the screen was restored from is where it was played from:
                // a sign whose screen changed plays the new screen's gif instead.
                s = SignMarks.Source(a);
                if (s.Length == 0) continue;

                // Turned off on this sign: the gif stays off until the screen changes.
                // Waiting: not before its time has come.
                if (skipped.TryGetValue(zd.m_uid, out string off) && off == s) continue;
                if (waiting.TryGetValue(zd.m_uid, out float at) && now < at) continue;
                // A sign already playing needs no restore.
                if (Plugin.Screens.Plays(a)) continue;
                float d = Vector3.Distance(here, a.transform.position);
                if (d > range) continue;
                SignRecipe r = SignRecipe.Parse(s);
                if (r.Kind != SignRecipe.Kinds.Picture || !r.Animate) continue;
                if (!r.File.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)) continue;

                // This check comes last, after the cheaper filters.
                if (!SignFinder.IsLoaded(a)) continue;

                // The nearest sign in range is started first.
                play = a;
                // Range shrinks to the best distance so far, so only a nearer sign can replace
                // this one. Signs at 5 and then 3 end with the one at 3. One sign starts per scan.
                range = d;
                src = s;
                pickRecipe = r;
            }
            if (play) Start(play, src, pickRecipe, now);

            // Each list is emptied once it grows past 2000.
            if (skipped.Count > 2000) skipped.Clear();
            if (paused.Count > 2000) paused.Clear();
            if (waiting.Count > 2000) { waiting.Clear(); noRoom.Clear(); }
            if (decoded.Count > 2000) decoded.Clear();
            if (told.Count > 2000) told.Clear();
            // The worker may be writing measured, hence the lock even here.
            lock (measured) if (measured.Count > 2000) measured.Clear();
        }

        private void Start(Sign s, string src, SignRecipe r, float now)
        {
            string name = SignRecipe.Clean(r.File);
            string file = PictureImporter.PathFor(r.File);
            if (file == null)
            {
                Skip(s, name + " is not a file name here, so its still stays");
                return;
            }
            if (!File.Exists(file))
            {
                // A missing file can turn up later, so this retries every minute and logs once.
                Retry(s, name + " is not in the images folder, so its still stays (looked for again every minute)", now, true);
                return;
            }

            // The options the screen played with, rebuilt from the fields it saved.
            var o = new PictureOptions();
            r.Apply(o);
            // Restores always use Detail 0, whatever was saved.
            o.Detail = 0;

            // Frames still held for this file play at once.
            string key = PictureImporter.Stamp(file);
            // Held frames are looked up by the width this plan would give for their source size.
            ScreenFrames ready = Plugin.Screens.FramesFor(key, (sw, sh) =>
                PictureImporter.ScreenWidth(sw, sh, o.PlanFor(sw, sh).W));
            if (ready != null)
            {
                Finish(s, src, name, o, o.PlanFor(ready.SourceW, ready.SourceH), ready, "from memory");
                return;
            }

            ZDO z = SignFinder.Zdo(s);
            Measured meas = null;
            if (key != null) lock (measured) measured.TryGetValue(key, out meas);

            // A file decoded less than a minute ago waits out the minute. The gate
            // keys by the width the frames are measured at, once the file's shape is known.
            string gate = meas != null
                ? PictureImporter.ScreenKey(key, PictureImporter.ScreenWidth(meas.W, meas.H, o.PlanFor(meas.W, meas.H).W))
                : key;
            // A file decoded under a minute ago is not decoded again for another sign or a retry.
            // The sign waits out the rest of that minute.
            if (gate != null && decoded.TryGetValue(gate, out float was) && now - was < RetrySeconds)
            {
                // For example, decoded at 100 and now 130: the sign waits until 160, not 190.
                if (z != null) waiting[z.m_uid] = was + RetrySeconds;
                return;
            }

            // Frames that would not fit are named here, before a read or a decode.
            if (meas != null)
            {
                int targetW = o.PlanFor(meas.W, meas.H).W;
                long bytes = PictureImporter.ScreenBytes(meas.W, meas.H,
                    PictureImporter.ScreenKept(meas.W, meas.H, meas.Count, targetW), targetW);
                // Room is asked for only when the shape is known from an earlier decode. The first
                // decode of a file is checked on the worker instead.
                if (!Plugin.Screens.MakeRoom(bytes, s, now))
                {
                    Later(s, string.Format("{0}: its frames would be {1} MB, the screens have room for {2} MB",
                        name, bytes >> 20, Math.Max(0, Plugin.Screens.Room) >> 20), now);
                    return;
                }
            }

            // The gate is stamped before the worker starts, so other signs sharing the file wait
            // rather than decode it twice.
            if (gate != null) decoded[gate] = now;
            if (z != null) waiting.Remove(z.m_uid);

            // The room as it is now, for the worker to check against.
            long room = Plugin.Screens.Room;

            // The file is read and decoded on a worker thread; the result goes back
            // to the main thread, where game state lives.
            busy = true;
            // refusedForRoom is a local: the worker sets it and the posted
            // catch reads it.
            bool refusedForRoom = false;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // The shape is read before the decode, so a gif too big for the
                    // room is refused without decoding it.
                    var watch = new Stopwatch();
                    watch.Start();
                    byte[] bytes = File.ReadAllBytes(file);
                    // Inspect reads only the header fields, so a file too large for the room is
                    // refused before GifDecoder does a full decode.
                    if (GifDecoder.Inspect(bytes, out int srcW, out int srcH, out int frameCount))
                    {
                        if (key != null) lock (measured) measured[key] = new Measured { W = srcW, H = srcH, Count = frameCount };
                        // A still gif is not an animation. This is not an IOException, so the sign
                        // is skipped rather than retried.
                        if (frameCount < 2) throw new InvalidOperationException("the file has one frame");

                        int target = o.PlanFor(srcW, srcH).W;
                        long need = PictureImporter.ScreenBytes(srcW, srcH,
                            PictureImporter.ScreenKept(srcW, srcH, frameCount, target), target);
                        // The room was read on the main thread before queuing. Screens may have
                        // freed or filled since then.
                        refusedForRoom = need > room;
                        if (refusedForRoom) throw new InvalidOperationException(string.Format(
                            "its frames would be {0} MB, the screens have room for {1} MB",
                            need >> 20, Math.Max(0, room) >> 20));
                    }

                    // A null result also means there is nothing to animate and is reported like a
                    // single frame.
                    ScreenFrames f = PictureImporter.GifScreen(bytes, (w, h) => o.PlanFor(w, h).W, null)
                        ?? throw new InvalidOperationException("the file has one frame");

                    PicturePlan plan = o.PlanFor(f.SourceW, f.SourceH);
                    // The frame key includes the decoded width, matching the gate built from
                    // measured sizes.
                    f.Key = PictureImporter.ScreenKey(key, f.W);
                    string how = string.Format("decoded in {0:0.0} s", watch.Elapsed.TotalSeconds);
                    // Finish runs on the main thread, because it touches signs and screens.
                    MainThread.Post(() => Finish(s, src, name, o, plan, f, how));
                }
                catch (Exception e)
                {
                    MainThread.Post(() =>
                    {
                        // Every path back clears busy, or no further sign would ever start.
                        busy = false;
                        if (refusedForRoom)
                        {
                            // On a room refusal the gate is cleared and the scan runs again at
                            // once. The measured shape then lets the main thread try MakeRoom, or
                            // name the sign with Later.
                            if (gate != null) decoded.Remove(gate);
                            nextScan = 0; // scan again at once
                            return;
                        }
                        // A read failure may pass, so it retries in a minute. Any other failure
                        // turns the gif off until the screen changes.
                        if (e is IOException) Retry(s, name + ": " + e.Message + " (read again in a minute)", Time.unscaledTime);
                        else Skip(s, name + ": " + e.Message);
                    });
                }
            });
        }

        // Plays the decoded frames over the sign's still, placed by the sign's saved fit.
        private void Finish(Sign s, string src, string name, PictureOptions o, PicturePlan plan, ScreenFrames frames, string how)
        {
            busy = false;
            // The sign may have unloaded, changed screen or begun playing while the decode ran.
            // The frames are parked rather than thrown away.
            if (!s || SignFinder.Zdo(s) == null || SignMarks.Source(s) != src || Plugin.Screens.Plays(s))
            {
                Plugin.Screens.Park(frames, Time.unscaledTime); // unloaded meanwhile
                return;
            }
            Fit fit = SignFit.Read(s, out _, out _, out _);
            // Fit offsets are stored in fortieths of a metre: Right 20 gives 0.5 m.
            o.RightM = (float)(fit.Right / 40d);
            o.UpM = (float)(fit.Up / 40d);
            o.OutM = (float)(fit.Out / 40d);
            o.TiltDeg = (float)fit.Tilt;
            o.TurnDeg = (float)fit.Turn;
            o.EdgePivot = fit.Edge;

            o.Origin(plan, out double ax, out double ay);
            bool played = PictureImporter.PlayOver(s, frames, plan, ax, ay, !o.Glow, out string note);
            // Only a "too big to play" note gets a second try, after MakeRoom. Other notes fall
            // straight through to Skip.
            if (!played && note != null && note.Length > 0)
            {
                // Too big to play: room is made, and it is tried once more.
                if (note.StartsWith("too big to play", StringComparison.Ordinal)
                    && Plugin.Screens.MakeRoom(frames.Bytes, s, Time.unscaledTime))
                    played = PictureImporter.PlayOver(s, frames, plan, ax, ay, !o.Glow, out note);
            }
            if (!played)
            {
                if (note != null && note.StartsWith("too big to play", StringComparison.Ordinal))
                {
                    Plugin.Screens.Park(frames, Time.unscaledTime);
                    // Clearing the gate lets the same file decode again as soon as room frees,
                    // instead of waiting out the minute.
                    if (frames.Key != null) decoded.Remove(frames.Key); // the same file fits once the room does
                    Later(s, name + ": " + note, Time.unscaledTime);
                    return;
                }
                Skip(s, name + ": " + note);
                return;
            }
            ZDO z = SignFinder.Zdo(s);
            // A sign that plays no longer waits for room.
            if (z != null) noRoom.Remove(z.m_uid);

            // Back the way the player left it: one paused for this source starts
            // paused again.
            bool wasPaused = z != null && paused.TryGetValue(z.m_uid, out string was) && was == src;
            // The pause is applied after PlayOver, since only a playing screen can be paused.
            if (wasPaused) Plugin.Screens.Pause(s, true);
            Plugin.Log.LogInfo("screen restored on " + SignFinder.Id(s) + ": " + name + " " + (wasPaused ? "is back, paused as the player left it" : "plays over its still again") + " (" + how + ")");
        }
    }
}
