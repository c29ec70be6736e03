/*
 * Draws the "1 Sign" tab for the selected sign: a picture or boxed heading beside fields
 * describing what the sign holds, then the Clear, Copy, Paste and Delete actions, and a footer
 * that moves on to the content tab. Body reads everything from Window.Session on each call. Each
 * action runs its work inside Window.Act. That work either returns a result sentence or throws an
 * InvalidOperationException with a message. Copy packs a SignClip into the system clipboard as
 * text, and Paste unpacks that text and writes it onto the selected sign and its stack.
 */
using System.Collections.Generic;
using CynoVex.Kit;
using SignLink.Animation;
using SignLink.Pictures;
using SignLink.Signs;
using UnityEngine;

namespace SignLink.UI
{
    /// <summary>
    /// 1 Sign: what the sign holds, and the actions that do not need a
    /// file (clear it, copy or paste its content, delete it).
    /// </summary>
    internal sealed class SignTab : Tab
    {
        public SignTab(SignLinkWindow w, ContentTab content) : base(w) { }

        // The view's info without control characters or angle brackets,
        // kept for the last string it was made from.
        private static string plainOf;
        /// <summary>
        /// A one-entry cache shared by all instances: plain is the filtered form of plainOf, so
        /// only the most recent input is remembered.
        /// </summary>
        private static string plain;
        private static string Plain(string s)
        {
            // Null and empty both give "" and leave the cache untouched.
            if (string.IsNullOrEmpty(s)) return "";
            // Equal strings reuse the last result, so drawing the same info again does not rebuild
            // it.
            if (s == plainOf) return plain;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            // Drops every control character below 32, DEL (127) and both angle brackets; for
            // example "a<b>" followed by a tab and "c" becomes "abc".
            foreach (char c in s) if (c >= 32 && c != 127 && c != '<' && c != '>') sb.Append(c);
            plainOf = s;
            return plain = sb.ToString();
        }

        public override string Title { get { return Lang.T("1 Sign"); } }
        public override bool UsesTarget { get { return true; } }
        public override bool HasFooter { get { return true; } }

        /// <summary>
        /// The state of what the sign holds.
        /// </summary>
        public override void Body()
        {
            // The session is read fresh on each call, so a change of selection shows on the next
            // draw.
            Session s = Window.Session;
            bool has = s.HasTarget;
            Sign target = has ? s.Target : null;
            if (Widgets.Foldout("sign.holds", Lang.T("What the sign holds"), true, has && !s.Held.Empty))
            using (Widgets.Horizontal(Theme.Section))
            {
                using (Widgets.Vertical(Widgets.W(244f)))
                {
                    // The heading is only shown in the fallback box, and only when a target
                    // exists; otherwise the box gets an empty string.
                    string heading = Plain(s.ViewInfo);
                    if (has && s.View.Has) s.View.Draw(220f, 160f);
                    else Thumb.DrawBox(220f, 160f, null, has ? heading : "", Theme.ViewText);
                }
                Widgets.Space(18f);
                using (Widgets.Vertical())
                {
                    // The 262 is the 244 picture column plus the 18 gap; with a content width of
                    // 700 the fields get 700 - 150 - 262 = 288.
                    float tw = Widgets.ContentWidth - 150f - 262f;
                    if (has)
                    {
                        int n = s.Stack.Count;
                        // The checks run in order: empty content says nothing, then a stored name
                        // wins, then a stack of more than one sign reads as a picture or glyph
                        // art, else text or a small picture.
                        Widgets.Field(Lang.T("Holds"),
                            s.Held.Empty ? Lang.T("nothing")
                                : s.Name.Length > 0 ? s.Name
                                : n > 1 ? Lang.T("a picture or glyph art")
                                : Lang.T("text or a small picture"), null, tw, 110f);
                        Widgets.Field(Lang.T("Made with"), s.MadeWith, null, tw, 110f);
                        if (n > 1) Widgets.Field(Lang.T("Signs"), Lang.F("{0}, stacked", n), null, tw, 110f);
                        Widgets.Field(Lang.T("Fit"), FitWords(s.Held.Fit, s.NaturalM), null, tw, 110f);
                        Widgets.Field(Lang.T("Content size"), SaveCost.Label(s.SaveBytes), null, tw, 110f);
                        // The multiplayer line appears only when SignText.Shared() is true.
                        if (SignText.Shared())
                        {
                            // A single sign over the network limit is checked first, so it is
                            // reported even when the total would also be over.
                            bool tooBig = s.Largest > SignText.NetworkLimit;
                            bool over = !SaveCost.Fits(s.SaveBytes, true);
                            Widgets.Field(Lang.T("Multiplayer"),
                                tooBig ? Lang.F("too big: {0} on a sign", SaveCost.Label(s.Largest))
                                    : over ? Lang.F("over {0}", SaveCost.Label(SaveCost.SignLimit))
                                    : Lang.T("fits"),
                                tooBig || over ? Theme.Warn : Theme.Good, tw, 110f);
                        }
                        if (s.HasAnim) Widgets.Field(Lang.T("Animation"), Lang.F("{0} frames, {1:0.#} fps", s.Frames, s.Fps), null, tw, 110f);
                    }
                }
            }
            // The actions are drawn whether or not the foldout above is open.
            Actions(has, target, s);
        }

