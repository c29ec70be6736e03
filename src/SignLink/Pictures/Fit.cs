using System;
using System.Globalization;
using System.Text;
using CynoVex.Kit;

namespace SignLink.Pictures;

/// <summary>
/// Where content sits on a sign and how the sign stands. Size and spot are in sign units, 40 a metre:
/// Right is across the face, Up is world-up and Out is wall-out, so a tilted face takes its spot from
/// Up and Out together. The text is scaled about its own origin and then shifted, in the text's own
/// frame, which the sign's Turn has rotated (clockwise as the reader sees it); the offsets are kept
/// unturned, so content moved up stays above the middle while the sign turns.
/// </summary>
internal struct Fit
{
    public double Scale;    // 1 = as made
    public double Right;
    public double Up;
    public double Out;
    public double Turn;     // degrees, clockwise about the face
    public double Tilt;     // degrees, 90 = face up, -90 = face down
    public bool Edge;       // the sign leans about its foot edge rather than its face

    // The biggest offset a sign's tags carry (TextTransform's cap), the biggest centre a .fit or a save
    // holds, and the widest scale kept.
    private const double MostShift = 32000;
    private const double MostPoint = 32767;
    private const double LeastScale = 0.001, MostScale = 100;

    // Below these two fits count as the same; float round trips through the editor stay inside them.
    private const double ScaleEps = 5e-5, PlaceEps = 5e-4, AngleEps = 0.05;

    public static Fit AsMade => new Fit { Scale = 1 };

    // A default Fit has scale 0, which means no scale was given: it lays as made.
    private double K => Scale > 0 ? Scale : 1;

    /// <summary>Values read back from a save or the clipboard that a sign can hold.</summary>
    public static bool Sane(double scale, double right, double up, double outward)
    {
        return scale >= LeastScale && scale <= MostScale
            && Math.Abs(right) <= MostShift && Math.Abs(up) <= MostShift && Math.Abs(outward) <= MostShift;
    }

    /// <summary>A content centre that is finite and within what a .fit or a save holds.</summary>
    public static bool SanePoint(double x, double y)
    {
        return Math.Abs(x) <= MostPoint && Math.Abs(y) <= MostPoint;
    }

    /// <summary>Folds an angle into (-180, 180]; a value that is not finite reads as 0.</summary>
    public static double Angle(double deg)
    {
        if (double.IsNaN(deg) || double.IsInfinity(deg))
        {
            return 0;
        }
        deg %= 360;
        if (deg > 180)
        {
            deg -= 360;
        }
        else if (deg <= -180)
        {
            deg += 360;
        }
        // -0 reads as 0, so it formats and compares as one zero.
        return deg == 0 ? 0 : deg;
    }

    /// <summary>How the sign leans, in words; empty while it stands.</summary>
    public static string TiltWords(double tilt)
    {
        if (Math.Abs(tilt) < AngleEps)
        {
            return "";
        }
        if (Math.Abs(tilt - 90) < AngleEps)
        {
            return "face up";
        }
        if (Math.Abs(tilt + 90) < AngleEps)
        {
            return "face down";
        }
        return "tilted " + Number(Math.Abs(tilt)) + "\u00b0 " + (tilt > 0 ? "up" : "down");
    }

    /// <summary>A shift in the turned text's frame as right and up on the unturned face.</summary>
    public static void TurnPoint(double x, double y, double turn, out double right, out double up)
    {
        double a = turn * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
        right = x * c + y * s;
        up = -x * s + y * c;
    }

    /// <summary>
    /// The map p_to = k * p_from + (dx, dy), in the text's frame, that carries content laid at one fit
    /// to where it lies at another: the centre c1 is carried exactly and the scale does the rest.
    /// </summary>
    public static void Between(Fit from, Fit to, double c1x, double c1y, out double k, out double dx, out double dy)
    {
        from.Centre(c1x, c1y, out double fx, out double fy);
        to.Centre(c1x, c1y, out double tx, out double ty);
        k = to.K / from.K;
        dx = tx - k * fx;
        dy = ty - k * fy;
    }

    /// <summary>
    /// A copied fit said again for a sign standing at another pose, its texts pasted as they are: the
    /// content keeps its spot in the text's frame, so the unturned offsets follow the new turn and the
    /// spot on the face the new tilt.
    /// </summary>
    public static Fit Repose(Fit fit, double turn, double tilt, bool edge, double c0x, double c0y)
    {
        fit.Centre(c0x, c0y, out double x, out double y);
        TurnPoint(x - fit.K * c0x, y - fit.K * c0y, turn, out double right, out double along);
        fit.OnSign(out _, out _, out double normal);
        return Face(fit.Scale, right, along, normal, turn, tilt, edge);
    }

