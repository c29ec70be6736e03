/*
 * Turns numbers, vectors and strings into JSON literals for hand-built JSON text.
 */
using System.Globalization;
using System.Text;
using UnityEngine;

namespace SignLink;

// A few helpers for building JSON by hand (the API talks JSON, and nothing else is referenced)
internal static class Json
{
    /// <summary>
    /// JSON has no NaN or infinity, so those become null; otherwise invariant culture with up to
    /// three decimals: 1.23456 gives "1.235", 2.0 gives "2".
    /// </summary>
    public static string F(double v) => double.IsNaN(v) || double.IsInfinity(v) ? "null" : v.ToString("0.###", CultureInfo.InvariantCulture);
    public static string Vec(Vector3 v) => "[" + F(v.x) + "," + F(v.y) + "," + F(v.z) + "]";
    public static string Str(string s)
    {
        if (s == null) return "null";
        var sb = new StringBuilder(s.Length + 2).Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c); break;
            }
        }
        return sb.Append('"').ToString();
    }
}
