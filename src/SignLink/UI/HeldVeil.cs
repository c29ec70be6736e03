/*
 * Hides sign text whenever a target exists and a preview is on or the held change hides it. The
 * veiled set is the stack, or the target alone when the stack is empty: its text canvases are
 * disabled and it is passed to Plugin.Screens.Veil, and End undoes exactly that set.
 */
using System.Collections.Generic;
using UnityEngine;
using SignLink.Pictures;

namespace SignLink.UI
{
    // Hides the signs' own text while a held change or a preview would draw over it.
    internal sealed class HeldVeil
    {
        public void Follow(Session s, bool busy, bool previewing)
        {
            // While busy, the current veil is kept as it is, neither ended nor changed.
            if (busy) return;
            var overlay = s.HasTarget && (previewing || Change.HidesHeld(s.Held, s.Chosen));
            var veil = !overlay ? null : s.Stack.Count > 0 ? s.Stack : new List<Sign> { s.Target };
            // For the same signs in the same order, only Off runs again, which disables any canvas
            // turned back on since.
            if (veiled != null && veil != null && Same(veiled, veil))
            {
                Off();
                return;
            }
            // A different set ends the old veil first, so its canvases come back before new ones
            // are hidden.
            End();
            if (veil == null) return;
            veiled = new List<Sign>(veil);
            // CanvasOf may give null, and Off and End skip those entries.
            foreach (var o in veiled) canvases.Add(CanvasOf(o));
            Off();
        }
        private readonly List<Canvas> canvases = new List<Canvas>();
        private void Off()
        {
            foreach (var c in canvases) if (c && c.enabled) c.enabled = false;
            Plugin.Screens.Veil(veiled, true);
        }
        private static Canvas CanvasOf(Sign o)
        {
            return o && o.m_textWidget ? o.m_textWidget.GetComponentInParent<Canvas>() : null;
        }
        // Only what this component turned off: never another mod's veil.
        public void End()
        {
            if (veiled == null) return;
            foreach (var c in canvases) if (c && !c.enabled) c.enabled = true;
            Plugin.Screens.Veil(veiled, false);
            canvases.Clear();
            veiled = null;
        }
        private static bool Same(List<Sign> a, List<Sign> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (!ReferenceEquals(a[i], b[i])) return false;
            return true;
        }
        private List<Sign> veiled;
    }
}
