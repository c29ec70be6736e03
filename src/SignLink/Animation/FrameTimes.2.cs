namespace SignLink.Animation
{
    internal static class FrameTimes
    {
        /// <summary>
        /// The frame showing after <paramref name="elapsed"/> ms have passed - the last one once they all have.
        /// Binary search over the running frame ends.
        /// </summary>
        public static int FrameAt(long[] ends, long elapsed)
        {
            int lo = 0, hi = ends.Length - 1;
            // Finds the first end greater than elapsed: ends {100,300}, elapsed 150 gives 1;
            // elapsed 300 or more stays on the last frame. An empty array returns 0.
            while (lo < hi) { int mid = (lo + hi) >> 1; if (elapsed < ends[mid]) hi = mid; else lo = mid + 1; }
            return lo;
        }

        /// <summary>Running ends of per-frame delays in ms; a delay of 10 ms or less counts as 100 ms.</summary>
        public static long[] Ends(int[] delaysMs)
        {
            var ends = new long[delaysMs.Length];
            long acc = 0;
            // Delays {0,50} give ends {100,150}.
            for (int i = 0; i < delaysMs.Length; i++) ends[i] = acc += delaysMs[i] <= 10 ? 100 : delaysMs[i];
            return ends;
        }
    }
}
