/*
 * Plays text animations across sets of signs by writing each sign's text for the frame that
 * elapsed time selects. Start checks the frames, fps and sign ids. For synced play it also checks
 * ward access, storage room per root sign and, in a shared world, a byte-rate cap, then takes the
 * signs from any animation that held them and lists a new Anim. Step, called with the current
 * time, drops animations whose signs have all unloaded and writes only the texts that changed.
 * Start and Remove keep driven to the signs of the listed animations. Describe and Stats report
 * playback counts and timing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using SignLink.Pictures;
using SignLink.Signs;
namespace SignLink.Animation
{
    internal sealed class TextAnimator
    {
        /// <summary>
        /// Byte-rate cap for synced play in a shared world, set against the heaviest frame times
        /// fps: 400 bytes a frame at 30 fps is 12000 and passes, while at 60 fps it is 24000 and is
        /// refused.
        /// </summary>
        public const long SharedBytesPerSecond = 16384;

        private readonly List<Anim> anims = new List<Anim>();
        private readonly HashSet<Sign> driven = new HashSet<Sign>();

        public bool Drives(Sign s) => driven.Contains(s);

        public void Step(float now)
        {
            // With no ZNet instance, every animation and owned sign is dropped and no sign text is
            // restored.
            if (!ZNet.instance)
            {
                if (anims.Count > 0 || driven.Count > 0) { anims.Clear(); driven.Clear(); }
                return;
            }
            // Walks backwards because Remove deletes from the list being indexed.
            for (int i = anims.Count - 1; i >= 0; i--)
                if (AllGone(anims[i])) Remove(anims[i], restore: false);
            // Turning PlayAnimations off only stops writes. The frame still comes from now minus
            // Started, so playback resumes at the time-derived frame rather than where it paused.
            if (!PluginConfig.PlayAnimations.Value) return; // held, not lost
            // A failing animation is removed with restore while the others keep playing.
            for (int i = anims.Count - 1; i >= 0; i--)
            {
                var a = anims[i];
                try { Show(a, now); }
                catch (Exception e) { Plugin.Log.LogWarning($"animation on {a.Key} stopped: {e.Message}"); Remove(a, restore: true); }
            }
        }

        private static bool AllGone(Anim a)
        {
            // A sign counts as present while its object is alive and SignFinder.Zdo finds it.
            foreach (var s in a.Signs) if (s && SignFinder.Zdo(s) != null) return false;
            return true;
        }

        private void Show(Anim a, float now)
        {
            // Frame counter from elapsed time: started at 10 s, now 12.5 s, at 4 fps gives t = 10.
            long t = (long)((now - a.Started) * a.Fps);
            // A non-looping animation ends once t passes its frame count, leaving its last written
            // text on the signs.
            if (!a.Loop && t >= a.Frames.Length) { Remove(a, restore: false); return; }
            // A looping animation wraps: with t = 10 and 3 frames it shows frame 1.
            int idx = (int)(t % a.Frames.Length);
            // The Shown check makes the first step write even though Index starts at 0.
            if (a.Shown > 0 && idx == a.Index) return; // same frame as last frame: nothing to do
            // Counts the frames passed over, modulo the frame count: from frame 1 to frame 0 with
            // 3 frames, (0-1-1+3)%3 = 1 is skipped.
            if (a.Shown > 0) a.Skipped += ((idx - a.Index - 1 + a.Frames.Length) % a.Frames.Length);
            a.Index = idx;
            var texts = a.Frames[idx];
            double ms = 0;
            for (int i = 0; i < a.Signs.Length; i++)
            {
                var s = a.Signs[i];
                if (!s || SignFinder.Zdo(s) == null) continue;
                // Unchanged text is not rewritten. Last starts null, so each sign's first text is
                // written.
                if (texts[i] == a.Last[i]) continue;
                ms += SignText.Apply(s, texts[i], a.Local);
                a.Last[i] = texts[i];
                a.Writes++;
                a.Chars += texts[i].Length;
            }
            // Sums and maximums are taken per frame stepped onto, including frames that wrote
            // nothing.
            a.SumMs += ms;
            a.MaxMs = Math.Max(a.MaxMs, ms);
            a.Shown++;
        }

        // signal-animate sign=IDS frames=JSON fps=N [mode=local|zdo|both] [store=1]. Returns the info JSON.
        public string Start(string[] ids, string[][] frames, float fps, bool local, bool loop, float now)
        {
            if (frames.Length == 0) throw new ArgumentException("no frames");
            if (fps <= 0f || fps > 60f) throw new ArgumentException("fps must be in (0, 60]");
            // Ids are looked up in the current SignFinder.ById index, and any unknown id aborts
            // the start.
            var index = SignFinder.ById();
            var signs = new Sign[ids.Length];
            for (int i = 0; i < ids.Length; i++)
                if (!index.TryGetValue(ids[i], out signs[i]))
                    throw new ArgumentException($"no loaded sign with id {ids[i]} (ids change every session: list /signs again)");
            if (!local)
            {
                foreach (var s in signs)
                    if (!SignText.CanEdit(s))
                        throw new InvalidOperationException($"a ward you have no access to protects sign {SignFinder.Id(s)}");
                // Indices are grouped by root sign, or by the sign itself when it has none, so
                // room is checked where the text is stored.
                var groups = new Dictionary<Sign, List<int>>();
                for (int i = 0; i < signs.Length; i++)
                {
                    var root = SignFinder.Root(signs[i]) ?? signs[i];
                    if (!groups.TryGetValue(root, out var list)) groups[root] = list = new List<int>();
                    list.Add(i);
                }
                foreach (var g in groups)
                {
                    long stored = 0, heaviestFrame = 0;
                    foreach (int i in g.Value) stored += Encoding.UTF8.GetByteCount(SignText.SavedText(signs[i]));
                    foreach (var f in frames)
                    {
                        long total = 0;
                        foreach (int i in g.Value) total += Encoding.UTF8.GetByteCount(f[i] ?? "");
                        heaviestFrame = Math.Max(heaviestFrame, total);
                    }
                    // Room needed is the root's stored bytes minus the group's current texts plus
                    // its heaviest frame: 1000 - 200 + 500 = 1300.
                    SignText.RequireRoom(g.Key, SignPose.Stored(g.Key) - stored + heaviestFrame, "this animation");
                }
                // The shared-world cap uses the heaviest frame summed over all signs.
                if (SignText.Shared())
                {
                    long worst = 0;
                    foreach (var f in frames)
                    {
                        long b = 0;
                        foreach (var text in f) b += Encoding.UTF8.GetByteCount(text ?? "");
                        worst = Math.Max(worst, b);
                    }
                    if (worst * fps > SharedBytesPerSecond)
                        throw new ArgumentException($"a {fps:0.#} fps animation of up to {SaveCost.Label(worst)} a frame sends about "
                            + $"{SaveCost.Label((long)(worst * fps))} a second to every player near it, over the "
                            + $"{SaveCost.Label(SharedBytesPerSecond)} an animation may send in a multiplayer world (mode=local plays it for you only; store=1 saves it on the sign once)");
                }
            }
            // one animation owns a sign at a time: replacing drops the old, whatever its value
            foreach (var s in signs) StopFor(s);
            // Key joins the ids. Last is a fresh array of nulls.
            anims.Add(new Anim { Key = string.Join(",", ids), Signs = signs, Frames = frames,
                Last = new string[ids.Length], Fps = fps, Local = local, Loop = loop, Started = now });
            foreach (var s in signs) driven.Add(s);
            long chars = 0;
            foreach (var f in frames) foreach (var t in f) chars += t?.Length ?? 0;
            // chars counts string lengths across all frames, with null entries counting 0.
            return $"{{\"ok\":true,\"signs\":{ids.Length},\"frames\":{frames.Length},\"chars\":{chars}}}";
        }

        public void StopFor(Sign s)
        {
            // Iterates a copy because Remove edits the list. Nothing is restored, because a new
            // owner follows.
            foreach (var a in anims.ToArray()) if (IndexOf(a.Signs, s) >= 0) Remove(a, restore: false);
        }

        /// <summary>
        /// A null sign stops every animation. Returns how many were stopped.
        /// </summary>
        public int Stop(Sign only)
        {
            int n = 0;
            foreach (var a in anims.ToArray()) if (only == null || IndexOf(a.Signs, only) >= 0) { Remove(a, restore: true); n++; }
            return n;
        }

        private static int IndexOf(Sign[] signs, Sign s)
        {
            // The object cast compares plain references, bypassing any overloaded == on Sign.
            for (int i = 0; i < signs.Length; i++) if ((object)signs[i] == s) return i;
            return -1;
        }

        private void Remove(Anim a, bool restore)
        {
            anims.Remove(a);
            foreach (var s in a.Signs)
            {
                driven.Remove(s);
                // Only local animations get their signs restored. Synced ones keep their last
                // written text.
                if (restore && a.Local) SignText.Restore(s);
            }
        }

        // signals-status: what is playing (sign = the first one, for the picker's arrow to fly to).
        public List<KeyValuePair<string, Sign>> Describe(float now)
        {
            // Rate is frames shown per second, with elapsed time floored at 0.001 s.
            var list = new List<KeyValuePair<string, Sign>>();
            foreach (var a in anims)
                list.Add(new KeyValuePair<string, Sign>(
                    $"{a.Signs.Length} sign(s), {a.Frames.Length} frames at {a.Fps:0.#} fps, {(a.Local ? "local" : "synced")} "
                    + $"({a.Shown / Math.Max(0.001f, now - a.Started):0.#} shown/s)",
                    a.Signs.Length > 0 ? a.Signs[0] : null));
            return list;
        }

        // signal-stats: per-animation honesty, for the video and for judging what the medium carries.
        public string Stats(float now)
        {
            // Builds a JSON array with one object per animation. kbPerSec is characters written /
            // 1024 / elapsed.
            var b = new StringBuilder("[");
            bool first = true;
            for (int i = 0; i < anims.Count; i++)
            {
                var a = anims[i];
                float elapsed = Math.Max(0.001f, now - a.Started);
                if (!first) { b.Append(','); } first = false;
                b.Append("{\"ids\":").Append(Json.Str(a.Key))
                 .Append(",\"mode\":").Append(Json.Str(a.Local ? "local" : "zdo"))
                 .Append(",\"frames\":").Append(a.Frames.Length).Append(",\"fps\":").Append(Json.F(a.Fps))
                 .Append(",\"shown\":").Append(a.Shown).Append(",\"realFps\":").Append(Json.F(a.Shown / elapsed))
                 .Append(",\"skipped\":").Append(a.Skipped)
                 .Append(",\"writes\":").Append(a.Writes)
                 .Append(",\"kbPerSec\":").Append(Json.F(a.Chars / 1024d / elapsed))
                 .Append(",\"avgMs\":").Append(Json.F(a.Shown > 0 ? a.SumMs / a.Shown : 0))
                 .Append(",\"maxMs\":").Append(Json.F(a.MaxMs)).Append('}');
            }
            return b.Append(']').ToString();
        }

        /// <summary>
        /// Playback state for one animation. Index is the last frame shown, Shown the frames
        /// stepped onto, Skipped the frames passed over, and Writes the sign writes made.
        /// </summary>
        private sealed class Anim
        {
            public string Key;          // the comma-joined ids
            public Sign[] Signs;
            public string[][] Frames;   // [frame][sign]
            public string[] Last;       // what each sign was last written as (null before any)
            public float Fps, Started;
            public bool Local, Loop;
            public int Index, Shown, Skipped, Writes;
            public long Chars;
            public double SumMs, MaxMs; // write time per frame the animation stepped onto (see SignText.Apply)
        }
    }
}
