// Part of the stand-in for Apple's frameworks (stubs/AppleFrameworks): the main thread's run loop, headless.
// One main thread (the one that calls NSApplication.Init) with a first-in-first-out queue and timers.
// NSApplication.Main and the modal loops pump it; InvokeOnMainThread runs inline on the main thread
// and otherwise waits until the main thread has run it; BeginInvokeOnMainThread always queues.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Foundation
{
	internal static class MainLoop
	{
		sealed class TimerEntry { public long Due; public long Interval; public Action Fire; public bool Cancelled; }

		static readonly object gate = new object();
		static readonly Queue<Action> queue = new Queue<Action>();
		static readonly List<TimerEntry> timers = new List<TimerEntry>();
		static Thread mainThread;

		internal static bool IsMainThread => mainThread == Thread.CurrentThread;

		/// <summary>Makes the calling thread the main thread and gives it a SynchronizationContext that posts here.</summary>
		internal static void Init()
		{
			if (mainThread != null) return;
			mainThread = Thread.CurrentThread;
			SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
		}

		internal static void Post(Action action)
		{
			lock (gate) { queue.Enqueue(action); Monitor.PulseAll(gate); }
		}

		internal static void Invoke(Action action)
		{
			if (mainThread == null || IsMainThread) { action(); return; }
			ExceptionDispatchInfo error = null;
			using var done = new ManualResetEventSlim();
			Post(() => {
				try { action(); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); } finally { done.Set(); }
			});
			done.Wait();
			error?.Throw();
		}

		/// <summary>Schedules a timer on the main loop; interval 0 fires once.</summary>
		internal static object Schedule(double seconds, bool repeats, Action fire)
		{
			long ticks = Math.Max(1, (long)(seconds * Stopwatch.Frequency));
			var t = new TimerEntry { Due = Stopwatch.GetTimestamp() + ticks, Interval = repeats ? ticks : 0, Fire = fire };
			lock (gate) { timers.Add(t); Monitor.PulseAll(gate); }
			return t;
		}

		internal static void Cancel(object timer)
		{
			lock (gate) { ((TimerEntry)timer).Cancelled = true; timers.Remove((TimerEntry)timer); }
		}

		internal static void Wake() { lock (gate) Monitor.PulseAll(gate); }

		/// <summary>Pumps queued actions and due timers, one per turn, until done() is true.</summary>
		internal static void RunUntil(Func<bool> done)
		{
			while (!done()) {
				Action next = null;
				lock (gate) {
					long now = Stopwatch.GetTimestamp();
					TimerEntry due = null;
					foreach (var t in timers)
						if (t.Due <= now && (due == null || t.Due < due.Due)) due = t;
					if (due != null) {
						if (due.Interval > 0) due.Due = now + due.Interval; else timers.Remove(due);
						next = due.Fire;
					} else if (queue.Count > 0) {
						next = queue.Dequeue();
					} else {
						long wait = Stopwatch.Frequency / 20;
						foreach (var t in timers) wait = Math.Min(wait, t.Due - now);
						Monitor.Wait(gate, TimeSpan.FromSeconds(Math.Max(1, wait) / (double)Stopwatch.Frequency));
						continue;
					}
				}
				Run(next);
			}
		}

		static void Run(Action action)
		{
			try {
				action();
			} catch (Exception e) {
				Console.Error.WriteLine("[AppleFrameworks] exception in a main-thread action: " + e);
			}
		}

		sealed class MainThreadContext : SynchronizationContext
		{
			public override void Post(SendOrPostCallback d, object state) => MainLoop.Post(() => d(state));
			public override void Send(SendOrPostCallback d, object state) => MainLoop.Invoke(() => d(state));
			public override SynchronizationContext CreateCopy() => this;
		}
	}

	public class NSTimer : NSObject
	{
		object entry;
		NSTimer() { }

		public static NSTimer CreateRepeatingScheduledTimer(double seconds, Action<NSTimer> block)
		{
			var timer = new NSTimer();
			timer.entry = MainLoop.Schedule(seconds, true, () => block(timer));
			return timer;
		}

		public void Invalidate()
		{
			if (entry != null) MainLoop.Cancel(entry);
			entry = null;
		}
	}
}
