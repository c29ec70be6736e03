using System;
using System.Collections.Generic;

namespace CynoVex.Kit
{
    // The words a hotkey's parts are shown by. Unity-free, so it is testable.
    internal static class HotkeyText
    {
        private static readonly string[] Order =
        {
            "Ctrl", "Alt", "Shift", "Cmd", "Win"
        };

        // The main key and whichever modifiers, as the parts they read as:
        // the modifiers first in the fixed Ctrl, Alt, Shift, Cmd, Win order,
        // whichever order they were written in, then the key. No parts at
        // all when there is no key.
        public static string[] Parts(string main, IEnumerable<string> modifiers)
        {
            if (string.IsNullOrEmpty(main) || main == "None") return new string[0];
            List<string> got = new List<string>();
            // A null list of modifiers counts as none; names that are empty or repeated after
            // naming are left out.
            foreach (string m in modifiers ?? new string[0])
            {
                string name = Name(m);
                if (name.Length > 0 && !got.Contains(name)) got.Add(name);
            }
            // Names outside the fixed order go last, after Win.
            got.Sort(delegate(string a, string b) { return Rank(a).CompareTo(Rank(b)); });
            got.Add(Name(main));
            return got.ToArray();
        }

        // The parts joined by " + ".
        public static string Combo(string main, IEnumerable<string> modifiers)
        {
            return string.Join(" + ", Parts(main, modifiers));
        }

        private static int Rank(string name)
        {
            int at = Array.IndexOf(Order, name);
            return at >= 0 ? at : Order.Length;
        }

        // What Unity calls a key, as the word a desktop app shows it by -
        // nothing for no key.
        public static string Name(string key)
        {
            if (string.IsNullOrEmpty(key) || key == "None") return "";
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
                default:
                    // Alpha0 to Alpha9 read as the digit alone.
                    if (key.StartsWith("Alpha", StringComparison.Ordinal) && key.Length == 6 && char.IsDigit(key[5]))
                        return key.Substring(5);
                    // Keypad5 reads as "Num 5" and KeypadPlus as "Num Plus".
                    if (key.StartsWith("Keypad", StringComparison.Ordinal) && key.Length > 6)
                        return "Num " + Spaced(key.Substring(6));
                    return Spaced(key);
            }
        }

        // The remaining names read as words where Unity spells them as one.
        private static string Spaced(string s)
        {
            System.Text.StringBuilder got = new System.Text.StringBuilder(s.Length + 4);
            for (int i = 0; i < s.Length; i++)
            {
                // A space goes only where a capital follows a small letter, so "PageUp" gives
                // "Page Up" and "F12" stays as it is.
                if (i > 0 && char.IsUpper(s[i]) && char.IsLower(s[i - 1])) got.Append(' ');
                got.Append(s[i]);
            }
            return got.ToString();
        }
    }
}
