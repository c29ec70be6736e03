using System;

namespace CynoVex.Kit
{
    // A long, scrolled list drawn a row at a time. Every row is measured
    // once while the list, its width or the text scale is new; after that,
    // only the rows in view (and a few spare each way) are drawn, with the
    // rest given as the heights above and below them. The first shown row's
    // drift from its measured place is kept as a small correction.
    internal sealed class ListRows
    {
        public const int Spare = 2; // rows past the view's edges, each way

        /// <summary>
        /// Indexed by row and reused as long as they are large enough; only the first count entries
        /// hold rows.
        /// </summary>
        private float[] tops = new float[0];
        private float[] bottoms = new float[0];
        private int measured = -1;
        private object list;
        private int count = -1;
        private float width;
        private float scale;
        private float fix;           // how far the first shown row is off its measured place
        private bool full;

        public int First { get; private set; }
        public int Last { get; private set; } = -1;
        public float Above { get; private set; }  // the part of the list above the shown rows
        public float Below { get; private set; }  // the part of it below them

        // The rows to show for a view whose contents are the list's; the
        // width it is laid out at and the text size are part of the list's
        // identity too.
        public void Plan(int lines, float scrollY, float viewH, object of, float contentWidth, float uiScale)
        {
            // Any change to the count, the list, its width or the scale forces every row to be
            // measured again.
            if (lines != count || of != list || contentWidth != width || uiScale != scale)
            { count = lines; list = of; width = contentWidth; scale = uiScale; measured = -1; fix = 0f; }

            full = measured != count;
            // While measuring, every row is drawn with no space above or below, so each reports
            // its place through Saw.
            if (full) { if (tops.Length < count) { tops = new float[count]; bottoms = new float[count]; } First = 0; Last = count - 1; Above = Below = 0f; return; }

            // The first row whose bottom reaches the scroll position, and the last whose top is
            // still in the view.
            int a = 0; while (a < count - 1 && bottoms[a] < scrollY) a++;
            int b = a; while (b + 1 < count && tops[b + 1] <= scrollY + viewH) b++;
            First = Math.Max(0, a - Spare); Last = Math.Min(count - 1, b + Spare);
            // The correction keeps the space above from being off by the drift of the first shown
            // row; it is never negative.
            Above = First > 0 ? Math.Max(0f, tops[First] - tops[0] + fix) : 0f;
            Below = Last < count - 1 ? bottoms[count - 1] - bottoms[Last] : 0f;
        }

        // The measured range of one row - false while the list is remeasuring,
        // or the row is one not in it.
        public bool Span(int i, out float top, out float bottom)
        {
            top = bottom = 0f;
            if (i < 0 || i >= count || measured != count) return false;
            top = tops[i]; bottom = bottoms[i];
            return true;
        }

        // Moves a scroll position only far enough to bring a row into the
        // viewport: nothing, when it is there.
        public void Reveal(int i, ref float scrollY, float viewH)
        {
            float t, b;
            if (!Span(i, out t, out b)) return;
            if (t < scrollY) scrollY = t;
            else if (b > scrollY + viewH) scrollY = b - viewH;
        }

        public void Saw(int i, float top, float bottom)
        {
            if (i < 0 || i >= count) return;
            // Measurement ends when the last row is seen, so the rows must be reported in order
            // through to the last.
            if (full) { tops[i] = top; bottoms[i] = bottom; if (i == count - 1) measured = count; return; }
            if (i == First && First > 0)
            {
                // The first shown row's drift from where it was measured is
                // taken up by the floor above it, within a limit.
                fix = Math.Max(-Limit, Math.Min(Limit, fix - (top - tops[First])));
            }
        }

        private const float Limit = 64f;
    }
}
