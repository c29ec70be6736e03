using System;
using System.Linq;
using CynoVex.Kit;
using SignLink.Pictures;
using SignLink.Signs;
using SignLink.UI.Sources;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using static SignLink.Plugin;

namespace SignLink.UI;

/// <summary>
///     Shared by the tabs: the distance line of the target sign.
/// </summary>
internal static class SignWords
{
    public static string Distance(Sign s)
    {
        var player = Player.m_localPlayer;

        // Empty when there is no local player or no sign.
        if (!player || !s) return "";

        return Lang.F("{0:0} m away", Vector3.Distance(player.transform.position, s.transform.position));
    }
}

/// <summary>
///     A labelling whose shown names track the game language (rebuilt on a
///     switch).
/// </summary>
internal sealed class ChoiceNames
{
    private readonly string[] english;
    private string[] shown;
    private string shownFor, context;

    public ChoiceNames(params string[] english) => this.english = english;

    /// <summary>
    ///     An inner vocabulary kept apart from the same English words by a
    ///     context, for the translators.
    /// </summary>
    public static ChoiceNames In(string context, string[] english) => new ChoiceNames(english) { context = context };

    public int Length => english.Length;

    public string[] Shown
    {
        get
        {
            var now = Lang.Current;

            // Rebuilt on the first read and whenever the game language differs from the one the
            // names were made for.
            if (shown == null || shownFor != now)
            {
                shown = new string[english.Length];

                for (var i = 0; i < english.Length; i++)
                    shown[i] = context != null ? Lang.C(context, english[i]) : Lang.T(english[i]);

                shownFor = now;
            }

            return shown;
        }
    }
}

/// <summary>
///     The size rows: a percentage of the natural size, kept in step with
///     the fit's scale.
/// </summary>
internal sealed class SizeRows
{
    private readonly string key;
    private float pct = 100f, seenPct = 100f;

    public SizeRows(string key) => this.key = key;

    public void Draw(Session s, Vector2 naturalM, bool movable, string hint, Func<double, double> scale = null)
    {
        // The fit has a say when it changed from elsewhere.
        var sync = Event.current.type == EventType.Layout;
        var fit = (float)(s.Chosen.Fit.Scale * 100);

        // Only on Layout, and only when the fit's scale moved away from the last value written
        // here. Then the rows take it up: a Scale of 1.5 shows as 150.
        if (sync && Math.Abs(fit - seenPct) > 0.001f) pct = seenPct = fit;

        var was = GUI.enabled;

        using (Widgets.Vertical(Theme.Section))
        {
            GUI.enabled = was && movable;
            pct = Widgets.SizeRows(key, pct, naturalM, scale);
            GUI.enabled = was;
        }

        if (hint != null) Widgets.Hint(hint);

        if (sync)
        {
            s.Chosen.Fit.Scale = pct / 100.0;
            seenPct = pct;
        }
    }
}

/// <summary>
///     Which source the content tab shows: while not editing, the one last
///     left is kept and reopened when the choice changes.
/// </summary>
internal sealed class SourceFollow
{
    // The choice the offset was read for: follow compares rather than told.
    private object shownFor;

    public int OwnAt { get; private set; }

    public void Leaving(bool editing, int at)
    {
        if (!editing) OwnAt = at;
    }

    /// <returns>The offset to open on.</returns>
    public int Follow(object chosen, bool editing, int at)
    {
        // If the choice is the same as before, the offset is only recorded, and only when not
        // editing. If the choice is new, the tab goes back to the offset last left outside
        // editing, while an edit keeps the current one.
        if (ReferenceEquals(chosen, shownFor))
        {
            if (!editing) OwnAt = at;

            return at;
        }

        shownFor = chosen;
        return editing ? at : OwnAt;
    }
}

/// <summary>
///     A page of the window.
/// </summary>
internal abstract class Tab
{
    protected readonly SignLinkWindow Window;

    protected Tab(SignLinkWindow window)
    {
        Window = window;
    }

    public abstract string Title { get; }

    /// <summary>
    ///     Tabs tagged here work on the sign the player targets.
    /// </summary>
    public virtual bool UsesTarget => false;

    public virtual void OnOpen() { }

    public virtual void OnClose() { }

    public virtual void OnDestroy() { }

