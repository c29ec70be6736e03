using System;
using System.Collections.Generic;
using System.IO;
using CynoVex.Kit;
using SignLink.Pictures;
using UnityEngine;
using W = CynoVex.Kit.Widgets;

namespace SignLink.UI
{
/** A sign's pixels, baked into a texture */
internal sealed class Thumb
{
    public const int MaxSide = 4096;
    public const int MaxFrames = 256;
    private Texture2D tex;
    private List<byte[]> frames;
    private int shown = -1;
    private float fps;
    public bool Paused;
    public bool Has { get { return tex != null; } }
    public Texture2D Texture { get { return tex; } }
    public string Info = "";

    /** ARGB ints to LoadRawTextureData's rows: bottom row first, RGBA bytes, drawn pixels only */
    public static byte[] Rows(int[] px, int w, int h)
    {
        // Four bytes per pixel. For example, 4096 x 4096 takes 64 MiB.
        byte[] b = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int p = px[y * w + x];
                // Source row y goes to row h - 1 - y, because the raw texture data starts at the
                // bottom row.
                int i = ((h - 1 - y) * w + x) * 4;
                // Pixels that are not drawn stay all zero, which is fully transparent.
                if (PixelText.Drawn(p))
                {
                    // The byte casts keep the low 8 bits, so red is taken from bits 16 to 23.
                    b[i]     = (byte)(p >> 16);
                    b[i + 1] = (byte)(p >> 8);
                    b[i + 2] = (byte)p;
                    b[i + 3] = (byte)PixelText.Alpha(p);
                }
            }
        }
        return b;
    }

    /** Replace the shown image with one already made, e.g. a downloaded or decoded picture */
    public void SetTexture(Texture2D ready)
    {
        // Clear destroys the previous texture. The one passed in is destroyed by the next Clear.
        Clear();
        tex = ready;
        frames = null;
        shown = 0;
        fps = 0f;
    }

    /** Show a sign's pixels: a single texture, or the frames of an animation */
    public void Set(int w, int h, IList<byte[]> rows, float framesPerSecond)
    {
        if (w <= 0 || h <= 0 || w > MaxSide || h > MaxSide || rows == null || rows.Count == 0)
        {
            Clear();
            Info = Lang.F("no quick view: {0} x {1} pixels is too big to show", w, h);
            return;
        }
        List<byte[]> keep = new List<byte[]>();
        // Frames are kept at every ceil(count / MaxFrames)th one. For example, 600 frames gives
        // every = 3 and 200 kept frames. Frames per second is divided by the same number, so 20 s
        // at 30 fps stays 20 s at 10 fps.
        int every = (rows.Count + MaxFrames - 1) / MaxFrames;
        for (int i = 0; i < rows.Count; i += every)
        {
            keep.Add(rows[i]);
        }
        // The new texture is built before Clear, so if loading throws, the old view remains.
        Texture2D texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        // A hidden texture that is not saved is never unloaded with a scene. Clear destroys it.
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.LoadRawTextureData(keep[0]);
        bool single = keep.Count == 1;
        // A single frame drops its CPU copy. Animations must stay readable so later frames can be
        // loaded.
        texture.Apply(false, single);
        Clear();
        tex = texture;
        frames = single ? null : keep;
        shown = 0;
        fps = framesPerSecond / every;
    }

    /** Step the animation, the image fitted keeping its proportions in the given size */
    private void DrawFitted(Rect box)
    {
        NextFrame();
        // Fitted and centred. For example, a 400 x 100 image in a 200 x 100 box scales by 0.5 to
        // 200 x 50, with 25 above and below.
        float scale = Mathf.Min(box.width / tex.width, box.height / tex.height);
        float w = tex.width * scale;
        float h = tex.height * scale;
        GUI.DrawTexture(new Rect(box.x + (box.width - w) / 2f, box.y + (box.height - h) / 2f, w, h), tex, ScaleMode.ScaleToFit);
    }

    /** Advance the animation by the clock */
    private void NextFrame()
    {
        if (frames == null || frames.Count <= 1 || fps <= 0f)
        {
            return;
        }
        // Paused holds frame 0. Unscaled time keeps the animation running when the game's time
        // scale changes. For example, 10 fps at 12.34 s gives frame 123 % count.
        int now = Paused
            ? 0
            : (int)(Time.unscaledTime * fps) % frames.Count;
        if (now != shown && Event.current.type == EventType.Repaint)   // one upload per frame, not per event
        {
            tex.LoadRawTextureData(frames[now]);
            tex.Apply(false);
            shown = now;
        }
    }

    public void Clear()
    {
        // Unity's bool test is false for a texture that was already destroyed.
        if (tex)
        {
            UnityEngine.Object.Destroy(tex);
        }
        tex = null;
        frames = null;
        shown = -1;
    }

    public void Draw(float maxW, float maxH)
    {
        DrawBox(maxW, maxH, this, Has ? null : Info, Theme.ViewEmpty);
    }

    /** The editor's view box: a picture, or a message */
    public static void DrawBox(float maxW, float maxH, Thumb thumb, string words, GUIStyle wordsStyle)
    {
        float w = W.U(maxW);
        float h = W.U(W.Tall(maxH));
        using (W.Horizontal(Theme.Section))
        {
            GUILayout.FlexibleSpace();   // in the middle, not pinned left
            Rect box = GUILayoutUtility.GetRect(w, h, GUILayout.Width(w), GUILayout.Height(h));
            if (thumb != null && thumb.Has)
            {
                thumb.DrawFitted(box);
            }
            else if (!string.IsNullOrEmpty(words))
            {
                Color was = GUI.backgroundColor;
                GUI.backgroundColor = Color.clear;
                GUI.Label(box, words, wordsStyle);
                GUI.backgroundColor = was;
            }
            GUILayout.FlexibleSpace();
        }
    }

    public static void DrawEmpty(string text, float maxW, float maxH)
    {
        GUILayout.Label(text, Theme.ViewEmpty, W.W(maxW), W.H(maxH));
    }

    /** The picture, small, fitted to the given width and height */
    public void DrawSmall(float maxW, float maxH)
    {
        if (!Has)
        {
            return;
        }
        NextFrame();   // an animation steps here too
        // Unlike the box view, this reserves only the scaled height and pins the image to the top.
        float scale = Mathf.Min(W.U(maxW) / tex.width, W.U(maxH) / tex.height);
        float w = tex.width * scale;
        float h = tex.height * scale;
        Rect box = GUILayoutUtility.GetRect(W.U(maxW), h, GUILayout.Width(W.U(maxW)), GUILayout.Height(h));
        GUI.DrawTexture(new Rect(box.x + (box.width - w) / 2f, box.y, w, h), tex, ScaleMode.ScaleToFit);
    }
}

