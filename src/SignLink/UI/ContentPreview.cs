using System.Collections.Generic;
using SignLink.Animation;
using SignLink.Pictures;
using SignLink.Signs;
using SignLink.UI.Sources;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SignLink.UI;

/// A copy of the looked-at sign's canvas pasted over it, showing what the sign will spell where it will spell it, before anything is put. Being a clone of the sign's own canvas, it reads in the sign's look.
internal sealed class ContentPreview
{
    /// Past this many glyphs no preview is built, unless the content allows any size.
    public const long MostGlyphs = 40_000L;

    // Past this many glyphs, changed content waits to settle before it is laid out.
    private const long QuickGlyphs = 3_000L;

    // How long, in seconds, changed content must hold still before a large one is laid out.
    private const float Settle = 0.3f;

    private GameObject root;
    private Sign from;

    // The canvas the sign's text sits in, and whether it is the sign's own, the only kind that is copied.
    private Canvas canvasLooked;
    private bool canvasOwn;

    // The canvas copies, one per text, with their widgets, what each shows and each widget's resting position.
    private readonly List<GameObject> copies = new List<GameObject>();
    private readonly List<TMP_Text> widgets = new List<TMP_Text>();
    private readonly List<string> shown = new List<string>();
    private readonly List<Vector3> bases = new List<Vector3>();
    /// <summary>
    /// Scratch list shared by every instance, cleared before and after each use.
    /// </summary>
    private static readonly List<Transform> stripped = new List<Transform>();
    private double shiftX, shiftY;

    // A picture shown instead of texts, parented to the first widget.
    private RawImage image;

    // Whether the picture carries the lit material.
    private bool imageLit;

    // What the shown texts were fitted with, for moving them to a pose still being chosen.
    private Fit shownFit;
    private double shownC0x, shownC0y;
    private bool shownMove;

    /// <summary>
    /// wantKey and wantAt time the settling of new content; glyphsKey caches the glyph count per
    /// key; meshFor is the string the first mesh was built for.
    /// </summary>
    private string wantKey, shownKey, glyphsKey, meshFor;
    private float wantAt;
    private long glyphs;

    // Whether anything is pasted over a sign.
    public bool Showing => root && on && shownKey != null;

    private bool on;

    /// <summary>
    /// Only the Canvas components are switched, so the copies keep their built text while hidden.
    /// </summary>
    private void SetOn(bool want)
    {
        on = want;
        foreach (GameObject c in copies)
        {
            Canvas cv = c ? c.GetComponent<Canvas>() : null;
            if (cv && cv.enabled != want)
                cv.enabled = want;
        }
    }

    // Whether a picture with the lit material is pasted over a sign.
    public bool LitPicture =>
        Showing && image && image.gameObject.activeSelf && imageLit;

    // The first copy's widget while texts are pasted over a sign, or none.
    public TMP_Text First => Showing && widgets.Count > 0 && widgets[0] && widgets[0].enabled ? widgets[0] : null;

    // The refit preview: the key it was made for, the key last asked for and since when, and the stack it was read from.
    private string heldKey, heldWant, heldStack;
    private float heldWantAt;

    // The sign's own content as read for a refit, with the fit it stood at.
    private PreviewContent held;
    private IList<string> heldTexts;
    private string[] heldFrames;
    private float heldFps;
    private Fit heldWas;
    private double heldC0x, heldC0y;
    private bool heldKnown;

    // What was last logged, and what the last "shown on" line was about.
    private string noted;
    private Sign notedOn;
    private bool notedPicture, notedLit, notedOwn;
    private int notedN;

    // What the copies were last posed for.
    private bool posed, posedOwn, posedEdge;
    private Sign posedOn;
    private double posedTilt, posedTurn;
    private Vector3 posedAt, posedPending;
    private Quaternion posedFacing;

    // The animation frame last shown, and for which frames.
    private int frameAt;
    private IList<string> frameFor;