        /// <summary>
        /// The next step: on to the content tab, once a sign is selected.
        /// </summary>
        public override void Footer()
        {
            bool has = Window.Session.HasTarget;
            using (Widgets.Horizontal())
            {
                // GUI.enabled is shared IMGUI state, so the Next button is greyed out without a
                // target and the flag is set back to true afterwards.
                GUI.enabled = has;
                if (Widgets.NextButton(Lang.T("Next ▸"), 36f, 0f, false))
                    Window.Later(() => Window.ShowTab(Lang.T("2 Content")));
                GUI.enabled = true;
            }
        }

        /// <summary>
        /// The fit in words: the size in metres when the natural size is
        /// known, else the fit's description without its leading comma
        /// ('as made' when there is none).
        /// </summary>
        private static string FitWords(Fit f, Vector2 naturalM)
        {
            if (naturalM.x > 0f && naturalM.y > 0f)
            {
                // The scale is folded into the metre figures below, so the described copy uses
                // Scale 1 and keeps only the offsets, turn and tilt.
                string rest = new Fit { Scale = 1, Right = f.Right, Up = f.Up, Out = f.Out,
                    Turn = f.Turn, Tilt = f.Tilt }.Describe(GlowMode.AsMade);
                // For example, a scale of 2 on a natural size of 1.5 by 0.75 gives "3 x 1.5 m"
                // followed by the rest of the description, which is appended as it comes.
                return string.Format("{0:0.##} x {1:0.##} m{2}",
                    f.Scale * naturalM.x, f.Scale * naturalM.y, rest);
            }
            string words = f.Describe(GlowMode.AsMade);
            // A non-empty description is cut by the length of Lang.Comma to remove its leading
            // comma.
            return words.Length > 0 ? words.Substring(Lang.Comma.Length) : Lang.T("as made");
        }

