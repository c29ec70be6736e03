/*
 * Draws the first tab of the sign window. It has a foldout that describes the targeted sign, a set
 * of Clear, Copy, Paste and Delete actions, and a footer that moves to the content tab or stops a
 * tool's animation. Body reads everything from Window.Session on every layout pass and hands the
 * target to Actions. The action buttons pass lambdas to Window.Act, so the sign work runs there
 * and not in the layout code. Copy and Paste meet only through the system clipboard: Copy packs a
 * SignClip taken from the stack's root into text, and Paste unpacks that text and writes the
 * content back.
 */
using System;
using System.Collections.Generic;
using SignLink.Pictures;
using SignLink.Signs;
using CynoVex.Kit;
using UnityEngine;
using static CynoVex.Kit.Widgets;

namespace SignLink.UI
{
    /// <summary>First tab: the current sign, what it holds, and what you can do to it. Shown as
    /// numbered steps, so you know at a glance where you are and that there is a next one.</summary>
    internal sealed class SignTab : Tab
    {
        public SignTab(SignLinkWindow w, ContentTab content) : base(w) { }

        public override string Title { get { return "1 Sign"; } }
        public override bool UsesTarget { get { return true; } }

        public override void Body()
        {
            Session s = Window.Session;
            bool has = s.HasTarget;
            // target stays null without a sign. Every button whose lambda touches it is disabled
            // unless has is true.
            Sign target = has ? s.Target : null;

            if (Foldout("sign.holds", "What the sign holds", true, true))
            {
                using (Horizontal(Theme.Section))
                {
                    using (Vertical(W(230f)))
                    {
                        // Computed before the branch on every pass. Plain's reference cache makes
                        // repeat calls with the same string a single comparison.
                        string shown = Plain(s.ViewInfo);
                        if (has && s.View.Has)
                            s.View.Draw(220f, 160f);
                        else
                            GUILayout.Label(has ? shown : "", Theme.ViewText, W(220f), H(160f));
                    }
                    using (Vertical())
                    {
                        // Fields get what is left after the two fixed widths. With ContentWidth
                        // 800, w is 800 - 150 - 240 = 410.
                        float w = ContentWidth - 150f - 240f;
                        if (!has)
                        {
                            GUILayout.Label("No sign", Theme.Label);
                        }
                        else
                        {
                            int stacked = s.Stack.Count;
                            // Checked in order, so a stored name wins over the stack count. Only
                            // an unnamed stack of more than one sign is called picture or glyph
                            // art.
                            Field("Holds", s.Held.Empty ? "nothing"
                                : s.Name.Length > 0 ? s.Name
                                : stacked > 1 ? "a picture or glyph art"
                                : "text or a small picture", width: w);
                            Field("Made with", s.MadeWith, width: w);
                            if (stacked > 1)
                                Field("Signs", stacked + ", stacked", width: w);
                            Field("Fit", FitWords(s.Held.Fit, s.NaturalM), width: w);
                            Field("World save", SaveCost.Label(s.SaveBytes) ?? "", width: w);
                            // tooBig looks at the single largest sign text, while tooMuch looks at
                            // the whole stack's save size.
                            bool tooBig = s.Largest > SignText.NetworkLimit;
                            bool tooMuch = !SaveCost.Fits(s.SaveBytes, true);
                            // Glyph load time counts only once the glyphs are known; until then 0
                            // goes in and the label shows "counting".
                            double seconds = SaveCost.WaitSeconds(
                                s.GlyphsKnown ? SaveCost.LoadSeconds(s.Glyphs) : 0, s.SaveBytes);
                            // level is held at 0 while empty or still counting, so the colour
                            // comes only from the size checks until the load time is real.
                            int level = s.Held.Empty || !s.GlyphsKnown ? 0 : SaveCost.Level(seconds);
                            // The text shows tooBig ahead of tooMuch. The colour is Warn for
                            // either one or for level 2, Notice for level 1, and Good otherwise.
                            Field("Multiplayer",
                                (tooBig ? "too big: " + SaveCost.Label(s.Largest) + " on a sign"
                                 : tooMuch ? "over " + SaveCost.Label(SaveCost.SignLimit)
                                 : "fits") + (s.Held.Empty ? ""
                                 : s.GlyphsKnown ? " · " + seconds.ToString("0.#") + " s to load"
                                 : " · counting ..."),
                                tooBig || tooMuch || level == 2 ? Theme.Warn
                                : level == 1 ? Theme.Notice : Theme.Good,
                                width: w);
                            if (s.HasAnim)
                                Field("Animation", s.Frames + " frames, " + s.Fps.ToString("0.#") + " fps", width: w);
                        }
                    }
                }
            }

            Actions(has, target, s);
        }

