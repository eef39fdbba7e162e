using System;
using System.ComponentModel;
using System.Threading;

namespace WelroVo
{
	/// <summary>
	/// Timers that drive cine redraws of a viewer.
	/// </summary>
	internal static class CineTimers
	{
		/// <summary>
		/// Calls back after the due time and then every period, on a pool thread, or through the
		/// synchronizing object once Change has given one.
		/// </summary>
		internal sealed class ScheduledTimer : IDisposable
		{
			private readonly TimerCallback callback;
			private readonly object state;
			private ISynchronizeInvoke target;
			private Timer timer;

			internal ScheduledTimer(TimerCallback callback, object state, int dueTime, int period)
			{
				this.callback = callback;
				this.state = state;
				timer = new Timer(Tick, null, dueTime, period);
			}

			internal void Change(ISynchronizeInvoke synchronizingObject)
			{
				target = synchronizingObject;
			}

			private void Tick(object unused)
			{
				ISynchronizeInvoke invoker = target;
				if (invoker != null && invoker.InvokeRequired)
					invoker.BeginInvoke(callback, new object[] { state });
				else
					callback(state);
			}

			public void Dispose()
			{
				Timer current = Interlocked.Exchange(ref timer, null);
				if (current != null)
					current.Dispose();
			}
		}
	}
}
