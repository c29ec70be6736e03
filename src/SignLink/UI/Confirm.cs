using CynoVex.Kit;
using SignLink.Pictures;
using UnityEngine;
using static CynoVex.Kit.Widgets;

namespace SignLink.UI;

/// <summary>Asks before putting big content on, showing the content size and warning where a single sign comes near or over 512 KB.</summary>
internal sealed class Confirm
{
    /// <summary>
    /// Compared with the key by string equality, so any caller that passes the same key string is
    /// treated as the same ask.
    /// </summary>
    private string armed;
    private bool shown;
    private string what;     // what the question names, or null for the plain question
    private string lighter;  // a note shown above the question
    /// <summary>
    /// Below zero when the size is not known, which leaves out the wait and size lines.
    /// </summary>
    private long save;
    private long largest;

    /// <summary>Whether <paramref name="key"/> is the armed ask, as it stood at the last layout event.</summary>
    public bool Armed(string key)
    {
        // The answer changes only on a layout event, or outside any GUI event, so the layout and
        // repaint passes of one frame draw the same controls.
        if (Event.current == null || Event.current.type == EventType.Layout)
            shown = key != null && armed == key;
        return shown;
    }

    /// <summary>Whether the window stays open while this ask is armed.</summary>
    public bool KeepsOpen { get; private set; }

    /// <summary>
    /// Runs inside w.Later, as both disarms do, so the ask's fields all change together at that
    /// point.
    /// </summary>
    public void Arm(SignLinkWindow w, string key, string what, long saveBytes, long largestBytes, string lighter, bool keepOpen = false) => w.Later(() =>
    {
        armed = key;
        KeepsOpen = keepOpen;
        this.what = what;
        save = saveBytes;
        largest = largestBytes;
        this.lighter = lighter;
    });

    public void Disarm() => armed = null;

    /// <summary>Draws the ask; true when the yes button was pressed. The button stays off while <paramref name="problem"/> is set.</summary>
    public bool Ask(SignLinkWindow w, string yes, string problem)
    {
        bool go;
        using (Vertical(Theme.Section))
        {
            if (lighter != null)
                GUILayout.Label(lighter, Theme.Notice);
            GUILayout.Label(what == null ? Lang.T("This is very large. Put it on anyway?") : Lang.F("{0} is very large. Put it on anyway?", what), Theme.Warn);
            // The size only when it is known.
            if (save >= 0L)
            {
                GUILayout.Label(SaveCost.WaitLine(save), Theme.Label);
                GUILayout.Label(Lang.F("Content size: {0}", SaveCost.Label(save)), Theme.Label);
            }
            // 524288 bytes is 512 KB; over it the line is a warning.
            if (largest > SignLink.Signs.SignText.NetworkLimit)
                GUILayout.Label(Lang.F("One sign: {0}, over 512 KB: no server", SaveCost.Label(largest)), Theme.Warn);
            else if (largest > 409600d)
                GUILayout.Label(Lang.F("One sign: {0}, near 512 KB", SaveCost.Label(largest)), Theme.Label);
            using (Horizontal())
            {
                // Yes is off without a target or while a problem is set; GUI.enabled is put back
                // at once so Cancel and later controls stay usable.
                GUI.enabled = w.HasTarget && problem == null;
                go = Button(yes, Theme.Button, Wide(34f));
                GUI.enabled = true;
                if (Button(Lang.T("Cancel"), Theme.Button, H(34f), W(120f)))
                    w.Later(Disarm);
            }
        }
        if (problem != null)
            Hint(problem);
        // The ask is disarmed through w.Later, while true is still returned this frame so the
        // caller can act on it.
        if (go)
            w.Later(Disarm);
        return go;
    }
}