    public abstract void Body();

    public virtual void Pinned() { }

    public virtual void Footer() { }
    
    public virtual bool HasFooter => false;
}

/// <summary>
///     The content tab: Art, Picture or Text.
/// </summary>
internal sealed class ContentTab : Tab
{
    private readonly Source[] sources;
    private string[] names;
    private string namesIn;
    private int at;

    private KeyCode arrowHeld = KeyCode.None;
    private float arrowAt;
    /// <summary>
    ///     True while any source is busy.
    /// </summary>
    public static bool SourcesBusy;

    public ContentTab(SignLinkWindow w) : base(w)
    {
        sources = [new ArtSource(), new PictureSource(), new TextSource()];

        // A recipe is loaded into the source of its kind, which is then shown.
        w.Session.LoadInto = (r, into) =>
        {
            for (var i = 0; i < sources.Length; i++)
            {
                if (sources[i].Kind != r.Kind) continue;
                // A source that refuses the recipe ends the search with false, and the shown
                // source stays as it was.
                if (!sources[i].Load(r, into, w.Session)) return false;

                // The old offset is recorded before the switch, so following can return to it
                // later.
                follow.Leaving(w.Session.Editing, at);

                // Only a source actually being left gets OnLeave; loading into the shown source
                // does not call it.
                if (at != i) sources[at].OnLeave();

                at = i;
                return true;
            }

            return false;
        };
    }

    public override string Title => Lang.T("2 Content");
    public override bool UsesTarget => true;

    public override void OnOpen()
    {
        foreach (var s in sources) s.OnOpen();
    }

    public override void OnClose()
    {
        foreach (var s in sources) s.OnClose();
    }

    public Source Current => sources[at];

    public void Keys(Session s)
    {
        // While typing, console, chat or an unready session has the keys, any held arrow is
        // dropped so it cannot repeat afterwards.
        if (GUIUtility.keyboardControl != 0 || Console.IsVisible() ||
            (Chat.instance && Chat.instance.HasFocus()) ||
            !Source.Ready(s))
        {
            arrowHeld = KeyCode.None;
            return;
        }

        if (Input.GetKeyDown(KeyCode.LeftArrow)) Current.Fold(s, false);
        else if (Input.GetKeyDown(KeyCode.RightArrow)) Current.Fold(s, true);

        var pressed = Input.GetKeyDown(KeyCode.UpArrow) ? KeyCode.UpArrow :
            Input.GetKeyDown(KeyCode.DownArrow) ? KeyCode.DownArrow : KeyCode.None;

        if (pressed != KeyCode.None)
        {
            arrowHeld = pressed;
            // The first repeat comes after 0.4 s and the next ones every 0.12 s. Holding Up for 1
            // s gives steps at 0, 0.4, 0.52, 0.64, 0.76, 0.88 and 1.0 s, 7 in all.
            arrowAt = Time.unscaledTime + 0.4f;
        }
        else if (arrowHeld != KeyCode.None && Input.GetKey(arrowHeld) && Time.unscaledTime >= arrowAt)
        {
            pressed = arrowHeld;
            arrowAt = Time.unscaledTime + 0.12f;
        }
        else if (arrowHeld != KeyCode.None && !Input.GetKey(arrowHeld)) arrowHeld = KeyCode.None;

        if (pressed != KeyCode.None) Current.Step(s, pressed == KeyCode.UpArrow ? -1 : 1);
    }

    public override void Pinned()
    {
        var s = Window.Session;

        var lang = Lang.Current;

        if (names == null || lang != namesIn)
        {
            names = Array.ConvertAll(sources, x => Lang.T(x.Title));
            namesIn = lang;
        }

        var pick = Widgets.Toolbar(at, names, Theme.Tab, Widgets.W(Widgets.ContentWidth - 30));

        // The switch is handed to Window.Later, so the current draw pass finishes on the old
        // source.
        if (pick != at)
            Window.Later(() =>
            {
                Current.OnLeave();
                at = pick;

                // The recipe is cleared on a switch. The held light carries over only when editing
                // and the new source is of the held recipe's kind.
                s.Chosen.Recipe = SignRecipe.None;
                s.Chosen.Light = s.Editing && sources[pick].Kind == s.Held.Recipe.Kind
                    ? Change.LightOf(s.Held)
                    : GlowMode.None;

                Window.ScrollToTop();
            });
    }

