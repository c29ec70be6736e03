using System;
using UnityEngine;
using SignLink.Pictures;
using SignLink.Signs;

namespace SignLink.UI.Sources
{
    /// <summary>
    /// One thing the editor can show -- text, an image, a picture, video -- with
    /// the way its own settings look, and the way it draws itself.
    /// </summary>
    internal abstract class Source
    {
        /// <summary>The title for this choice's row.</summary>
        public abstract string Title { get; }

        /// <summary>What this side prepares.</summary>
        public abstract SignRecipe.Kinds Kind { get; }

        /// <summary>
        /// Draws this choice's own settings in the editor window; now is the frame time that timed
        /// settling uses.
        /// </summary>
        public abstract void Draw(Session s, SignLinkWindow w, float now);

        /// <summary>
        /// Takes what the sign holds onto what is being made, checking it can.
        /// </summary>
        public abstract bool Load(SignRecipe r, Choice into, Session s);

        /// <summary>What the drawing measures, in metres, when it is known.</summary>
        public abstract bool Size(Session s, out Vector2 metres);

        /// <summary>Why there is nothing to put on this sign, or null when there is.</summary>
        public abstract string Problem(Session s);

        /// <summary>
        /// How long loading it takes, how many bytes it costs in the save and how
        /// big its largest piece is.
        /// </summary>
        public abstract bool Heavy(Session s, out double loadSeconds, out long saveBytes, out long largest);

        /// <summary>Puts it on the sign.</summary>
        public abstract void Act(Session s, SignLinkWindow w, Verb v);

        /// <summary>Called when the editor opens.</summary>
        public virtual void OnOpen() { }

        /// <summary>
        /// One step along whatever this choice steps through, <c>dir</c> steps,
        /// and false when it holds nothing to step through at all.
        /// </summary>
        public virtual bool Step(Session s, int dir)
        {
            return false;
        }

        /// <summary>
        /// Opens or closes whatever this choice folds; false when it holds nothing to fold.
        /// </summary>
        public virtual bool Fold(Session s, bool open)
        {
            return false;
        }

        /// <summary>Called when the editor closes.</summary>
        public virtual void OnClose() { }

        /// <summary>Called when this choice is left; closes it by default.</summary>
        public virtual void OnLeave()
        {
            OnClose();
        }

        /// <summary>The scale the editor shows a choice at.</summary>
        public virtual double ShownScale(Session s) { return s.Chosen.Fit.Scale; }

        /// <summary>Called every frame.</summary>
        public virtual void Tick(Session s, float now) { }

        /// <summary>The size controls, when there is this to draw them for.</summary>
        public virtual void DrawSize(Session s, SignLinkWindow w) { }

        /// <summary>Whether this choice has an edit of its own to revert.</summary>
        public virtual bool Reverts(Session s)
        {
            return false;
        }

        /// <summary>Reverts the edit that <see cref="Reverts"/> reports.</summary>
        public virtual void Revert(Session s) { }

        /// <summary>
        /// Whether the given recipe's size differs from what this choice is set to; by default
        /// never.
        /// </summary>
        public virtual bool SizeDiffers(Session s, SignRecipe r)
        {
            return false;
        }

        /// <summary>
        /// Takes the given recipe's size onto this choice; by default it does nothing.
        /// </summary>
        public virtual void SizeAs(Session s, SignRecipe r)
        {
        }

        /// <summary>
        /// The drawing's own centre; by default the origin, always known.
        /// </summary>
        public virtual bool Centre(Session s, out double x, out double y)
        {
            x = y = 0;
            return true;
        }

        /// <summary>The centre carried to the given fit, or as it stands when still.</summary>
        public virtual bool Middle(Session s, Fit fit, bool still, out double x, out double y)
        {
            double tx, ty;
            bool known = Centre(s, out tx, out ty);
            // An unknown centre is carried as the origin, so the fit still gets a point to move.
            if (!known) { tx = ty = 0; }
            if (still)
            {
                x = tx; y = ty;
                return known;
            }
            // Only a moving pose carries the centre through the fit; a still one keeps it as
            // measured.
            fit.Centre(tx, ty, out x, out y);
            return known;
        }

        /// <summary>The preview, or null when there is none.</summary>
        public virtual PreviewContent Preview(Session s)
        {
            return null;
        }

        /// <summary>What is being edited here, for messages.</summary>
        public virtual string What(Session s) { return "This"; }

        /// <summary>A further hint added to a limit message, or null.</summary>
        public virtual string Lighter(Session s) { return null; }

        /// <summary>
        /// Why the save size refuses this, or null when there is nothing to say
        /// or when it is allowed.
        /// </summary>
        public string Limit(Session s)
        {
            // Only shared text and a chosen sign are held to the save limit; otherwise nothing is
            // said.
            if (!SignText.Shared() || !s.HasTarget) { return null; }
            long bytes; string why, lighter;
            Heavy(s, out _, out bytes, out _);
            // A negative byte count means the cost is not known, so no limit message is made for
            // it.
            if (bytes < 0 || SaveCost.Allowed(bytes, s.SaveBytes, s.AreaOthers, true, out why)) { return null; }
            lighter = Lighter(s);
            // The reason from SaveCost starts lower case; its first letter is raised to begin the
            // sentence, which assumes why is not empty.
            return char.ToUpper(why[0]) + why.Substring(1) + (lighter != null ? ". " + lighter : ".");
        }

        /// <summary>How many bytes putting this costs in the save.</summary>
        public long Bytes(Session s)
        {
            long bytes;
            Heavy(s, out _, out bytes, out _);
            return bytes;
        }

        /// <summary>Releases what this choice holds; by default nothing.</summary>
        public virtual void Dispose()
        {
        }

        /// <summary>Whether this choice is busy now.</summary>
        public virtual bool Busy { get { return false; } }

        /// <summary>
        /// Whether a cost or size is still being worked out; by default never.
        /// </summary>
        public virtual bool Calculating(Session s) { return false; }

        /// <summary>Whether the editor draws the size controls at all.</summary>
        public virtual bool Resizable { get { return true; } }

        /// <summary>Whether the drawing may be moved and sized.</summary>
        public virtual bool Movable(Session s) { return true; }

        /// <summary>What to say where the size controls are kept from working, or null.</summary>
        public virtual string FitHint(Session s) { return null; }

        /// <summary>Whether <paramref name="s"/> has a sign the editor may change at all.</summary>
        public static bool Ready(Session s)
        {
            return s.HasTarget && s.CanEdit;
        }

        /// <summary>The plain word for why the sign cannot be edited.</summary>
        public static string NotReady(Session s)
        {
            // A sign that is chosen but locked without a stated reason reads as "Locked".
            return s.HasTarget ? (s.Reason ?? "Locked") : "No sign";
        }
    }
}
