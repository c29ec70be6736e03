/*
 * Builds an in-world preview of what a sign will show after a pending action. It clones the target
 * sign's text canvas under a separate root object and fills the clones' text widgets, or a raw
 * image, with the preview content. Follow is the per-update entry point: Want picks content,
 * Ensure sizes the set of clones, Pose places them, then ShowTexts and Play or ShowPicture fill
 * them, and Shift offsets the text. The lists copies, widgets, shown and bases stay index-aligned,
 * and cached posed, noted and held fields let repeated calls skip unchanged work. FitPanel holds
 * editable tilt, turn, offset and size values and converts them to and from a Fit.
 */
using System;
using System.Collections.Generic;
using CynoVex.Kit;
using SignLink.Pictures;
using SignLink.Signs;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SignLink.UI
{
    internal sealed class ContentPreview
    {
        /// <summary>
        /// Text content above this glyph count is not previewed unless it reports AnySize;
        /// HeldMoved also refuses sessions above it.
        /// </summary>
        public const long MostGlyphs = 40000L;
        /// <summary>
        /// Above this glyph count, rebuilding text waits until the wanted key has stayed the same
        /// for Settle and no GUI control is held.
        /// </summary>
        private const long QuickGlyphs = 3000L;
        private const float Settle = 0.3f;

        private GameObject root;
        private Sign from;
        private Canvas canvasLooked;
        private bool canvasOwn;
        private RawImage image;
        /// <summary>
        /// The fit and origin the shown texts were laid out for, so Shift can move the widgets
        /// toward a newer fit without rebuilding text.
        /// </summary>
        private Fit shownFit;
        private double shownC0x;
        private double shownC0y;
        private bool shownMove;
        /// <summary>
        /// Last applied shift; compared with a 0.0001 tolerance so the widgets are only moved when
        /// it changes.
        /// </summary>
        private double shiftX;
        private double shiftY;
        private bool imageLit;
        /// <summary>
        /// wantKey and wantAt record when the wanted content key last changed; shownKey is the key
        /// now in the widgets, and null means nothing is shown.
        /// </summary>
        private string wantKey;
        private string shownKey;
        /// <summary>
        /// The held fields cache the text read from the sign and the last refit built from it, so
        /// HeldMoved can reuse them while the key or stack is unchanged.
        /// </summary>
        private string heldKey;
        private string heldWant;
        private string heldStack;
        private string glyphsKey;
        private string noted;
        private string meshFor;
        private float wantAt;
        private float heldWantAt;
        private long glyphs;
        private PreviewContent held;
        private IList<string> heldTexts;
        private string[] heldFrames;
        private float heldFps;
        private Fit heldWas;
        private double heldC0x;
        private double heldC0y;
        private bool heldKnown;
        private bool on;
        /// <summary>
        /// Last logged summary, so the "shown on" message is written only when one of these
        /// changes.
        /// </summary>
        private Sign notedOn;
        private bool notedPicture;
        private bool notedLit;
        private bool notedOwn;
        private int notedN;
        /// <summary>
        /// Inputs of the last Pose call; when all match, Pose returns without moving the clones.
        /// </summary>
        private bool posed;
        private bool posedOwn;
        private bool posedEdge;
        private Sign posedOn;
        private double posedTilt;
        private double posedTurn;
        private Vector3 posedAt;
        private Vector3 posedPending;
        private Quaternion posedFacing;
        /// <summary>
        /// Last animation frame index and the frame list it came from; ShowTexts sets frameFor to
        /// null so Play writes a frame again.
        /// </summary>
        private int frameAt;
        private IList<string> frameFor;

        /// <summary>
        /// Entry i of each list describes clone i; shown mirrors the string last assigned to widget
        /// i so identical text is not reassigned.
        /// </summary>
        private readonly List<GameObject> copies = new List<GameObject>();
        private readonly List<TMP_Text> widgets = new List<TMP_Text>();
        private readonly List<string> shown = new List<string>();
        private readonly List<Vector3> bases = new List<Vector3>();

        /// <summary>
        /// Shared scratch list for Strip, cleared before and after each use.
        /// </summary>
        private static readonly List<Transform> stripped = new List<Transform>();

        public bool Showing
        {
            get { return root && on && shownKey != null; }
        }

        /// <summary>
        /// Toggles each clone's Canvas component, skipping destroyed clones and canvases already in
        /// the wanted state.
        /// </summary>
        private void SetOn(bool want)
        {
            on = want;
            foreach (GameObject copy in copies)
            {
                Canvas canvas = copy ? copy.GetComponent<Canvas>() : null;
                if (canvas && canvas.enabled != want)
                {
                    canvas.enabled = want;
                }
            }
        }

        public bool LitPicture
        {
            get { return Showing && image && image.gameObject.activeSelf && imageLit; }
        }

        public TMP_Text First
        {
            // Returns null while a picture is shown, because ShowPicture disables the first text
            // widget.
            get
            {
                if (!Showing || widgets.Count <= 0 || !widgets[0] || !widgets[0].enabled)
                {
                    return null;
                }
                return widgets[0];
            }
        }

        /// <summary>
        /// While busy, nothing changes and the current preview stays as it is. A picture uses one
        /// clone and text uses one clone per text. The clones are posed before they are filled.
        /// Play receives the sign only for Refit and Apply. For pictures Shift gets null, which
        /// moves the text back to its base position.
        /// </summary>
        public void Follow(Session s, Sources.Source src, float now, bool busy)
        {
            if (busy)
            {
                return;
            }
            PreviewContent content = Want(s, src, now);
            Sign sign = content == null ? null : s.First;
            if (content == null || !sign || !sign.m_textWidget)
            {
                Hide();
                return;
            }
            int count = content.Picture != null ? 1 : content.Texts.Count;
            if (!Ensure(sign, count))
            {
                Note("none: the sign's text has no canvas");
                Hide();
                return;
            }
            Pose(s, sign, content.Fit);
            if (content.Picture != null)
            {
                ShowPicture(content);
            }
            else
            {
                ShowTexts(content, now);
                Play(content, now, s.Verb == Verb.Refit || s.Verb == Verb.Apply ? sign : null);
            }
            Shift(content.Picture == null ? content.Want : (Fit?)null);
            // ShowTexts may defer during settling, so the first content can leave shownKey null;
            // the clones then stay hidden instead of showing empty text.
            if (shownKey == null)
            {
                if (on)
                {
                    SetOn(false);
                }
                return;
            }
            if (!on)
            {
                SetOn(true);
            }
            // Decides whether the log message says the preview sits as the sign stands or at the
            // pose to come.
            bool ownPose = Change.SamePose(s.Held.Fit, content.Fit);
            bool picture = content.Picture != null;
            // Note also drops repeats of the same string; this check additionally skips building
            // the message.
            if (notedOn != sign || notedPicture != picture || notedLit != imageLit || notedOwn != ownPose || notedN != count)
            {
                notedOn = sign;
                notedPicture = picture;
                notedLit = imageLit;
                notedOwn = ownPose;
                notedN = count;
                Note("shown on " + SignFinder.Id(sign) + ": "
                    + (picture ? "a picture, " + (imageLit ? "lit" : "glowing") : string.Format("{0} text(s)", count))
                    + ", " + (ownPose ? "as the sign stands" : "at the pose to come"));
            }
        }

        /// <summary>
        /// Returns null when there is no target, no verb, or a Reason is set. Refit and Apply fall
        /// back to HeldMoved when the source offers nothing. Pictures skip the glyph limit, and the
        /// glyph count is recomputed only when the content key changes. For example, 45000 glyphs
        /// without AnySize gives null and a note, and with AnySize the content is kept.
        /// </summary>
        private PreviewContent Want(Session s, Sources.Source src, float now)
        {
            if (!s.HasTarget || s.Verb == Verb.None || s.Reason != null)
            {
                return null;
            }
            PreviewContent content = src != null ? src.Preview(s) : null;
            if (content == null && (s.Verb == Verb.Refit || s.Verb == Verb.Apply))
            {
                content = HeldMoved(s, now);
            }
            if (content == null || content.Picture != null)
            {
                return content;
            }
            if (content.Texts == null || content.Texts.Count == 0)
            {
                return null;
            }
            if (content.Key != glyphsKey)
            {
                glyphsKey = content.Key;
                glyphs = SaveCost.Glyphs(content.Texts);
            }
            if (glyphs <= MostGlyphs || content.AnySize)
            {
                return content;
            }
            Note(string.Format("none: {0} glyphs is over the {1} a preview builds (the frame shows where it goes)", glyphs, MostGlyphs));
            return null;
        }

        /// <summary>
        /// Rebuilds the sign's current text at the chosen fit and light. The key joins stack key,
        /// fit key and light, and an equal key returns the cached content. With more than
        /// QuickGlyphs and the same stack, the previous result is only re-posed while the key is
        /// settling or a control is held. For example, at 5000 glyphs, 0.1 after a key change,
        /// held.Posed(fit) is returned.
        /// </summary>
        private PreviewContent HeldMoved(Session s, float now)
        {
            if (s.Hidden || !s.GlyphsKnown || s.Glyphs > MostGlyphs)
            {
                return null;
            }
            Sign sign = s.First;
            if (!sign)
            {
                return null;
            }
            Fit fit = s.Chosen.Fit;
            GlowMode light = s.Chosen.Light;
            string key = string.Format("held|{0}|{1}|{2}", s.StackKey, FitKey(fit), light);
            if (key == heldKey)
            {
                return held;
            }
            // heldWantAt restarts only when the wanted key changes, so continuous dragging keeps
            // postponing the rebuild.
            if (key != heldWant)
            {
                heldWant = key;
                heldWantAt = now;
            }
            if (held != null && heldStack == s.StackKey && s.Glyphs > QuickGlyphs)
            {
                if (now - heldWantAt < Settle || GUIUtility.hotControl != 0)
                {
                    return held.Posed(fit);
                }
            }
            heldKey = key;
            // The sign is read again only when the stack changes or nothing is cached. An animated
            // sign uses its first stored frame as its static text.
            if (heldStack != s.StackKey || heldTexts == null)
            {
                heldWas = SignFit.Read(sign, out heldC0x, out heldC0y, out heldKnown);
                string[] frames;
                heldFrames = Animation.StoredAnims.TryUnpack(Animation.StoredAnims.Blob(sign), out frames, out heldFps) && frames.Length != 0 ? frames : null;
                if (heldFrames == null)
                {
                    heldTexts = SignBuilder.Content(sign);
                }
                else
                {
                    heldTexts = new string[] { heldFrames[0] };
                }
            }
            heldStack = s.StackKey;
            // Animated content is refit frame by frame only when there are at least two frames and
            // a positive rate; otherwise the single text is refit.
            if (heldFrames != null && heldFrames.Length > 1 && heldFps > 0f)
            {
                FitTexts.Result moving = FitTexts.ForRefit(heldFrames, heldWas, heldC0x, heldC0y, heldKnown, fit, light);
                // When the refit yields no texts, the unfitted frames or texts are used instead.
                held = PreviewContent.Moving(moving.Texts ?? heldFrames, moving, key, heldFps);
                return held;
            }
            FitTexts.Result result = FitTexts.ForRefit(heldTexts, heldWas, heldC0x, heldC0y, heldKnown, fit, light);
            held = PreviewContent.Made(result.Texts ?? heldTexts, result, key, false);
            return held;
        }

        /// <summary>
        /// Joins all seven fields with '|' using current-culture formatting; equal fields give
        /// equal keys, which the caches compare.
        /// </summary>
        public static string FitKey(Fit f)
        {
            return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}", f.Scale, f.Right, f.Up, f.Out, f.Turn, f.Tilt, f.Edge);
        }

        /// <summary>
        /// Clears everything when the target changed or any clone was destroyed. A canvas is cloned
        /// only if it carries no ZNetView and contains no Sign, and that check is cached per
        /// canvas. Clones are added up to n and extras are removed from the end; for example, going
        /// from 3 to 1 destroys clones 2 and 1 and trims every list.
        /// </summary>
        private bool Ensure(Sign target, int n)
        {
            if (from != target || copies.Exists(c => !c))
            {
                Clear();
            }
            Canvas canvas = target.m_textWidget.GetComponentInParent<Canvas>();
            if (!canvas)
            {
                return false;
            }
            if (canvas != canvasLooked)
            {
                canvasLooked = canvas;
                canvasOwn = !canvas.GetComponent<ZNetView>() && !canvas.GetComponentInChildren<Sign>(true);
            }
            if (!canvasOwn)
            {
                return false;
            }
            if (!root)
            {
                root = new GameObject("SignLinkPreview");
            }
            from = target;
            while (copies.Count < n)
            {
                GameObject copy = Object.Instantiate(canvas.gameObject, root.transform, false);
                copy.name = "SignLinkPreviewCanvas";
                copies.Add(copy);
                widgets.Add(null);
                shown.Add("");
                // A new clone has no pose yet, so Pose must not skip the next call.
                posed = false;
                if (copies.Count == 1)
                {
                    // Lists the component types of the first clone; destroyed or unloaded
                    // components appear as "(missing script)".
                    Note("copies of '" + canvas.name + "': " + string.Join(", ",
                        Array.ConvertAll(copy.GetComponentsInChildren<Component>(true), k => k ? k.GetType().Name : "(missing script)")));
                }
                Strip(copy.transform);
                TMP_Text text = copy.GetComponentInChildren<TMP_Text>(true);
                if (!text)
                {
                    // A clone without a text widget cannot be used, so all clones are dropped and
                    // the preview is refused.
                    Clear();
                    return false;
                }
                text.text = "";
                text.enabled = true;
                Canvas copyCanvas = copy.GetComponent<Canvas>();
                if (copyCanvas)
                {
                    // Matches the clone's visibility to the current on state so it does not appear
                    // before it is posed and filled.
                    copyCanvas.enabled = on;
                }
                widgets[widgets.Count - 1] = text;
                // Base local position that Shift offsets from.
                bases.Add(text.transform.localPosition);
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

        /// <summary>
        /// Removes descendants named SignLinkGhost or SignLinkScreen. It uses DestroyImmediate
        /// because Destroy is deferred to the end of the frame, and Ensure's following
        /// GetComponentInChildren search would still find them.
        /// </summary>
        private static void Strip(Transform t)
        {
            stripped.Clear();
            foreach (Transform child in t.GetComponentsInChildren<Transform>(true))
            {
                if (child != t && (child.name == "SignLinkGhost" || child.name == "SignLinkScreen"))
                {
                    stripped.Add(child);
                }
            }
            foreach (Transform gone in stripped)
            {
                // A match nested under an earlier match is already gone once its parent is
                // destroyed.
                if (gone)
                {
                    Object.DestroyImmediate(gone.gameObject);
                }
            }
            stripped.Clear();
        }

        /// <summary>
        /// Places every clone at the pose the sign would take with this fit, keeping the canvas's
        /// offset and rotation relative to the sign. Clone i is pushed forward by step times i so
        /// stacked texts do not share a plane; for example, at tilt 90 three clones sit at 0,
        /// 0.0003 and 0.0006.
        /// </summary>
        private void Pose(Session s, Sign target, Fit fit)
        {
            bool own = Change.SamePose(s.Held.Fit, fit);
            Transform signTransform = target.transform;
            Vector3 at = signTransform.position;
            Vector3 pending = SignMove.Pending(target);
            Quaternion facing = signTransform.rotation;
            if (posed && posedOn == target && posedOwn == own && posedTilt == fit.Tilt && posedTurn == fit.Turn
                && posedEdge == fit.Edge && posedAt == at && posedFacing == facing && posedPending == pending)
            {
                return;
            }
            posed = true;
            posedOn = target;
            posedOwn = own;
            posedTilt = fit.Tilt;
            posedTurn = fit.Turn;
            posedEdge = fit.Edge;
            posedAt = at;
            posedFacing = facing;
            posedPending = pending;
            Vector3 position;
            Quaternion rotation;
            s.PendingPose(target, fit, out position, out rotation);
            Transform canvasTransform = target.m_textWidget.GetComponentInParent<Canvas>().transform;
            Vector3 localAt = signTransform.InverseTransformPoint(canvasTransform.position);
            Quaternion localFacing = Quaternion.Inverse(signTransform.rotation) * canvasTransform.rotation;
            float step = Math.Abs(fit.Tilt) > 0.05 ? 0.0003f : SignBuilder.DefaultStep;
            for (int i = 0; i < copies.Count; i++)
            {
                Transform copy = copies[i].transform;
                copy.SetPositionAndRotation(position + rotation * (localAt + Vector3.forward * (step * i)), rotation * localFacing);
                // The root is created untransformed, so copying the canvas's world scale gives the
                // clones the same size.
                copy.localScale = canvasTransform.lossyScale;
            }
        }

        /// <summary>
        /// Hides any picture first. Above QuickGlyphs the update waits: with 5000 glyphs and a key
        /// change at 10.0, a call at 10.2 returns and a call at 10.35 applies if no control is
        /// held. Only widgets whose text differs are written; the text count equals the widget
        /// count because Ensure was given that count.
        /// </summary>
        private void ShowTexts(PreviewContent c, float now)
        {
            if (image)
            {
                image.gameObject.SetActive(false);
            }
            if (c.Key != wantKey)
            {
                wantKey = c.Key;
                wantAt = now;
            }
            if (c.Key == shownKey)
            {
                return;
            }
            if (glyphs > QuickGlyphs)
            {
                if (now - wantAt < Settle || GUIUtility.hotControl != 0)
                {
                    return;
                }
            }
            bool firstChanged = false;
            for (int i = 0; i < widgets.Count; i++)
            {
                string text = c.Texts[i] ?? "";
                widgets[i].enabled = true;
                if (shown[i] != text)
                {
                    widgets[i].text = text;
                    shown[i] = text;
                    if (i == 0)
                    {
                        firstChanged = true;
                    }
                }
            }
            // meshFor is compared by reference, so a frame written by Play, or any other string
            // instance, also forces the first widget's mesh to rebuild.
            if (firstChanged || !ReferenceEquals(meshFor, shown[0]))
            {
                widgets[0].ForceMeshUpdate(false, false);
            }
            meshFor = shown[0];
            shownKey = c.Key;
            frameFor = null;
            shownFit = c.TextsFit;
            shownC0x = c.TextsC0x;
            shownC0y = c.TextsC0y;
            shownMove = c.TextsMove;
        }

        /// <summary>
        /// Runs only for animated content that ShowTexts has already shown. The frame comes from
        /// network time when available, otherwise from now; for example, time 12.5 at 4 fps with 6
        /// frames gives 50 % 6 = 2. When playback is off, too expensive or paused, frame 0 is
        /// shown.
        /// </summary>
        private void Play(PreviewContent c, float now, Sign target)
        {
            if (c.Frames == null || c.Frames.Count < 2 || c.Fps <= 0f || shownKey != c.Key || widgets.Count == 0 || !widgets[0])
            {
                return;
            }
            // Estimated rebuild cost per second of playback; at or under 0.1 the animation counts
            // as cheap enough to play.
            bool cheap = glyphs * SaveCost.GlyphSeconds * c.Fps <= 0.1;
            double time = ZNet.instance ? ZNet.instance.GetTimeSeconds() : now;
            bool paused = target && Plugin.Stored != null && Plugin.Stored.Paused(target);
            int frame = PluginConfig.PlayAnimations.Value && cheap && !paused ? (int)(time * c.Fps % c.Frames.Count) : 0;
            if (frame == frameAt && frameFor == c.Frames)
            {
                return;
            }
            frameAt = frame;
            frameFor = c.Frames;
            string text = c.Frames[frame] ?? "";
            if (shown[0] == text)
            {
                return;
            }
            widgets[0].text = text;
            shown[0] = text;
        }

        /// <summary>
        /// Moves the text widgets by the difference between the centre of the wanted fit and the
        /// centre of the shown fit, both taken from the same origin, when the shown texts can move.
        /// The difference is halved, matching the halving ShowPicture applies. It is then scaled
        /// and rotated into each widget's local frame and added to its base. Null or no movement
        /// returns the widgets to their bases.
        /// </summary>
        private void Shift(Fit? want)
        {
            double dx = 0d;
            double dy = 0d;
            if (want.HasValue && shownKey != null && shownMove)
            {
                double wantX, wantY;
                want.Value.Centre(shownC0x, shownC0y, out wantX, out wantY);
                double shownX, shownY;
                shownFit.Centre(shownC0x, shownC0y, out shownX, out shownY);
                dx = wantX - shownX;
                dy = wantY - shownY;
            }
            if (Math.Abs(dx - shiftX) < 0.0001 && Math.Abs(dy - shiftY) < 0.0001)
            {
                return;
            }
            shiftX = dx;
            shiftY = dy;
            Vector3 offset = new Vector3((float)(dx / 2d), (float)(dy / 2d), 0f);
            for (int i = 0; i < widgets.Count; i++)
            {
                Transform t = widgets[i] ? widgets[i].transform : null;
                if (t)
                {
                    t.localPosition = bases[i] + t.localRotation * Vector3.Scale(t.localScale, offset);
                }
            }
        }

        /// <summary>
        /// Shows the picture on the first clone and hides its text. The image is created once as a
        /// child of the text, with pivot and anchors centred so that anchoredPosition measures from
        /// the middle. Size and position are halved; for example, Wwu 200 and Hwu 100 give a
        /// sizeDelta of (100, 50).
        /// </summary>
        private void ShowPicture(PreviewContent c)
        {
            TMP_Text text = widgets[0];
            text.enabled = false;
            if (!image)
            {
                GameObject picture = new GameObject("SignLinkPreviewPicture", typeof(RectTransform));
                RectTransform rect = (RectTransform)picture.transform;
                rect.SetParent(text.transform, false);
                Vector2 middle = new Vector2(0.5f, 0.5f);
                rect.pivot = middle;
                rect.anchorMax = middle;
                rect.anchorMin = middle;
                image = picture.AddComponent<RawImage>();
                image.raycastTarget = false;
                imageLit = false;
            }
            if (!image.gameObject.activeSelf)
            {
                image.gameObject.SetActive(true);
            }
            if (image.texture != c.Picture)
            {
                image.texture = c.Picture;
            }
            // Without Lit the material is set to null, which returns the RawImage to its default
            // material; it is reassigned only when lit-ness changes.
            Material material = c.Lit ? Animation.ScreenPlayer.LitMaterial() : null;
            if (imageLit != (material != null))
            {
                image.material = material;
                imageLit = material != null;
            }
            Fit fit = c.Fit;
            double x, y;
            fit.Centre(c.C0x, c.C0y, out x, out y);
            RectTransform imageRect = (RectTransform)image.transform;
            imageRect.sizeDelta = new Vector2((float)(c.Wwu / 2d), (float)(c.Hwu / 2d));
            imageRect.anchoredPosition = new Vector2((float)(x / 2d), (float)(y / 2d));
            shownKey = c.Key;
        }

        /// <summary>
        /// Keeps the clones for reuse and only disables them; clearing the log memo makes the next
        /// show log again.
        /// </summary>
        public void Hide()
        {
            if (on)
            {
                SetOn(false);
            }
            noted = null;
            notedOn = null;
        }

        /// <summary>
        /// The image lives under a clone's text, so it goes with the clones and only its reference
        /// is dropped. The root and the held cache survive.
        /// </summary>
        private void Clear()
        {
            foreach (GameObject copy in copies)
            {
                if (copy)
                {
                    Object.Destroy(copy);
                }
            }
            copies.Clear();
            widgets.Clear();
            shown.Clear();
            bases.Clear();
            shiftX = shiftY = 0d;
            image = null;
            imageLit = false;
            from = null;
            meshFor = null;
            shownKey = wantKey = null;
            posed = false;
            notedOn = null;
            on = false;
        }

        /// <summary>
        /// After this the instance still works, because Ensure creates a new root and HeldMoved
        /// rereads the sign.
        /// </summary>
        public void Destroy()
        {
            Clear();
            if (root)
            {
                Object.Destroy(root);
            }
            root = null;
            heldStack = null;
            heldKey = heldWant = null;
            held = null;
            heldTexts = null;
            noted = null;
        }

        /// <summary>
        /// Writes to the plugin log only when the message differs from the last one written.
        /// </summary>
        private void Note(string what)
        {
            if (what == noted)
            {
                return;
            }
            noted = what;
            Plugin.Log.LogInfo("the preview: " + what);
        }
    }

    /// <summary>
    /// Angles are in degrees, RightM and AlongM in metres, and normalWu in the units Fit uses,
    /// converted with Snippets.WuPerM.
    /// </summary>
    internal sealed class FitPanel
    {
        public float Tilt;
        public float Turn;
        public float RightM;
        public float AlongM;
        public bool Edge;
        /// <summary>
        /// Offset along the face normal. It has no control of its own, survives the Fit round trip,
        /// and is zeroed when tilt is edited directly.
        /// </summary>
        private double normalWu;
        public Vector2 NaturalM;
        private readonly string key;
        public float SizePct = 100f;

        /// <summary>
        /// Rounds to the nearest half degree: 12.3 becomes 12.5, while 12.25 becomes 12 because
        /// Mathf.Round rounds ties to even.
        /// </summary>
        private static readonly Func<float, float> HalfDegree = v => Mathf.Round(v * 2f) / 2f;
        /// <summary>
        /// Poses and PoseTilts are paired by index.
        /// </summary>
        private static readonly string[] Poses = new string[] { "Standing", "Face up", "Face down" };
        private static readonly float[] PoseTilts = new float[] { 0f, 90f, -90f };

        public FitPanel(string key)
        {
            this.key = key;
        }

        /// <summary>
        /// Rotates the (along, normal) pair by the tilt into Up and Out. At tilt 0, Up is along and
        /// Out is normal; at tilt 90, Up is normalWu and Out is minus along. A SizePct of 150 gives
        /// a Scale of 1.5.
        /// </summary>
        public Fit Fit
        {
            get
            {
                double radians = Tilt * Math.PI / 180d;
                double cos = Math.Cos(radians);
                double sin = Math.Sin(radians);
                double along = AlongM * Snippets.WuPerM;
                return new Fit
                {
                    Scale = SizePct / 100d,
                    Right = RightM * Snippets.WuPerM,
                    Up = along * cos + normalWu * sin,
                    Out = -along * sin + normalWu * cos,
                    Turn = Turn,
                    Tilt = Tilt,
                    Edge = Edge
                };
            }
            // Reverses the getter: along and normal are recovered from the fit with OnSign, and
            // the turn is normalised through Fit.Angle.
            set
            {
                SizePct = (float)(value.Scale * 100d);
                RightM = (float)(value.Right / Snippets.WuPerM);
                Turn = (float)Fit.Angle(value.Turn);
                Tilt = (float)value.Tilt;
                Edge = value.Edge;
                double right, along, normal;
                value.OnSign(out right, out along, out normal);
                AlongM = (float)(along / Snippets.WuPerM);
                normalWu = normal;
            }
        }

        public void DrawRotations(SignLinkWindow w, Action turnRow)
        {
            using (Widgets.Vertical(Theme.Section))
            {
                // The tilt is rounded to 0.1 before the lookup, so an unlisted tilt gives -1 and
                // no pose is selected.
                int current = Array.IndexOf(PoseTilts, Mathf.Round(Tilt * 10f) / 10f);
                int picked = Widgets.Choice("The sign", current, Poses, 300f, null);
                if (picked >= 0 && picked != current)
                {
                    float to = PoseTilts[picked];
                    // The new pose is applied through w.Later rather than during this draw.
                    w.Later(() => Fit = Fit.Laid(to, false));
                }
                float tilt = Widgets.Number(key + "tilt", "Tilt", Tilt, -90f, 90f, 5f, "°", "0.#", 0f, HalfDegree);
                if (Mathf.Abs(tilt - Tilt) > 0.0001f)
                {
                    tilt = HalfDegree(tilt);
                    // A tilt jump of more than 90 degrees, such as from 90 to -90, lays the sign
                    // out again through Fit.Laid; smaller edits set the tilt directly, clear Edge
                    // and drop the normal offset.
                    if (Mathf.Abs(tilt - Tilt) > 90f)
                    {
                        Fit = Fit.Laid(tilt, false);
                    }
                    else
                    {
                        Tilt = tilt;
                        Edge = false;
                        normalWu = 0d;
                    }
                }
                Widgets.Space(4f);
                if (turnRow != null)
                {
                    turnRow();
                }
                float turn = Widgets.Number(key + "turn", "Rotate (clockwise)", Turn, -180f, 180f, 5f, "°", "0.#", 0f, HalfDegree);
                if (Mathf.Abs(turn - Turn) > 0.0001f)
                {
                    Turn = HalfDegree(turn);
                }
            }
        }

        public void DrawSize(bool movable)
        {
            // The previous GUI.enabled is saved and restored, so controls outside this section
            // keep their own state.
            bool wasEnabled = GUI.enabled;
            using (Widgets.Vertical(Theme.Section))
            {
                GUI.enabled = wasEnabled && movable;
                SizePct = Widgets.SizeRows(key, SizePct, NaturalM, null);
                GUI.enabled = wasEnabled;
            }
        }

        public void DrawContent(bool movable = true)
        {
            // Only the Right and Up fields are disabled when not movable; the hint is drawn with
            // the restored enabled state.
            bool wasEnabled = GUI.enabled;
            using (Widgets.Vertical(Theme.Section))
            {
                GUI.enabled = wasEnabled && movable;
                RightM = Widgets.Number(key + "right", "Right", RightM, -25f, 25f, 0.25f, "m", "0.##", 300f, null);
                AlongM = Widgets.Number(key + "up", "Up", AlongM, -25f, 25f, 0.25f, "m", "0.##", 300f, null);
                GUI.enabled = wasEnabled;
                Widgets.Hint("2D coordinates on the sign's face");
            }
        }
    }
}
