/*
 * Measures where TextMeshPro text actually puts ink. Each visible character's quad is shrunk by
 * the material padding, read through reflection, or for the block character by the ink size from
 * Snippets.BlockInkOfQuad. Rect unions these inset quads into one box, and Covers tests a point
 * against each one with a margin.
 */
using System;
using System.Reflection;
using UnityEngine;
using TMPro;
using SignLink.Pictures;

namespace SignLink.UI
{
    internal static class Ink
    {
        /// <summary>
        /// Character whose inset comes from Snippets.BlockInkOfQuad rather than from the padding.
        /// </summary>
        private const char Block = '■';
        /// <summary>
        /// Private TMP_Text field, which is null if absent; in that case Padding gives 0.
        /// </summary>
        private static readonly FieldInfo PaddingField =
            typeof(TMP_Text).GetField("m_padding", BindingFlags.Instance | BindingFlags.NonPublic);
        // What the text actually draws, local to the text's own rectangle. False when there is
        // nothing to paint.
        public static bool Rect(TMP_Text t, out Vector2 min, out Vector2 max)
        {
            // Bounds start inverted so the first corner added sets both of them.
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            var info = t ? t.textInfo : null;
            if (info == null || info.characterInfo == null) return false;
            float pad = Padding(t);
            bool any = false;
            // The characterInfo array can be longer than characterCount, and taking the minimum
            // also guards against it being shorter.
            int count = Mathf.Min(info.characterCount, info.characterInfo.Length);
            for (int i = 0; i < count; i++)
            {
                if (!Quad(ref info.characterInfo[i], pad, out var bl, out var br, out var tl, out var tr)) continue;
                Add(bl, ref min, ref max); Add(br, ref min, ref max);
                Add(tl, ref min, ref max); Add(tr, ref min, ref max);
                any = true;
            }
            // Also false when every inset quad collapses to a line or a point, as a glyph narrower
            // than twice the padding does.
            return any && max.x > min.x && max.y > min.y;
        }
        // Whether a local point is on what the text actually draws: false for an empty or invisible string.
        public static bool Covers(TMP_Text t, Vector2 p)
        {
            var info = t ? t.textInfo : null;
            if (info == null || info.characterInfo == null) return false;
            float pad = Padding(t);
            int count = Mathf.Min(info.characterCount, info.characterInfo.Length);
            for (int i = 0; i < count; i++)
            {
                if (!Quad(ref info.characterInfo[i], pad, out var bl, out var br, out var tl, out var tr)) continue;
                float minX = Mathf.Min(Mathf.Min(bl.x, br.x), Mathf.Min(tl.x, tr.x));
                float maxX = Mathf.Max(Mathf.Max(bl.x, br.x), Mathf.Max(tl.x, tr.x));
                float minY = Mathf.Min(Mathf.Min(bl.y, br.y), Mathf.Min(tl.y, tr.y));
                float maxY = Mathf.Max(Mathf.Max(bl.y, br.y), Mathf.Max(tl.y, tr.y));
                // Each side of a character's box is widened by 15 percent of its size. A box 20 by
                // 10 accepts points up to 3 beyond its left and right and 1.5 above and below.
                float mx = (maxX - minX) * 0.15f, my = (maxY - minY) * 0.15f;
                if (p.x >= minX - mx && p.x <= maxX + mx && p.y >= minY - my && p.y <= maxY + my) return true;
            }
            return false;
        }
        private static float Padding(TMP_Text t)
        {
            // A missing field or a failed read counts as no padding.
            try { return PaddingField != null ? (float)PaddingField.GetValue(t) : 0f; }
            catch (Exception) { return 0f; }
        }
        // One character's drawn quad, inset the way the material insets it. The quad is parallelogram-shaped under sheared text.
        private static bool Quad(ref TMP_CharacterInfo c, float pad,
            out Vector3 bl, out Vector3 br, out Vector3 tl, out Vector3 tr)
        {
            bl = br = tl = tr = Vector3.zero;
            // Hidden characters and fully transparent ones draw nothing.
            if (!c.isVisible || c.color.a == 0) return false;
            Vector3 vBL = c.vertex_BL.position, vTL = c.vertex_TL.position,
                    vTR = c.vertex_TR.position, vBR = c.vertex_BR.position;
            // Edge vectors along the bottom and left sides; insetting along them keeps the
            // parallelogram shape under shear.
            Vector3 rx = vBR - vBL, ry = vTL - vBL;
            // The material pads every side of a glyph by the same amount, scaled with the character.
            float outline = pad * Mathf.Abs(c.scale);
            // The inset is capped at half the edge so opposite sides meet rather than cross. With
            // pad 1 and scale 2 the outline is 2, so a 10-wide edge moves in 2 from each side,
            // while a 3-wide edge moves in 1.5 and collapses.
            Vector3 tx = rx.magnitude > 2 * outline ? rx.normalized * outline : rx / 2;
            Vector3 ty = ry.magnitude > 2 * outline ? ry.normalized * outline : ry / 2;
            if (c.character == Block)
            {
                Snippets.BlockInkOfQuad(rx.magnitude, ry.magnitude, out double inkW, out double inkH);
                // The inset is half the gap between the quad and its ink, clamped between 0 and
                // half the edge.
                tx = rx.normalized * Mathf.Clamp((rx.magnitude - (float)inkW) / 2f, 0f, rx.magnitude / 2);
                ty = ry.normalized * Mathf.Clamp((ry.magnitude - (float)inkH) / 2f, 0f, ry.magnitude / 2);
            }
            // Each corner moves inward along both of its edges.
            bl = vBL + tx + ty;
            br = vBR - tx + ty;
            tl = vTL + tx - ty;
            tr = vTR - tx - ty;
            return true;
        }
        private static void Add(Vector3 p, ref Vector2 min, ref Vector2 max)
        {
            if (p.x < min.x) min.x = p.x; if (p.y < min.y) min.y = p.y;
            if (p.x > max.x) max.x = p.x; if (p.y > max.y) max.y = p.y;
        }
    }
}
