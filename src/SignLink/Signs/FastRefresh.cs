using System.Diagnostics;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using SignLink.Animation;

namespace SignLink.Signs
{
    /// <summary>
    /// Draws an edited sign's text at once, instead of whenever the game's own
    /// look at it next comes round. Signs whose data changed since their last
    /// redraw are redrawn here, a frame's time budget at a time, and a sign
    /// that fails or is slow to redraw is left alone for a while.
    /// </summary>
    internal sealed class FastRefresh
    {
        // How often the world is searched for signs to watch.
        private const float ScanEvery = 2f;

        // How long a failing or slow sign is left alone.
        private const float LeaveAlone = 2f;

        // A redraw slower than this leaves the sign alone for a while.
        private const double SlowMs = 20.0;

        // How long one frame may spend on redraws.
        private const double StepMs = 20.0;

        private readonly TextAnimator text;

        private Sign[] known = new Sign[0];
        private float nextScan;
        private int goneSeen;
        private float nextCheck;

        // Where the last frame ran out of time, or 0.
        private int resume;
        private float lastWarning = -100f;
        private readonly Dictionary<Sign, float> leaveUntil = new Dictionary<Sign, float>();

        public FastRefresh(TextAnimator text)
        {
            this.text = text;
        }

        /// <summary>
        /// Redraws the text of every known sign whose data changed since its last
        /// redraw, within the frame's time budget.
        /// </summary>
        public void Step(float now)
        {
            float often = PluginConfig.RefreshSeconds.Value;

            // The game's own refresh already runs at about this rate.
            if (often >= 1.95f) { resume = 0; return; }

            if (resume == 0)
            {
                if (now < nextCheck) { return; }
                // Checks are at least 0.05 s apart, even for a setting of zero.
                nextCheck = now + Mathf.Max(0.05f, often);

                if (now >= nextScan)
                {
                    nextScan = now + ScanEvery;
                    known = SignFinder.Loaded();

                    SignFinder.Prune(leaveUntil, ref goneSeen);

                    // The leave-alone table is emptied past 500 entries, so it cannot grow without
                    // end.
                    if (leaveUntil.Count > 500) { leaveUntil.Clear(); }
                }
            }

            long start = Stopwatch.GetTimestamp();
            long budget = (long)(StepMs * Stopwatch.Frequency / 1000.0);
            // The place to resume from is capped, since a rescan may have shortened the list.
            int countFrom = System.Math.Min(resume, known.Length);
            int done = 0;
            resume = 0;

            for (int i = countFrom; i < known.Length; i ++)
            {
                Sign sign = known[i];
                if (!sign) { continue; }

                // Signs driven by animation or stored playback are skipped, so their text is not
                // written over.
                if (text.Drives(sign) || Plugin.Stored.Drives(sign)) { continue; }

                ZDO zdo = SignFinder.Zdo(sign);
                // A sign is redrawn only when its data revision moved past what it last drew.
                if (zdo == null || sign.m_lastRevision == zdo.DataRevision) { continue; }

                float leave;
                if (leaveUntil.TryGetValue(sign, out leave) && now < leave) { continue; }

                // At least one sign a frame; after that, the rest waits for the
                // next frame once the budget is spent.
                if (done > 0 && Stopwatch.GetTimestamp() - start > budget)
                {
                    resume = i;
                    return;
                }

                done ++;

                long made = Stopwatch.GetTimestamp();
                try
                {
                    var was = sign.m_textWidget.text;
                    sign.UpdateText();

                    // The mesh is rebuilt only when the update changed the text.
                    if (!string.Equals(was, sign.m_textWidget.text, System.StringComparison.Ordinal))
                    {
                        sign.m_textWidget.ForceMeshUpdate();
                    }
                }
                catch (System.Exception e)
                {
                    leaveUntil[sign] = now + LeaveAlone;
                    if (now - lastWarning > 10f)
                    {
                        lastWarning = now;
                        Plugin.Log.LogWarning("fast refresh of " + SignFinder.Id(sign) + " failed (the game's own refresh keeps it): " + e.Message);
                    }
                    continue;
                }

                // A slow redraw still counts, but the sign then waits LeaveAlone seconds before
                // the next one.
                if ((Stopwatch.GetTimestamp() - made) * 1000.0 / Stopwatch.Frequency > SlowMs)
                {
                    leaveUntil[sign] = now + LeaveAlone;
                }
            }
        }
    }
}
