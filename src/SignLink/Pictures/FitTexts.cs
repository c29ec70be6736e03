using System;
using System.Collections.Generic;

namespace SignLink.Pictures;

/// <summary>
/// Lays sign texts at a fit by rewriting their length tags (TextTransform), and gives back the fit
/// that was really laid: the scale snaps to one the line heights survive.
/// </summary>
internal static class FitTexts
{
    internal sealed class Result
    {
        public IList<string> Texts;   // null: the texts already on the sign stay as they are
        public Fit Fit;               // the fit the texts now stand at
        public double C0x, C0y;       // the content's own centre, as made
        public bool Known;            // whether that centre is known
        public bool Movable;          // the texts can be moved and resized
    }

    // Lead tags a shift back to nothing leaves in front of a text; they change nothing.
    private static readonly string[] ZeroLeads = { "<indent=0>", "<pos=0>", "<voffset=0>" };

    /// <summary>
    /// Texts as made, laid at a fit. centred puts a known centre c0 at the origin first (art pieces),
    /// when the texts can be moved. Throws ArgumentException when the texts cannot take the fit.
    /// </summary>
    public static Result ForPut(IList<string> texts, double c0x, double c0y, bool known, Fit fit, bool centred)
    {
        if (texts == null)
        {
            throw new ArgumentException("nothing to put");
        }
        if (!known)
        {
            c0x = c0y = 0;
        }
        bool movable = TextTransform.Supports(texts, out string why);
        fit.Scale = Snapped(texts, fit.Scale > 0 ? fit.Scale : 1, movable, why);
        var r = new Result { Fit = fit, C0x = c0x, C0y = c0y, Known = known, Movable = movable };
        fit.Offset(0, 0, out double dx, out double dy);
        if (centred && known && movable)
        {
            // The centre goes to the origin, so the fit's offsets place the centre itself.
            dx -= fit.Scale * c0x;
            dy -= fit.Scale * c0y;
            r.C0x = r.C0y = 0;
        }
        r.Texts = Lay(texts, fit.Scale, dx, dy, movable, why) ?? texts;
        return r;
    }

    /// <summary>
    /// Texts on a sign, laid at was (own centre c0), laid again at to with the light put on. A pose
    /// change alone keeps texts that cannot be moved where they are, and the fit says so; a new size
    /// or spot for them throws ArgumentException. Texts is null when nothing on the sign changes.
    /// </summary>
    public static Result ForRefit(IList<string> texts, Fit was, double c0x, double c0y, bool known, Fit to, GlowMode light)
    {
        if (!known)
        {
            c0x = c0y = 0;
        }
        var r = new Result { Fit = to, C0x = c0x, C0y = c0y, Known = known };
        if (texts == null)
        {
            return r;
        }
        bool movable = r.Movable = TextTransform.Supports(texts, out string why);
        double wasK = was.Scale > 0 ? was.Scale : 1;
        double toK = to.Scale > 0 ? to.Scale : 1;
        IList<string> laid;
        if (!movable && !Moves(was, to))
        {
            // The pose alone changes: the texts ride along with the sign.
            r.Fit = Fit.Repose(was, to.Turn, to.Tilt, to.Edge, c0x, c0y);
            laid = null;
        }
        else
        {
            r.Fit.Scale = wasK * Snapped(texts, toK / wasK, movable, why);
            Fit.Between(was, r.Fit, c0x, c0y, out double k, out double dx, out double dy);
            laid = Lay(texts, k, dx, dy, movable, why);
            if (laid != null)
            {
                for (int i = 0; i < laid.Count; i++)
                {
                    laid[i] = Bare(laid[i]);
                }
            }
        }
        r.Texts = light == GlowMode.AsMade ? laid : SignGlow.Apply(laid ?? texts, light);
        return r;
    }

    // A scale the texts' line heights land on exactly; 1 stays 1.
    private static double Snapped(IList<string> texts, double k, bool movable, string why)
    {
        if (Math.Abs(k - 1) < 1e-9)
        {
            return 1;
        }
        if (!movable)
        {
            throw new ArgumentException(why);
        }
        double kk = TextTransform.Snap(texts, k);
        if (!(kk > 0))
        {
            throw new ArgumentException("no size near " + Math.Round(k * 100, 1) + " % keeps its line heights whole");
        }
        return kk;
    }

    // The texts scaled by k and shifted, or null when that leaves them as they are.
    private static string[] Lay(IList<string> texts, double k, double dx, double dy, bool movable, string why)
    {
        // Tags carry 4 decimals, so a smaller shift would change nothing.
        if (Math.Abs(dx) < 1e-6)
        {
            dx = 0;
        }
        if (Math.Abs(dy) < 1e-6)
        {
            dy = 0;
        }
        if (Math.Abs(k - 1) < 1e-9 && dx == 0 && dy == 0)
        {
            return null;
        }
        if (!movable)
        {
            throw new ArgumentException(why);
        }
        return TextTransform.Apply(texts, k, dx, dy);
    }

    // Whether the size or the spot on the face differs, not just the pose.
    private static bool Moves(Fit was, Fit to)
    {
        was.OnSign(out double r0, out double a0, out _);
        to.OnSign(out double r1, out double a1, out _);
        double k0 = was.Scale > 0 ? was.Scale : 1, k1 = to.Scale > 0 ? to.Scale : 1;
        return Math.Abs(k0 - k1) >= 5e-5 || Math.Abs(r0 - r1) >= 5e-4 || Math.Abs(a0 - a1) >= 5e-4;
    }

    private static string Bare(string text)
    {
        foreach (string lead in ZeroLeads)
        {
            if (text.StartsWith(lead, StringComparison.Ordinal))
            {
                text = text.Substring(lead.Length);
            }
        }
        return text;
    }
}
