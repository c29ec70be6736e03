using System;

namespace CynoVex.Kit
{
    // The compact window's size and drag math, with the screen size and the window frame passed in.
    internal static class WindowSizing
    {
        /// <summary>
        /// Sizes at scale 1; Size multiplies both by the scale before using them as the least
        /// window.
        /// </summary>
        public const float MinWidth = 620f;
        public const float MinHeight = 560f;

        /// <summary>
        /// Shares of the screen. Clamp forces the width share into 0.2 to 1 and the height share
        /// into 0.4 to 1.
        /// </summary>
        public const float WidthLeast = 0.2f;
        public const float WidthMost = 1f;
        public const float HeightLeast = 0.4f;
        public const float HeightMost = 1f;
        public const float AutoWidthOfHeight = 0.8f;

        // The edges a drag takes hold of; the player grabs a border and pulls it.
        public const int Left = 1;
        public const int Right = 2;
        public const int Top = 4;
        public const int Bottom = 8;

        /// <summary>
        /// The widest the window may be, never under 300 even on a narrower screen.
        /// </summary>
        private static float Cap(float screenW) => Math.Max(300f, screenW);

        // The share of the screen the window asks for: 0 derives it from the height.
        public static float WidthShare(float screenW, float screenH, float width) =>
            width > 0f ? width : AutoWidthOfHeight * screenH / Math.Max(1f, screenW);

        // The size on screen. A window that would be wider than the screen takes a smaller scale
        // instead, so it never clips off the screen.
        public static void Size(float screenW, float screenH, float width, float height, float scale,
                                out float w, out float h, out float s)
        {
            s = scale;
            float widest = Cap(screenW);
            // With 1920x1080, width 0 and scale 1: share 0.8*1080/1920 = 0.45, so 864, above the
            // 620 floor.
            w = Math.Max(Math.Min(Clamp(WidthShare(screenW, screenH, width), WidthLeast, WidthMost) * screenW,
                widest), MinWidth * s);
            // Only when the scaled minimum beats the screen. With a 1000 wide screen and scale 2,
            // 1240 > 1000, so the scale drops to 1000/620 ≈ 1.61, never under 0.5.
            if (w > widest)
            {
                s = Math.Max(0.5f, widest / MinWidth);
                w = widest;
            }
            // The screen height cap comes last, so it wins over the scaled minimum height.
            h = Math.Min(Math.Max(Clamp(height, HeightLeast, HeightMost) * screenH, MinHeight * s), screenH);
        }

        // One drag's new frame, `edges` the border ORs Left, Right, Top, Bottom. The rectangle stays
        // inside the screen and no smaller than the sizes the setup allows. On screen y runs down, so
        // pulling the top edge to +dy moves it down and shortens the window.
        public static void Drag(float x, float y, float w, float h, float dx, float dy, int edges,
                                float minW, float minH, float screenW, float screenH,
                                out float nx, out float ny, out float nw, out float nh)
        {
            nx = x; ny = y; nw = w; nh = h;
            // Right is tested first, so edges holding both Left and Right act as Right. Against
            // the screen edge the screen bound wins over minW.
            if ((edges & Right) != 0)
                nw = Math.Min(Math.Max(w + dx, minW), screenW - x);       // width: our left side stays put
            else if ((edges & Left) != 0)
            {
                float right = x + w;                                      // the far side holds
                // With x=100, w=700, minW=620 and dx=+200, the left side stops at 180 and the
                // width is 620. It never goes past the screen's left edge.
                nx = Math.Max(0f, Math.Min(x + dx, right - minW));
                nw = right - nx;
            }
            if ((edges & Bottom) != 0)
                nh = Math.Min(Math.Max(h + dy, minH), screenH - y);       // height: our top side stays put
            else if ((edges & Top) != 0)
            {
                float bottom = y + h;
                ny = Math.Max(0f, Math.Min(y + dy, bottom - minH));
                nh = bottom - ny;
            }
        }

        /// <summary>
        /// A NaN share, from a bad setting, falls back to the least.
        /// </summary>
        public static float Clamp(float v, float least, float most) =>
            float.IsNaN(v) ? least : Math.Max(least, Math.Min(most, v));

        // The least height a body takes: its last height when `steady`, and once scrolled, the scroll
        // position plus the view, capped at its last height.
        public static float BodyLeast(float scrollY, float viewHeight, float last, bool steady) =>
            Math.Max(steady ? last : 0f, scrollY > 0.5f ? Math.Min(scrollY + viewHeight, last) : 0f);
    }
}
