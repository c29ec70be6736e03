using System;
using System.Threading;

namespace SignLink.UI;

/// <summary>One background job at a time, newest wins, its answer delivered on the main thread. A key is
/// due once it has stayed unchanged for the settle time, is not already done, and no job is running.</summary>
internal sealed class Job<T>
{
	private string wanted, done;
	private float wantedAt;
	private bool busy;
	private int run;

	public bool Busy => busy;
	public string Done => done;

	public void Forget() => done = null;

	/// <summary>Leave the running job behind: its answer is dropped, and the next Want may start at once.</summary>
	public void Abandon()
	{
		// Bumping the run makes the pending answer's post fail its run check, so it is dropped.
		Interlocked.Increment(ref run);
		busy = false;
		done = null;
	}

	/// <summary>Want a job for this key: `begin` runs now and returns the work to do off the thread, whose
	/// result goes to `deliver`; an error goes to `fail`, and the key counts as done either way.</summary>
	public void Want(string key, float now, float settle, Func<Func<T>> begin, Action<T> deliver, Action<Exception> fail)
	{
		if (!Due(key, now, settle))
			return;
		Func<T> work;
		try { work = begin(); } catch (Exception e) { Failed(key, e, fail); return; }
		Start(key, _ => work(), deliver, fail);
	}

	/// <summary>As Want, but the work is handed a check that tells whether it has gone stale and may stop.</summary>
	public void WantStoppable(string key, float now, float settle, Func<Func<Func<bool>, T>> begin, Action<T> deliver, Action<Exception> fail)
	{
		if (!Due(key, now, settle))
			return;
		Func<Func<bool>, T> work;
		try { work = begin(); } catch (Exception e) { Failed(key, e, fail); return; }
		Start(key, work, deliver, fail);
	}

	/// <summary>Whether a job of this key is due this frame, without starting one.</summary>
	public bool Wants(string key, float now, float settle) => Due(key, now, settle);

	private bool Due(string key, float now, float settle)
	{
		// Any change of key restarts the settle clock, so quick successive keys start nothing.
		// Volatile because workers read it in Stale.
		if (key != wanted) { Volatile.Write(ref wanted, key); wantedAt = now; }
		// A null key is never due.
		return key != null && !busy && key != done && now - wantedAt >= settle;
	}

	private void Failed(string key, Exception e, Action<Exception> fail)
	{
		// A failed begin marks the key done, so it is not retried until Forget or another key.
		done = key;
		fail?.Invoke(e);
	}

	private void Start(string key, Func<Func<bool>, T> work, Action<T> deliver, Action<Exception> fail)
	{
		busy = true;
		int me = Interlocked.Increment(ref run);
		// Stale once a newer run has begun or another key is wanted.
		bool Stale() => Volatile.Read(ref run) != me || Volatile.Read(ref wanted) != key;
		System.Threading.ThreadPool.QueueUserWorkItem(_ =>
		{
			T result = default;
			Exception error = null;
			try { result = work(Stale); } catch (Exception e) { error = e; }
			MainThread.Post(() =>
			{
				// Abandoned or superseded. Busy is left alone, as it now belongs to Abandon or the
				// newer run.
				if (me != run)
					return;
				busy = false;
				// The job is over but its key is no longer wanted. It is not marked done, so it
				// runs again if wanted later.
				if (key != wanted)
					return;
				// Being stopped is no job's answer, and does not mark the key as done the way an error does.
				if (error is OperationCanceledException)
					return;
				done = key;
				if (error != null) { fail?.Invoke(error); return; }
				deliver(result);
			});
		});
	}
}
