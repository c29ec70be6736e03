namespace SignLink.Animation
{
    /// <summary>Frame timing for animated signs, free of Unity and Valheim.</summary>
    static class FrameTimes
    {
        /// <summary>The first frame whose end lies after elapsed, found by binary search; the last frame once elapsed is past every end.</summary>
        public static int FrameAt(long[] ends, long elapsed)
        {
            int lo = 0, hi = ends.Length - 1;
            // With ends {100,250,300}, an elapsed of 100 gives frame 1 and 500 gives frame 2. An
            // empty array returns 0.
            while (lo < hi) { int mid = (lo + hi) >> 1; if (elapsed < ends[mid]) hi = mid; else lo = mid + 1; }
            return lo;
        }

        /// <summary>Running end times of the frames: a delay of 10 ms or less counts as 100 ms.</summary>
        public static long[] Ends(int[] delaysMs)
        {
            long[] ends = new long[delaysMs.Length];
            long t = 0;
            // Delays {0,150} give ends {100,250}; negative delays also count as 100.
            for (int i = 0; i < delaysMs.Length; i++) { t += delaysMs[i] <= 10 ? 100 : delaysMs[i]; ends[i] = t; }
            return ends;
        }
    }
}
