using System;
using System.IO;
using BepInEx;

namespace SignLink.Pictures;

/// <summary>
/// Where this computer's pictures live.
///
/// Under <c>BepInEx/config</c> used to be their home, and the wrong one: that folder belongs to
/// BepInEx.  They live where the game keeps its own saved data now; the pictures move across
/// once, on the first run that can find them — so nobody's gallery is lost to the change.
/// </summary>
internal static class PictureFolder
{
    /// <summary>Set by <see cref="Find"/>.</summary>
    public static string Images { get; private set; }

    /// <summary>
    /// The folder pictures were kept in before; still used when the game's data folder cannot be
    /// found.
    /// </summary>
    private static string Old => Path.Combine(Paths.ConfigPath, Path.Combine("SignLink", "images"));

    /// <summary>Settles <see cref="Images"/>, and brings over anything saved the old way.</summary>
    public static void Find()
    {
        string data = null;
        try
        {
            // Reading persistentDataPath can throw, for example when called outside the main
            // thread; that falls back to the old folder.
            data = UnityEngine.Application.persistentDataPath;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("images: the game's data folder is not known (" + e.Message + ")");
        }
        if (string.IsNullOrEmpty(data))
        {
            Images = Old;
            return;
        }
        Images = Path.GetFullPath(Path.Combine(data, Path.Combine("SignLink", "images")));
        MoveOld();
    }

    /// <summary>
    /// Moves whatever the old folder holds into the new one and takes the old one away.
    ///
    /// Nothing of the player's work is thrown away: a file with something in the way — a
    /// picture already saved the new way — is left where it was and counted in the note,
    /// rather than a copy silently overwritten.
    /// </summary>
    private static void MoveOld()
    {
        string was = Old;
        // No old folder means there is nothing to move and the new one is left as it is.
        if (!Directory.Exists(was)) return;
        int moved = 0, stuck = 0;
        try
        {
            foreach (string file in Directory.GetFiles(was, "*", SearchOption.AllDirectories))
            {
                // The path under the old folder is kept, so subfolders come across with the same
                // layout.
                string rel = file.Substring(was.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string to = Path.Combine(Images, rel);
                try
                {
                    // An existing file is never overwritten; the old copy stays and is counted as
                    // stuck.
                    if (File.Exists(to))
                    {
                        // the stock marker is already in the new folder; the old one is nobody's work
                        if (Path.GetFileName(file) == ".signlink-stock") File.Delete(file);
                        else stuck++;
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    // Copy first and delete after, so a failure in between leaves the file in one
                    // place at least.
                    File.Copy(file, to);
                    // a saved picture may be read-only, which would stop the delete
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                    moved++;
                }
                catch (Exception e)
                {
                    stuck++;
                    Plugin.Log.LogWarning("images: " + file + " could not be moved to " + Images + ": " + e.Message);
                }
            }
            // Folders still holding stuck files are not empty and so stay.
            RemoveEmpty(was);
            string parent = Path.GetDirectoryName(was);
            // The "SignLink" folder under config goes too, but only once nothing else is left in
            // it.
            if (Directory.Exists(parent) && Directory.GetFileSystemEntries(parent).Length == 0)
                Directory.Delete(parent);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("images: the old images folder could not be moved: " + e.Message);
        }
        if (moved + stuck > 0)
            Plugin.Log.LogInfo("images: " + moved + " file(s) moved from " + was + " to " + Images
                + (stuck > 0 ? ", " + stuck + " left there (the new folder has a file of that name, or it could not be moved)" : ""));
    }

    /// <summary>Empty folders left behind, all the way down.</summary>
    private static void RemoveEmpty(string dir)
    {
        foreach (string sub in Directory.GetDirectories(dir)) RemoveEmpty(sub);
        // Subfolders are cleared first, so a folder holding only empty folders is itself empty
        // when tested.
        if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
    }

}
