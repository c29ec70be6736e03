using UnityEngine;

namespace CynoVex.Kit
{
  // A button that must be pressed twice: the first press arms it, a second one within a few seconds
  // confirms. While armed it shows the confirming words in the armed style.
  internal static class Armed
  {
    const float Seconds = 4f;
    static string armed;
    static float at;

    // Arming is handed to w.Later, so it does not change state in the middle of a drawing pass.
    public static bool Button(IDeferred w, string key, string label, string sure, GUIStyle style,
      params GUILayoutOption[] opts)
    {
      // A press counts as the confirming one only while it is the same key and less than Seconds
      // old; a later press arms it anew.
      bool a = armed == key && Time.unscaledTime - at < Seconds;
      if (!Widgets.Button(a ? sure : label, a ? Theme.Armed(style) : style, opts))
      {
        return false;
      }
      if (a)
      {
        // Cleared on confirming, so the next use needs two presses again.
        armed = null;
        return true;
      }
      w.Later(delegate { armed = key; at = Time.unscaledTime; });
      return false;
    }

    // Drops a pending press, for when the thing it was about is no longer offered.
    public static void Disarm()
    {
      armed = null;
    }
  }
}
