using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using QRCoder;
using QRCoder.Exceptions;

namespace SignLink.Pictures;

/// <summary>
/// A QR code's modules for a UTF-8 text, encoded by QRCoder, without the quiet zone (the drawing
/// adds its own margin).
/// </summary>
internal sealed class QrCode
{
    /// <summary>Error correction levels, in the order of the template row's level chips.</summary>
    public enum Ecc { L, M, Q, H }

    // Byte-mode capacity of version 40 per level, L to H, for the message when a text is too long.
    private static readonly int[] MaxBytes = { 2953, 2331, 1663, 1273 };

    /// <summary>Dark = true, indexed [row, column], row 0 at the top.</summary>
    public bool[,] Modules { get; }

    /// <summary>Modules per side: 17 + 4 x Version.</summary>
    public int Size { get; }

    /// <summary>1 to 40.</summary>
    public int Version { get; }

    private QrCode(bool[,] modules, int version)
    {
        Modules = modules;
        Size = modules.GetLength(0);
        Version = version;
    }

    /// <summary>
    /// Encodes <paramref name="text"/> as UTF-8 bytes at the smallest version from
    /// <paramref name="minVersion"/> up that holds it. QRCoder always picks the mask itself, so
    /// <paramref name="mask"/> must be -1 (automatic).
    /// </summary>
    /// <exception cref="ArgumentException">The text does not fit in a QR code at this level.</exception>
    public static QrCode Encode(string text, Ecc ecc, int mask = -1, int minVersion = 1)
    {
        if (text == null)
        {
            throw new ArgumentNullException(nameof(text));
        }
        if (ecc < Ecc.L || ecc > Ecc.H)
        {
            throw new ArgumentOutOfRangeException(nameof(ecc), "unknown error correction level: " + (int)ecc);
        }
        if (mask != -1)
        {
            throw new ArgumentOutOfRangeException(nameof(mask), "only the automatic mask (-1) is supported");
        }
        if (minVersion < 1 || minVersion > 40)
        {
            throw new ArgumentOutOfRangeException(nameof(minVersion), "the version must be 1 to 40");
        }

        QRCodeGenerator.ECCLevel level = ecc switch
        {
            Ecc.L => QRCodeGenerator.ECCLevel.L,
            Ecc.M => QRCodeGenerator.ECCLevel.M,
            Ecc.Q => QRCodeGenerator.ECCLevel.Q,
            _ => QRCodeGenerator.ECCLevel.H,
        };
        try
        {
            // forceUtf8 keeps every text in byte mode as UTF-8, so the capacity is the byte count.
            QRCodeData data = Generate(text, level, -1);
            // QRCoder only takes a fixed version, so a smaller automatic one is redone at the minimum.
            if (data.Version < minVersion)
            {
                data = Generate(text, level, minVersion);
            }
            return new QrCode(Unpad(data.ModuleMatrix, data.Version), data.Version);
        }
        catch (DataTooLongException)
        {
            int bytes = Encoding.UTF8.GetByteCount(text);
            throw new ArgumentException(
                $"too long for a QR code: {bytes} bytes, at most {MaxBytes[(int)ecc]} at error correction {ecc}");
        }
    }

    private static QRCodeData Generate(string text, QRCodeGenerator.ECCLevel level, int version)
    {
        return QRCodeGenerator.GenerateQrCode(text, level, true, false, QRCodeGenerator.EciMode.Default, version);
    }

    /// <summary>Copies the matrix without QRCoder's quiet zone (4 modules on each side).</summary>
    private static bool[,] Unpad(List<BitArray> rows, int version)
    {
        int n = 17 + 4 * version;
        int border = (rows.Count - n) / 2;
        var modules = new bool[n, n];
        for (int r = 0; r < n; r++)
        {
            for (int c = 0; c < n; c++)
            {
                modules[r, c] = rows[r + border][c + border];
            }
        }
        return modules;
    }
}
