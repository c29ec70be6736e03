using CynoVex.Kit;
using SignLink.Pictures;
using SignLink.Signs;
using UnityEngine;

namespace SignLink.UI.Sources
{
    /// <summary>What the sheet does with what a source holds: how it is drawn, sized, centred,
    /// costed and put on the sign.</summary>
    internal abstract class Source
    {
        protected static readonly string[] AllArrows = { "↑ ↓ ← →" };
        protected static readonly string[] UpDown = { "↑ ↓" };
        /// <summary>The width of the summary's left column.</summary>
        private const float SummaryLabelW = 140f;

        /// <summary>Its own name for the sheet's tabs.</summary>
        public abstract string Title { get; }
        /// <summary>The kind of recipe a stored copy is read back into.</summary>
        public abstract SignRecipe.Kinds Kind { get; }

        /// <summary>Reads a recipe into the selection; false when this kind cannot hold it.</summary>
        public abstract bool Load(SignRecipe r, Choice into, Session s);
        /// <summary>Draws the kind's own tab.</summary>
        public abstract void Draw(Session s, SignLinkWindow w, float now);
        /// <summary>What the size fields work with, and whether there is one at all.</summary>
        public abstract bool Size(Session s, out Vector2 metres);
        /// <summary>Why it cannot be put yet; null when it can.</summary>
        public abstract string Problem(Session s);
        /// <summary>The shared size rows, where the kind keeps them.</summary>
        public virtual void DrawSize(Session s, SignLinkWindow w) { }
        /// <summary>Whether the size of what the kind holds differs from the recipe's.</summary>
        public virtual bool SizeDiffers(Session s, SignRecipe r) { return false; }
        /// <summary>Copies the size a recipe carries onto what the kind holds.</summary>
        public virtual void SizeAs(Session s, SignRecipe r) { }
        /// <summary>Where the kind is centred on the sign.</summary>
        public virtual bool Centre(Session s, out double x, out double y) { x = y = 0; return true; }
        /// <summary>The middle where the kind sits, still or moved by the fit.</summary>
        public virtual bool Middle(Session s, Fit fit, bool still, out double x, out double y)
        {
            // A centre that cannot be worked out is taken as 0,0 and still moved by the fit. The
            // return value reports only whether the centre was known.
            bool known = Centre(s, out x, out y);
            if (!known) x = y = 0;
            if (still) return known;
            fit.Centre(x, y, out x, out y);
            return known;
        }
        /// <summary>The size value the sheet shows.</summary>
        public virtual double ShownScale(Session s) { return s.Chosen.Fit.Scale; }
        /// <summary>What is held, drawn as it would be put on the sign.</summary>
        public virtual PreviewContent Preview(Session s) { return null; }
        /// <summary>How the kind names itself in warnings.</summary>
        public virtual string What(Session s) { return Lang.T("This"); }
        /// <summary>The advice that makes it lighter, or null when there is none.</summary>
        public virtual string Lighter(Session s) { return null; }

        /// <summary>The multiplayer limit it passes, as the player reads it; null when it fits.</summary>
        public string Limit(Session s)
        {
            // There is no limit to pass when signs are not shared, or when no sign is chosen to
            // weigh against.
            if (!SignText.Shared() || !s.HasTarget) return null;
            long bytes, largest;
            Heavy(s, out bytes, out largest);
            string why;
            // A negative size counts as nothing to check. The sign's own save bytes and the area's
            // other signs are weighed together with this one.
            if (bytes < 0 || SaveCost.Allowed(bytes, s.SaveBytes, s.AreaOthers, true, out why)) return null;
            string lighter = Lighter(s);
            // This relies on a refusal always carrying a reason of at least one character, because
            // its first letter is read and raised.
            string said = char.ToUpper(why[0]).ToString() + why.Substring(1);
            if (lighter == null) return Lang.F("{0}.", said);
            return Lang.F("{0}. {1}", said, lighter);
        }
        /// <summary>What what the kind holds costs to save.</summary>
        public long Bytes(Session s)
        {
            long bytes, largest;
            Heavy(s, out bytes, out largest);
            return bytes;
        }

