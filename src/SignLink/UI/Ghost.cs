/*
 * Draws a highlight for a sign as a small tree of quads or UI bars under the canvas that holds the
 * sign's text. One filled rectangle, four edge bars and a short mark show where the content will
 * sit, and four more bars frame the sign's box collider. Update measures the content from a Source
 * or from the ink of the held signs, then derives its size and centre; ShowStack does the same for
 * a stack's ink and ShowBoard frames the board alone. Each entry point first compares its inputs
 * with those last shown and, on a match, only re-shows the root and refreshes the side the camera
 * sees; otherwise Ensure builds or reuses the objects and every bar is placed again. Materials and
 * coloured quad meshes are static and shared by all instances until ReleaseShared, while Destroy
 * frees only one instance's objects.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using SignLink.Animation;
using SignLink.Pictures;
using SignLink.Presets;
using SignLink.Signs;
using SignLink.UI.Sources;

namespace SignLink.UI
{
    // Shows the selected sign as the pasted content will come out: where and how big, as a rectangle before anything is
    // pasted, with the sign's own board framed around it.
    //
    // It is parented into the canvas of the sign's text, last among its children, so it is drawn over the sign. The fill and
    // the edges are quads: the part in view in their own colour, the part behind something in Behind's, and seen from the back
    // of the sign the fill shows as neutral stripes (Hatch). Without a shader for quads it falls back to UI bars.
    internal sealed class Ghost
    {
        /// <summary>
        /// Alpha of the fill's visible quad, and of its red part drawn behind other geometry; it
        /// replaces the fill colour's own alpha whenever quads are available.
        /// </summary>
        private const float SeenAlpha = 0.125f;
        /// <summary>
        /// Thickness of each content edge bar, in the root's units. Root is scaled so these stay at
        /// world size whatever the canvas scale.
        /// </summary>
        private const float Thick = 0.012f;
        /// <summary>
        /// Gap between the box collider's front face and the board frame, added to half the box
        /// depth.
        /// </summary>
        private const float Ahead = 0.01f;
        private const float BoardThick = 0.022f;
        /// <summary>
        /// Multiplier on the board colour's RGB so it can exceed 1 and bloom when the camera
        /// renders HDR.
        /// </summary>
        private const float BoardGlow = 2.2f;
        /// <summary>
        /// Either BoardGlow or 1. It is chosen once in the constructor from the board colour.
        /// </summary>
        private readonly float boardGlow;
        /// <summary>
        /// How far in front of the chosen content plane the frame is lifted when no screen is over
        /// the stack and no picture is lit.
        /// </summary>
        private const float OnText = 0.001f;
        /// <summary>
        /// Larger lift used over a screen or a lit picture.
        /// </summary>
        private const float OverScreen = 0.004f;
        private readonly Color fillColor;
        private readonly Color lineColor;
        private readonly Color boardColor;
        private GameObject root;
        private Sign sign;
        private Bar fill;
        private Bar mark;
        /// <summary>
        /// Key string of what is shown. Null means nothing is shown, or the next call must place
        /// everything again.
        /// </summary>
        private string shownKey;
        /// <summary>
        /// Inputs of the last Update or ShowStack call, compared field by field for the cheap early
        /// return.
        /// </summary>
        private Inputs shownInputs;
        /// <summary>
        /// Last logged message; Note skips a message equal to it.
        /// </summary>
        private string noted;
        /// <summary>
        /// Whether the one-line placement report for the current showing has been logged; Hide and
        /// Destroy reset it.
        /// </summary>
        private bool reported;
        /// <summary>
        /// The note text of the last unsized warning, with the title, pick state and kind it was
        /// written for, so the warning is repeated only when one of these changes or another note
        /// came in between.
        /// </summary>
        private string unsizedLine;
        private string unsizedTitle;
        private bool unsizedPicked;
        private SignRecipe.Kinds unsizedKind;
        /// <summary>
        /// Start of the current one-second window counted by CountRebuild, together with the
        /// rebuild count, the back-and-forth count and the key from two rebuilds ago.
        /// </summary>
        private float rebuildsAt;
        private int rebuilds;
        private int alternations;
        private string keyBefore;
        /// <summary>
        /// Root-local point on the content plane. Side measures the camera against it.
        /// </summary>
        private Vector3 plane;
        /// <summary>
        /// True while the camera is behind the plane, so bars show their neutral mesh.
        /// </summary>
        private bool back;
        /// <summary>
        /// Sign, position and rotation that ShowBoard last framed. Update and ShowStack clear
        /// boardFor so a later ShowBoard rebuilds.
        /// </summary>
        private Sign boardFor;
        private Vector3 boardAt;
        private Quaternion boardTurn;
        /// <summary>
        /// Shared materials: frame tests no depth, seen and behind test depth in opposite ways,
        /// board draws later. All are null until FrameMaterial runs.
        /// </summary>
        private static Material frameMaterial;
        private static Material seenMaterial;
        private static Material behindMaterial;
        private static Material boardMaterial;
        /// <summary>
        /// Set once the shader lookup has run, so a missing shader is looked up and warned about
        /// only once until ReleaseShared.
        /// </summary>
        private static bool frameLooked;
        /// <summary>
        /// Whether the board bars currently wear the Unheld colour.
        /// </summary>
        private bool unheldShown;
        private const float UnheldGlow = 1.4f;
        /// <summary>
        /// Hatch mesh for the fill seen from behind, rebuilt only when the fill size changes by
        /// more than 0.0001.
        /// </summary>
        private Mesh stripesNeutral;
        private float stripesW;
        private float stripesH;
        /// <summary>
        /// Cache of HeldInk's measurement, keyed by sign, data revision, stack count and held fit.
        /// inkX and inkY hold min plus max, that is twice the centre.
        /// </summary>
        private Sign inkSign;
        private uint inkRevision;
        private Fit inkFit;
        private bool inkHas;
        private Vector2 inkM;
        private double inkX;
        private double inkY;

        /// <summary>
        /// Returns the colour as vertex data must hold it: converted to linear when the project
        /// renders in linear space, unchanged in gamma space.
        /// </summary>
        private static Color OnScreen(Color c)
        {
            if (QualitySettings.activeColorSpace != ColorSpace.Linear) return c;
            return c.linear;
        }

        /// <summary>
        /// Keeps the Behind colour but never raises the alpha above the source colour's.
        /// </summary>
        private static Color BehindOf(Color c)
        {
            return new Color(Behind.r, Behind.g, Behind.b, Mathf.Min(c.a, Behind.a));
        }

        /// <summary>
        /// Neutral colour with the source alpha, used for the sides seen from the back.
        /// </summary>
        private static Color NeutralOf(Color c)
        {
            return new Color(Neutral.r, Neutral.g, Neutral.b, c.a);
        }

        /// <summary>
        /// The network id of the sign's ZDO, or ZDOID.None with has false when the sign has no ZDO;
        /// has is what tells a real None from a missing one.
        /// </summary>
        private static ZDOID Uid(Sign s, out bool has)
        {
            ZDO zdo = SignFinder.Zdo(s);
            has = zdo != null;
            if (!has) return ZDOID.None;
            return zdo.m_uid;
        }

        /// <summary>
        /// Default highlight in the Fill, Line and Board colours, so its board glows.
        /// </summary>
        public Ghost() : this(Fill, Line, Board) { }

        private readonly Bar[] edge = new Bar[4];
        private readonly Bar[] board = new Bar[4];
        private float unsizedSince = -1f;
        private int inkCount = -1;

        /// <summary>
        /// A highlight in colours of its own.
        /// </summary>
        public Ghost(Color fill, Color line, Color board)
        {
            fillColor = fill;
            lineColor = line;
            boardColor = board;
            // Only the default board colour glows.
            boardGlow = board == Board ? BoardGlow : 1f;
        }

        /// <summary>
        /// Called each frame with the session and the content source. When unheld is true, the
        /// board bars switch to the Unheld colour.
        /// </summary>
        public void Update(Session s, Source src, bool unheld = false)
        {
            if (!PluginConfig.Highlight.Value || !s.HasTarget || src == null)
            {
                // A note is logged only for the disabled setting with a target present; a missing
                // target or source hides silently.
                if (!PluginConfig.Highlight.Value && s.HasTarget) Note("hidden: disabled (Settings › Sign options › Highlight signs)");
                Hide();
                return;
            }

            Sign first = s.First;
            // Host is the last sign of the stack, or the first when the stack is empty. Its text
            // widget gives the canvas and the frontmost text plane.
            Sign host = s.Stack.Count > 0 ? s.Stack[s.Stack.Count - 1] : first;
            if (!first || !first.m_textWidget || !host || !host.m_textWidget)
            {
                Note("hidden: the selected sign has no text yet");
                Hide();
                return;
            }

            Fit f = s.Chosen.Fit;
            bool picked = s.Chosen.Recipe.Kind != SignRecipe.Kinds.None;
            // Content picked from a source that cannot move it keeps only the pose part of the
            // fit.
            bool external = picked && !src.Movable(s);
            if (external) f = f.PoseOnly();
            Vector2 size;
            double inkC0x = 0, inkC0y = 0;
            bool natural = false;
            // Picked content is sized by the source. Otherwise the ink of the held signs is
            // measured; when that fails the session's natural size is used if it is non-zero.
            // natural records whether the ink measurement succeeded, since its centre is then used
            // below.
            bool sized = picked ? src.Size(s, out size) :
                (natural = HeldInk(s, first, out size, out inkC0x, out inkC0y)) || (size = s.NaturalM) != Vector2.zero;
            // unsizedSince is -1 while sized, else the time the size went missing; the warning
            // waits more than two seconds of unscaled time.
            if (sized) unsizedSince = -1f;
            else if (unsizedSince < 0f) unsizedSince = Time.unscaledTime;
            else if (Time.unscaledTime - unsizedSince > 2f && (!ReferenceEquals(noted, unsizedLine) || unsizedTitle != src.Title || unsizedPicked != picked || unsizedKind != s.Chosen.Recipe.Kind))
            {
                unsizedTitle = src.Title;
                unsizedPicked = picked;
                unsizedKind = s.Chosen.Recipe.Kind;
                Note("the content's size is not known (" + src.Title + ", " + (picked ? "picked " + s.Chosen.Recipe.Kind : "what the sign holds") + "): only the board is framed");
                unsizedLine = noted;
            }
            // The shown scale applies only to movable content: a source's ShownScale when picked
            // and resizable, the fit's scale when nothing is picked, otherwise 1.
            double scale = !external && (!picked || src.Resizable) ? (picked ? src.ShownScale(s) : f.Scale) : 1d;
            // Sizes become width units at 40 per metre; the placement below multiplies by 0.025 to
            // get back. For example 1.5 by 1 at scale 2 gives 120 by 80, then 3 by 2.
            double wWu = size.x * 40f * scale, hWu = size.y * 40f * scale;
            // A held picture drawn on a screen over the sign takes the screen's margin on each side.
            if (!picked && s.Held.Recipe.Kind == SignRecipe.Kinds.Picture && s.Held.Recipe.Pitch > 0f)
            {
                // Same stack rule as below: the first sign alone stands in for an empty stack.
                List<Sign> over = s.Stack.Count > 0 ? s.Stack : new List<Sign> { first };
                if (Plugin.Screens.ScreenOver(over) != null)
                {
                    // Pitch times scale is added twice, once for each side. Pitch 4 at scale 1
                    // widens 120 to 128.
                    wWu += 2f * s.Held.Recipe.Pitch * scale;
                    hWu += 2f * s.Held.Recipe.Pitch * scale;
                }
            }
            double c0x = 0, c0y = 0;
            // Session's known centre, or 0 when it is unknown. It is the origin handed to the fit
            // calls below.
            double c1x = s.CentreKnown ? s.C0x : 0, c1y = s.CentreKnown ? s.C0y : 0;
            if (picked)
            {
                // The source places the middle; if it cannot, the fit's own centre about the
                // origin is used.
                if (!src.Middle(s, f, external, out c0x, out c0y)) f.Centre(0, 0, out c0x, out c0y);
            }
            else if (natural && !s.Held.Movable) { c0x = inkC0x; c0y = inkC0y; }
            else if (natural)
            {
                // Maps the ink centre from the held fit to the chosen fit as k times it plus an
                // offset, both computed by Fit.Between.
                Fit.Between(s.Held.Fit, f, c1x, c1y, out double k, out double dx, out double dy);
                c0x = k * inkC0x + dx;
                c0y = k * inkC0y + dy;
            }
            else f.Centre(c1x, c1y, out c0x, out c0y);
            bool ok = sized && PluginConfig.HighlightContent.Value;
            bool lit = Plugin.Preview != null && Plugin.Preview.LitPicture;
            Inputs inputs = new Inputs
            {
                Scale = f.Scale, Right = f.Right, Up = f.Up, Out = f.Out, Tilt = f.Tilt, Turn = f.Turn, Edge = f.Edge,
                Wwu = wWu, Hwu = hWu, C0x = c0x, C0y = c0y, Position = first.transform.position, Rotation = first.transform.rotation,
                Pending = SignMove.Pending(first), Sized = sized, Content = ok, Lit = lit
            };
            // Ids are compared as values so a sign replaced by another object with the same ZDO
            // still matches.
            inputs.Target = Uid(first, out inputs.HasTarget);
            inputs.Host = Uid(host, out inputs.HasHost);
            // Cheapest path: same sign and same inputs, so nothing is placed again; the unheld
            // colour and the seen side can still change.
            if (shownKey != null && root && (object)sign == first && inputs.Same(shownInputs))
            {
                if (!root.activeSelf) root.SetActive(true);
                Hold(unheld);
                Side();
                return;
            }
            // Text key from the same values. It decides when the Inputs differ, and KeyDiff splits
            // it on bars to name what changed.
            string key = SignFinder.Id(first) + "|" + SignFinder.Id(host) + "|" +
                f.Scale + "|" + f.Right + "|" + f.Up + "|" + f.Out + "|" + f.Tilt + "|" + f.Turn + "|" + f.Edge + "|" + wWu + "|" + hWu + "|" + c0x + "|" + c0y + "|";
            key += first.transform.position + "|" + first.transform.rotation + "|" + SignMove.Pending(first) + "|" + sized + "|" + ok + "|" + lit;
            // Stored before the key test so a matching key also arms the Inputs path for the next
            // frame.
            shownInputs = inputs;
            if (key == shownKey && root && (object)sign == first)
            {
                if (!root.activeSelf) root.SetActive(true);
                Hold(unheld);
                Side();
                return;
            }
            // Gives the pose the sign will stand in when a move is pending, else its current one.
            // The return value only chooses the wording of the report.
            bool standing = s.PendingPose(first, f, out Vector3 at, out Quaternion rotation);
            if (!Ensure(first, host))
            {
                Note("hidden: the sign's text has no canvas");
                Hide();
                return;
            }
            // Counted before shownKey is replaced, so CountRebuild sees the old and new key.
            CountRebuild(shownKey, key);
            shownKey = key;
            boardFor = null;
            RectTransform rt = (RectTransform)root.transform;
            // Root stands at the pose to come, so the frame shows where content will land after a
            // pending move.
            rt.SetPositionAndRotation(at, rotation);
            Vector3 parentScale = rt.parent.lossyScale;
            // Inverse of the canvas's world scale, so the root has unit scale and every size below
            // is in world units.
            rt.localScale = new Vector3(Safe(parentScale.x), Safe(parentScale.y), Safe(parentScale.z));

            // The content's centre in the sign's own space, lifted in front of the frontmost text and of a screen over the stack.
            Matrix4x4 toSign = first.transform.worldToLocalMatrix * first.m_textWidget.transform.localToWorldMatrix;
            // c0 holds twice the centre in the text widget's space, hence the halving before it
            // goes into the sign's space.
            Vector3 centre = toSign.MultiplyPoint3x4(new Vector3((float)(c0x / 2d), (float)(c0y / 2d), 0f));
            float textZ = centre.z;
            // Origin of the host's text, the frontmost text of the stack, as a depth in the sign's
            // space.
            float frontZ = (first.transform.worldToLocalMatrix * host.m_textWidget.transform.localToWorldMatrix).MultiplyPoint3x4(Vector3.zero).z;
            if (frontZ > centre.z) centre.z = frontZ;
            List<Sign> stack = s.Stack.Count > 0 ? s.Stack : new List<Sign> { first };
            Transform screen = Plugin.Screens.ScreenOver(stack);
            // NaN when there is no screen; it is compared only under a screen test.
            float screenZ = screen ? first.transform.InverseTransformPoint(screen.position).z : float.NaN;
            if (screen && screenZ > centre.z) centre.z = screenZ;
            float ahead = screen || lit ? OverScreen : OnText;
            Vector3 right = toSign.MultiplyVector(Vector3.right).normalized;
            Vector3 up = toSign.MultiplyVector(Vector3.up).normalized;
            // Width units back to metres, the inverse of the 40 above.
            float w = (float)(wWu * 0.025);
            float h = (float)(hWu * 0.025);
            Vector3 lift = Vector3.forward * ahead;
            plane = centre + lift;
            // UI bars can carry the fill only over a single sign; quad fills show over any stack.
            PlaceFill(centre + lift, up, w, h, ok, s.Stack.Count <= 1);
            // Top and bottom bars are Thick longer than the width, so they cover the corners where
            // the side bars end.
            Place(edge[0], centre + up * (h / 2f) + lift, up, w + Thick, Thick, ok);
            Place(edge[1], centre - up * (h / 2f) + lift, up, w + Thick, Thick, ok);
            Place(edge[2], centre - right * (w / 2f) + lift, up, Thick, h, ok);
            Place(edge[3], centre + right * (w / 2f) + lift, up, Thick, h, ok);
            // Short tab 0.03 above the top edge, 0.12 long and 0.02 thick.
            Place(mark, centre + up * (h / 2f + 0.03f) + lift, up, 0.12f, 0.02f, ok);
            PlaceBoard(first);
            root.SetActive(true);
            Hold(unheld);
            Side();
            // Logged once per showing: the sizes and every plane depth that took part in choosing
            // the frame's depth.
            if (!reported)
            {
                reported = true;
                Note("shown on " + SignFinder.Id(first) + ": content " + (sized ? string.Format("{0:0.##} x {1:0.##} m", w, h) : "not sized") + ", " +
                    string.Format("canvas {0}, {1} sign(s), {2}; ", root.transform.parent?.name, s.Stack.Count, standing ? "as it stands" : "at the pose to come") +
                    string.Format("planes (m in front of the sign's centre): text {0:0.0000}, frontmost {1:0.0000}", textZ, frontZ) +
                    (screen ? string.Format(", screen {0:0.0000}", screenZ) : "") +
                    string.Format(", frame {0:0.0000}", centre.z + ahead));
            }
        }

        // Notes once when the highlight keeps being made again, back and forth between two keys, within a second.
        private void CountRebuild(string was, string now)
        {
            // Unscaled time, so the count is not affected by time scale.
            float time = Time.unscaledTime;
            if (time - rebuildsAt > 1f)
            {
                rebuildsAt = time;
                rebuilds = alternations = 0;
            }
            rebuilds++;
            // A new key equal to the one from two rebuilds ago means the keys go back and forth.
            // With keys A, B, A, B the count reaches 1 on the third rebuild and 2 on the fourth.
            if (now == keyBefore) alternations++;
            keyBefore = was;
            // Only exactly 10 logs, so one window logs at most once; the window resets after a
            // second.
            if (alternations == 10)
                Note(string.Format("made again {0} times within a second, back and forth: {1}", rebuilds, KeyDiff(was, now)));
        }

        /// <summary>
        /// Names each key part that differs, using KeyParts in key order and the index for parts
        /// past its names.
        /// </summary>
        private static string KeyDiff(string a, string b)
        {
            if (a == null || b == null) return "(shown anew)";
            string[] partsA = a.Split('|');
            string[] partsB = b.Split('|');
            List<string> diffs = new List<string>();
            for (int i = 0; i < Mathf.Max(partsA.Length, partsB.Length); i++)
            {
                string was = i < partsA.Length ? partsA[i] : "";
                string now = i < partsB.Length ? partsB[i] : "";
                if (was != now) diffs.Add((i < KeyParts.Length ? KeyParts[i] : i.ToString()) + " " + was + " / " + now);
            }
            if (diffs.Count <= 0) return "nothing";
            return string.Join("; ", diffs.ToArray());
        }

        // Seen from behind the plane, the content bars show neutral and are drawn whatever covers them.
        private void Side()
        {
            // Camera.main can be absent between scenes; then the side stays as it was.
            Camera cam = Camera.main;
            if (!root || !cam) return;
            Transform t = root.transform;
            // Negative dot product means the camera is on the far side of the plane along the
            // root's forward axis.
            bool behind = Vector3.Dot(cam.transform.position - t.TransformPoint(plane), t.forward) < 0f;
            // Meshes and materials are swapped only when the side changes.
            if (behind == back) return;
            back = behind;
            Look(fill);
            foreach (Bar b in edge) Look(b);
            Look(mark);
        }

        private void Look(Bar b)
        {
            // UI bars and quads without a depth pair have no neutral mesh and are left as they
            // are.
            if (b == null || !b.Go || b.Seen == null || b.Neutral == null) return;
            b.Go.GetComponent<MeshFilter>().sharedMesh = back ? b.Neutral : b.Seen;
            // From the back, the frame material tests no depth, so the neutral side shows through
            // whatever covers it. From the front, the seen material shows only the part in view.
            b.Go.GetComponent<MeshRenderer>().sharedMaterial = back ? frameMaterial : seenMaterial;
            // The behind quad is hidden from the back, as the neutral side already draws through.
            if (b.Behind) b.Behind.gameObject.SetActive(!back);
        }

        private void Note(string what)
        {
            if (what == noted) return;
            noted = what;
            Plugin.Log.LogInfo("the highlight: " + what);
        }

        /// <summary>
        /// Transparent material for vertex-coloured quads: drawn at queue 3100 after ordinary
        /// transparent objects, without depth writes, from both faces, and biased toward the camera
        /// so it wins over the surface it lies on.
        /// </summary>
        private static Material DepthMaterial(Shader shader, string name, CompareFunction test)
        {
            Material m = new Material(shader) { name = name, renderQueue = 3100 };
            m.SetInt("_ZTest", (int)test);
            m.SetInt("_ZWrite", 0);
            m.SetInt("_Cull", (int)CullMode.Off);
            m.SetFloat("_ZBias", -1f);
            m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            return m;
        }

        /// <summary>
        /// Frees the shared materials and quad meshes and lets the next FrameMaterial look up the
        /// shader again. Meshes already assigned to live bars are destroyed too.
        /// </summary>
        public static void ReleaseShared()
        {
            foreach (Material m in new[] { frameMaterial, seenMaterial, behindMaterial, boardMaterial })
                if (m) UnityEngine.Object.Destroy(m);
            boardMaterial = null;
            behindMaterial = null;
            seenMaterial = null;
            frameMaterial = null;
            frameLooked = false;
            // Each cached quad mesh is destroyed and the cache emptied, so QuadMesh builds afresh.
            foreach (Mesh mesh in quads.Values)
                if (mesh) UnityEngine.Object.Destroy(mesh);
            quads.Clear();
        }

        private static Material FrameMaterial()
        {
            if (frameLooked) return frameMaterial;
            frameLooked = true;
            // This shader draws vertex colours and takes depth test, cull and blend as properties,
            // which the materials below set.
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            Camera cam = Camera.main;
            Plugin.Log.LogInfo(string.Format("the highlight: colour space {0} (its colours converted to show as chosen), ", QualitySettings.activeColorSpace) +
                "camera HDR " + (cam ? cam.allowHDR.ToString() : "unknown") + " (the board glows with HDR)");
            if (shader != null)
            {
                // Drawn whatever stands in front; it serves the back side and every bar without a
                // depth pair.
                frameMaterial = new Material(shader) { name = "SignLinkFrame", renderQueue = 3100 };
                frameMaterial.SetInt("_ZTest", (int)CompareFunction.Always);
                frameMaterial.SetInt("_ZWrite", 0);
                frameMaterial.SetInt("_Cull", (int)CullMode.Off);
                frameMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                frameMaterial.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                // Copy of the frame material at a later queue, so the board draws after the
                // content bars.
                boardMaterial = new Material(frameMaterial) { name = "SignLinkFrameBoard", renderQueue = 3150 };
                seenMaterial = DepthMaterial(shader, "SignLinkFrameSeen", CompareFunction.LessEqual);
                // The two depth tests split a bar: LessEqual draws the part in view, Greater the
                // part behind geometry.
                behindMaterial = DepthMaterial(shader, "SignLinkFrameBehind", CompareFunction.Greater);
                return frameMaterial;
            }
            shader = Shader.Find("Sprites/Default");
            if (shader != null)
            {
                Plugin.Log.LogWarning("the highlight: no Hidden/Internal-Colored shader in this build; Sprites/Default draws it, hidden by walls");
                // Only the frame material exists on this path, so Make builds no depth pairs and
                // the board falls back to it.
                frameMaterial = new Material(shader) { name = "SignLinkFrame", renderQueue = 3100 };
                return frameMaterial;
            }
            Plugin.Log.LogWarning("the highlight: no shader for its quads in this build, so it is drawn as UI bars (the fill over a single sign only)");
            return null;
        }

        /// <summary>
        /// Returns a unit quad from -0.5 to 0.5 whose vertices carry the colour, cached by the
        /// colour after the glow multiply. Bars size it through their transform scale.
        /// </summary>
        private static Mesh QuadMesh(Color color, float glow = 1f)
        {
            // The cache key includes the glow, so Board at 2.2 and at 1.4 are separate meshes.
            if (glow != 1f) color = new Color(color.r * glow, color.g * glow, color.b * glow, color.a);
            if (quads.TryGetValue(color, out Mesh mesh) && mesh) return mesh;
            mesh = new Mesh { name = "SignLinkFrameQuad" };
            mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
            mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            // The colour goes to the screen's space before the glow, so the glow is what lifts it over one.
            Color c = OnScreen(new Color(color.r / glow, color.g / glow, color.b / glow, color.a));
            c = new Color(c.r * glow, c.g * glow, c.b * glow, c.a);
            mesh.colors = new[] { c, c, c, c };
            // Both windings are listed, so the quad has front faces on both sides.
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            quads[color] = mesh;
            return mesh;
        }

        private void PlaceBoard(Sign target)
        {
            // First box collider in the sign's children stands for the board; without one the
            // board bars are hidden.
            BoxCollider box = target.GetComponentInChildren<BoxCollider>();
            if (!box)
            {
                foreach (Bar b in board) b.Go.SetActive(false);
                return;
            }
            // Box centre in the sign's space. Extent is its size in world units, and the root's
            // unit scale keeps those units.
            Vector3 centre = target.transform.InverseTransformPoint(box.transform.TransformPoint(box.center));
            Vector3 extent = Vector3.Scale(box.size, box.transform.lossyScale);
            // In front of the box's front face by Ahead.
            Vector3 lift = Vector3.forward * (extent.z / 2f + Ahead);
            float w = Mathf.Abs(extent.x);
            float h = Mathf.Abs(extent.y);
            Place(board[0], centre + Vector3.up * (h / 2f) + lift, Vector3.up, w + BoardThick, BoardThick, true);
            Place(board[1], centre - Vector3.up * (h / 2f) + lift, Vector3.up, w + BoardThick, BoardThick, true);
            Place(board[2], centre - Vector3.right * (w / 2f) + lift, Vector3.up, BoardThick, h, true);
            Place(board[3], centre + Vector3.right * (w / 2f) + lift, Vector3.up, BoardThick, h, true);
        }

        /// <summary>
        /// Inverse of a scale, or 1 for a scale within 1e-6 of zero so the division cannot blow up.
        /// </summary>
        private static float Safe(float scale)
        {
            if (!(Mathf.Abs(scale) < 1e-06f)) return 1f / scale;
            return 1f;
        }

        private bool Ensure(Sign target, Sign host)
        {
            // Canvas over the host's text; without one there is nothing to parent into.
            Canvas canvas = host.m_textWidget.GetComponentInParent<Canvas>();
            if (!canvas) return false;
            // Existing objects are kept only for the same sign under the same canvas; anything
            // else tears them down and builds anew.
            if (root && (object)sign == target && root.transform.parent == canvas.transform) return true;
            Destroy();
            sign = target;
            root = new GameObject("SignLinkGhost", typeof(RectTransform));
            // Same layer as the text, so the cameras that draw the text draw the highlight.
            root.layer = host.m_textWidget.gameObject.layer;
            root.transform.SetParent(canvas.transform, false);
            root.transform.SetAsLastSibling();
            // The fallback UI fill takes 35% of the fill alpha; quad fills get SeenAlpha in
            // PlaceFill instead.
            fill = Make("fill", new Color(fillColor.r, fillColor.g, fillColor.b, fillColor.a * 0.35f), true, 0f);
            for (int i = 0; i < 4; i++) edge[i] = Make("edge", lineColor, true, 0f);
            mark = Make("mark", lineColor, true, 0f);
            // Glow is at least 1 here, so board bars take the glowing quad path whenever a
            // material exists.
            for (int i = 0; i < 4; i++) board[i] = Make("board", boardColor, false, boardGlow);
            // New bars start on the front side and in the board colour, matching the meshes just
            // given.
            back = false;
            unheldShown = false;
            return true;
        }

        /// <summary>
        /// Recolours the board bars only when the unheld state changes. The Unheld glow is capped
        /// at UnheldGlow, which stays below the default board glow.
        /// </summary>
        private void Hold(bool unheld)
        {
            if (unheld == unheldShown || !root) return;
            unheldShown = unheld;
            Color color = unheld ? Unheld : boardColor;
            foreach (Bar b in board)
            {
                if (b == null || !b.Go) continue;
                if (b.Quad) b.Go.GetComponent<MeshFilter>().sharedMesh = QuadMesh(color, unheld ? Mathf.Min(boardGlow, UnheldGlow) : boardGlow);
                else b.Img.color = color;
            }
        }

        /// <summary>
        /// Shows the fill only when it is enabled, has visible alpha and has a positive area. Quad
        /// fills get the seen, neutral and behind meshes for this size.
        /// </summary>
        private void PlaceFill(Vector3 centre, Vector3 yAxis, float w, float h, bool on, bool single)
        {
            bool show = on && fillColor.a > 0.001f && w > 0f && h > 0f;
            if (show && fill.Quad)
            {
                fill.Seen = QuadMesh(new Color(fillColor.r, fillColor.g, fillColor.b, SeenAlpha), 1f);
                EnsureStripes(w, h);
                fill.Neutral = stripesNeutral;
                if (fill.Behind) fill.Behind.sharedMesh = QuadMesh(new Color(Behind.r, Behind.g, Behind.b, SeenAlpha), 1f);
                // Applies the current side at once, since Side acts only on a change.
                Look(fill);
            }
            Place(fill, centre, yAxis, w, h, show && (fill.Quad || single));
        }

        /// <summary>
        /// Builds the hatch for the fill's back side from Hatch.Stripes polygons. Step is a 24th of
        /// the longer side, kept within 0.05 to 0.4; 3 by 2 gives 0.125 with stripes 0.04375 wide.
        /// </summary>
        private void EnsureStripes(float w, float h)
        {
            if (stripesNeutral && Mathf.Abs(stripesW - w) < 0.0001f && Mathf.Abs(stripesH - h) < 0.0001f) return;
            float step = Mathf.Clamp(Mathf.Max(w, h) / 24f, 0.05f, 0.4f);
            List<double[]> stripes = Hatch.Stripes(w, h, step, step * 0.35f);
            // Static buffers reused by every instance so a rebuild allocates no lists; they are
            // valid only within this call.
            List<Vector3> verts = stripeVerts;
            List<int> tris = stripeTris;
            verts.Clear();
            tris.Clear();
            foreach (double[] stripe in stripes)
            {
                int start = verts.Count;
                int corners = stripe.Length / 2;
                for (int i = 0; i < corners; i++) verts.Add(new Vector3((float)stripe[2 * i], (float)stripe[2 * i + 1], 0f));
                // Each polygon is a fan from its first corner, emitted in both windings so it
                // shows from either side.
                for (int j = 1; j + 1 < corners; j++)
                {
                    tris.Add(start);
                    tris.Add(start + j);
                    tris.Add(start + j + 1);
                    tris.Add(start);
                    tris.Add(start + j + 1);
                    tris.Add(start + j);
                }
            }
            stripesNeutral = Painted(stripesNeutral, verts, tris, NeutralOf(fillColor));
            stripesW = w;
            stripesH = h;
        }

        /// <summary>
        /// Refills the given mesh, or a new one when none exists, with the vertices, triangles and
        /// one colour.
        /// </summary>
        private static Mesh Painted(Mesh m, List<Vector3> verts, List<int> tris, Color color)
        {
            if (m) m.Clear();
            else m = new Mesh { name = "SignLinkFrameStripes" };
            stripeColors.Clear();
            Color c = OnScreen(color);
            for (int i = 0; i < verts.Count; i++) stripeColors.Add(c);
            m.SetVertices(verts);
            m.SetColors(stripeColors);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Builds one bar under the root. With a quad material, a positive glow makes a board quad;
        /// content bars get a depth-tested pair when both depth materials exist; anything else is a
        /// plain quad. Without a material, it is a UI RawImage.
        /// </summary>
        private Bar Make(string name, Color color, bool content = false, float glow = 0f)
        {
            Bar bar = new Bar();
            Material frame = FrameMaterial();
            if (frame != null && glow > 0f)
            {
                // Board material when present; under the Sprites fallback it is null and the frame
                // material is used.
                bar.Go = Renderer(name, QuadMesh(color, glow), boardMaterial ?? frame, root.transform);
                bar.T = bar.Go.transform;
                return bar;
            }
            if (frame != null)
            {
                bool depth = content && seenMaterial != null && behindMaterial != null;
                bar.Go = Renderer(name, QuadMesh(color, 1f), depth ? seenMaterial : frame, root.transform);
                bar.T = bar.Go.transform;
                if (depth)
                {
                    // The behind quad is a child of the bar, so it follows every move and scale of
                    // the bar.
                    bar.Behind = Renderer(name + " behind", QuadMesh(BehindOf(color), 1f), behindMaterial, bar.T).GetComponent<MeshFilter>();
                    bar.Seen = QuadMesh(color, 1f);
                    bar.Neutral = QuadMesh(NeutralOf(color), 1f);
                }
                return bar;
            }
            bar.Go = new GameObject(name, typeof(RectTransform));
            bar.Go.layer = root.layer;
            RectTransform rt = (RectTransform)bar.Go.transform;
            bar.T = rt;
            rt.SetParent(root.transform, false);
            // Centred anchors and pivot, so localPosition is the bar's centre as for quads.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            bar.Img = bar.Go.AddComponent<RawImage>();
            bar.Img.color = color;
            // Not a raycast target, so the bar never takes UI clicks.
            bar.Img.raycastTarget = false;
            return bar;
        }

        /// <summary>
        /// Renders one mesh with no shadows and no light or reflection probes, so the highlight
        /// keeps its vertex colours.
        /// </summary>
        private GameObject Renderer(string name, Mesh mesh, Material material, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)) { layer = root.layer };
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return go;
        }

        /// <summary>
        /// Deactivates the bar when off. Otherwise it centres the bar, turns it to face the root's
        /// forward with its up along yAxis, and sizes it: quads by scale, UI bars by sizeDelta.
        /// </summary>
        private static void Place(Bar b, Vector3 centre, Vector3 yAxis, float w, float h, bool on)
        {
            b.Go.SetActive(on);
            if (!on) return;
            b.T.localPosition = centre;
            b.T.localRotation = Quaternion.LookRotation(Vector3.forward, yAxis);
            if (b.Quad)
            {
                b.T.localScale = new Vector3(w, h, 1f);
                return;
            }
            ((RectTransform)b.T).sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// Keeps the objects but clears the key, so the next showing places everything again and
        /// reports again.
        /// </summary>
        public void Hide()
        {
            if (root) root.SetActive(false);
            shownKey = null;
            reported = false;
        }

        /// <summary>
        /// True only while this highlight is visible and built for that sign.
        /// </summary>
        public bool Frames(Sign first)
        {
            return first && root && root.activeSelf && (object)sign == first;
        }

        /// <summary>
        /// Frees this instance's objects and stripe mesh and resets its caches; the shared
        /// materials and quads stay for ReleaseShared.
        /// </summary>
        public void Destroy()
        {
            if (root) UnityEngine.Object.Destroy(root);
            if (stripesNeutral) UnityEngine.Object.Destroy(stripesNeutral);
            stripesNeutral = null;
            reported = false;
            noted = null;
            unsizedSince = -1f;
            root = null;
            sign = null;
            shownKey = null;
        }

        // Frames only the sign's board, without any content.
        public void ShowBoard(Sign target)
        {
            // Without text there is no canvas to draw into.
            if (!target || !target.m_textWidget)
            {
                Hide();
                return;
            }
            Transform t = target.transform;
            // Nothing is placed again while the same sign stands in the same place.
            if (root && (object)boardFor == target && boardAt == t.position && boardTurn == t.rotation)
            {
                if (!root.activeSelf) root.SetActive(true);
                return;
            }
            if (!Ensure(target, target))
            {
                Hide();
                return;
            }
            boardFor = target;
            boardAt = t.position;
            boardTurn = t.rotation;
            // Content is not shown, so the next Update or ShowStack must place everything again.
            shownKey = null;
            RectTransform rt = (RectTransform)root.transform;
            rt.SetPositionAndRotation(t.position, t.rotation);
            Vector3 parentScale = rt.parent.lossyScale;
            rt.localScale = new Vector3(Safe(parentScale.x), Safe(parentScale.y), Safe(parentScale.z));
            // Content bars are switched off; only the board is framed.
            PlaceFill(Vector3.zero, Vector3.up, 0f, 0f, false, true);
            for (int i = 0; i < 4; i++) Place(edge[i], Vector3.zero, Vector3.up, 0f, 0f, false);
            Place(mark, Vector3.zero, Vector3.up, 0f, 0f, false);
            PlaceBoard(target);
            root.SetActive(true);
        }

        // Frames what a stack of signs shows: the ink of their texts, a screen over them, or the model they were made from.
        public void ShowStack(Sign target, Sign host, List<Sign> stack)
        {
            if (!target || !target.m_textWidget || !host || !host.m_textWidget)
            {
                Hide();
                return;
            }
            // The key and inputs include the data revision, so a stack whose text changes is
            // framed again.
            Transform screen = Plugin.Screens.ScreenOver(stack);
            ZDO zdo = SignFinder.Zdo(target);
            Inputs inputs = new Inputs
            {
                Stack = true, Count = stack.Count, Position = target.transform.position, Rotation = target.transform.rotation,
                HasRevision = zdo != null, Revision = zdo != null ? zdo.DataRevision : 0u,
                Content = PluginConfig.HighlightContent.Value, Screen = screen != null
            };
            inputs.Target = Uid(target, out inputs.HasTarget);
            inputs.Host = Uid(host, out inputs.HasHost);
            // Same two-step early return as Update, keyed on stack inputs; Stack true keeps it
            // from matching an Update input.
            if (shownKey != null && root && (object)sign == target && inputs.Same(shownInputs))
            {
                if (!root.activeSelf) root.SetActive(true);
                Side();
                return;
            }
            string key = string.Format("stack|{0}|{1}|{2}|{3}|{4}|", SignFinder.Id(target), SignFinder.Id(host), stack.Count, target.transform.position, target.transform.rotation) +
                string.Format("{0}|{1}|{2}", SignFinder.Zdo(target)?.DataRevision, PluginConfig.HighlightContent.Value, screen != null);
            shownInputs = inputs;
            if (key == shownKey && root && (object)sign == target)
            {
                if (!root.activeSelf) root.SetActive(true);
                Side();
                return;
            }
            if (!Ensure(target, host))
            {
                Hide();
                return;
            }
            shownKey = key;
            boardFor = null;
            RectTransform rt = (RectTransform)root.transform;
            rt.SetPositionAndRotation(target.transform.position, target.transform.rotation);
            Vector3 parentScale = rt.parent.lossyScale;
            rt.localScale = new Vector3(Safe(parentScale.x), Safe(parentScale.y), Safe(parentScale.z));
            // Bounds in the target's space, grown by each member's ink corners and by the screen
            // corners.
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            float maxZ = float.MinValue;
            bool any = false;
            bool stale = false;
            foreach (Sign member in stack)
            {
                TMP_Text text = member ? member.m_textWidget : null;
                // Members without text add nothing. A member that has text but no ink yet, or lags
                // its ZDO, marks the result stale.
                if (!text || string.IsNullOrEmpty(text.text)) continue;
                any = true;
                if (TextBehind(member)) stale = true;
                if (!Ink.Rect(text, out Vector2 min, out Vector2 max))
                {
                    stale = true;
                    continue;
                }
                Matrix4x4 toTarget = target.transform.worldToLocalMatrix * text.transform.localToWorldMatrix;
                for (int corner = 0; corner < 4; corner++)
                {
                    // Bits 0 and 1 of the corner index pick min or max for x and y, covering all
                    // four corners.
                    Vector3 p = toTarget.MultiplyPoint3x4(new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y, 0f));
                    minX = Mathf.Min(minX, p.x);
                    maxX = Mathf.Max(maxX, p.x);
                    minY = Mathf.Min(minY, p.y);
                    maxY = Mathf.Max(maxY, p.y);
                    maxZ = Mathf.Max(maxZ, p.z);
                }
            }
            // Only a screen with a RectTransform adds corners. Any other screen still blocks the
            // model rectangle.
            RectTransform screenRect = screen as RectTransform;
            if ((object)screenRect != null)
            {
                screenRect.GetWorldCorners(screenCorners);
                Matrix4x4 toTarget = target.transform.worldToLocalMatrix;
                foreach (Vector3 corner in screenCorners)
                {
                    Vector3 p = toTarget.MultiplyPoint3x4(corner);
                    minX = Mathf.Min(minX, p.x);
                    maxX = Mathf.Max(maxX, p.x);
                    minY = Mathf.Min(minY, p.y);
                    maxY = Mathf.Max(maxY, p.y);
                    maxZ = Mathf.Max(maxZ, p.z);
                }
                any = true;
            }
            // With nothing measured the extents are negative, so only the art branch of ModelRect
            // can answer. The model's rectangle replaces the ink bounds but keeps their depth when
            // there is one.
            if (screen == null && ModelRect(target, maxX - minX, maxY - minY, out Vector3 modelCentre, out float modelW, out float modelH))
            {
                minX = modelCentre.x - modelW / 2f;
                maxX = modelCentre.x + modelW / 2f;
                minY = modelCentre.y - modelH / 2f;
                maxY = modelCentre.y + modelH / 2f;
                if (maxZ == float.MinValue) maxZ = modelCentre.z;
                any = true;
            }
            bool shown = maxX > minX && maxY > minY && PluginConfig.HighlightContent.Value;
            // Ink that exists but gave no area, or text that is stale, clears the key so the next
            // call measures again.
            if (!shown && any && PluginConfig.HighlightContent.Value) shownKey = null;
            if (stale) shownKey = null;
            // The frame sits OnText in front of the deepest corner.
            Vector3 centre = shown ? new Vector3((minX + maxX) / 2f, (minY + maxY) / 2f, maxZ + OnText) : Vector3.zero;
            float w = shown ? maxX - minX : 0f;
            float h = shown ? maxY - minY : 0f;
            plane = centre;
            // As in Update, the UI fill only shows over a single sign.
            PlaceFill(centre, Vector3.up, w, h, shown, stack.Count <= 1);
            Place(edge[0], centre + Vector3.up * (h / 2f), Vector3.up, w + Thick, Thick, shown);
            Place(edge[1], centre - Vector3.up * (h / 2f), Vector3.up, w + Thick, Thick, shown);
            Place(edge[2], centre - Vector3.right * (w / 2f), Vector3.up, Thick, h, shown);
            Place(edge[3], centre + Vector3.right * (w / 2f), Vector3.up, Thick, h, shown);
            Place(mark, centre + Vector3.up * (h / 2f + 0.03f), Vector3.up, 0.12f, 0.02f, shown);
            PlaceBoard(target);
            root.SetActive(true);
            Side();
        }

        // The size and the centre of what the held signs show, measured off their ink and kept until the sign changes.
        private bool HeldInk(Session s, Sign target, out Vector2 sizeM, out double c0x, out double c0y)
        {
            sizeM = Vector2.zero;
            c0x = c0y = 0d;
            List<Sign> stack = s.Stack.Count > 0 ? s.Stack : new List<Sign> { target };
            ZDO zdo = SignFinder.Zdo(target);
            uint revision = zdo != null ? zdo.DataRevision : 0u;
            // The cached result is reused until the sign, its data revision, the stack count or
            // the held fit changes. inkCount starts at -1 so the first call always measures.
            if ((object)inkSign != target || inkRevision != revision || inkCount != stack.Count || !inkFit.Same(s.Held.Fit))
            {
                inkHas = false;
                float minX = float.MaxValue;
                float minY = float.MaxValue;
                float maxX = float.MinValue;
                float maxY = float.MinValue;
                bool current = true;
                Matrix4x4 toTarget = target.m_textWidget.transform.worldToLocalMatrix;
                foreach (Sign member in stack)
                {
                    TMP_Text text = member ? member.m_textWidget : null;
                    if (!text) continue;
                    if (TextBehind(member)) current = false;
                    if (!Ink.Rect(text, out Vector2 min, out Vector2 max))
                    {
                        // Text with no ink is still pending; empty text is simply skipped.
                        if (!string.IsNullOrEmpty(text.text)) current = false;
                        continue;
                    }
                    Matrix4x4 toLocal = toTarget * text.transform.localToWorldMatrix;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        Vector3 p = toLocal.MultiplyPoint3x4(new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y, 0f));
                        minX = Mathf.Min(minX, p.x);
                        maxX = Mathf.Max(maxX, p.x);
                        minY = Mathf.Min(minY, p.y);
                        maxY = Mathf.Max(maxY, p.y);
                    }
                }
                // No area: returns false without caching, since inkHas was cleared above.
                if (!(maxX > minX) || !(maxY > minY)) return false;
                // A stale measurement is used once but not cached; a null sign forces a new
                // measurement next call.
                inkSign = current ? target : null;
                inkRevision = revision;
                inkCount = stack.Count;
                inkFit = s.Held.Fit;
                Fit held = s.Held.Fit;
                double scale = held.Scale > 0d ? held.Scale : 1d;
                // Text units times 0.05 over the held scale. For example 60 units at scale 1.5
                // gives 2.
                inkM = new Vector2((float)((maxX - minX) * 0.05 / scale), (float)((maxY - minY) * 0.05 / scale));
                inkX = minX + maxX;
                inkY = minY + maxY;
                inkHas = true;
            }
            if (!inkHas) return false;
            sizeM = inkM;
            c0x = inkX;
            c0y = inkY;
            return true;
        }

        // The sign's text has not caught up with what its ZDO holds yet.
        private static bool TextBehind(Sign s)
        {
            // Text whose last revision differs from its ZDO's has not been rebuilt yet. A sign
            // with no ZDO counts as current.
            ZDO zdo = s ? SignFinder.Zdo(s) : null;
            return zdo != null && s.m_lastRevision != zdo.DataRevision;
        }

        // The rectangle of the art or picture the sign was made from, where its marks say so.
        private static bool ModelRect(Sign first, float inkW, float inkH, out Vector3 centre, out float w, out float h)
        {
            centre = Vector3.zero;
            w = h = 0f;
            // The recipe comes from the sign's marks and the fit from SignFit; without a fit there
            // is no rectangle.
            SignRecipe recipe = SignRecipe.Parse(SignMarks.Source(first));
            Fit fit = SignFit.Read(first, out double fx, out double fy, out bool has);
            if (!has) return false;
            double cols, rows;
            if (recipe.Kind == SignRecipe.Kinds.Art)
            {
                List<Preset> items = ArtLibrary.Items;
                int index = Preset.Find(items, recipe.Path);
                // Art takes its columns and rows from the preset of that path, if found.
                if (index < 0 || !items[index].Size(out cols, out rows)) return false;
            }
            else if (recipe.Kind == SignRecipe.Kinds.Picture && recipe.Pitch > 0f && inkW > 0f && inkH > 0f)
            {
                // Pictures snap the ink size to whole pitch cells, at least one. Pitch 4 at scale
                // 2 with ink 1.0 wide gives 10 cells, 20 columns, and back to 1.0.
                double cell = recipe.Pitch / fit.Scale;
                double pitchM = recipe.Pitch * 0.025;
                cols = Math.Max(1d, Math.Round(inkW / pitchM)) * cell;
                rows = Math.Max(1d, Math.Round(inkH / pitchM)) * cell;
            }
            else return false;
            fit.Centre(fx, fy, out double cx, out double cy);
            Matrix4x4 toSign = first.transform.worldToLocalMatrix * first.m_textWidget.transform.localToWorldMatrix;
            // As in Update, the fit's centre is twice the point in the text's space, hence the
            // halving.
            centre = toSign.MultiplyPoint3x4(new Vector3((float)(cx / 2d), (float)(cy / 2d), 0f));
            // Columns times scale times 0.025 gives the width in metres.
            w = (float)(cols * fit.Scale * 0.025);
            h = (float)(rows * fit.Scale * 0.025);
            return w > 0f && h > 0f;
        }

        public static readonly Color Fill = new Color(0.16f, 0.72f, 0.34f, 0.25f);
        public static readonly Color Line = new Color(0.16f, 0.72f, 0.34f, 0.92f);
        public static readonly Color Board = new Color(0.8f, 1f, 0.05f, 1f);
        /// <summary>
        /// Stripe and back-side colour, with the source alpha kept.
        /// </summary>
        private static readonly Color Neutral = new Color(0.89f, 0.88f, 0.85f, 1f);
        public static readonly Color HoverBoard = new Color(0.95f, 0.97f, 1f, 0.85f);
        public static readonly Color Behind = new Color(0.8f, 0.12f, 0.14f, 0.85f);
        public static readonly Color Unheld = new Color(1f, 0.12f, 0.06f, 1f);
        /// <summary>
        /// Labels for KeyDiff, in the order Update builds its key.
        /// </summary>
        private static readonly string[] KeyParts = { "sign", "host", "scale", "right", "up", "out", "tilt", "turn", "edge", "width", "height", "c0x", "c0y", "position", "rotation", "pending", "sized", "content" };
        /// <summary>
        /// Scratch for GetWorldCorners, shared by all instances.
        /// </summary>
        private static readonly Vector3[] screenCorners = new Vector3[4];
        /// <summary>
        /// Coloured unit quads keyed by colour after glow, shared by all instances until
        /// ReleaseShared.
        /// </summary>
        private static readonly Dictionary<Color, Mesh> quads = new Dictionary<Color, Mesh>();
        private static readonly List<Vector3> stripeVerts = new List<Vector3>();
        private static readonly List<int> stripeTris = new List<int>();
        private static readonly List<Color> stripeColors = new List<Color>();

        /// <summary>
        /// Everything a highlight depends on, for an exact field-by-field compare. Doubles use
        /// exact equality, so any change at all goes on to the key test.
        /// </summary>
        private struct Inputs
        {
            public bool Stack;
            public bool HasTarget;
            public bool HasHost;
            public bool HasRevision;
            public bool Edge;
            public bool Sized;
            public bool Content;
            public bool Lit;
            public bool Screen;
            public ZDOID Target;
            public ZDOID Host;
            public double Scale;
            public double Right;
            public double Up;
            public double Out;
            public double Tilt;
            public double Turn;
            public double Wwu;
            public double Hwu;
            public double C0x;
            public double C0y;
            public Vector3 Position;
            public Vector3 Pending;
            public Quaternion Rotation;
            public int Count;
            public uint Revision;

            /// <summary>
            /// Vectors and the quaternion use Equals, which compares components exactly.
            /// </summary>
            public bool Same(Inputs o)
            {
                return Stack == o.Stack && HasTarget == o.HasTarget && HasHost == o.HasHost && HasRevision == o.HasRevision &&
                    Edge == o.Edge && Sized == o.Sized && Content == o.Content && Lit == o.Lit && Screen == o.Screen &&
                    Target == o.Target && Host == o.Host && Scale == o.Scale && Right == o.Right && Up == o.Up && Out == o.Out &&
                    Tilt == o.Tilt && Turn == o.Turn && Wwu == o.Wwu && Hwu == o.Hwu && C0x == o.C0x && C0y == o.C0y &&
                    Position.Equals(o.Position) && Pending.Equals(o.Pending) && Rotation.Equals(o.Rotation) &&
                    Count == o.Count && Revision == o.Revision;
            }
        }

        /// <summary>
        /// One drawn bar. Img is set only for UI bars; Behind, Seen and Neutral only for
        /// depth-tested quads.
        /// </summary>
        private sealed class Bar
        {
            public GameObject Go;
            public Transform T;
            public RawImage Img;
            public MeshFilter Behind;
            public Mesh Seen;
            public Mesh Neutral;

            public bool Quad
            {
                // A bar without a RawImage is a mesh quad.
                get { return Img == null; }
            }
        }
    }
}
