using System.Collections.Generic;
using SignLink.Animation;
using SignLink.Pictures;
using UnityEngine;

namespace SignLink.Signs
{
    // The per-picture move and size, kept right in the picture's own save.
    internal static class SignFit
    {
        public static readonly int FitKey = "signlink_fit".GetStableHashCode();
        public static readonly int CentreKey = "signlink_centre".GetStableHashCode();
        public static readonly int OutKey = "signlink_fit_out".GetStableHashCode();          // wall-out shift
        public static readonly int FitLenKey = "signlink_fit_len".GetStableHashCode();      // text length when kept

        // Everything the sign keeps about its fit.
        public static Fit Read(Sign root, out double c0x, out double c0y, out bool known)
        {
            float tilt, turn;
            bool edge;
            SignPose.Read(root, out tilt, out turn, out edge);

            ZDO zdo = SignFinder.Zdo(root);

            Vector3 stored;
            float outPush;
            // Only a fit kept for this very text counts, so a changed text
            // falls back to as-made.
            bool has = Kept(zdo, out stored, out outPush);
            Vector3 placed = Fresh(zdo)
                ? zdo.GetVec3(CentreKey, Vector3.zero) : Vector3.zero;
            // An unset or unsound centre is no position.
            known = placed.z > 0.5f && Fit.SanePoint(placed.x, placed.y);
            c0x = known ? placed.x : 0;
            c0y = known ? placed.y : 0;

            // Scale, Right and Up come from the x, y and z of the one vector under FitKey; Out
            // lives in its own float key.
            Fit f = has
                ? new Fit
                {
                    Scale = stored.x,
                    Right = stored.y,

                    // a spread written earlier reads as itself; one from
                    // before it reads the height back from the push.
                    Up = stored.z,
                    Out = float.IsNaN(outPush) ? 0 : outPush
                }
                : Fit.AsMade;
            // NaN is the default from Kept when no out value was saved, so this branch runs only
            // for fits kept before OutKey existed. For a 30 degree tilt and a stored push of 2, Up
            // becomes about 1.73 and Out -1.
            if (has && float.IsNaN(outPush))
            {
                // A fit kept before the spread was stored: split the push
                // the way it was first laid, along the title's own lean.
                double a = tilt * System.Math.PI / 180.0;
                f.Up = stored.z * System.Math.Cos(a);
                f.Out = -stored.z * System.Math.Sin(a);
            }

            // The pose always comes from the sign itself.
            f.Turn = turn;
            f.Tilt = tilt;
            f.Edge = edge;
            return f;
        }

        // Keeps the fit on this picture, together with the text length it
        // was kept for.
        private static void Write(Sign root, Fit f, double c0x, double c0y, bool known)
        {
            ZDO zdo = SignFinder.Zdo(root);
            if (zdo == null)
            {
                return;
            }
            // Ownership is claimed before the sets so this client may write the ZDO.
            root.m_nview.ClaimOwnership();
            zdo.Set(FitKey, new Vector3((float)f.Scale, (float)f.Right, (float)f.Up));
            zdo.Set(OutKey, (float)f.Out);
            zdo.Set(CentreKey, known ? new Vector3((float)c0x, (float)c0y, 1) : Vector3.zero);
            // The length is taken after the text is placed, so Fresh matches it only until the
            // wall text changes length; an edit that keeps the length still counts as fresh.
            zdo.Set(FitLenKey, zdo.GetString(ZDOVars.s_text).Length);
        }

        public static bool Stored(Sign root)
        {
            return Kept(SignFinder.Zdo(root), out _, out _);
        }

        private static bool Kept(ZDO zdo, out Vector3 f, out float o)
        {
            f = Vector3.zero;
            o = float.NaN;
            if (!Fresh(zdo))
            {
                return false;
            }
            f = zdo.GetVec3(FitKey, Vector3.zero);
            o = zdo.GetFloat(OutKey, float.NaN);
            // A missing out value is checked as 0, so the NaN marker alone never makes a fit
            // unsound.
            return Fit.Sane(f.x, f.y, f.z, float.IsNaN(o) ? 0 : o);
        }