        /// <summary>Whether it can be put now: a sign chosen that may be edited.</summary>
        public static bool Ready(Session s) { return s.HasTarget && s.CanEdit; }
        /// <summary>Why it cannot be put now.</summary>
        public static string NotReady(Session s)
        {
            // With a sign chosen, the session's own reason is shown, or "Locked" when it gives
            // none.
            if (s.HasTarget) return s.Reason ?? Lang.T("Locked");
            return Lang.T("Select a sign first");
        }
        /// <summary>Opens and closes the browser; true when it was toggled.</summary>
        protected static bool ListButton(bool browsing, bool picked, string browseText)
        {
            // While the list is open, the button can only close it once something has been picked.
            GUI.enabled = picked || !browsing;
            bool toggled = Widgets.Toggle(browsing, browsing ? Lang.T("Hide list") : browseText,
                Theme.Tab, Widgets.W(170));
            GUI.enabled = true;
            // The toggle returns a changed state only on the frame it was clicked.
            return toggled != browsing;
        }
        /// <summary>The multiplayer rows: the limit and the download time.</summary>
        protected void CostRows(Session s, long bytes)
        {
            if (!SignText.Shared()) return;
            string over = Limit(s);
            // With no sign chosen, Limit is always null. The fallback checks against 307200 bytes
            // (300 × 1024) for one sign instead.
            if (over == null && !s.HasTarget && bytes > SaveCost.SignLimit)
                over = Lang.F("{0} is over the {1} SignLink stores on one sign",
                    SaveCost.Label(bytes), SaveCost.Label(SaveCost.SignLimit));
            if (over != null) Row(Lang.T("Multiplayer"), over, Theme.Warn);
            else Row(Lang.T("Multiplayer"), Lang.T("fits the limits"), Theme.Good);
            // A negative or unknown size is left to DownloadSeconds and Level to grade.
            double download = SaveCost.DownloadSeconds(bytes);
            int level = SaveCost.Level(download);
            Row(Lang.T("Arriving"),
                download < 0.05 ? Lang.T("under 0.1 s download") : Lang.F("{0:0.#} s download", download),
                level == 2 ? Theme.Warn : level == 1 ? Theme.Notice : Theme.Good);
        }
        /// <summary>A summary row with its value on the same column.</summary>
        protected static void Row(string label, string value, GUIStyle style = null)
        {
            // The value column is the content width less 150 and 30, beside a label column 140
            // wide.
            Widgets.Field(label, value, style, Widgets.ContentWidth - 150f - 30f, SummaryLabelW);
        }

        /// <summary>Whether the kind is busy with work of its own.</summary>
        public virtual bool Busy { get { return false; } }

        public virtual void Tick(Session s, float now) { }
        public virtual void OnOpen() { }
        /// <summary>Undoes or redoes one step of the kind, where it keeps steps; true when it did.</summary>
        public virtual bool Step(Session s, int dir) { return false; }
        public virtual bool Fold(Session s, bool open) { return false; }
        /// <summary>Shuts whatever a tab holds open, such as the preview.</summary>
        public virtual void OnClose() { }
        /// <summary>
        /// By default, leaving a tab shuts it the same way closing does.
        /// </summary>
        public virtual void OnLeave() { OnClose(); }
        public virtual void Dispose() { }

        /// <summary>What it costs to save, and the largest part of it; true when it is heavy.</summary>
        public abstract bool Heavy(Session s, out long saveBytes, out long largest);
        /// <summary>Whether closing the sheet would throw away an edit.</summary>
        public virtual bool Reverts(Session s) { return false; }
        /// <summary>Gives what the kind holds back to what made it.</summary>
        public virtual void Revert(Session s) { }
        /// <summary>Puts what the kind holds on the sign.</summary>
        public abstract void Act(Session s, SignLinkWindow w, Verb v);
        public virtual bool Calculating(Session s) { return false; }
        public virtual bool Resizable { get { return true; } }
        public virtual bool Movable(Session s) { return true; }
        public virtual string FitHint(Session s) { return null; }
    }
}
