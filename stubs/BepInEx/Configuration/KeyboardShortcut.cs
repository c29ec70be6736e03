// Stand-in for BepInEx's KeyboardShortcut: a main key plus modifiers.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration;

/// <summary>
/// BepInEx's KeyboardShortcut also has IsDown, IsPressed and IsUp, which read Unity's Input. This
/// stub has no input checks, so it only stores, compares and converts keys.
/// </summary>
public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
{
    public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

    private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

    private readonly KeyCode[] keys;   // main key first, then the modifiers, each once

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        : this(new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray())
    {
        if (mainKey == KeyCode.None && Modifiers.Any()) throw new ArgumentException("a shortcut with modifiers needs a main key");
    }

    private KeyboardShortcut(KeyCode[] all)
    {
        keys = all.Length == 0 || all[0] == KeyCode.None
            ? new KeyCode[0]
            : new[] { all[0] }.Concat(all.Skip(1).Where(k => k != KeyCode.None && k != all[0]).Distinct().OrderBy(k => k)).ToArray();
    }

    public KeyCode MainKey => keys != null && keys.Length > 0 ? keys[0] : KeyCode.None;

    public IEnumerable<KeyCode> Modifiers => (keys ?? new KeyCode[0]).Skip(1);

    // "PageUp" or "UpArrow + LeftShift": the main key first; blank for no key.
    public string Serialize() => string.Join(" + ", (keys ?? new KeyCode[0]).Select(k => k.ToString()));

    public static KeyboardShortcut Deserialize(string str)
    {
        if (string.IsNullOrWhiteSpace(str) || str.Trim() == "Not set") return Empty;
        try
        {
            var parts = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p, true)).ToArray();
            return new KeyboardShortcut(parts);
        }
        catch (ArgumentException e)
        {
            Log.LogError("Failed to read keybind from settings: " + e.Message);
            return Empty;
        }
    }

    public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();

    public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
    public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
    public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
    public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
}
