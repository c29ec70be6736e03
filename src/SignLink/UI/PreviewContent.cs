/*
 * Carries one preview's content, either texts or a picture, with the fit it is drawn at and a key
 * that tells when it changed. Made takes a fitted result, so the drawn fit and the laid-out fit
 * start equal. Moving does the same for an animation, laying out only the first frame and keeping
 * every frame with its rate. Posed keeps the laid-out texts but gives them another wanted pose.
 */
using System.Collections.Generic;
using SignLink.Pictures;
using UnityEngine;

namespace SignLink.UI;

/// <summary>What a preview pastes over a sign: texts or a picture, with the fit it is laid out at.</summary>
internal sealed class PreviewContent
{
    public IList<string> Texts;
    public Texture Picture;
    public bool Lit;
    public double Wwu, Hwu;
    public double C0x, C0y;
    public Fit Fit;
    public string Key;
    public bool AnySize;
    /// <summary>
    /// The fit and centre the texts were laid out at; the preview moves them by how far Want's
    /// centre lies from this one, and only where TextsMove is set.
    /// </summary>
    public Fit TextsFit;
    public double TextsC0x, TextsC0y;
    public bool TextsMove;
    public Fit Want;
    public IList<string> Frames;
    public float Fps;

    /// <summary>The same texts, moved to another pose.</summary>
    public PreviewContent Posed(Fit want) => new PreviewContent
    {
        Texts = Texts,
        Fit = TextsFit.WithPose(want),
        Key = Key,
        AnySize = AnySize,
        TextsFit = TextsFit,
        TextsC0x = TextsC0x,
        TextsC0y = TextsC0y,
        TextsMove = TextsMove,
        Want = want,
        Frames = Frames,
        Fps = Fps
    };

    public static PreviewContent Made(IList<string> texts, FitTexts.Result r, string key, bool anySize = false) => new PreviewContent
    {
        Texts = texts,
        Fit = r.Fit,
        Key = key,
        AnySize = anySize,
        TextsFit = r.Fit,
        TextsC0x = r.C0x,
        TextsC0y = r.C0y,
        TextsMove = r.Movable,
        Want = r.Fit
    };

    public static PreviewContent Moving(IList<string> frames, FitTexts.Result r, string key, float fps)
    {
        PreviewContent c = Made(new[] { frames[0] }, r, key);
        c.Frames = frames;
        c.Fps = fps;
        return c;
    }
}