    public void Follow(Session s, Source src, float now, bool busy)
    {
        // While busy the preview is left exactly as it stands, not hidden.
        if (busy) return;
        PreviewContent c = Want(s, src, now);
        Sign target = c == null ? null : s.First;
        if (c == null || !target || !target.m_textWidget)
        {
            Hide();
            return;
        }
        // One copy for a picture, else one per text.
        int n = c.Picture != null ? 1 : c.Texts.Count;
        if (!Ensure(target, n))
        {
            Note("none: the sign's text has no canvas");
            Hide();
            return;
        }
        Pose(s, target, c.Fit);
        if (c.Picture != null) ShowPicture(c);
        else
        {
            ShowTexts(c, now);
            Play(c, now, s.Verb == Verb.Refit || s.Verb == Verb.Apply ? target : null);
        }
        // Runs after ShowTexts, which sets the shownFit it reads; a picture passes null, which
        // puts the widgets back at their resting places.
        Shift(c.Picture != null ? (Fit?)null : c.Want);
        // shownKey is null while large content is still settling and nothing has been shown yet,
        // so the empty copies stay off.
        if (shownKey == null)
        {
            if (on)
                SetOn(false);
            return;
        }
        if (!on)
            SetOn(true);
        bool own = Change.SamePose(s.Held.Fit, c.Fit);
        bool picture = c.Picture != null;
        // Logged only when the sign, kind, light, pose or copy count changes.
        if (!ReferenceEquals(notedOn, target) || notedPicture != picture || notedLit != imageLit || notedOwn != own || notedN != n)
        {
            notedOn = target;
            notedPicture = picture;
            notedLit = imageLit;
            notedOwn = own;
            notedN = n;
            Note("shown on " + SignFinder.Id(target) + ": " + (picture ? "a picture, " + (imageLit ? "lit" : "glowing") : string.Format("{0} text(s)", n)) + ", " + (own ? "as the sign stands" : "at the pose to come"));
        }
    }

    // The source's preview, or for a refit or apply the sign's own content at the chosen fit; none past the glyph limit.
    private PreviewContent Want(Session s, Source src, float now)
    {
        if (!s.HasTarget || s.Verb == Verb.None || s.Reason != null) return null;
        PreviewContent c = src != null ? src.Preview(s) : null;
        if (c == null && (s.Verb == Verb.Refit || s.Verb == Verb.Apply))
            c = HeldMoved(s, now);
        if (c == null || c.Picture != null)
            return c;
        if (c.Texts == null || c.Texts.Count == 0)
            return null;
        // Counted once per key, so a key has to change whenever its texts do.
        if (c.Key != glyphsKey)
        {
            glyphsKey = c.Key;
            glyphs = SaveCost.Glyphs(c.Texts);
        }
        if (glyphs <= MostGlyphs || c.AnySize)
            return c;
        Note(string.Format("none: {0} glyphs is over the {1} a preview builds (the frame shows where it goes)", glyphs, MostGlyphs));
        return null;
    }

    // The sign's own content refitted to the chosen fit and light. Large content keeps its last layout, moved to the new pose, until the choice holds still.
    private PreviewContent HeldMoved(Session s, float now)
    {
        // Nothing comes back while the glyph count is unknown or over MostGlyphs.
        if (s.Hidden || !s.GlyphsKnown || s.Glyphs > MostGlyphs)
            return null;
        Sign first = s.First;
        if (!first)
            return null;
        Fit fit = s.Chosen.Fit;
        GlowMode light = s.Chosen.Light;
        // The key covers stack, every fit field and light, so any change to them asks for a new
        // layout.
        string key = string.Format("held|{0}|{1}|{2}", s.StackKey, FitKey(fit), light);
        if (key == heldKey)
            return held;
        if (key != heldWant)
        {
            heldWant = key;
            heldWantAt = now;
        }
        // Over QuickGlyphs, while the choice is under Settle seconds old or a control is held
        // (hotControl != 0), the last layout is only moved to the new pose.
        if (held != null && heldStack == s.StackKey && s.Glyphs > QuickGlyphs && (now - heldWantAt < Settle || GUIUtility.hotControl != 0))
            return held.Posed(fit);
        heldKey = key;
        // The sign is re-read only when the stack changes; a new fit or light reuses what was
        // read.
        if (heldStack != s.StackKey || heldTexts == null)
        {
            heldWas = SignFit.Read(first, out heldC0x, out heldC0y, out heldKnown);
            // Frames are used only when unpacking succeeds with at least one frame.
            heldFrames = StoredAnims.TryUnpack(StoredAnims.Blob(first), out string[] frames, out heldFps) && frames.Length != 0 ? frames : null;
            heldTexts = heldFrames == null ? SignBuilder.Content(first) : new[] { heldFrames[0] };
        }
        heldStack = s.StackKey;
        // Played only with two or more frames and a positive rate; a single frame goes through the
        // plain path.
        if (heldFrames != null && heldFrames.Length > 1 && heldFps > 0f)
        {
            FitTexts.Result moving = FitTexts.ForRefit(heldFrames, heldWas, heldC0x, heldC0y, heldKnown, fit, light);
            held = PreviewContent.Moving(moving.Texts ?? heldFrames, moving, key, heldFps);
            return held;
        }
        FitTexts.Result r = FitTexts.ForRefit(heldTexts, heldWas, heldC0x, heldC0y, heldKnown, fit, light);
        held = PreviewContent.Made(r.Texts ?? heldTexts, r, key);
        return held;
    }