        /// <summary>
        /// Gives the shown size, or else the fit's own description. For example, Scale 0.5 on a 4 x
        /// 2 m natural size reads "2 x 1 m" followed by the placement.
        /// </summary>
        private static string FitWords(Fit f, Vector2 naturalM)
        {
            if (naturalM.x > 0f && naturalM.y > 0f)
            {
                // Scale is forced to 1 so that the description that follows does not restate a
                // scale already folded into the metres.
                Fit normal = new Fit { Scale = 1.0, Right = f.Right, Up = f.Up, Out = f.Out,
                                       Turn = f.Turn, Tilt = f.Tilt };
                return (f.Scale * naturalM.x).ToString("0.##") + " x "
                     + (f.Scale * naturalM.y).ToString("0.##") + " m"
                     + normal.Describe(GlowMode.AsMade);
            }
            string text = f.Describe(GlowMode.AsMade);
            // The description is appended straight after "m" above. Here its first two characters
            // are dropped so it stands alone, and an empty one reads "as made".
            return text.Length > 0 ? text.Substring(2) : "as made";
        }

        // The view text without angle brackets and control characters.
        static string plainOf, plain;
        static string Plain(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // The one-entry cache hits only when it gets the very same string object. An equal
            // string built anew is stripped again.
            if (ReferenceEquals(s, plainOf)) return plain;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c == '<' || c == '>') continue;
                // Drops control characters below space and DEL, and keeps all others, non-ASCII
                // included. For example, "<b>Hi</b>\n" becomes "bHi/b".
                if (c >= ' ' && c != 127) sb.Append(c);
            }
            plainOf = s; return plain = sb.ToString();
        }

        private void Actions(bool has, Sign target, Session s)
        {
            Header("Actions");
            using (Vertical(Theme.Section))
            {
                // Clear, Paste and Delete need edit rights. Copy only reads, so it checks has and
                // the other flags itself.
                bool canBuild = has && s.CanEdit;
                // Which sign a click ran on: naming the sign arms the same action on every sign.
                string signId = has ? (SignFinder.Id(target) ?? "") : "";

                const float fieldW = 150f, gap = 20f;
                // With ContentWidth 800 the side note gets 800 - 30 - 150 - 20 = 600.
                float labelW = ContentWidth - 30f - fieldW - gap;
                using (Horizontal())
                {
                    GUI.enabled = canBuild && !s.Held.Empty;
                    if (Armed.Button(Window, "sign.clear|" + signId, "Clear", "Sure? Click again", Theme.Button, W(fieldW), H(34f)))
                    {
                        // Taken at click time, before the lambda runs. It is the stack minus the
                        // sign itself, so a stack of 3 reports 2 copies.
                        int copies = s.Stack.Count - 1;
                        Window.Act(() =>
                        {
                            SignBuilder.SetContent(target, new[] { "" });  // every sign of the stack
                            return copies > 0 ? "the sign is empty, and its " + copies + " stacked copies are gone."
                                              : "the sign is empty.";
                        });
                    }
                    GUI.enabled = true;
                    GUILayout.Label("Clears the sign's content", Theme.SideNote, W(labelW), H(34f));
                }
                Space(6f);
                using (Horizontal())
                {
                    // Hidden content cannot be copied. Copy checks viewability again on the root
                    // and throws if the game hides it.
                    GUI.enabled = has && !s.Held.Empty && !s.Hidden;
                    if (Button("Copy", Theme.Button, W(fieldW), H(34f)))
                        Window.Act(() =>
                        {
                            SignClip clip = Copy(target);
                            // The clipboard holds only the packed text, and the Paste button reads
                            // this text back through SignClip.Unpack.
                            GUIUtility.systemCopyBuffer = clip.Pack();
                            // An animation is named first, then a picture over several signs, then
                            // plain text.
                            return clip.Anim != null ? "copied the moving piece: Paste puts it on another sign, moving."
                                 : clip.Texts.Count > 1 ? "copied the picture (" + clip.Texts.Count + " signs): Paste puts it on another sign."
                                 : "copied the sign's text: Paste puts it on another sign.";
                        });
                    GUI.enabled = true;
                    GUILayout.Label("Copies all it holds, moving art and GIFs too", Theme.SideNote, W(labelW), H(34f));
                }
                Space(6f);
                using (Horizontal())
                {
                    GUI.enabled = canBuild;
                    // Pasting over a sign that holds something needs the second click; on an empty
                    // one the first press settles it.
                    if (s.Held.Empty
                        ? Button("Paste", Theme.Button, W(fieldW), H(34f))
                        : Armed.Button(Window, "sign.paste|" + signId, "Paste", "Sure? Click again", Theme.Button, W(fieldW), H(34f)))
                        Window.Act(() =>
                        {
                            // A null clipboard is treated as empty. Blank or whitespace-only text
                            // stops with an exception before Unpack is tried.
                            string raw = GUIUtility.systemCopyBuffer ?? "";
                            if (raw.Trim().Length == 0)
                                throw new InvalidOperationException("the clipboard holds no text (Copy a sign first)");
                            SignClip clip = SignClip.Unpack(raw);
                            bool moving;
                            int count = Paste(target, clip, out moving);
                            // A playing piece is reported first. A piece that was copied while
                            // stopped is reported as placed but not moving, and after that the
                            // count picks text or picture.
                            return moving ? "the moving piece is on the sign."
                                 : clip.Anim != null && clip.Still ? "the piece is on the sign, not moving (Playing › Moving starts it)."
                                 : count <= 1 ? "the text is on the sign."
                                 : "a picture over " + count + " signs is on the sign.";
                        });
                    GUI.enabled = true;
                    GUILayout.Label("Pastes a copied sign's content onto this sign", Theme.SideNote, W(labelW), H(34f));
                }
                Space(6f);
                using (Horizontal())
                {
                    GUI.enabled = canBuild;
                    if (Armed.Button(Window, "sign.delete|" + signId, "Delete", "Sure? Click again", Theme.Button, W(fieldW), H(34f)))
                        Window.Act(() =>
                        {
                            // Every check runs before anything is removed, so a throw from any of
                            // them leaves the stack untouched.
                            SignBuilder.Guard();
                            SignFinder.RequireLoaded(target);
                            if (Location.IsInsideNoBuildLocation(target.transform.position))
                                throw new InvalidOperationException("signs here cannot be removed: a place where nothing may be built or removed");
                            int gone = SignBuilder.Delete(SignFinder.Stack(target));   // every sign at this spot
                            return gone <= 1 ? "deleted the sign (nothing drops)."
                                 : "deleted the sign and the " + (gone - 1) + " copies stacked on it (nothing drops).";
                        });
                    GUI.enabled = true;
                    GUILayout.Label("Deletes the sign completely", Theme.SideNote, W(labelW), H(34f));
                }
                // Resets the flag once more after the whole section, so the window's later
                // controls start enabled.
                GUI.enabled = true;
            }
        }

        // --- clipboard ------------------------------------------------------------------------

        /// <summary>Reads a sign for the clipboard.</summary>
        static SignClip Copy(Sign target)
        {
            // Works on the stack's root, not the clicked sign, so copying any sign of a stack
            // gives the same clip.
            Sign root = SignFinder.Root(target);
            if (!root)
                throw new InvalidOperationException("the sign is gone (unloaded or removed)");
            if (!root.m_isViewable)
                throw new InvalidOperationException("the game hides this sign's content here (a blocked or muted author, or user content off)");
            SignClip clip = new SignClip();
            // The texts of the whole content are taken, in the order SignBuilder.Content gives
            // them.
            clip.Texts.AddRange(SignBuilder.Content(root));
            SignRecipe recipe = SignRecipe.Parse(SignMarks.Source(root));
            byte[] anim = Animation.StoredAnims.Blob(root);
            // Unpacking here serves only as a check, and the frames are thrown away. An empty blob
            // or one that does not unpack is left out of the clip.
            if (anim != null && anim.Length > 0 && Animation.StoredAnims.TryUnpack(anim, out _, out _))
            {
                clip.Anim = anim;                              // the whole piece, as stored
                clip.Still = Animation.StoredAnims.Still(SignFinder.Zdo(root));
            }
            // Recipe, name and fit go along only for Picture or Art recipes. Plain text carries
            // its texts and any animation alone.
            if (recipe.Kind == SignRecipe.Kinds.Picture || recipe.Kind == SignRecipe.Kinds.Art)
            {
                clip.Recipe = recipe.ToString();
                clip.Name = SignMarks.Name(root);
                // Fit is copied only when the root has one stored. Otherwise HasFit stays false
                // and Paste leaves the target's fit alone.
                if (SignFit.Stored(root))
                {
                    clip.Fit = SignFit.Read(root, out clip.C0x, out clip.C0y, out clip.C0Known);
                    clip.HasFit = true;
                }
            }
            return clip;
        }

        /// <summary>Puts a clipboard sign on this one, or on all its picture: the piece moving,
        /// the recipe and its fit, or the text. Returns how many signs were set; moving reports
        /// that the target is playing now.</summary>
        static int Paste(Sign target, SignClip clip, out bool moving)
        {
            moving = false;
            // Names longer than 120 characters are cut to their first 120. An empty name is passed
            // on as null.
            string name = clip.Name.Length > 120 ? clip.Name.Substring(0, 120) : clip.Name;
            List<Sign> all;
            string[] frames; float delay;
            // The animation path is taken only if the blob still unpacks. Otherwise the clip is
            // written as its texts.
            if (clip.Anim != null && Animation.StoredAnims.TryUnpack(clip.Anim, out frames, out delay))
            {
                Plugin.Stored.Store(target, frames, delay, name.Length > 0 ? name : null);
                moving = true;
                all = SignFinder.Stack(target);
                // Falls back to the target alone, so all[0] exists even when no stack is found.
                if (all.Count == 0) all.Add(target);
            }
            else
            {
                all = SignBuilder.SetContent(target, clip.Texts, name.Length > 0 ? name : null);
            }
            Sign root = all[0];
            // A clip that was not moving goes live stopped.
            if (moving && clip.Still)
            {
                Plugin.Stored.SetMoving(root, false);
                moving = false;
            }
            // TrueForAll is true for an empty list too. A clip with no texts or only empty ones
            // returns here, with no recipe or fit written.
            if (clip.Texts.TrueForAll(string.IsNullOrEmpty))
                return all.Count;
            // Only Picture or Art recipes are stamped onto the root. Any other kind leaves its
            // source as it was.
            SignRecipe recipe = SignRecipe.Parse(clip.Recipe);
            if (recipe.Kind == SignRecipe.Kinds.Picture || recipe.Kind == SignRecipe.Kinds.Art)
                SignMarks.SetSource(root, recipe.ToString());
            if (clip.HasFit)
            {
                float tilt, turn; bool edge;
                // The root's current pose is read so Repose can turn the copied fit to match how
                // this sign stands, before Keep stores it with the clip's centre.
                SignPose.Read(root, out tilt, out turn, out edge);
                SignFit.Keep(root,
                    Fit.Repose(clip.Fit, turn, tilt, edge, clip.C0x, clip.C0y),
                    clip.C0x, clip.C0y, clip.C0Known);
            }
            return all.Count;
        }

        // --- steps ------------------------------------------------------------------------------

        public override void Footer()
        {
            Session s = Window.Session;
            bool has = s.HasTarget;
            using (Horizontal())
            {
                // Next works only with a target. Later defers the switch, and the string given
                // must match the content tab's Title.
                GUI.enabled = has;
                if (NextButton("Next ▸", 36f))
                    Window.Later(() => Window.ShowTab("2 Content"));   // one step: what it holds
                GUI.enabled = true;
                if (has && s.Tools > 0 && Button("Stop the tool's animation", Theme.Button, H(36f), W(250f)))
                {
                    // A copy of the stack is taken at click time, so the lambda walks those signs
                    // even if the session's stack changes before it runs.
                    List<Sign> mine = new List<Sign>(s.Stack);
                    Window.Act(() =>
                    {
                        int stopped = 0;
                        foreach (Sign other in mine)
                            stopped += Plugin.Text.Stop(other);
                        return stopped > 0 ? "stopped: the sign shows its own text again." : "nothing was playing.";
                    });
                }
            }
        }
    }
}