/** The quick views' file cache, capped in size */
internal static class ThumbCache
{
    /// <summary>
    /// 100 MiB, which is 104,857,600 bytes.
    /// </summary>
    public const long Cap = 100L * 1024 * 1024;

    /** Delete the oldest files until the folder is at the cap */
    public static int Prune(string folder, long cap)
    {
        if (!Directory.Exists(folder))
        {
            return 0;
        }
        List<FileInfo> files = new List<FileInfo>();
        long total = 0;
        // Only .rgba files count toward the total. Other files in the folder are ignored.
        foreach (string name in Directory.GetFiles(folder, "*.rgba"))
        {
            FileInfo info = new FileInfo(name);
            files.Add(info);
            total += info.Length;
        }
        if (total <= cap)
        {
            return 0;
        }
        files.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));   // the oldest go first
        int removed = 0;
        foreach (FileInfo info in files)
        {
            if (total <= cap)
            {
                break;
            }
            // The size is read before deleting. It is subtracted only on success, so a file that
            // cannot be deleted still counts, the next oldest is tried, and the folder may end
            // above the cap.
            long size = info.Length;
            try
            {
                info.Delete();
                total -= size;
                removed++;
            }
            catch (Exception)
            {
                // locked or gone already
            }
        }
        return removed;
    }
}
}