    /// <summary>The same size, spot and pose, all within a small margin.</summary>
    public bool Same(Fit o)
    {
        return Math.Abs(K - o.K) < ScaleEps
            && Math.Abs(Right - o.Right) < PlaceEps && Math.Abs(Up - o.Up) < PlaceEps && Math.Abs(Out - o.Out) < PlaceEps
            && Math.Abs(Tilt - o.Tilt) < AngleEps && Math.Abs(Angle(Turn - o.Turn)) < AngleEps
            && SamePivot(o);
    }

    /// <summary>The same pivot; a standing sign has no lean for the pivot to change.</summary>
    public bool SamePivot(Fit o)
    {
        return Edge == o.Edge || (Math.Abs(Tilt) < AngleEps && Math.Abs(o.Tilt) < AngleEps);
    }

    /// <summary>
    /// In words, each part led by the list comma: size, spot, lean, pivot, turn and light. Empty as made.
    /// </summary>
    public string Describe(GlowMode light)
    {
        var sb = new StringBuilder();
        string comma = Lang.Comma;
        double pct = Math.Round(K * 100, 2);
        if (pct != 100)
        {
            sb.Append(comma).Append(Number(pct)).Append(" %");
        }
        Metres(sb, comma, Right, "right", "left");
        Metres(sb, comma, Up, "up", "down");
        Metres(sb, comma, Out, "out", "in");
        string lean = TiltWords(Tilt);
        if (lean.Length > 0)
        {
            sb.Append(comma).Append(lean);
            if (Edge)
            {
                sb.Append(comma).Append("about its foot edge");
            }
        }
        double turn = Math.Round(Angle(Turn), 2);
        if (turn != 0)
        {
            sb.Append(comma).Append("rotated ").Append(Number(turn)).Append('\u00b0');
        }
        if (light == GlowMode.Glowing)
        {
            sb.Append(comma).Append("glowing");
        }
        else if (light == GlowMode.Lit)
        {
            sb.Append(comma).Append("lit by the scene");
        }
        return sb.ToString();
    }

    /// <summary>The same spot on the face laid at another tilt and pivot: Up and Out are worked out again.</summary>
    public Fit Laid(double tilt, bool edge = false)
    {
        OnSign(out double right, out double along, out double normal);
        return Face(Scale, right, along, normal, Turn, tilt, edge);
    }

    /// <summary>Another pose; size and offsets kept as they are.</summary>
    public Fit Posed(double turn, double tilt, bool edge)
    {
        Fit f = this;
        f.Turn = turn;
        f.Tilt = tilt;
        f.Edge = edge;
        return f;
    }

    /// <summary>This size and spot at the pose of another fit.</summary>
    public Fit WithPose(Fit pose)
    {
        return Posed(pose.Turn, pose.Tilt, pose.Edge);
    }

    /// <summary>As made, at this pose: for content that cannot be moved or resized.</summary>
    public Fit PoseOnly()
    {
        return AsMade.Posed(Turn, Tilt, Edge);
    }

    /// <summary>Where content whose own centre is c0 lands, in sign units of the text's frame.</summary>
    public void Centre(double c0x, double c0y, out double x, out double y)
    {
        Offset(0, 0, out double dx, out double dy);
        x = K * c0x + dx;
        y = K * c0y + dy;
    }

    /// <summary>The inverse of Centre: the made centre of content that lands at (x, y).</summary>
    public void MadeCentre(double x, double y, out double c0x, out double c0y)
    {
        Offset(0, 0, out double dx, out double dy);
        c0x = (x - dx) / K;
        c0y = (y - dy) / K;
    }

    /// <summary>
    /// The shift the text takes after scaling, in its own (turned) frame: the fit's offsets on the face,
    /// plus a further x right and y along the face.
    /// </summary>
    public void Offset(double x, double y, out double dx, out double dy)
    {
        OnSign(out double right, out double along, out _);
        double a = Turn * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
        right += x;
        along += y;
        dx = right * c - along * s;
        dy = right * s + along * c;
    }

    /// <summary>Right, Up and Out in the face's frame: across it, along it and out of it.</summary>
    public void OnSign(out double right, out double along, out double normal)
    {
        double a = Tilt * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
        right = Right;
        along = Up * c - Out * s;
        normal = Up * s + Out * c;
    }

    private static Fit Face(double scale, double right, double along, double normal, double turn, double tilt, bool edge)
    {
        double a = tilt * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
        return new Fit
        {
            Scale = scale, Right = right, Up = along * c + normal * s, Out = -along * s + normal * c,
            Turn = turn, Tilt = tilt, Edge = edge
        };
    }

    private static void Metres(StringBuilder sb, string comma, double units, string plus, string minus)
    {
        double m = Math.Round(units / Snippets.WuPerM, 3);
        if (m != 0)
        {
            sb.Append(comma).Append(Number(Math.Abs(m))).Append(" m ").Append(m > 0 ? plus : minus);
        }
    }

    private static string Number(double v)
    {
        return v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
