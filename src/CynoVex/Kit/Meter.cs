using System.Collections.Generic;
using UnityEngine;

namespace CynoVex.Kit
{

    // Two amounts as bars against their shared limit, the later one faded
    // behind the current one, with the first of the wordings that fits the
    // room the row leaves it.
    internal static class Meter
    {
        public static readonly Color Back = new Color(0.07f, 0.065f, 0.06f, 1f);
        public static readonly Color Good = new Color(0.55f, 0.85f, 0.45f, 1f);
        public static readonly Color Near = new Color(0.98f, 0.76f, 0.36f, 1f);
        public static readonly Color Over = new Color(1f, 0.45f, 0.35f, 1f);
        public static readonly Color Info = new Color(0.7f, 0.67f, 0.6f, 1f);

        public static void Bar(string label, long now, long after, long limit, Color c, params string[] wordings)
        {
            using (Widgets.Horizontal())
            {
                GUILayout.Label(label, Theme.SmallLabel, Widgets.W(52f));
                using (Widgets.Vertical(Widgets.W(Widgets.ContentWidth * 0.32f)))
                {
                    Widgets.Space(7f);
                    Rect r = GUILayoutUtility.GetRect(Widgets.U(60f), Widgets.U(10f),
                        GUILayout.ExpandWidth(true), Widgets.H(10f));
                    if (Event.current.type == EventType.Repaint)
                    {
                        Fill(r, 1f, Back);
                        // The later amount is drawn first, faded, so the current one shows over
                        // it; a zero limit gives infinity or NaN here, which Clamp01 and Fill
                        // leave as full or empty.
                        Fill(r, Mathf.Clamp01((float)after / limit), new Color(c.r, c.g, c.b, 0.45f));
                        Fill(r, Mathf.Clamp01((float)now / limit), c);
                    }
                }
                Widgets.Space(8f);
                Color was = GUI.contentColor;
                GUI.contentColor = c;
                // The room the row leaves for its words: the content width less the label, the bar
                // at 32% and the gaps.
                float showing = Widgets.ContentWidth - 30f - 52f
                    - Widgets.ContentWidth * 0.32f - 20f;
                GUILayout.Label(Fitting(showing, wordings), Theme.SmallLabel, Widgets.W(showing));
                GUI.contentColor = was;
            }
        }

        // The first wording that fits this room at this text size, and the
        // last if none do - remembered by the first wording for its room and
        // scale, and the table cleared once it has grown past 64.
        private static readonly GUIContent measured = new GUIContent();

        private sealed class Fitted
        {
            public float Room;
            public float Scale;
            public string Got;
        }

        private static readonly Dictionary<string, Fitted> fitted = new Dictionary<string, Fitted>();
        private static string Fitting(float room, params string[] wordings)
        {
            Fitted seen;
            // The cache is keyed by the first wording only, so two bars whose first wording is the
            // same share an entry.
            if (fitted.TryGetValue(wordings[0], out seen) && Mathf.Abs(room - seen.Room) < 0.5f
                && Widgets.Scale == seen.Scale) return seen.Got;
            string got = wordings[wordings.Length - 1];
            foreach (string w in wordings)
            {
                measured.text = w;
                // The room is in unscaled units and the measured size in pixels, so the room is
                // scaled before comparing.
                if (Theme.SmallLabel.CalcSize(measured).x <= Widgets.U(room)) { got = w; break; }
            }
            // Past 64 entries the whole table is cleared, which bounds its size.
            if (fitted.Count > 64) fitted.Clear();
            fitted[wordings[0]] = new Fitted { Room = room, Scale = Widgets.Scale, Got = got };
            return got;
        }

        private static void Fill(Rect r, float part, Color c)
        {
            // Nothing is drawn for an empty or negative part.
            if (part <= 0f) return;
            var keep = GUI.color; GUI.color = c;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width * part, r.height), Texture2D.whiteTexture);
            GUI.color = keep;
        }
    }

    // The undo and redo a text field keeps, bounded: a run of typing with
    // no pause longer than a second undoes as a single step, and a discrete
    // change is always a step of its own.
    internal sealed class TextHistory
    {
        public const int Most = 100;
        public const double Group = 1.0;

        private readonly List<string> undo = new List<string>();
        private readonly List<string> redo = new List<string>();
        private string current;
        private double lastAt = double.NegativeInfinity;
        private bool typing;

        public string Current { get { return current ?? ""; } }
        public bool CanUndo { get { return undo.Count > 0; } }
        public bool CanRedo { get { return redo.Count > 0; } }

        // Called with what the field holds this frame, and when - passed in
        // so the grouping is testable. A discrete change, or one after a
        // pause, starts a new step.
        public void Seen(string text, double now, bool discrete = false)
        {
            text = text ?? "";
            // The first text seen becomes the starting point and is not itself a step to undo to.
            if (current == null) { current = text; return; }
            if (text == current) return;
            // The oldest step is dropped once more than 100 are kept.
            if (discrete || !typing || now - lastAt > Group) { undo.Add(current); if (undo.Count > Most) undo.RemoveAt(0); }
            current = text;
            // Any new change clears the redo list.
            redo.Clear();
            lastAt = now;
            // After a discrete change the next typing starts a step of its own.
            typing = !discrete;
        }
        public string Undo()
        {
            if (!CanUndo) return Current;
            // Ending the typing run means the next edit after an undo starts a new step.
            redo.Add(Current); current = undo[undo.Count - 1]; undo.RemoveAt(undo.Count - 1); typing = false; return current;
        }
        public string Redo()
        {
            if (!CanRedo) return Current;
            undo.Add(Current); current = redo[redo.Count - 1]; redo.RemoveAt(redo.Count - 1); typing = false; return current;
        }
        public void Reset(string text) { undo.Clear(); redo.Clear(); current = text ?? ""; typing = false; }
    }
}
