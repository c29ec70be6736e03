/*
 * Keeps per-sign marks in the sign's zdo, shared with everyone: a made time, a name, a version
 * string and a recipe source. SetSource stores the recipe together with the sign's text length at
 * that moment, and Source returns the recipe only while the text length still matches, so a later
 * text change hides it. Mark clears the recipe. IsSignLinks counts a sign as made with this mod
 * when it has a made time, a copy mark, or text longer than the given limit.
 */
using System;
using System.Collections.Generic;
using CynoVex.Kit;
using UnityEngine;

namespace SignLink.Signs;

internal static class SignMarks
{
  public const int MaxSource = 1024;

  public static string Source(Sign root)
  {
    ZDO zdo = SignFinder.Zdo(root);
    if (zdo == null)
      return "";
    string source = zdo.GetString(SourceKey);
    // the stored length defaults to -1, so a recipe without one is never returned; a recipe saved
    // over 300 characters of text is dropped once the text has 299.
    if (source.Length <= 0 || zdo.GetInt(SourceLenKey, -1) != zdo.GetString(ZDOVars.s_text).Length)
      return "";
    return source;
  }

  public static void SetSource(Sign root, string source)
  {
    ZDO zdo = SignFinder.Zdo(root);
    if (zdo == null)
      return;
    if (source != null && source.Length > MaxSource)
    {
      Plugin.Log.LogWarning(string.Format("a recipe of {0} characters is not kept on {1} (at most {2})", source.Length, SignFinder.Id(root), MaxSource));
      // a recipe too long is stored as empty, never cut short.
      source = "";
    }
    root.m_nview.ClaimOwnership();
    zdo.Set(SourceKey, source ?? "");
    zdo.Set(SourceLenKey, zdo.GetString(ZDOVars.s_text).Length);
  }

  public static string MadeWith(Sign root) => SignFinder.Zdo(root)?.GetString(VersionKey) ?? "";

  public static readonly int MadeKey = "signlink_made".GetStableHashCode();
  public static readonly int NameKey = "signlink_name".GetStableHashCode();
  public static readonly int VersionKey = "signlink_ver".GetStableHashCode();
  public static readonly int SourceKey = "signlink_src".GetStableHashCode();
  public static readonly int SourceLenKey = "signlink_src_len".GetStableHashCode();

  //who made the sign, shared by all players because it is written to the zdo
  public static void Mark(ZDO root, bool made, string name)
  {
    if (root == null)
      return;
    // ticks when made, 0 otherwise, which Marked reads as unmarked.
    root.Set(MadeKey, made ? DateTime.UtcNow.Ticks : 0L);
    root.Set(NameKey, made ? name ?? "" : "");
    root.Set(VersionKey, made ? "1.2.0" : "");//which mod version made it
    root.Set(SourceKey, "");
  }

  private static bool Marked(ZDO z, int limit)
  {
    return z != null && (z.GetLong(MadeKey) > 0L || z.GetInt(SignBuilder.CopyKey) != 0 || z.GetString(ZDOVars.s_text).Length > limit);
  }

  public static string Name(Sign root) => SignFinder.Zdo(root)?.GetString(NameKey) ?? "";

  //whether any sign of the stack was made with this mod
  public static bool IsSignLinks(List<Sign> stack)
  {
    foreach (Sign s in stack)
    {
      if (s && Marked(SignFinder.Zdo(s), s.m_characterLimit))
        return true;
    }
    return false;
  }

  /// <summary>
  /// with no Sign at hand the limit is fixed at 50.
  /// </summary>
  public static bool IsSignLinks(ZDO zdo) => Marked(zdo, 50);//the original has no limit above 50

  public static bool IsSignLinks(Sign s) => s && Marked(SignFinder.Zdo(s), s.m_characterLimit);

  public static bool IsCopy(ZDO z) => z != null && z.GetInt(SignBuilder.CopyKey) != 0;
}