    public override void OnDestroy()
    {
        foreach (var s in sources) s.Dispose();
    }

    public override void Body()
    {
        var s = Window.Session;

        // Follow and Tick run only on Layout, so every later pass of the same event draws the same
        // source with the same state.
        if (Event.current.type == EventType.Layout)
        {
            Follow(s);
            Current.Tick(s, Time.unscaledTime);
        }

        Current.Draw(s, Window, Time.unscaledTime);
    }

    // Which source is shown as the choice changes.
    private readonly SourceFollow follow = new SourceFollow();

    public void Follow(Session s)
    {
        // Refreshed on every Layout, so readers of SourcesBusy see this frame's state.
        SourcesBusy = Array.Exists(sources, x => x.Busy);

        var at = follow.Follow(s.Chosen, s.Editing, this.at);

        if (at == this.at) return;

        Current.OnLeave();
        this.at = at;
    }

    public override bool HasFooter => true;

    public override void Footer()
    {
        var s = Window.Session;
        var src = Current;
        var v = s.Verb;

        var hasTarget = s.HasTarget;
        var contentVerb = v is Verb.Place or Verb.Put or Verb.Update;

        // Without a target there is no problem to show. For content verbs the first non-null wins,
        // in order: the source's problem, its limit, then the session's reason.
        string problem = !hasTarget ? null :
            contentVerb ? src.Problem(s) ?? src.Limit(s) ?? s.Reason : s.Reason;

        GUI.enabled = hasTarget && problem == null;

        // Always shown: Next, or why it cannot be pressed yet.
        const float nextMin = 36;

        var next = !hasTarget ? Lang.T("Select a sign first") :
            problem != null && src.Calculating(s) ? Lang.T("Calculating ...") : Lang.T("Next ▸");

        if (Widgets.NextButton(next, nextMin))
            Window.Later(() => Window.ShowTab(Lang.T("3 Place")));

        GUI.enabled = true;

        AreaMeter.Draw(s, Change.AreaBytes(v, src.Bytes(s)), true);

        if (hasTarget && problem != null) Widgets.Hint(problem);
        else if (hasTarget && Plugin.Preview.Showing) Widgets.Hint(Lang.T("Preview: only you"));
    }

    #region Verbs

    /// <summary>
    ///     The verb's name for the sign change in its own words: only what
    ///     differs is named.
    /// </summary>
    private static string VerbLabel(Session s, Verb v)
    {
        var fit = s.Chosen.Fit;

        // Tilt and turn count as changed above 0.05. DeltaAngle handles the wrap, so 359.98
        // against 0.01 differs by 0.03 and is unchanged.
        var signChanged = Math.Abs(fit.Tilt - s.SignTilt) > 0.05 ||
                          Math.Abs(Mathf.DeltaAngle((float)fit.Turn, s.SignTurn)) > 0.05;

        var contentChanged = v is Verb.Place or Verb.Put or Verb.Update ||
                             Change.SizeChanged(s.Held, s.Chosen) ||
                             Change.PlaceChanged(s.Held, s.Chosen) ||
                             Change.LightChanged(s.Held, s.Chosen);

        if (signChanged && contentChanged) return Lang.T("Update sign and content");
        if (contentChanged) return Lang.T("Update content");
        return Lang.T("Update sign");
    }

    // Read on Layout so the passes of one input event see the same verb
    // and problem.
    private static Verb heldVerb;
    private static bool heldHas;
    private static bool heldRead;
    private static bool heldSrcBusy, heldBusy;
    private static string heldProblem, heldPose, heldReason;

    private static string poseKey, poseWhy;
    private static float poseAt;

    /// <summary>
    ///     True when the pose is refused only for a missing support or for a
    ///     reason the player can clear.
    /// </summary>
    internal static bool PoseUnheld;