        /// <summary>
        /// Clear, Delete and Paste over content are armed (sure?). Copy
        /// needs no arming: it only fills the clipboard.
        /// </summary>
        private void Actions(bool has, Sign target, Session s)
        {
            Widgets.Header(Lang.T("Actions"));
            using (Widgets.Vertical(Theme.Section))
            {
                // Clear, Paste and Delete need an editable sign; Copy only needs a selected sign.
                bool live = has && s.CanEdit;
                // The sign's id goes into each armed key, so every sign has its own armed Clear,
                // Paste and Delete; without an id the tag is empty.
                string tag = has ? SignFinder.Id(target) ?? "" : "";
                float labelW = Widgets.ContentWidth - 30f - 150f - 20f;  // the text beside the button
                using (Widgets.Horizontal())
                {
                    GUI.enabled = live && !s.Held.Empty;
                    if (Armed.Button(Window, "sign.clear|" + tag, Lang.T("Clear"), Lang.T("Sure? Click again"), Theme.Button, Widgets.W(150f), Widgets.H(34f)))
                    {
                        // The count of stacked copies is taken before the lambda runs, from the
                        // stack as drawn now.
                        int copies = s.Stack.Count - 1;
                        Window.Act(() =>
                        {
                            // Clearing writes a single empty text through SetContent, with no
                            // name.
                            SignBuilder.SetContent(target, new[] { "" }, null);
                            return copies > 0
                                ? Lang.F("the sign is empty, and its {0} stacked copies are gone.", copies)
                                : Lang.T("the sign is empty.");
                        });
                    }
                    GUI.enabled = true;
                    GUILayout.Label(Lang.T("Clears the sign's content"), Theme.SideNote, Widgets.W(labelW), Widgets.H(34f));
                }

                Widgets.Space(6f);
                using (Widgets.Horizontal())
                {
                    // Copy is disabled for empty content and for a sign the session marks as
                    // hidden, but not for a sign that cannot be edited.
                    GUI.enabled = has && !s.Held.Empty && !s.Hidden;
                    if (Widgets.Button(Lang.T("Copy"), Theme.Button, Widgets.W(150f), Widgets.H(34f)))
                    {
                        Window.Act(() =>
                        {
                            SignClip clip = Copy(target);
                            // The packed text goes to the system clipboard, so Paste can read it
                            // later, on this sign or another.
                            GUIUtility.systemCopyBuffer = clip.Pack();
                            return clip.Anim != null
                                ? Lang.T("copied the moving piece: Paste puts it on another sign, moving.")
                                : clip.Texts.Count > 1
                                ? Lang.F("copied the picture ({0} signs): Paste puts it on another sign.", clip.Texts.Count)
                                : Lang.T("copied the sign's text: Paste puts it on another sign.");
                        });
                    }
                    GUI.enabled = true;
                    GUILayout.Label(Lang.T("Copies all it holds, moving art and GIFs too"), Theme.SideNote, Widgets.W(labelW), Widgets.H(34f));
                }

                Widgets.Space(6f);
                using (Widgets.Horizontal())
                {
                    // The paste button is armed only when the sign already holds content.
                    GUI.enabled = live;
                    // Onto an empty sign a plain button; pasting over content is armed.
                    if ((s.Held.Empty
                        ? Widgets.Button(Lang.T("Paste"), Theme.Button, Widgets.W(150f), Widgets.H(34f))
                        : Armed.Button(Window, "sign.paste|" + tag, Lang.T("Paste"), Lang.T("Sure? Click again"), Theme.Button, Widgets.W(150f), Widgets.H(34f))))
                    {
                        Window.Act(() =>
                        {
                            // A null clipboard counts as empty, and text that is only whitespace
                            // is refused before it is unpacked.
                            string text = GUIUtility.systemCopyBuffer ?? "";
                            if (text.Trim().Length == 0)
                                throw new System.InvalidOperationException(Lang.T("the clipboard holds no text (Copy a sign first)"));
                            SignClip clip = SignClip.Unpack(text);
                            bool moving;
                            int count = Paste(target, clip, out moving);
                            // The message order is: still moving, then an animation pasted as
                            // still, then a multi-sign picture, then plain text.
                            return moving ? Lang.T("the moving piece is on the sign.")
                                : clip.Anim != null && clip.Still ? Lang.T("the piece is on the sign, not moving (Playing › Moving starts it).")
                                : count > 1 ? Lang.F("a picture over {0} signs is on the sign.", count) : Lang.T("the text is on the sign.");
                        });
                    }
                    GUI.enabled = true;
                    GUILayout.Label(Lang.T("Pastes a copied sign's content onto this sign"), Theme.SideNote, Widgets.W(labelW), Widgets.H(34f));
                }

                Widgets.Space(6f);
                using (Widgets.Horizontal())
                {
                    GUI.enabled = live;
                    if (Armed.Button(Window, "sign.delete|" + tag, Lang.T("Delete"), Lang.T("Sure? Click again"), Theme.Button, Widgets.W(150f), Widgets.H(34f)))
                    {
                        Window.Act(() =>
                        {
                            // The checks run in order: SignBuilder.Guard, a sign that still exists
                            // and has a ZDO, a loaded sign, then the no-build test, and only after
                            // these does anything get deleted.
                            SignBuilder.Guard();
                            // A destroyed Unity object tests false here even when the reference
                            // itself is not null.
                            if (!target || SignFinder.Zdo(target) == null)
                                throw new System.InvalidOperationException(Lang.T("the sign is gone: select it again"));
                            SignFinder.RequireLoaded(target);
                            if (Location.IsInsideNoBuildLocation(target.transform.position))
                                throw new System.InvalidOperationException(Lang.T("signs here cannot be removed: a place where nothing may be built or removed"));
                            // The whole stack found from the target is deleted together.
                            int removed = SignBuilder.Delete(SignFinder.Stack(target));
                            // A count of zero is reported as ward protection; any other count
                            // above one names the extra stacked copies.
                            if (removed == 0)
                                throw new System.InvalidOperationException(Lang.T("nothing was deleted: a ward you have no access to protects the sign"));
                            return removed > 1
                                ? Lang.F("deleted the sign and the {0} copies stacked on it (nothing drops).", removed - 1)
                                : Lang.T("deleted the sign (nothing drops).");
                        });
                    }
                    GUI.enabled = true;
                    GUILayout.Label(Lang.T("Deletes the sign completely"), Theme.SideNote, Widgets.W(labelW), Widgets.H(34f));
                }
                GUI.enabled = true;
            }
        }

