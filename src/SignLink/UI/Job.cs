using System;
using System.Threading;

namespace SignLink.UI
{
    // Runs work off the game thread once its key has settled. A result whose run or key is no
    // longer current is discarded rather than delivered.
    internal sealed class Job<T>
    {
        public bool Busy { get { return busy; } }
        public string Done { get { return done; } }
        public void Forget() { done = null; }
        // A job's result is discarded and it may run no longer: past a disabling and re-enabling, a
        // leftover is never delivered.
        public void Abandon()
        {
            // Bumping run makes any result still in flight fail its me == run check and drop out.
            Interlocked.Increment(ref run);
            busy = false;
            done = null;
        }
        // Waits for the inputs to settle, then runs begin's result off the game thread.
        public void Want(string key, float now, float settle, Func<Func<T>> begin, Action<T> deliver, Action<Exception> fail)
        {
            if (!Due(key, now, settle)) return;
            Func<T> work;
            // begin runs on the calling thread. Only the work it returns goes to the thread pool.
            try { work = begin(); } catch (Exception e) { Failed(key, e, fail); return; }
            Start(key, _ => work(), deliver, fail);
        }
        // Like Want, but the work is handed a check that tells it when its result is no longer
        // wanted.
        public void WantStoppable(string key, float now, float settle, Func<Func<Func<bool>, T>> begin,
            Action<T> deliver, Action<Exception> fail)
        {
            if (!Due(key, now, settle)) return;
            Func<Func<bool>, T> work;
            try { work = begin(); } catch (Exception e) { Failed(key, e, fail); return; }
            Start(key, work, deliver, fail);
        }
        // Whether Want would start its work at this moment, without starting it.
        public bool Wants(string key, float now, float settle) { return Due(key, now, settle); }
        private bool Due(string key, float now, float settle)
        {
            // A new key restarts the settle timer. The write is volatile because the stale check
            // reads it from the worker thread.
            if (key != wanted) { Volatile.Write(ref wanted, key); wantedAt = now; }
            // A null key never runs, and a key equal to done is not run again until Forget clears
            // it or another key finishes.
            return key != null && !busy && key != done && now - wantedAt >= settle;
        }
        private void Failed(string key, Exception e, Action<Exception> fail)
        {
            // A failing begin marks the key done, so it is not retried on every call.
            done = key;
            if (fail != null) fail(e);
        }
        private void Start(string key, Func<Func<bool>, T> work, Action<T> deliver, Action<Exception> fail)
        {
            busy = true;
            // Each start takes a fresh run number, and any later Start or Abandon supersedes it.
            int me = Interlocked.Increment(ref run);
            // Lets the work see that it was superseded or that its key changed, so it can stop
            // early.
            Func<bool> stale = () => Volatile.Read(ref run) != me || Volatile.Read(ref wanted) != key;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                T result = default(T);
                Exception error = null;
                try { result = work(stale); }
                catch (Exception e) { error = e; }
                // Results come back on the game thread, so busy, done and the callbacks are only
                // touched there.
                MainThread.Post(() =>
                {
                    // A superseded run leaves busy untouched, because the newer run owns it.
                    if (me != run) return;
                    busy = false;
                    // busy is cleared so a new key can start, but a result for an old key is
                    // neither marked done nor delivered.
                    if (key != wanted) return;
                    // Cancelled and timed-out runs are not marked done, so the same key is tried
                    // again once it is due.
                    if (error is OperationCanceledException) return;
                    if (error is TimeoutException) return;
                    done = key;
                    if (error != null) { if (fail != null) fail(error); return; }
                    deliver(result);
                });
            });
        }
        private string wanted, done;
        private float wantedAt;
        private bool busy;
        private int run;
    }
}