    /// <summary>
    ///     One button for the current verb, wired to the active source and
    ///     labelled in its own words.
    /// </summary>
    public static void DrawVerbButton(SignLinkWindow w, Source src, Confirm confirm)
    {
        var s = w.Session;

        // The first call ever reads too, so passes before any Layout do not see empty values.
        if (Event.current.type == EventType.Layout || !heldRead)
        {
            heldVerb = s.Verb;
            heldHas = s.HasTarget;

            heldProblem = src.Problem(s) ?? src.Limit(s) ?? s.Reason;

            heldPose = PoseProblem(s);
            heldReason = s.Reason;
            heldSrcBusy = src.Busy;
            heldBusy = w.Busy || SourcesBusy;
            heldRead = true;
        }

        var v = heldVerb;
        var problem = heldProblem;
        var poseProb = heldPose;

        // The content the sign would end the verb with, its pose included.
        var placing = s.Chosen.Recipe + "|" + s.Chosen.Fit.Describe(s.Chosen.Light);

        if (!heldHas)
        {
            Grey(Lang.T("Select a sign first"), null);
        }
        else if (v == Verb.None)
        {
            // With nothing chosen, no hint is shown under the grey button.
            Grey(Lang.T("As it is"), s.Chosen.Recipe.Kind == SignRecipe.Kinds.None ? null : problem);
        }
        else if (v is Verb.Apply or Verb.Refit)
        {
            GUI.enabled = heldReason == null && poseProb == null && !heldBusy;
            var label = VerbLabel(s, v);

            if (Widgets.NextButton(heldBusy ? Lang.T("Working ...") : label, 36))
            {
                w.CloseAfterPut();
                Perform(w, src, v);
            }

            GUI.enabled = true;
            if (heldReason != null) Widgets.Hint(heldReason);
            else if (poseProb != null) GUILayout.Label(poseProb, Theme.Warn);
        }
        else if (!heldSrcBusy && confirm.Armed(placing))
        {
            if (confirm.Ask(w, Lang.T("Put it on anyway"), problem))
            {
                if (confirm.KeepsOpen) w.KeepOpen();
                else w.CloseAfterPut();

                src.Act(s, w, v);
            }
        }
        else
        {
            var running = heldSrcBusy || heldBusy;

            GUI.enabled = problem == null && poseProb == null && !running;

            var waiting = (problem != null || running) && src.Calculating(s);

            Stuck(waiting, problem);

            if (Widgets.NextButton(waiting ? Lang.T("Calculating ...") :
                running ? Lang.T("Working ...") : VerbLabel(s, v), 36))
            {
                // A heavy change asks first.
                if (src.Heavy(s, out var saveBytes, out var largest))
                    confirm.Arm(w, placing, src.What(s), saveBytes, largest, src.Lighter(s), false);
                else
                {
                    w.CloseAfterPut();

                    src.Act(s, w, v);
                }
            }

            GUI.enabled = true;

            if (problem != null && !running) Widgets.Hint(problem);
            else if (poseProb != null) GUILayout.Label(poseProb, Theme.Warn);
        }
    }

    /// <summary>
    ///     Why the sign cannot take the chosen tilt and turn, or null when
    ///     it can or neither was changed.
    /// </summary>
    internal static string PoseProblem(Session s)
    {
        // Reset on every call, so a stale flag from an earlier target never survives.
        PoseUnheld = false;

        if (!s.HasTarget) return null;

        // A missing support is reported before the pose is compared at all, even when tilt and
        // turn are unchanged.
        var named = SignMove.AnyUnheld ? SignMove.Unheld(s.First) : null;

        if (named != null)
        {
            PoseUnheld = true;
            return Lang.F("No support: {0}", named);
        }

        var fit = s.Chosen.Fit;
        // If neither tilt nor turn moved, nothing is checked.
        if (Math.Abs(fit.Tilt - s.SignTilt) <= 0.05 && Math.Abs(Mathf.DeltaAngle((float)fit.Turn, s.SignTurn)) <= 0.05)
            return null;

        var target = s.Target;
        if (!target) return null;

        // The answer is kept while the fit and the target's place are the
        // same; a refusal is asked again after a second.
        var key = string.Format("{0}|{1}|{2}|{3}|{4}|{5}", SignFinder.Id(target), fit.Tilt, fit.Turn, fit.Edge,
            target.transform.position.ToString("F4"), target.transform.rotation.ToString("F5"));

        if (key == poseKey && (poseWhy == null || Time.unscaledTime - poseAt < 1f))
        {
            PoseUnheld = poseWeak;
            return poseWhy;
        }

        poseKey = key;
        poseAt = Time.unscaledTime;

        try
        {
            // A refusal comes as an exception. Its message is both shown and used to judge whether
            // the player can clear it.
            SignPose.Check(target, (float)fit.Tilt, (float)fit.Turn, 0, fit.Edge);
            poseWhy = null;
            poseWeak = false;
        }
        catch (Exception e)
        {
            poseWhy = Lang.F("The sign cannot take this pose: {0}.", e.Message);
            poseWeak = SignMove.WeakReason(e.Message);
        }
        PoseUnheld = poseWeak;

        return poseWhy;
    }

