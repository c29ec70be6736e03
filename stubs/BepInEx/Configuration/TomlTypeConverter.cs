// Stand-in for BepInEx's TomlTypeConverter: setting values to and from the text of a .cfg line.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

public static class TomlTypeConverter
{
    /// <summary>
    /// BepInEx also converts Unity's Color, Vector2, Vector3, Vector4 and Quaternion, and lets
    /// callers register their own converters. This stub knows only strings, bools, enums,
    /// KeyboardShortcut and the numeric types.
    /// </summary>
    public static bool CanConvert(Type type)
        => type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut)
           || Type.GetTypeCode(type) is >= TypeCode.SByte and <= TypeCode.Decimal;

    public static string ConvertToString(object value, Type type)
    {
        if (type == typeof(string)) return Escape((string)value ?? "");
        if (type == typeof(bool)) return (bool)value ? "true" : "false";
        if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
        if (type.IsEnum) return value.ToString();
        if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
        throw new InvalidOperationException($"no text form for {type.Name}");
    }

    public static object ConvertToValue(string text, Type type)
    {
        if (type == typeof(string)) return Unescape(text);
        if (type == typeof(bool)) return bool.Parse(text);
        if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
        if (type.IsEnum) return Enum.Parse(type, text, true);
        if (CanConvert(type)) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        throw new InvalidOperationException($"no text form for {type.Name}");
    }

    // A value must stay on its one line, so line breaks and backslashes are written as escapes.
    private static string Escape(string s)
        => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");

    private static string Unescape(string s)
    {
        if (s.IndexOf('\\') < 0) return s;
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c != '\\' || i + 1 == s.Length)
            {
                sb.Append(c);
                continue;
            }
            c = s[++i];
            sb.Append(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => c });
        }
        return sb.ToString();
    }
}
