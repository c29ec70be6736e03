using System.Collections.Generic;
using SignLink.Signs;
using TMPro;
using UnityEngine;

namespace SignLink.UI;

/// Picks out the nearest sign whose text the ray crosses. A sign with its own screen counts where the ray meets that screen's rectangle; any other sign counts only where the ray meets its inked text.
internal static class ContentHit
{
    // What was measured of a sign's text; a text that could not be measured is tried again once a second rather than every frame.
    private sealed class Kept
    {
        public string Text;
        public bool Measured;
        public Vector2 Lo, Hi;
        public float TriedAt = -100f;
    }

    private static readonly Dictionary<Sign, Kept> kept = new Dictionary<Sign, Kept>();
    private const float RetryEvery = 1f;
    private static int seen;

    /// Called when the scene goes, so an old scene's signs are not kept.
    public static void Forget() => kept.Clear();

    public static Sign Nearest(Vector3 origin, Vector3 direction, float reach, out float distance)
    {
        // Prune is given the cache and the seen counter before the scan.
        SignFinder.Prune(kept, ref seen);
        Sign best = null;
        // distance starts at reach and drops with each hit, and later signs are tested against it,
        // so only a nearer sign can replace best.
        distance = reach;
        float now = Time.unscaledTime;
        foreach (Sign s in SignFinder.Loaded())
        {
            // Unity's null check also catches a sign destroyed but still listed.
            TMP_Text t = s ? s.m_textWidget : null;
            if (!t || !t.gameObject.activeInHierarchy || string.IsNullOrEmpty(t.text))
                continue;
            // A sign with its own screen is hit anywhere in the screen's rectangle.
            RectTransform screen = t.transform.Find("SignLinkScreen") as RectTransform;
            if (screen != null && screen.gameObject.activeInHierarchy)
            {
                if (Meets(screen, origin, direction, distance, out float along, out Vector3 p) && screen.rect.Contains(p))
                {
                    best = s;
                    distance = along;
                }
                // A sign with a screen never falls through to the ink test, even when the screen
                // is missed.
                continue;
            }
            if (!Meets(t.transform, origin, direction, distance, out float z, out Vector3 point))
                continue;
            // The text's bounds rule out most crossings before anything is measured.
            Bounds bounds = t.bounds;
            // Zero extents are not taken as proof of a miss; such text goes on to be measured.
            if (bounds.extents.x > 0f && (Mathf.Abs(point.x - bounds.center.x) > bounds.extents.x || Mathf.Abs(point.y - bounds.center.y) > bounds.extents.y))
                continue;
            if (!kept.TryGetValue(s, out Kept k))
                kept[s] = k = new Kept();
            // Remeasured when the text is a different string instance, or when measuring failed
            // and RetryEvery seconds have passed.
            if (!ReferenceEquals(k.Text, t.text) || (!k.Measured && now - k.TriedAt >= RetryEvery))
            {
                k.Text = t.text;
                k.TriedAt = now;
                k.Measured = Ink.Rect(t, out k.Lo, out k.Hi);
            }
            // The cheap rectangle test runs before Ink.Covers.
            if (k.Measured && point.x >= k.Lo.x && point.x <= k.Hi.x && point.y >= k.Lo.y && point.y <= k.Hi.y && Ink.Covers(t, point))
            {
                best = s;
                distance = z;
            }
        }
        return best;
    }

    /// <summary>Where the ray crosses the transform's plane, in its local terms, and how many steps of the direction along it that is.</summary>
    private static bool Meets(Transform tr, Vector3 origin, Vector3 direction, float reach, out float along, out Vector3 point)
    {
        Vector3 a = tr.InverseTransformPoint(origin), b = tr.InverseTransformPoint(origin + direction);
        // Local z change for one step of direction; the transform is affine, so along is the same
        // parameter in world terms.
        float d = b.z - a.z;
        along = 0f;
        point = Vector3.zero;
        // A ray parallel to the plane never meets it.
        if (Mathf.Abs(d) < 1e-6f)
            return false;
        // e.g. a.z = 2 and b.z = 1.5 give d = -0.5 and along = 4.
        along = -a.z / d;
        // Crossings behind the origin, at it, or at or past reach are rejected.
        if (along <= 0f || along >= reach)
            return false;
        point = a + (b - a) * along;
        return true;
    }
}