    public static string FitKey(Fit f) =>
        string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}", f.Scale, f.Right, f.Up, f.Out, f.Turn, f.Tilt, f.Edge);

    // Makes n copies of the sign's own canvas; false where the sign's text has no canvas of its own.
    private bool Ensure(Sign target, int n)
    {
        // Any copy destroyed from outside, or a new target, rebuilds every copy, keeping the lists
        // in step.
        if (!ReferenceEquals(from, target) || copies.Exists(c => !c))
            Clear();
        Canvas canvas = target.m_textWidget.GetComponentInParent<Canvas>();
        if (!canvas)
            return false;
        if (!ReferenceEquals(canvas, canvasLooked))
        {
            canvasLooked = canvas;
            // Copied only when the canvas has no ZNetView and no Sign under it, so a copy never
            // brings either along.
            canvasOwn = !canvas.GetComponent<ZNetView>() && !canvas.GetComponentInChildren<Sign>(true);
        }
        if (!canvasOwn)
            return false;
        if (!root)
            root = new GameObject("SignLinkPreview");
        from = target;
        while (copies.Count < n)
        {
            // Placed under root without keeping world position; resetting posed makes Pose place
            // the new copy.
            GameObject copy = Object.Instantiate(canvas.gameObject, root.transform, false);
            copy.name = "SignLinkPreviewCanvas";
            copies.Add(copy);
            // Placeholder so copies, widgets, shown and bases share indices; filled below.
            widgets.Add(null);
            shown.Add("");
            posed = false;
            if (copies.Count == 1)
                Note("copies of '" + canvas.name + "': " + string.Join(", ", System.Array.ConvertAll(copy.GetComponentsInChildren<Component>(true), k => k ? k.GetType().Name : "(missing script)")));
            // Stripped before the widget is looked up, so the widget found cannot sit under a
            // ghost or screen.
            Strip(copy.transform);
            TMP_Text widget = copy.GetComponentInChildren<TMP_Text>(true);
            if (!widget)
            {
                // Without a text widget every copy is dropped and nothing is shown.
                Clear();
                return false;
            }
            widget.text = "";
            widget.enabled = true;
            Canvas cv = copy.GetComponent<Canvas>();
            // A new copy follows the current on state.
            if (cv)
                cv.enabled = on;
            widgets[widgets.Count - 1] = widget;
            // The resting position is taken before Shift moves anything.
            bases.Add(widget.transform.localPosition);
        }
        while (copies.Count > n)
        {
            int last = copies.Count - 1;
            Object.Destroy(copies[last]);
            copies.RemoveAt(last);
            widgets.RemoveAt(last);
            shown.RemoveAt(last);
            bases.RemoveAt(last);
        }
        return true;
    }

    // Takes this plugin's own additions off a copied canvas.
    private static void Strip(Transform t)
    {
        stripped.Clear();
        foreach (Transform c in t.GetComponentsInChildren<Transform>(true))
        {
            if (c != t && (c.name == "SignLinkGhost" || c.name == "SignLinkScreen"))
                stripped.Add(c);
        }
        foreach (Transform c in stripped)
        {
            if (c)
                Object.DestroyImmediate(c.gameObject);
        }
        stripped.Clear();
    }

    // Places the copies where the sign's canvas will stand at the given fit, each a little in front of the one before.
    private void Pose(Session s, Sign target, Fit fit)
    {
        bool own = Change.SamePose(s.Held.Fit, fit);
        Transform tr = target.transform;
        Vector3 at = tr.position;
        Vector3 pending = SignMove.Pending(target);
        Quaternion facing = tr.rotation;
        // Recomputed only when the sign, its transform, its pending move, or the fit's tilt, turn
        // or edge differ; other fit fields are not looked at here.
        if (posed && ReferenceEquals(posedOn, target) && posedOwn == own && posedTilt == fit.Tilt && posedTurn == fit.Turn && posedEdge == fit.Edge && posedAt == at && posedFacing == facing && posedPending == pending)
            return;
        posed = true;
        posedOn = target;
        posedOwn = own;
        posedTilt = fit.Tilt;
        posedTurn = fit.Turn;
        posedEdge = fit.Edge;
        posedAt = at;
        posedFacing = facing;
        posedPending = pending;
        s.PendingPose(target, fit, out Vector3 place, out Quaternion rotation);
        Transform canvas = target.m_textWidget.GetComponentInParent<Canvas>().transform;
        // The canvas's place and turn relative to the sign, applied again at the pending pose.
        Vector3 offset = tr.InverseTransformPoint(canvas.position);
        Quaternion local = Quaternion.Inverse(tr.rotation) * canvas.rotation;
        // Copy i sits step * i further forward: the third copy is 0.001 out, or 0.0006 when tilt
        // is over 0.05.
        float step = System.Math.Abs(fit.Tilt) > 0.05 ? 0.0003f : SignBuilder.DefaultStep;
        for (int i = 0; i < copies.Count; i++)
        {
            Transform copy = copies[i].transform;
            copy.SetPositionAndRotation(place + rotation * (offset + Vector3.forward * (step * i)), rotation * local);
            // root is never moved or scaled, so local scale equals world scale.
            copy.localScale = canvas.lossyScale;
        }
    }

    private void ShowTexts(PreviewContent c, float now)
    {
        if (image)
            image.gameObject.SetActive(false);
        if (c.Key != wantKey)
        {
            wantKey = c.Key;
            wantAt = now;
        }
        if (c.Key == shownKey)
            return;
        // Large content waits Settle seconds or until no control is held; the previous text stays
        // meanwhile.
        if (glyphs > QuickGlyphs && (now - wantAt < Settle || GUIUtility.hotControl != 0))
            return;
        bool firstChanged = false;
        for (int i = 0; i < widgets.Count; i++)
        {
            // Ensure was given Texts.Count, so the indices match the widgets.
            string text = c.Texts[i] ?? "";
            widgets[i].enabled = true;
            if (shown[i] != text)
            {
                widgets[i].text = text;
                shown[i] = text;
                if (i == 0)
                    firstChanged = true;
            }
        }
        // Only the first widget, the one First hands out, has its mesh rebuilt at once.
        if (firstChanged || !ReferenceEquals(meshFor, shown[0]))
            widgets[0].ForceMeshUpdate(false, false);
        meshFor = shown[0];
        shownKey = c.Key;
        // Clearing frameFor makes Play write the current frame over the Texts[0] just set.
        frameFor = null;
        shownFit = c.TextsFit;
        shownC0x = c.TextsC0x;
        shownC0y = c.TextsC0y;
        shownMove = c.TextsMove;
    }

    // Steps through an animation's frames on the first copy, where the frames are cheap enough to lay out; a paused sign shows its first frame.
    private void Play(PreviewContent c, float now, Sign target)
    {
        if (c.Frames == null || c.Frames.Count < 2 || c.Fps <= 0f || shownKey != c.Key || widgets.Count == 0 || !widgets[0])
            return;
        // Plays while glyphs * fps stays under about 7407: 3000 glyphs at 2 fps gives 0.081 and
        // plays, 4000 at 2 fps gives 0.108 and stays on frame 0.
        bool cheap = glyphs * SaveCost.GlyphSeconds * c.Fps <= 0.1;
        // ZNet time when there is one, else the time passed in.
        double time = ZNet.instance ? ZNet.instance.GetTimeSeconds() : now;
        bool paused = target && Plugin.Stored != null && Plugin.Stored.Paused(target);
        // e.g. time 10.3 s at 4 fps over 5 frames: 41.2 % 5 = 1.2, so frame 1.
        int frame = PluginConfig.PlayAnimations.Value && cheap && !paused ? (int)(time * c.Fps % c.Frames.Count) : 0;
        if (frame == frameAt && ReferenceEquals(frameFor, c.Frames))
            return;
        frameAt = frame;
        frameFor = c.Frames;
        string text = c.Frames[frame] ?? "";
        if (shown[0] == text)
            return;
        widgets[0].text = text;
        shown[0] = text;
    }

    // Moves the shown texts by how far the wanted fit's centre lies from the fit they were laid out at.
    private void Shift(Fit? want)
    {
        // Without a wanted fit or movable texts the shift is zero, returning widgets to bases.
        double x = 0.0, y = 0.0;
        if (want.HasValue && shownKey != null && shownMove)
        {
            want.Value.Centre(shownC0x, shownC0y, out double wantX, out double wantY);
            shownFit.Centre(shownC0x, shownC0y, out double shownX, out double shownY);
            x = wantX - shownX;
            y = wantY - shownY;
        }
        // Changes under 0.0001 are ignored.
        if (System.Math.Abs(x - shiftX) < 0.0001 && System.Math.Abs(y - shiftY) < 0.0001)
            return;
        shiftX = x;
        shiftY = y;
        // Halved as in ShowPicture; a centre difference of 0.4 moves the widget 0.2 along its own
        // axes, times its scale.
        Vector3 by = new Vector3((float)(x / 2.0), (float)(y / 2.0), 0f);
        for (int i = 0; i < widgets.Count; i++)
        {
            Transform t = widgets[i] ? widgets[i].transform : null;
            if (t)
                t.localPosition = bases[i] + t.localRotation * Vector3.Scale(t.localScale, by);
        }
    }

    private void ShowPicture(PreviewContent c)
    {
        TMP_Text widget = widgets[0];
        // Only the text component is turned off; the picture is a child of the widget's object,
        // which stays active.
        widget.enabled = false;
        if (!image)
        {
            GameObject go = new GameObject("SignLinkPreviewPicture", typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(widget.transform, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            image = go.AddComponent<RawImage>();
            image.raycastTarget = false;
            imageLit = false;
        }
        if (!image.gameObject.activeSelf)
            image.gameObject.SetActive(true);
        if (image.texture != c.Picture)
            image.texture = c.Picture;
        Material lit = c.Lit ? ScreenPlayer.LitMaterial() : null;
        // The material is swapped only when lit changes.
        if (imageLit != (lit != null))
        {
            image.material = lit;
            imageLit = lit != null;
        }
        c.Fit.Centre(c.C0x, c.C0y, out double x, out double y);
        RectTransform box = (RectTransform)image.transform;
        box.sizeDelta = new Vector2((float)(c.Wwu / 2.0), (float)(c.Hwu / 2.0));
        box.anchoredPosition = new Vector2((float)(x / 2.0), (float)(y / 2.0));
        shownKey = c.Key;
    }

    public void Hide()
    {
        // Copies are kept and only turned off; forgetting the notes makes the next show log again.
        if (on)
            SetOn(false);
        noted = null;
        notedOn = null;
    }

    private void Clear()
    {
        foreach (GameObject c in copies)
        {
            if (c)
                Object.Destroy(c);
        }
        copies.Clear();
        widgets.Clear();
        shown.Clear();
        bases.Clear();
        shiftX = shiftY = 0.0;
        image = null;
        imageLit = false;
        from = null;
        meshFor = null;
        shownKey = wantKey = null;
        posed = false;
        notedOn = null;
        // Copies made after this start off until Follow turns them on.
        on = false;
    }

    public void Destroy()
    {
        Clear();
        if (root)
            Object.Destroy(root);
        root = null;
        // The held content is forgotten too, so the next refit reads the sign again.
        heldStack = null;
        heldKey = heldWant = null;
        held = null;
        heldTexts = null;
        noted = null;
    }

    // Logs what the preview does, once per change.
    private void Note(string what)
    {
        // Only an exact repeat of the last message is skipped.
        if (what == noted)
            return;
        noted = what;
        Plugin.Log.LogInfo("the preview: " + what);
    }
}
