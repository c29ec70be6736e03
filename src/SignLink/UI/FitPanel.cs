/*
 * Keeps one sign's picture fit as editable fields in metres, degrees and percent, and draws the
 * rows that edit its rotation, size and place on the face. The Fit property converts these fields
 * to and from a Fit in world units. Its getter tilts the along-face distance and a stored normal
 * offset by Tilt. Its setter splits a Fit back through OnSign.
 */
using System;
using CynoVex.Kit;
using SignLink.Pictures;
using UnityEngine;
using static CynoVex.Kit.Widgets;

namespace SignLink.UI
{
    /// <summary>One sign's picture size, angle and place on a Settings page.</summary>
    internal sealed class FitPanel
    {
        public float Tilt, Turn, RightM, AlongM;
        public bool Edge;

        /// <summary>
        /// Offset off the sign's face in world units. No row edits it; it is reset to zero when
        /// Tilt is edited by hand below 90 degrees of change.
        /// </summary>
        private double normalWu;
        public Vector2 NaturalM;
        private readonly string key;

        private static readonly Func<float, float> HalfDegree = v => Mathf.Round(v * 2f) / 2f;

        private static readonly ChoiceNames Poses = new ChoiceNames("Standing", "Face up", "Face down");

        private static readonly float[] PoseTilts = { 0f, 90f, -90f };

        public float SizePct = 100f;

        public FitPanel(string key)
        {
            this.key = key;
        }

        public Fit Fit
        {
            get
            {
                // Rotates (along, normal) by Tilt. For example, at Tilt 0 Up is along and Out is
                // normalWu, while at Tilt 90 Up is normalWu and Out is minus along.
                var radians = Tilt * Math.PI / 180;
                var cos = Math.Cos(radians);
                var sin = Math.Sin(radians);
                var along = AlongM * Snippets.WuPerM;
                return new Fit
                {
                    Scale = SizePct / 100.0,
                    Right = RightM * Snippets.WuPerM,
                    Up = along * cos + normalWu * sin,
                    Out = -along * sin + normalWu * cos,
                    Turn = Turn,
                    Tilt = Tilt,
                    Edge = Edge
                };
            }
            set
            {
                SizePct = (float)(value.Scale * 100);
                RightM = (float)(value.Right / Snippets.WuPerM);
                Turn = (float)Fit.Angle(value.Turn);
                Tilt = (float)value.Tilt;
                Edge = value.Edge;
                // Only the along and normal parts are kept here, since Right is read straight from
                // the value above.
                value.OnSign(out _, out var along, out var normal);
                AlongM = (float)(along / Snippets.WuPerM);
                normalWu = normal;
            }
        }

        public void DrawRotations(SignLinkWindow w, Action turnRow)
        {
            using (Vertical(Theme.Section))
            {
                // Rounding to one decimal lets a stored tilt such as 89.96 match Face up. A tilt
                // of any other value gives an index of -1.
                var pose = Array.IndexOf(PoseTilts, Mathf.Round(Tilt * 10f) / 10f);
                var chosen = Choice(Lang.T("The sign"), pose, Poses.Shown, 300f);
                if (chosen >= 0 && chosen != pose)
                {
                    var resting = PoseTilts[chosen];
                    w.Later(() => Fit = Fit.Laid(resting));
                }

                var tilt = Number(key + "tilt", Lang.T("Tilt"), Tilt, -90f, 90f, 5f, "°", "0.#", 0f, HalfDegree);
                // The small threshold skips float noise, so an unchanged field does not clear Edge
                // and normalWu.
                if (Mathf.Abs(tilt - Tilt) > 0.0001f)
                {
                    tilt = HalfDegree(tilt);
                    // A jump of over 90 degrees goes through Fit.Laid. For example, going from -90
                    // to 45 is a change of 135. A smaller change sets Tilt and drops the edge flag
                    // and normal offset.
                    if (Mathf.Abs(tilt - Tilt) > 90f)
                        Fit = Fit.Laid(tilt);
                    else
                    {
                        Tilt = tilt;
                        Edge = false;
                        normalWu = 0;
                    }
                }

                Space(4f);
                turnRow?.Invoke();
                var turn = Number(key + "turn", Lang.T("Rotate (clockwise)"), Turn, -180f, 180f, 5f, "°", "0.#", 0f, HalfDegree);
                if (Mathf.Abs(turn - Turn) > 0.0001f)
                    Turn = HalfDegree(turn);
            }
        }

        public void DrawSize(bool movable)
        {
            // The outer enabled state is saved and restored, so movable only disables these rows
            // and never re-enables a disabled parent.
            var was = GUI.enabled;
            using (Vertical(Theme.Section))
            {
                GUI.enabled = was && movable;
                SizePct = SizeRows(key, SizePct, NaturalM);
                GUI.enabled = was;
            }
        }

        /// <summary>The position on the sign's face.</summary>
        public void DrawContent(bool movable = true)
        {
            var was = GUI.enabled;
            using (Vertical(Theme.Section))
            {
                GUI.enabled = was && movable;
                RightM = Number(key + "right", Lang.T("Right"), RightM, -25f, 25f, 0.25f, "m", "0.##", 300f);
                AlongM = Number(key + "up", Lang.T("Up"), AlongM, -25f, 25f, 0.25f, "m", "0.##", 300f);
                GUI.enabled = was;

                Hint(Lang.T("2D coordinates on the sign's face"));
            }
        }
    }
}