        /// <summary>
        /// The clipboard data of the sign: its content, its stored
        /// animation if it has one, and for a picture or art its source,
        /// name and fit. A sign the game hides is not copied.
        /// </summary>
        private static SignClip Copy(Sign target)
        {
            // All reads use the stack's root, not the sign that was clicked.
            Sign root = SignFinder.Root(target);
            if (!root) throw new System.InvalidOperationException(Lang.T("the sign is gone (unloaded or removed)"));
            // A sign that is not viewable on the root is refused instead of copying its content.
            if (!root.m_isViewable) throw new System.InvalidOperationException(Lang.T("the game hides this sign's content here (a blocked or muted author, or user content off)"));
            SignClip clip = new SignClip();
            clip.Texts.AddRange(SignBuilder.Content(root));
            SignRecipe recipe = SignRecipe.Parse(SignMarks.Source(root));
            // The stored animation, if it unpacks, and whether it is still.
            byte[] anim = StoredAnims.Blob(root);
            string[] frames; float fps;
            // The animation is kept only when its bytes unpack; the unpacked frames and fps are
            // only used as that check, and Still is read from the root's ZDO.
            if (anim != null && anim.Length != 0 && StoredAnims.TryUnpack(anim, out frames, out fps))
            { clip.Anim = anim; clip.Still = StoredAnims.Still(SignFinder.Zdo(root)); }
            // Source, name and fit are copied only for picture and art recipes; for text only the
            // content and any animation go into the clip.
            if (recipe.Kind == SignRecipe.Kinds.Picture || recipe.Kind == SignRecipe.Kinds.Art)
            {
                clip.Recipe = recipe.ToString();
                clip.Name = SignMarks.Name(root);
                // The fit, if the sign stores one.
                if (SignFit.Stored(root))
                { clip.Fit = SignFit.Read(root, out clip.C0x, out clip.C0y, out clip.C0Known); clip.HasFit = true; }
            }
            return clip;
        }

        /// <summary>
        /// Puts a clipboard on a sign: its animation when it holds one,
        /// else its texts; then the source and fit of a picture. Returns
        /// how many signs carry it.
        /// </summary>
        private static int Paste(Sign target, SignClip clip, out bool moving)
        {
            moving = false;
            // Names longer than 120 characters are cut to their first 120, and an empty name is
            // passed on as null.
            string name = clip.Name.Length > 120 ? clip.Name.Substring(0, 120) : clip.Name;
            // A copy with animation is stored as one; otherwise the texts
            // go onto the sign and its stack.
            List<Sign> placed;
            string[] placedFrames; float placedFps;
            // An animation is written only if it still unpacks; otherwise the clip's texts are
            // written as for a plain copy.
            if (clip.Anim != null && StoredAnims.TryUnpack(clip.Anim, out placedFrames, out placedFps))
            { Plugin.Stored.Store(target, placedFrames, placedFps, name.Length > 0 ? name : null); moving = true; placed = SignFinder.Stack(target); if (placed.Count == 0) placed.Add(target); }
            else placed = SignBuilder.SetContent(target, clip.Texts, name.Length > 0 ? name : null);
            Sign root = placed[0];
            // A clip copied while still is stored, then switched off on the root, and the result
            // is reported as not moving.
            if (moving && clip.Still) { Plugin.Stored.SetMoving(root, false); moving = false; }
            // When every text is null or empty, the sign's source and fit are left as SetContent
            // or Store left them.
            if (clip.Texts.TrueForAll(t => string.IsNullOrEmpty(t))) return placed.Count;
            SignRecipe r = SignRecipe.Parse(clip.Recipe);
            // The recipe is parsed again and written as the source only for a picture or art.
            if (r.Kind == SignRecipe.Kinds.Picture || r.Kind == SignRecipe.Kinds.Art) SignMarks.SetSource(root, r.ToString());
            // The fit last, reposed to this sign's pose.
            if (clip.HasFit) { float tilt, turn; bool edge; SignPose.Read(root, out tilt, out turn, out edge); SignFit.Keep(root, Fit.Repose(clip.Fit, turn, tilt, edge, clip.C0x, clip.C0y), clip.C0x, clip.C0y, clip.C0Known); }
            // The count is the number of signs the content was placed on, which the Paste message
            // uses to tell a picture from text.
            return placed.Count;
        }
    }
}
