using System.Collections.Generic;
using UnityEngine;
using SignLink.Signs;
namespace SignLink.UI {
    // Frames every SignLink sign stack near the player.
    // Looked at once a second rather than every frame, and nothing at all unless
    // it is switched on.
    internal sealed class ShowAll {
        public static bool On { get; private set; }

        public static void Set(bool on) => On = on;

        // the frames shown, kept by the bottom sign of each stack rather than made
        // anew on every look
        readonly Dictionary<Sign, Ghost> frames = new Dictionary<Sign, Ghost>();
        float nextLook;
        const int MostFrames = 64;

        public void Step(float now) {
            // On is turned off when there is no game, so a new session starts with framing off.
            if (On && !(bool)Game.instance) On = false;
            if (!On || !(bool)Player.m_localPlayer) {
                if (frames.Count > 0) Clear();
                return;
            }
            if (now < nextLook) return;
            nextLook = now + 1f;

            var loaded = new List<Sign>();
            foreach (var s in SignFinder.Loaded()) if ((bool)s && SignFinder.Zdo(s) != null) loaded.Add(s);
            var shown = new HashSet<Sign>();
            // The search square uses 101 and the kept distance uses 100 to the bottom sign. The
            // first test is a cheap cut and the second is exact.
            var me = Player.m_localPlayer.transform.position; float reach = 101f;
            var near = new List<KeyValuePair<float, List<Sign>>>();
            foreach (var stack in SignFinder.Stacks(loaded, s => (s.transform.position - me).sqrMagnitude <= reach * reach && SignMarks.IsSignLinks(s)))
                { float len = Vector3.Distance(me, stack[0].transform.position); if (len <= 100f) near.Add(new KeyValuePair<float, List<Sign>>(len, stack)); }
            // Nearest first, so when there are more than MostFrames stacks, the farthest ones go
            // without a frame.
            near.Sort((a, b) => a.Key.CompareTo(b.Key));
            for (int i = 0; i < near.Count && i < MostFrames; i++) {
                var row = near[i].Value; var bottom = row[0]; var top = row[row.Count - 1];
                if (!frames.TryGetValue(bottom, out var old)) frames[bottom] = old = new Ghost();
                old.ShowStack(bottom, top, row);
                shown.Add(bottom);
            }
            var gone = new List<Sign>();
            foreach (var kv in frames) if (!shown.Contains(kv.Key)) gone.Add(kv.Key);
            // Dead frames are collected first, because the dictionary cannot change while it is
            // being iterated.
            foreach (var s in gone) { frames[s].Destroy(); frames.Remove(s); }
        }

        public void Clear() {
            foreach (var f in frames.Values) f.Destroy();
            // Resetting nextLook makes the next Step look at once.
            frames.Clear(); nextLook = 0;
        }
    }
}
