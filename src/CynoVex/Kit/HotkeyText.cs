using System;
using System.Collections.Generic;

namespace CynoVex.Kit
{
  // A Unity key name as a keycap: the modifiers go first, the main key last, both named the way the keyboard
  // prints them.
  internal static class HotkeyText
  {
    // The order the modifiers are written in.
    static readonly string[] Order = { "Ctrl", "Alt", "Shift", "Cmd", "Win" };

    // The modifiers in that order with repeats out, then the main key. None reads as nothing.
    public static string[] Parts(string main, IEnumerable<string> modifiers)
    {
      if (string.IsNullOrEmpty(main) || main == "None")
      {
        // An empty or None main key gives no parts at all, even with modifiers, so Combo gives an
        // empty string.
        return Array.Empty<string>();
      }
      var seats = new List<string>();
      foreach (string key in modifiers ?? Array.Empty<string>())
      {
        string name = Name(key);
        // Empty names are skipped. LeftShift and RightShift both become Shift and appear once.
        if (name.Length > 0 && !seats.Contains(name))
        {
          seats.Add(name);
        }
      }
      // Names outside Order share the last rank, after all the listed modifiers.
      seats.Sort((a, b) => Rank(a).CompareTo(Rank(b)));
      // Added after sorting, so the main key is always last.
      seats.Add(Name(main));
      return seats.ToArray();
    }

    // The chord joined, "Alt + Shift + F3".
    public static string Combo(string main, IEnumerable<string> modifiers)
    {
      return string.Join(" + ", Parts(main, modifiers));
    }

    static int Rank(string name)
    {
      int at = Array.IndexOf(Order, name);
      return at >= 0 ? at : Order.Length;
    }

    // The name a keycap wears: the modifier and the navigation keys are spelled as the keyboards spell them,
    // a number row digit as the digit, a numpad key with "Num" in front. Whatever else Unity names is spaced
    // out, GreaterThan a Greater Than.
    public static string Name(string key)
    {
      if (string.IsNullOrEmpty(key) || key == "None")
      {
        return "";
      }
      switch (key)
      {
        case "LeftShift": case "RightShift": return "Shift";
        case "LeftControl": case "RightControl": return "Ctrl";
        case "LeftAlt": case "RightAlt": case "AltGr": return "Alt";
        case "LeftApple": case "RightApple": case "LeftCommand": case "RightCommand": return "Cmd";
        case "LeftWindows": case "RightWindows": return "Win";
        case "Return": return "Enter";
        case "KeypadEnter": return "Num Enter";
        case "Escape": return "Esc";
        case "BackQuote": return "`";
        case "UpArrow": return "Up";
        case "DownArrow": return "Down";
        case "LeftArrow": return "Left";
        case "RightArrow": return "Right";
      }
      // Exactly "Alpha" plus one digit: Alpha7 becomes "7".
      if (key.StartsWith("Alpha", StringComparison.Ordinal) && key.Length == 6 && char.IsDigit(key[5]))
      {
        return key.Substring(5);
      }
      // Keypad5 becomes "Num 5". KeypadPlus becomes "Num Plus".
      if (key.StartsWith("Keypad", StringComparison.Ordinal) && key.Length > 6)
      {
        return "Num " + Spaced(key.Substring(6));
      }
      return Spaced(key);
    }

    // Gaps go in front of capitals that follow a lowercase: GreaterThan becomes Greater Than.
    static string Spaced(string s)
    {
      var sb = new System.Text.StringBuilder(s.Length + 4);
      for (int i = 0; i < s.Length; i++)
      {
        // Only a lower-to-upper change splits. "F12" stays whole, and a run of capitals stays
        // joined.
        if (i > 0 && char.IsUpper(s[i]) && char.IsLower(s[i - 1]))
        {
          sb.Append(' ');
        }
        sb.Append(s[i]);
      }
      return sb.ToString();
    }
  }
}
