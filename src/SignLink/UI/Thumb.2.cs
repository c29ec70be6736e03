using System;
using System.Collections.Generic;
using System.IO;
using CynoVex.Kit;
using SignLink.Pictures;
using UnityEngine;

namespace SignLink.UI
{
    /// <summary>
    /// Keeps the folder of cached thumbnail pixel files within a size limit,
    /// removing the oldest files first.
    /// </summary>
    internal static class ThumbCache
    {
        /// <summary>The most the folder may hold overall.</summary>
        public const long Cap = 100L * 1024 * 1024;

        /// <summary>Removes files, oldest first, until no more than cap are left. Removes them all when cap is below zero.</summary>
        public static int Prune(string folder, long cap)
        {
            if (!Directory.Exists(folder))
            {
                return 0;
            }

            List<FileInfo> all = new List<FileInfo>();
            long total = 0;
            foreach (string path in Directory.GetFiles(folder, "*.rgba"))
            {
                FileInfo f = new FileInfo(path);
                all.Add(f);
                total += f.Length;
            }

            // Nothing is removed while the total fits; a cap below zero can never be met, so every
            // file is removed.
            if (total <= cap)
            {
                return 0;
            }

            // Sorted by last write time, so the files written longest ago go first.
            all.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
            int removed = 0;
            foreach (FileInfo f in all)
            {
                if (total <= cap)
                {
                    break;
                }

                long size = f.Length;
                try
                {
                    f.Delete();
                    // The total drops only for files really deleted; a file that cannot be deleted
                    // is skipped and the next one is tried.
                    total -= size;
                    removed++;
                }
                catch (Exception)
                {
                }
            }

            return removed;
        }
    }

    /// <summary>A snippet as a small view instead of text.</summary>
    internal sealed class Thumb
    {
        /// <summary>The longest side a view is built for.</summary>
        public const int MaxSide = 4096;

        /// <summary>The most frames kept, the longest animation is stepped to fit.</summary>
        public const int MaxFrames = 256;

        private Texture2D tex;
        private List<byte[]> frames;
        private float fps;
        private int shown = -1;

        /// <summary>A line shown under the view, or why there is none.</summary>
        public string Info = "";

        /// <summary>False when nothing is showing (the info line says why).</summary>
        public bool Has => tex != null;

        /// <summary>The showing view, or null.</summary>
        public Texture2D Texture => tex;

        /// <summary>True when the thumbnail shows one still instead of the animation.</summary>
        public bool Paused;

        /// <summary>
        /// Each frame of a canvas as the texture's own pixel rows: upside down, red byte
        /// first, with the not-drawn cells blank.
        /// </summary>
        public static byte[] Rows(int[] px, int w, int h)
        {
            byte[] data = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int dot = px[y * w + x];
                    // Rows are written bottom up, since texture data starts at the bottom row;
                    // pixel (x, 0) lands in the last row.
                    int at = ((h - 1 - y) * w + x) * 4;
                    if (!PixelText.Drawn(dot))
                    {
                        // The array starts zeroed, so skipped cells stay fully transparent black.
                        continue;
                    }

                    data[at] = (byte)(dot >> 16);
                    data[at + 1] = (byte)(dot >> 8);
                    data[at + 2] = (byte)dot;
                    data[at + 3] = (byte)PixelText.Alpha(dot);
                }
            }

            return data;
        }

        /// <summary>
        /// Stores ready-made pixel rows as the thumbnail, stepping through the frames
        /// so no more than MaxFrames are kept.
        /// </summary>
        public void Set(int w, int h, IList<byte[]> rows, float framesPerSecond)
        {
            if (w <= 0 || h <= 0 || w > MaxSide || h > MaxSide || rows == null || rows.Count == 0)
            {
                Clear();
                Info = string.Format("no quick view: {0} x {1} pixels is too big to show", w, h);
                return;
            }

            List<byte[]> kept = new List<byte[]>();
            // Rounded-up division: 600 frames give a step of 3 and keep 200, never more than
            // MaxFrames.
            int step = (rows.Count + MaxFrames - 1) / MaxFrames;
            for (int i = 0; i < rows.Count; i += step)
            {
                kept.Add(rows[i]);
            }

            Texture2D next = new Texture2D(w, h, TextureFormat.RGBA32, false) {
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave};
            next.LoadRawTextureData(kept[0]);
            bool still = kept.Count == 1;
            // A single frame is made no longer readable, freeing its CPU copy; animated textures
            // stay readable so later frames can be loaded into them.
            next.Apply(false, still);
            // The new texture is built before the old one is cleared, so a failure while building
            // leaves the current view showing.
            Clear();
            tex = next;
            frames = still ? null : kept;
            shown = 0;
            // The rate is divided by the step so the kept frames still play over the same time: 30
            // fps with a step of 3 plays at 10.
            fps = framesPerSecond / step;
        }

        /// <summary> Uses an already-built and applied texture as the thumbnail (skips re-upload). </summary>
        public void SetTexture(Texture2D ready)
        {
            // The texture passed in is owned from here on and is destroyed by the next Clear.
            Clear();
            tex = ready;
            frames = null;
            shown = 0;
            fps = 0f;
        }

        public void Clear()
        {
            if (tex)
            {
                UnityEngine.Object.Destroy(tex);
            }

            tex = null;
            frames = null;
            shown = -1;
        }

        /// <summary>The view when there is one, with the info line under it.</summary>
        public void Draw(float maxW, float maxH)
        {
            if (!Has)
            {
                if (Info.Length > 0)
                {
                    Widgets.Hint(Info);
                }

                return;
            }

            using (Widgets.Horizontal(Theme.Section))
            {
                GUILayout.FlexibleSpace();
                DrawSmall(maxW, Widgets.Tall(maxH));
                GUILayout.FlexibleSpace();
            }

            if (Info.Length > 0)
            {
                Widgets.Hint(Info);
            }
        }

        /// <summary>The empty frame the view sits in when there is no quick view shown.</summary>
        public static void DrawEmpty(string text, float maxW, float maxH)
        {
            GUILayout.Label(text, Theme.ViewEmpty, Widgets.W(maxW), Widgets.H(maxH));
        }

        /// <summary>Draws the showing view by itself, no box, no text, for the small sign panel.</summary>
        public void DrawSmall(float maxW, float maxH)
        {
            if (!Has)
            {
                return;
            }

            if (frames != null && frames.Count > 1 && fps > 0f)
            {
                // The frame comes from the unscaled clock, so the animation runs when the game is
                // paused and every view stays in step. A paused thumbnail shows the first frame.
                int frame = Paused ? 0 : (int)(Time.unscaledTime * fps) % frames.Count;
                // A new frame is uploaded only on repaint and only when it changed, so each frame
                // is uploaded once at most.
                if (frame != shown && Event.current.type == EventType.Repaint)
                {
                    tex.LoadRawTextureData(frames[frame]);
                    tex.Apply(false);
                    shown = frame;
                }
            }

            // One scale for both sides keeps the aspect; the picture is centred across the full
            // width and sits at the top.
            float scale = Mathf.Min(Widgets.U(maxW) / tex.width, Widgets.U(maxH) / tex.height);
            float growW = tex.width * scale;
            float boxH = tex.height * scale;
            Rect box = GUILayoutUtility.GetRect(Widgets.U(maxW), boxH, GUILayout.Width(Widgets.U(maxW)), GUILayout.Height(boxH));
            GUI.DrawTexture(new Rect(box.x + (box.width - growW) / 2f, box.y, growW, boxH), tex, ScaleMode.ScaleToFit);
        }
    }
}