        private static bool Fresh(ZDO zdo)
        {
            if (zdo == null)
            {
                return false;
            }
            // A missing length (-1) counts as fresh, so a fit saved without FitLenKey is still
            // read.
            int kept = zdo.GetInt(FitLenKey, -1);
            return kept < 0 || kept == zdo.GetString(ZDOVars.s_text).Length;
        }

        // The fit this picture keeps.
        public static void Keep(Sign root, Fit f, double c0x, double c0y, bool known)
        {
            Write(root, f, c0x, c0y, known);
        }

        // Write a picture with one exact fit. A moving picture is stored
        // like any other.
        public static List<Sign> Put(Sign target, IList<string> texts,
            double c0x, double c0y, bool known, Fit fit, string name, float fps = 0, bool centred = false)
        {
            FitTexts.Result fitted = FitTexts.ForPut(texts, c0x, c0y, known, fit, centred);
            List<Sign> stack = Place(target, fitted.Texts, fps, name, fitted.Fit);
            // The fit is written on the first sign of the new stack, since that is where Read
            // looks for it afterwards.
            Write(stack[0], fitted.Fit, fitted.C0x, fitted.C0y, fitted.Known);
            return stack;
        }

        // Place the texts with the fit's pose as given and keep that fit
        // with a known centre at the origin.
        public static List<Sign> PutPlaced(Sign target, IList<string> texts,
            Fit fit, string name)
        {
            List<Sign> stack = SignPose.Set(target, (float)fit.Tilt, (float)fit.Turn,
                Shift(fit), fit.Edge, texts, name);
            Write(stack[0], fit, 0, 0, true);
            return stack;
        }

        // Re-fit a picture's own text to the size it is asked for. Reads the
        // kept fit to reuse its push and pose, re-draws at the new size, and
        // keeps the picture's name.
        public static List<Sign> Refit(Sign any, Fit to, GlowMode light, out Fit got)
        {
            List<Sign> stack = SignFinder.Stack(any);
            // Reading from the stack's first sign finds the fit wherever on the stack the call
            // started; an empty stack falls back to the given sign.
            Sign target = stack.Count > 0 ? stack[0] : any;
            Fit fit = Read(target, out double c0x, out double c0y, out bool known);
            string name = SignMarks.Name(target);
            // An animated picture is refitted from its saved frames, not from
            // the wall text.
            bool animated = StoredAnims.TryUnpack(StoredAnims.Blob(target),
                out string[] frames, out float fps);
            // A paused animation is put back paused after the re-place, which would otherwise
            // leave it moving.
            bool stopped = animated && StoredAnims.Still(SignFinder.Zdo(target));
            IList<string> source = animated ? (IList<string>)frames
                : SignBuilder.Content(target);
            FitTexts.Result refit = FitTexts.ForRefit(source, fit, c0x, c0y, known, to, light);
            // A frame rate of 0 makes Place take the still path.
            float fpsKept = animated ? fps : 0;
            List<Sign> made = Place(target, refit.Texts, fpsKept, name, refit.Fit);
            if (stopped)
            {
                Plugin.Stored.SetMoving(made[0], false);
            }
            Write(made[0], refit.Fit, refit.C0x, refit.C0y, refit.Known);
            got = refit.Fit;
            return made;
        }

        private static List<Sign> Place(Sign target, IList<string> texts,
            float fps, string name, Fit fit)
        {
            float tilt = (float)fit.Tilt;
            float turn = (float)fit.Turn;
            float shift = Shift(fit);
            // A zero or negative rate places the texts as plain still signs.
            if (fps <= 0)
            {
                return SignPose.Set(target, tilt, turn, shift, fit.Edge, texts, name);
            }
            // A moving picture is stored first, then posed from the first
            // sign of its new stack.
            if (texts != null)
            {
                // The pose is checked before storing, then applied by the final Set with null
                // texts so the stored frames are not overwritten.
                SignPose.Check(target, tilt, turn, shift, fit.Edge);
                Plugin.Stored.Store(target, texts, fps, name);
                List<Sign> stack = SignFinder.Stack(target);
                // Storing may rebuild the stack, so the pose goes on its new first sign.
                target = stack.Count > 0 ? stack[0] : target;
            }
            return SignPose.Set(target, tilt, turn, shift, fit.Edge, null, null);
        }

        // The fit itself carries the whole move; there is no extra shift.
        private static float Shift(Fit fit)
        {
            return 0;
        }
    }
}
