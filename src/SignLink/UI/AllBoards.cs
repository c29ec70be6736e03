/*
 * Keeps grey board outlines on the signs nearest the local player while Show all is on. Step is
 * meant to be called every frame, but it looks at the loaded signs only every half second: it
 * keeps those within 30 m, sorts them by distance, shows a ghost for at most the 64 nearest, and
 * destroys the ghosts of signs that fell out. Ghosts are kept per sign between looks and reused.
 */
using System.Collections.Generic;
using SignLink.Signs;
using UnityEngine;

namespace SignLink.UI
{
    // Show all, the boards only: the nearest signs' boards in grey ghosts, looked
    // over twice a second; their content does not show here
    internal sealed class AllBoards
    {
        private const float Reach = 30f;  // metres around the player
        private const int MostBoards = 64;   // at most this many boards at once, the nearest

        private static readonly Color Grey = new Color(0.55f, 0.57f, 0.6f, 0.28f);

        private readonly Dictionary<Sign, Ghost> boards = new Dictionary<Sign, Ghost>();
        private readonly List<KeyValuePair<float, Sign>> near = new List<KeyValuePair<float, Sign>>();
        private readonly HashSet<Sign> shown = new HashSet<Sign>();
        private readonly List<Sign> gone = new List<Sign>();
        private float nextLook;

        // shows the boards around the player while on, clears them when off
        public void Step(float now, bool on)
        {
            // Switching off or losing the local player clears everything at once. Clear also
            // resets nextLook, so the next call that is on looks immediately.
            if (!on || !Player.m_localPlayer)
            {
                if (boards.Count > 0)
                {
                    Clear();
                }

                return;
            }

            if (now < nextLook)
            {
                return;
            }

            nextLook = now + 0.5f;

            Vector3 me = Player.m_localPlayer.transform.position;

            near.Clear();

            foreach (Sign sign in SignLink.Signs.SignFinder.Loaded())
            {
                ZDO zdo = sign ? SignLink.Signs.SignFinder.Zdo(sign) : null;

                // Skips signs that are destroyed, that have no ZDO, whose CopyKey value is
                // non-zero, or that have no text widget.
                if (zdo == null || zdo.GetInt(SignBuilder.CopyKey, 0) != 0 || !sign.m_textWidget)
                {
                    continue;
                }

                float d = Vector3.Distance(me, sign.transform.position);

                if (d <= Reach)
                {
                    near.Add(new KeyValuePair<float, Sign>(d, sign));
                }
            }

            // Sorted nearest first, so the cap keeps the nearest. For example, with 70 signs in
            // reach, the 6 farthest get no ghost.
            near.Sort((a, b) => a.Key.CompareTo(b.Key));

            shown.Clear();

            for (int i = 0; i < near.Count && i < MostBoards; i++)
            {
                Sign sign = near[i].Value;

                if (!boards.TryGetValue(sign, out Ghost ghost))
                {
                    // The first two colours are clear and only the third is Grey.
                    boards[sign] = ghost = new Ghost(Color.clear, Color.clear, Grey);
                }

                ghost.ShowBoard(sign);
                shown.Add(sign);
            }

            gone.Clear();

            // Keys are collected first, because a dictionary cannot be changed while it is being
            // enumerated.
            foreach (KeyValuePair<Sign, Ghost> pair in boards)
            {
                if (!shown.Contains(pair.Key))
                {
                    gone.Add(pair.Key);
                }
            }

            foreach (Sign sign in gone)
            {
                boards[sign].Destroy();
                boards.Remove(sign);
            }
        }

        public void Clear()
        {
            foreach (Ghost ghost in boards.Values)
            {
                ghost.Destroy();
            }

            boards.Clear();
            nextLook = 0f;
        }
    }
}