    // Said once, in the log, when the button has said Calculating for 20 s.
    private static float calculatingSince = -1;
    private static bool calculatingSaid;

    private static void Stuck(bool calculating, string problem)
    {
        // Only Repaint is timed, so the several passes of one event do not each count.
        if (Event.current.type != EventType.Repaint) return;

        var now = Time.unscaledTime;

        if (!calculating)
        {
            calculatingSince = -1;
            calculatingSaid = false;
            return;
        }

        if (calculatingSince < 0) calculatingSince = now;
        if (calculatingSaid || now - calculatingSince < 20) return;

        calculatingSaid = true;
        Plugin.Log.LogWarning("the button has said Calculating for 20 s: " + (problem ?? "a press waits for its count"));
    }

    // Whether the last refusal is one the player can clear.
    private static bool poseWeak;

    private static void Grey(string label, string hint)
    {
        GUI.enabled = false;
        Widgets.Button(label, Theme.Button, Widgets.Wide(36));
        GUI.enabled = true;

        if (hint != null) Widgets.Hint(hint);
    }

    /// <summary>
    ///     Applies the verb: content verbs go to the source, the rest refit
    ///     the targeted sign in place.
    /// </summary>
    public static void Perform(SignLinkWindow w, Source src, Verb v)
    {
        var s = w.Session;

        // A refit of Art goes through the source as an Update, not through SignFit.
        if (v == Verb.Place || v == Verb.Put ||
            v == Verb.Update ||
            (v == Verb.Refit && s.Chosen.Recipe.Kind == SignRecipe.Kinds.Art))
        {
            src.Act(s, w, v == Verb.Refit ? Verb.Update : v);
            return;
        }

        // The picks captured now, before the refit runs.
        var chosenFit = s.Chosen.Fit;
        var chosenLight = s.Chosen.Light;

        // The recipe the refitted sign is marked with.
        var refitTo = v == Verb.Refit ? s.Chosen.Recipe.Copy() : s.Held.Recipe.Kind != SignRecipe.Kinds.None
            ? s.Held.Recipe.Copy()
            : null;

        var host = s.Target;

        // Compared against the realized tilt afterwards, with the same 0.05 tolerance.
        var wasTipped = Math.Abs(s.Held.Fit.Tilt) >= 0.05;

        w.Act(() =>
        {
            var refits = SignFit.Refit(host, chosenFit, chosenLight, out var realized);

            if (refitTo != null && refits.Count > 0)
            {
                // A picture stores light as a glow flag and art stores the mode. GlowMode.None
                // keeps the recipe's own.
                if (refitTo.Kind == SignRecipe.Kinds.Picture && chosenLight != GlowMode.None)
                    refitTo.Glow = chosenLight == GlowMode.Glowing;

                if (refitTo.Kind == SignRecipe.Kinds.Art && chosenLight != GlowMode.None)
                    refitTo.Light = chosenLight;

                // Only the first refitted sign gets the mark.
                SignMarks.SetSource(refits[0], refitTo.ToString());
            }

            s.Chosen.Fit = realized;

            if (refits.Count > 0) w.Select(refits[0], true);

            var described = realized.Describe(chosenLight);

            // A tipped sign set upright says so.
            if (wasTipped && Math.Abs(realized.Tilt) < 0.05)
                described = Lang.Comma + Lang.T("standing") + described;

            // The text is taken to begin with Lang.Comma, which is cut off. An empty description
            // reads as back as made.
            return described.Length > 0 ? Lang.F("now {0}.", described.Substring(Lang.Comma.Length)) :
                Lang.T("back as made.");
        });
    }

    #endregion
}
