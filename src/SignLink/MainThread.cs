using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SignLink
{
    // Hops onto Unity's main thread: jobs queued from any thread run when Drain is called, which the
    // plugin does every frame.
    internal static class MainThread
    {
        // Where a thrown job is reported; the host points this at its log, the default is the
        // process console.
        public static Action<Exception> Report = e => Console.Error.WriteLine(e);

        private static readonly ConcurrentQueue<Action> Queue = new ConcurrentQueue<Action>();

        // Runs the queued jobs until the queue is empty. A job that throws goes to the report, not
        // the frame.
        public static void Drain()
        {
            // Jobs posted by a running job are taken in the same drain.
            while (Queue.TryDequeue(out Action job))
            {
                // One failing job does not stop the ones after it.
                try { job(); }
                catch (Exception e) { Report(e); }
            }
        }

        // A job to the frame, without waiting for it.
        public static void Post(Action job) => Queue.Enqueue(job);

        // Runs f on the main thread and hands back its result, waiting at most the given time. State
        // decides who owns the job: queued, running (the caller waits for it to finish), or timed out
        // (the queued job then does nothing).
        public static T Run<T>(Func<T> f, int timeoutMs = 15000)
        {
            // Called from the main thread itself, this waits out the whole timeout, since Drain
            // cannot run meanwhile.
            T result = default(T);
            Exception error = null;
            int state = 0;                           // 0 queued, 1 running, 2 timed out
            var done = new ManualResetEventSlim();

            Queue.Enqueue(() =>
            {
                // Only one of the job and the timeout moves the state off 0. A job that lost the
                // race runs nothing and never sets the event.
                if (Interlocked.CompareExchange(ref state, 1, 0) != 0) return;
                try { result = f(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });

            // The message divides with integers: 15000 gives "15 s", 500 gives "0 s".
            if (!done.Wait(timeoutMs))
            {
                if (Interlocked.CompareExchange(ref state, 2, 0) == 0)
                    throw new TimeoutException(
                        $"the game did not run the request within {timeoutMs / 1000} s (a loading screen?); nothing was done");
                done.Wait();                         // it already began: its answer follows at once
            }
            // Only the message is kept; the exception's type and stack are lost.
            if (error != null) throw new InvalidOperationException(error.Message);
            return result;
        }
    }
}
