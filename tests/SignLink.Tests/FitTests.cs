/*
 * Tests for SignLink's Fit and FitTexts. They check that Fit's centre sums undo and chain each
 * other, that retilting keeps a fit's spot on the sign, how angles fold, that Describe's words
 * tell every change apart, and which texts FitTexts refuses or leaves alone. Most cases run on the
 * one fixed fit Moved and compare numbers to nine decimal places.
 */
using System;
using CynoVex.Kit;
using SignLink.Pictures;
using Xunit;

namespace SignLink.Tests;

public class FitTests
{
    private static Fit Make(double scale, double right, double up, double outward, double turn, double tilt)
    {
        return new Fit { Scale = scale, Right = right, Up = up, Out = outward, Turn = turn, Tilt = tilt };
    }

    // Sized, moved, turned and tilted: the sums below take one path whatever the values.
    private static readonly Fit Moved = Make(1.5, 40, 20, -8, 30, 35);

    [Fact]
    public void Centre_and_MadeCentre_undo_each_other()
    {
        Moved.Centre(3, -4, out double x, out double y);
        Moved.MadeCentre(x, y, out double c0x, out double c0y);
        Assert.Equal(3, c0x, 9);
        Assert.Equal(-4, c0y, 9);
    }

    [Fact]
    public void Between_carries_a_point_laid_at_one_fit_onto_another()
    {
        Fit to = Make(0.75, -12, 30, 2, 10, 0);
        // The scale m and shift (dx, dy) from Between must carry the centre of the point (11, -9)
        // under Moved onto its centre under to.
        Fit.Between(Moved, to, 5, 6, out double m, out double dx, out double dy);
        Moved.Centre(11, -9, out double fx, out double fy);
        to.Centre(11, -9, out double tx, out double ty);
        Assert.Equal(tx, m * fx + dx, 9);
        Assert.Equal(ty, m * fy + dy, 9);
    }

    [Fact]
    public void Laid_keeps_the_spot_on_the_face_at_a_new_tilt()
    {
        // Laid sets a tilt of -60 with Edge on, while OnSign's three values, Turn and Scale must
        // stay as they were.
        Fit g = Moved.Laid(-60, true);
        Moved.OnSign(out double r0, out double a0, out double n0);
        g.OnSign(out double r1, out double a1, out double n1);
        Assert.Equal(r0, r1, 9);
        Assert.Equal(a0, a1, 9);
        Assert.Equal(n0, n1, 9);
        Assert.Equal((-60.0, true, Moved.Turn, Moved.Scale), (g.Tilt, g.Edge, g.Turn, g.Scale));
    }

    [Theory]
    [InlineData(540, 180)]
    [InlineData(-180, 180)]
    [InlineData(190, -170)]
    [InlineData(-720, 0)]
    public void Angle_folds_into_minus_180_to_180(double deg, double folded)
    {
        Assert.Equal(folded, Fit.Angle(deg), 9);
    }

    [Fact]
    public void Describe_is_empty_as_made_and_names_each_change_of_a_moved_turned_fit()
    {
        Assert.Equal("", Fit.AsMade.Describe(GlowMode.AsMade));
        string said = new Fit { Scale = 1.5, Right = 40, Up = 20, Turn = 45 }.Describe(GlowMode.Glowing);
        Assert.StartsWith(Lang.Comma, said);
        // The expected parts put 40 of Right at 1 m, 20 of Up at 0.5 m and a Scale of 1.5 at 150
        // %, and each part must follow a Lang.Comma.
        foreach (string part in new[] { "150 %", "1 m right", "0.5 m up", "rotated 45", "glowing" })
        {
            Assert.Contains(Lang.Comma + part, said);
        }
    }

    // Each field, and the light, changes the words (they are part of confirmation keys).
    [Theory]
    [InlineData("Scale")]
    [InlineData("Right")]
    [InlineData("Up")]
    [InlineData("Out")]
    [InlineData("Turn")]
    [InlineData("Tilt")]
    [InlineData("Edge")]
    [InlineData("Light")]
    public void Describe_tells_every_field_apart(string field)
    {
        Fit a = Make(1, 0, 0, 0, 0, 30), b = a;
        GlowMode light = GlowMode.AsMade;
        switch (field)
        {
            case "Scale": b.Scale = 2; break;
            case "Right": b.Right = 10; break;
            case "Up": b.Up = 10; break;
            case "Out": b.Out = 10; break;
            case "Turn": b.Turn = 90; break;
            case "Tilt": b.Tilt = 90; break;
            case "Edge": b.Edge = true; break;
            // For Light, b stays equal to a, so only the GlowMode passed to Describe can tell the
            // two texts apart.
            default: light = GlowMode.Lit; break;
        }
        Assert.NotEqual(a.Describe(GlowMode.AsMade), b.Describe(light));
    }

    /// <summary>
    /// Carries both a size and a line height, which the last test's cases show ForPut needs before
    /// it will fit a text.
    /// </summary>
    private const string Made = "<size=10><line-height=10>AB\nCD";

    [Fact]
    public void A_refit_to_the_same_fit_leaves_the_texts_as_they_were()
    {
        FitTexts.Result put = FitTexts.ForPut(new[] { Made }, 0, 0, false, Moved, false);
        // The refit starts from what ForPut produced, with put.Fit as both the current fit and the
        // target.
        FitTexts.Result same = FitTexts.ForRefit(put.Texts, put.Fit, 0, 0, false, put.Fit, GlowMode.AsMade);
        // Null Texts: nothing on the sign changes, it keeps what it holds (SignFit.Refit, ContentPreview).
        Assert.Null(same.Texts);
    }

    [Theory]
    [InlineData("Hello")]                    // the game sizes it
    [InlineData("<size=10>A<link=x>B")]      // a tag SignLink cannot resize
    [InlineData("<size=10>A\nB")]            // lines without a line height
    public void ForPut_throws_ArgumentException_for_texts_that_cannot_be_fitted(string text)
    {
        Assert.Throws<ArgumentException>(() => FitTexts.ForPut(new[] { text }, 0, 0, false, new Fit { Scale = 2, Right = 40 }, false));
    }
}
