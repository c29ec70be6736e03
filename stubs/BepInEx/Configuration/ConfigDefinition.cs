// Stand-in for BepInEx's ConfigDefinition and ConfigDescription: a setting's section/key and its help text.
using System;

namespace BepInEx.Configuration;

public class ConfigDefinition : IEquatable<ConfigDefinition>
{
    private static readonly char[] Bad = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

    public ConfigDefinition(string section, string key)
    {
        Check(section, nameof(section));
        Check(key, nameof(key));
        Section = section;
        Key = key;
    }

    public string Section { get; }
    public string Key { get; }

    // These characters would break the file's [Section] and Key = value lines.
    private static void Check(string s, string what)
    {
        if (s == null) throw new ArgumentNullException(what);
        if (s != s.Trim() || s.IndexOfAny(Bad) >= 0) throw new ArgumentException($"{what} \"{s}\" has a character a config file cannot hold, or spaces at its ends");
    }

    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
    public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a?.Equals(b) ?? b is null;
    public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        // A null description becomes an empty string here, where BepInEx's ConfigDescription
        // throws ArgumentNullException.
        Description = description ?? "";
        AcceptableValues = acceptableValues;
        Tags = tags ?? new object[0];
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }

    public static ConfigDescription Empty { get; } = new ConfigDescription("");
}
