using System;
using System.Collections.Generic;
using UnityEngine;

namespace SignLink.Pictures;

/// <summary>One picture, encoded as the signs it becomes — what the drawing is kept as.</summary>
internal sealed class EncodedPicture
{
    public int SourceW, SourceH;           // the picture as it was drawn
    public int W, H;                       // at the scale it will be seen
    public float Pitch;                    // shared by every sign of it
    public PicturePlan Plan;
    public double CenterX, Bottom;
    public List<PixelText.Band> Bands;     // encoded once: every sign takes its own bytes
    public ScreenFrames Screen;            // a picture in motion
    public double Ms, GridMs;
    public string Name;                    // what it is saved under

    /// <summary>
    /// A new <see cref="SignLink.Pictures.EncodedPicture"/> — this one, under a <see cref="ScreenFrames"/>,
    /// with its note cleared. The encode it wraps is shared.
    /// </summary>
    public EncodedPicture With(ScreenFrames screen)
    {
        // A shallow copy: Bands, Plan and the other references are shared with the original, not
        // duplicated.
        var e = (EncodedPicture)MemberwiseClone();
        e.Screen = screen;
        e.Note = "";
        return e;
    }

    /// <summary>The largest sign's bytes.</summary>
    public int MaxBytes { get { int m = 0; foreach (var b in Bands) m = Math.Max(m, b.Bytes); return m; } }

    /// <summary>The picture's weight in the world save, summed over its bands.</summary>
    public long SaveBytes { get { return PixelText.SaveBytes(Bands); } }

    public string Summary
    {
        get
        {
            // Pitch over 40 gives metres, so 128 pixels at pitch 10 read as 32.0 m.
            return SourceW + "x" + SourceH + " -> " + W + "x" + H + " pixels ("
                + (W * Pitch / 40f).ToString("0.0") + " x " + (H * Pitch / 40f).ToString("0.0") + " m) on " + Bands.Count + " sign(s), "
                + SaveCost.Label(SaveBytes) + " in the world save (the largest sign " + MaxBytes / 1024 + " KB)"
                + (Screen != null ? ", " + Screen.Frames.Length + " frames" : "");
        }
    }

    /// <summary>What the last request about this picture ought to be told — "" when it is settled.</summary>
    public string Note = "";
}

/// <summary>
/// A picture in motion: the colours of one grid, frame by frame.
/// </summary>
internal sealed class ScreenFrames
{
    public int W, H;            // the grid, in pixels
    /// <summary>
    /// Each frame lists the grid's colours in the order the signs are placed, not in image rows.
    /// </summary>
    public byte[][] Frames;     // per frame, the grid's colours in placement order
    /// <summary>
    /// One delay per frame, in milliseconds, as read from the file.
    /// </summary>
    public int[] DelaysMs;      // as the file keeps them
    public long Bytes;          // what they cost
    public int SourceW, SourceH;
    public string Key;          // where they were kept
}
