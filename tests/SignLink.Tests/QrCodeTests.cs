using System;
using SignLink.Pictures;
using Xunit;

namespace SignLink.Tests;

public class QrCodeTests
{
    [Fact]
    public void ShortTextIsVersionOneWithFinderPatternsInTheCorners()
    {
        QrCode code = QrCode.Encode("hello", QrCode.Ecc.M);

        Assert.Equal(1, code.Version);
        Assert.Equal(21, code.Size);
        Assert.Equal(21, code.Modules.GetLength(0));
        Assert.Equal(21, code.Modules.GetLength(1));
        Assert.True(Finder(code.Modules, 0, 0));
        Assert.True(Finder(code.Modules, 0, 14));
        Assert.True(Finder(code.Modules, 14, 0));
        Assert.False(Finder(code.Modules, 14, 14));
        // The lone dark module sits at [Size - 8, 8], never at its transpose: rows come first.
        Assert.True(code.Modules[13, 8]);
        Assert.False(code.Modules[8, 13]);
    }

    [Fact]
    public void MinimumVersionIsHonoured()
    {
        QrCode code = QrCode.Encode("hello", QrCode.Ecc.M, -1, 5);

        Assert.Equal(5, code.Version);
        Assert.Equal(37, code.Size);
        Assert.True(Finder(code.Modules, 30, 0));
    }

    // The standard's number for Q is 3 (L = 1, M = 0, H = 2).
    [Fact]
    public void FormatInformationCarriesTheLevel()
    {
        bool[,] m = QrCode.Encode("https://example.org/sign", QrCode.Ecc.Q).Modules;

        // The format word's two top bits are at [8, 0] and [8, 1], masked with 0b10.
        int bits = ((m[8, 0] ? 2 : 0) | (m[8, 1] ? 1 : 0)) ^ 2;
        Assert.Equal(3, bits);
    }

    [Fact]
    public void TooLongTextGivesAReadableMessage()
    {
        // 'å' is two bytes in UTF-8, so 700 of them are 1400 bytes: over H's 1273.
        var e = Assert.Throws<ArgumentException>(() => QrCode.Encode(new string('å', 700), QrCode.Ecc.H));

        Assert.Equal("too long for a QR code: 1400 bytes, at most 1273 at error correction H", e.Message);
        Assert.Equal(40, QrCode.Encode(new string('å', 636), QrCode.Ecc.H).Version);
    }

    /// <summary>A 7x7 dark ring, a light ring inside it, and a dark 3x3 centre.</summary>
    private static bool Finder(bool[,] m, int row, int col)
    {
        for (int r = 0; r < 7; r++)
        {
            for (int c = 0; c < 7; c++)
            {
                int ring = Math.Max(Math.Abs(r - 3), Math.Abs(c - 3));
                if (m[row + r, col + c] != (ring != 2))
                {
                    return false;
                }
            }
        }
        return true;
    }
}
