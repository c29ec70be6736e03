using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SignLink.Signs;
using UnityEngine;

namespace SignLink.Pictures
{
    /// <summary>
    /// Encodes a picture off the main thread, so the game does not stall while it runs. The worker
    /// does the encoding; placing the picture into the sign runs afterwards on the main thread.
    /// </summary>
    sealed class ImportJob
    {
        /// <summary>
        /// This is volatile because the worker reads it through the cancelled callback while the
        /// main thread sets it.
        /// </summary>
        volatile bool cancel;

        public bool Busy { get; private set; }

        /// <summary>Lets the running import quit at its next check.</summary>
        public void Cancel()
        {
            // A cancel asked for while idle is ignored, because each Start resets the flag anyway.
            if (Busy)
            {
                cancel = true;
            }
        }

        /// <summary>Reports a finished, stopped or failed import: one line for the player, on the main thread.</summary>
        public Action<string> Say = _ => { };

        /// <summary>Imports a picture file into a sign; nothing happens while another import runs. A still picture is read and decoded here, a GIF on the worker.</summary>
        public void Start(Sign target, string file, PictureOptions options, Action<Sign> done = null)
        {
            if (Busy)
            {
                return;
            }
            try
            {
                var o = options.Clone(); // the worker's own copy of the options
                // A still picture is read and decoded before Busy is set, so a bad file fails
                // right here. A GIF is read on the worker.
                bool gif = PictureImporter.IsGifFile(file);
                byte[] bytes = gif ? null : File.ReadAllBytes(file);
                int w = 0, h = 0;
                byte[] rgba = gif ? null : PictureImporter.Decode(bytes, out w, out h);
                // Busy is set only once nothing more can throw before the work is queued, so a
                // failure here never leaves the job stuck busy.
                Busy = true;
                cancel = false;
                ThreadPool.QueueUserWorkItem(delegate (object _)
                {
                    try
                    {
                        // The stamp is taken before the bytes are read, so the key stays with the
                        // file as it was read.
                        string stamp = gif ? PictureImporter.Stamp(file) : null;  // tells a re-saved file from the one the animation was made from
                        if (gif)
                        {
                            bytes = File.ReadAllBytes(file);
                        }
                        EncodedPicture pic = gif
                            ? PictureImporter.EncodeGif(bytes, o, () => cancel, target)
                            : PictureImporter.Encode(rgba, w, h, o);
                        pic.Name = PictureImporter.Relative(file);
                        if (pic.Screen != null)
                        {
                            pic.Screen.Key = PictureImporter.ScreenKey(stamp, pic.Screen.W);
                        }
                        // The result is posted to the main thread, because placing touches Unity
                        // objects. Busy stays set until Finish or Fail runs there.
                        MainThread.Post(delegate { Finish(target, pic, o, done); });
                    }
                    catch (Exception e)
                    {
                        MainThread.Post(delegate { Fail(e); });
                    }
                });
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        /// <summary>Imports a picture whose pixels are already decoded.</summary>
        /// <param name="file">The picture's full path; its name relative to the images folder is stored with the picture.</param>
        /// <param name="rgba">The picture's RGBA pixels, possibly a reduced copy of the source.</param>
        /// <param name="srcW">The source image's width.</param>
        /// <param name="srcH">The source image's height.</param>
        public void Start(Sign target, string file, byte[] rgba, int w, int h, int srcW, int srcH, PictureOptions options, Action<Sign> done = null)
        {
            if (Busy)
            {
                return;
            }
            PictureOptions o = options.Clone();
            Busy = true;
            cancel = false;
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    EncodedPicture pic = PictureImporter.Encode(rgba, w, h, srcW, srcH, o);
                    pic.Name = PictureImporter.Relative(file);
                    MainThread.Post(delegate { Finish(target, pic, o, done); });
                }
                catch (Exception e)
                {
                    MainThread.Post(delegate { Fail(e); });
                }
            });
        }

        /// <summary>A GIF's animation for an already encoded still: the worker reads the file and its stamp, decodes the frames when the screens have room, and places the still with them; otherwise the still carries the reason.</summary>
        public void StartScreen(Sign target, string file, EncodedPicture still, PictureOptions options, Action<Sign> done = null)
        {
            if (Busy)
            {
                return;
            }
            try
            {
                var o = options.Clone();  // the worker's own copy of the options
                Busy = true;
                cancel = false;
                ThreadPool.QueueUserWorkItem(delegate(object _)
                {
                    try
                    {
                        string stamp = PictureImporter.Stamp(file);
                        byte[] bytes = File.ReadAllBytes(file);
                        int planW = still.Plan.W;
                        // The plan width is fixed by the still that is already encoded, so the
                        // screen matches the grid it plays over.
                        string why = PictureImporter.ScreenNote(bytes, (gw, gh) => planW, target);
                        ScreenFrames screen = why == null ? PictureImporter.GifScreen(bytes, (gw, gh) => planW, () => cancel) : null;
                        if (screen != null)
                        {
                            screen.Key = PictureImporter.ScreenKey(stamp, screen.W);
                        }
                        EncodedPicture pic = still.With(screen);
                        if (why != null)
                        {
                            pic.Note = why;
                        }
                        MainThread.Post(delegate { Finish(target, pic, o, done); });
                    }
                    catch (Exception e)
                    {
                        MainThread.Post(delegate { Fail(e); });
                    }
                });
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        /// <summary>Places an already encoded picture, on the main thread.</summary>
        public void Place(Sign target, EncodedPicture pic, PictureOptions options, Action<Sign> done = null)
        {
            if (Busy)
            {
                return;
            }
            Busy = true;
            cancel = false;
            // This runs on the caller's thread with no worker. It sets Busy only so that Finish
            // and Fail clear it the same way they do for a real import.
            Finish(target, pic, options.Clone(), done);
        }

        void Finish(Sign target, EncodedPicture pic, PictureOptions o, Action<Sign> done)
        {
            try
            {
                var clock = Stopwatch.StartNew();
                // Place clears pic.Screen, so the summary, which may depend on it, has to be read
                // first.
                string summary = pic.Summary;  // taken before placing, which clears the frames
                System.Collections.Generic.List<Sign> placed = PictureImporter.Place(target, pic, o);
                string look, message;
                {
                    var fit = o.FitFor(pic.Plan);
                    look = fit.Describe(o.Glow ? GlowMode.Glowing : GlowMode.AsMade);
                    message = SignRecipe.Clean(pic.Name) + " is on the sign" + look + (placed.Count > 1 ? $" over {placed.Count} signs" : "")
                        + $" ({SaveCost.Label(pic.SaveBytes)} in the world save; encoded in {pic.Ms / 1000.0:0.0} s, placed in {clock.Elapsed.TotalSeconds:0.0} s)" + pic.Note + ".";
                }
                Plugin.Log.LogInfo($"picture placed: {summary}{look}; grid {pic.GridMs:0} ms, encoded in {pic.Ms / 1000.0:0.0} s, placed in {clock.Elapsed.TotalSeconds:0.0} s ({placed.Count} signs)");
                // Busy is cleared before Say and done, so a callback can start the next import
                // straight away.
                Busy = false;
                Say(message);
                if (done != null)
                {
                    // placed[0] is the sign the picture starts on, the one the mark and the
                    // animation go on.
                    done(placed[0]);
                }
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        void Fail(Exception e)
        {
            Busy = false;
            // A stop by the player gives a short message and no warning log.
            if (e is OperationCanceledException)
            {
                Say("the import was stopped.");
                return;
            }
            Plugin.Log.LogWarning($"picture: {e}");
            Say("error: " + e.Message);
        }
    }
}
