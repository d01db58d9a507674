using System;
using System.Threading;

namespace Tinker.Kit
{
	/// <summary>
	/// Runs the action once a quiet period of the timeout (in ms) passes without a Kick. Each Kick
	/// starts the period again, and Stop cancels it.
	/// </summary>
	public class Watchdog
	{
		private readonly Timer timer;
		private readonly long timeout;

		public Watchdog( double timeout, Action action )
		{
			this.timeout = (long)timeout;
			this.timer = new Timer( _ => action(), null, Timeout.Infinite, Timeout.Infinite );
		}

		public void Kick()
		{
			timer.Change( timeout, Timeout.Infinite );
		}

		public void Stop()
		{
			timer.Change( Timeout.Infinite, Timeout.Infinite );
		}
	}
}
