using UnityEngine;

namespace CynoVex.Kit
{
    internal static class Armed
    {
        // How long a first press keeps a button armed.
        private const float Seconds = 4f;
        private static string armed;
        private static float at;

        // Whether the action named was confirmed: the first press arms the
        // button, which then shows <paramref name="sure"/>, from the next
        // frame; a second press while it is armed confirms it.
        public static bool Button(IDeferred w, string key, string label, string sure,
            GUIStyle style, params GUILayoutOption[] opts)
        {
            // An armed button lapses after four seconds without a second press.
            bool isArmed = armed == key && Time.unscaledTime - at < Seconds;
            if (!Widgets.Button(isArmed ? sure : label, style, opts)) return false;
            if (isArmed) { armed = null; return true; }
            // Arming is deferred so the label does not change between this frame's layout and
            // repaint passes.
            w.Later(delegate { armed = key; at = Time.unscaledTime; });
            return false;
        }

        // Forgets whichever button was armed.
        public static void Disarm() { armed = null; }
    }
}
